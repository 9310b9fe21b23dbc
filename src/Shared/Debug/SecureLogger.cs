using System.Text.RegularExpressions;

namespace Shared.Debug;

/// <summary>
/// For messages that may name a user or a device: quoted values are kept only in debug logs.
/// </summary>
public static partial class SecureLogger
{
    public static void Info(string message) =>
        Log.Info(Log.Level <= LogLevel.Debug ? message : QuotedValue().Replace(message, "'***'"));

    [GeneratedRegex("'[^']*'")]
    private static partial Regex QuotedValue();
}
