using System.Text.RegularExpressions;
using System.Web;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// A controller to sign in to, made from a profile link (see the README):
/// https://host:port/path?idp=&lt;identity provider&gt;&amp;ca=&lt;CA SHA-256, hex&gt;&amp;name=&lt;profile name&gt;[&amp;group=&lt;group name&gt;].
/// Profiles with the same group form a profile group, tried in the order they were added.
/// </summary>
public partial class Profile
{
    private Profile(string link, string name, string? group, ControllerUrl controllerUrl, string identityProviderName, string caFingerprint)
    {
        Link = link;
        Name = name;
        Group = group;
        ControllerUrl = controllerUrl;
        IdentityProviderName = identityProviderName;
        CaFingerprint = caFingerprint;
        IdentityProvider = IdentityProvider.CreateDefaultProviderFromContract(
            new ProviderNameObject { Name = identityProviderName, Type = ProviderNameObject.CredentialsType });
    }

    public string Link { get; }
    public string Name { get; }
    public string? Group { get; }
    public ControllerUrl ControllerUrl { get; }
    public string IdentityProviderName { get; }
    /// <summary>The controller's provider of that name once a sign-in has asked for it.</summary>
    public IdentityProvider IdentityProvider { get; set; }
    public string CaFingerprint { get; }

    /// <summary>
    /// When this profile's controller was last found unavailable; MinValue while it is not.
    /// </summary>
    public DateTimeOffset UnavailableAt { get; set; } = DateTimeOffset.MinValue;

    public ConfiguringCollectiveIdentifier Collective => new(CaFingerprint, ControllerUrl.Url.Host);

    /// <exception cref="FormatException">The link lacks a part or has a malformed one.</exception>
    public static Profile FromLink(string link)
    {
        if (!Uri.TryCreate(link.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new FormatException("A profile link is an https URL");
        }

        var query = HttpUtility.ParseQueryString(uri.Query);
        var name = query["name"]?.Trim();
        var identityProvider = query["idp"]?.Trim();
        var ca = query["ca"]?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(identityProvider))
        {
            throw new FormatException("A profile link names its profile (name) and identity provider (idp)");
        }

        if (ca == null || !Sha256Hex().IsMatch(ca))
        {
            throw new FormatException("A profile link carries the controller CA's SHA-256 fingerprint (ca) in hex");
        }

        var group = string.IsNullOrWhiteSpace(query["group"]) ? null : query["group"]!.Trim();
        return new Profile(uri.ToString(), name, group, new ControllerUrl(new Uri(uri.GetLeftPart(UriPartial.Path))), identityProvider, ca);
    }

    public string ToLogString() => Group == null ? $"'{Name}' at {ControllerUrl.Url.Authority}" : $"'{Name}' of group '{Group}' at {ControllerUrl.Url.Authority}";

    [GeneratedRegex("^[0-9a-f]{64}$")]
    private static partial Regex Sha256Hex();
}

/// <summary>
/// The controller that pushed a profile configuration: its CA's SHA-256 (lowercase hex) and host.
/// </summary>
public record ConfiguringCollectiveIdentifier(string CaThumbprintLower, string Host)
{
    public string Key => $"{Host}#{CaThumbprintLower}";
}

/// <summary>
/// Offers the user a profile configuration pushed by a controller; answering it applies it.
/// </summary>
public class ProfileConfigurationUpdateConsumable(Func<Task> applyProfileConfiguration) : IConsumable
{
    public Task ApplyAsync() => applyProfileConfiguration();
}
