using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Tokens;
using Shared.Service.Headless;

namespace Shared.Service.Configurator;

/// <summary>
/// The headless service's commands, one line each with one reply line: configure changes what the
/// service signs in with, status tells where it stands, pause and resume stop and restart the
/// session's work. Values with spaces go in double quotes.
/// </summary>
public partial class ConfigureParser(IConfiguratorManager configurator, Setup setup)
{
    public const string Usage =
        "usage: configure [--url <profile link>] [--username <user> --password <password>] " +
        "[--certificate <PKCS#12 file> --certificate-password <password>] [--certificate-name <name>] " +
        "[--remove-url] [--remove-credentials] [--remove-certificate] [--remove-certificate-name] " +
        "[--remove-ca <host[:port]>] [--remove-admin-profiles] [--reload] | status | pause | resume";

    public async Task<string> HandleAsync(string line, ServiceUiHandler uiHandler)
    {
        // A quoted word keeps only what is inside the quotes, so "a b" becomes a b and "" becomes
        // an empty value. A quote with no closing quote stays part of the word.
        var words = Word().Matches(line).Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Value).ToList();
        // An empty or blank line gives no first word and falls through to the usage text. Command
        // names are case sensitive.
        switch (words.FirstOrDefault())
        {
            // A command with extra words, or configure with no options, gets the usage text.
            case "status" when words.Count == 1:
                return Status(uiHandler);
            case "pause" when words.Count == 1:
                await uiHandler.PauseAsync();
                return "ok: paused";
            case "resume" when words.Count == 1:
                uiHandler.Resume();
                return "ok: resumed";
            case "configure" when words.Count > 1:
                return Configure(words.Skip(1).ToList(), uiHandler);
            default:
                return Usage;
        }
    }

    private string Configure(List<string> arguments, ServiceUiHandler uiHandler)
    {
        var options = new Dictionary<string, string?>();
        for (var i = 0; i < arguments.Count; i++)
        {
            var name = arguments[i];
            var takesValue = name is "--url" or "--username" or "--password" or "--certificate" or "--certificate-password"
                or "--certificate-name" or "--remove-ca";
            var isFlag = name is "--remove-url" or "--remove-credentials" or "--remove-certificate" or "--remove-certificate-name"
                or "--remove-admin-profiles" or "--reload";
            // An unknown option, a value option at the end with nothing after it, or a repeated
            // option rejects the whole line before anything is applied. The next word is taken as
            // the value even if it starts with "--", so "--url --reload" sets the link to
            // "--reload".
            if ((!takesValue && !isFlag) || (takesValue && i + 1 >= arguments.Count) || !options.TryAdd(name, takesValue ? arguments[++i] : null))
            {
                return Usage;
            }
        }

        // A user name needs its password and a certificate needs its password, and the reverse
        // holds too. So a password given alone is rejected.
        if (options.ContainsKey("--username") != options.ContainsKey("--password") ||
            options.ContainsKey("--certificate") != options.ContainsKey("--certificate-password"))
        {
            return Usage;
        }

        // The steps run in this order. The reload comes first, so the other options apply on top
        // of the reloaded configuration. The removals come after the settings, so "--url x
        // --remove-url" ends with no link.
        var done = new List<string>();
        try
        {
            if (options.ContainsKey("--reload"))
            {
                configurator.ReloadConfiguration();
                done.Add("configuration reloaded");
            }

            if (options.TryGetValue("--url", out var link))
            {
                var profile = Profile.FromLink(link!);
                configurator.ControllerUrl = new Uri(profile.Link);
                done.Add($"profile '{profile.Name}' at {profile.ControllerUrl.Url.Authority}");
            }

            if (options.TryGetValue("--username", out var userName))
            {
                configurator.StoreCredentials(new Credentials { UserName = userName, Password = options["--password"] });
                done.Add($"credentials of '{userName}'");
            }

            if (options.TryGetValue("--certificate", out var certificateFile))
            {
                // The certificate password is present here because of the pairing check above.
                done.Add($"certificate '{configurator.StoreAuthenticationCert(certificateFile!, options["--certificate-password"]!)}'");
            }

            if (options.TryGetValue("--certificate-name", out var certificateName))
            {
                configurator.PreferredAuthenticationCertificateName = certificateName;
                done.Add($"preferred certificate '{certificateName}'");
            }

            if (options.ContainsKey("--remove-url"))
            {
                configurator.RemoveControllerUrl();
                done.Add("profile link removed");
            }

            if (options.ContainsKey("--remove-credentials"))
            {
                configurator.RemoveCredentials();
                setup.ClearRememberMe();
                done.Add("credentials removed");
            }

            if (options.ContainsKey("--remove-certificate"))
            {
                configurator.StoreAuthenticationCert("", "");
                done.Add("certificate removed");
            }

            if (options.ContainsKey("--remove-certificate-name"))
            {
                configurator.RemoveAuthenticationCertificateName();
                done.Add("preferred certificate removed");
            }

            if (options.TryGetValue("--remove-ca", out var host))
            {
                configurator.RemoveCaCert(host!);
                done.Add($"CA certificate of {host} removed");
            }

            if (options.ContainsKey("--remove-admin-profiles"))
            {
                configurator.RemoveProfilesControlledByAdminCollectives();
                done.Add("admin control of profiles removed");
            }
        }
        catch (Exception e) when (e is FormatException or CryptographicException or IOException or UnauthorizedAccessException)
        {
            // Only these four exception types become an error reply; any other exception leaves
            // the method. Earlier steps are not undone, so the reply names them, as in "error: ...
            // (done: credentials of 'bob')".
            return $"error: {e.Message}" + (done.Count > 0 ? $" (done: {string.Join(", ", done)})" : "");
        }
        finally
        {
            // This runs on success, on error and when another exception leaves the method, so the
            // handler hears of partial changes too. It is skipped only when no step took effect.
            if (done.Count > 0)
            {
                uiHandler.OnConfigurationChanged();
            }
        }

        // The done list is not empty here, because every option set that passes the checks above
        // includes at least one step that adds to it.
        return $"ok: {string.Join(", ", done)}";
    }

    private string Status(ServiceUiHandler uiHandler)
    {
        var state = uiHandler.GetStatus();
        // The profile name is shown only once setup was created; a created setup without a name
        // shows "(none)".
        var profile = setup.Created ? $"profile '{state.Profile ?? "(none)"}'" : "no profile";
        // A sign-in error is reported in place of "waiting for sign-in" when both apply.
        var login = state.LoginError is { } error ? $", sign-in failed: {error}" : state.WaitingForLogin ? ", waiting for sign-in" : "";
        var sites = state.Sites.Count == 0 ? "sites: none" : $"sites {state.SitesUp.ToString().ToLowerInvariant()} up: {string.Join(", ", state.Sites)}";
        // The reply has the shape "<status>[ (paused)], <profile>[, <sign-in>]; <sites>".
        return $"{state.ConnectionStatus}{(state.Paused ? " (paused)" : "")}, {profile}{login}; {sites}";
    }

    [GeneratedRegex("\"([^\"]*)\"|\\S+")]
    private static partial Regex Word();
}
