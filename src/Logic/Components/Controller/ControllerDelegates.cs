using System.Text.RegularExpressions;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Controller;

public delegate void LogoutDelegate(bool removeCredentials, ErrorMessage? errorMessage);

/// <summary>True when the session moves back to its preferred profile instead.</summary>
public delegate bool RefreshSelectedProfileDelegate();

internal static class Version
{
    /// <summary>The leading numbers of a version text ("20", "2.1.3-rc1"), so that versions compare numerically; 0.0 when there are none.</summary>
    public static System.Version Numeric(string? version)
    {
        var numbers = Regex.Match(version ?? "", @"^\d+(\.\d+){0,3}").Value;
        return System.Version.TryParse(numbers.Contains('.') ? numbers : numbers + ".0", out var parsed) ? parsed : new System.Version(0, 0);
    }
}
