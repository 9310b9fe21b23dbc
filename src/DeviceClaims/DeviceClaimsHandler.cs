using System.Diagnostics;
using System.Runtime.InteropServices;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Debug;

namespace Shared.Client.DeviceClaims;

/// <summary>
/// Builds the device claims token sent with authorization: facts about this device, the claims
/// an administrator manages for it, and the answers to the controller's on-demand claims. A
/// "runScript" claim runs the named device script from <see cref="ScriptsPath"/>, fetched from
/// the controller when missing or changed, and answers with what it prints.
/// </summary>
public class DeviceClaimsHandler(string? scriptsPath, bool areScriptsDisabled)
{
    private const string RunScript = "runScript";
    private static readonly TimeSpan ScriptTimeout = TimeSpan.FromSeconds(30);

    private Dictionary<string, object?> _managedClaims = new();

    /// <summary>The device's claims changed and should reach the controller without waiting.</summary>
    public event Action? DeviceClaimsNeedUpdate;

    public string? ScriptsPath { get; } = scriptsPath;

    public bool AreScriptsDisabled { get; } = areScriptsDisabled;

    public DeviceInfo DeviceInfo { get; } = new()
    {
        DeviceId = Crypto.ComputeSha256Hash($"{Environment.MachineName}/{Environment.UserName}")[..32],
        Hostname = Environment.MachineName,
        Os = RuntimeInformation.OSDescription
    };

    public void UpdateManagedClaims(Dictionary<string, object> claims)
    {
        if (claims.Count == _managedClaims.Count && claims.All(claim => _managedClaims.TryGetValue(claim.Key, out var value) && Equals(value, claim.Value)))
        {
            return;
        }

        _managedClaims = claims.ToDictionary(claim => claim.Key, claim => (object?)claim.Value);
        DeviceClaimsNeedUpdate?.Invoke();
    }

    /// <param name="authentication">The sign-in whose on-demand claims are answered.</param>
    /// <param name="downloadScripts">Fetches device scripts by name from the controller.</param>
    public DeviceClaimsToken CreateDeviceClaimsToken(AuthenticationData? authentication, Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadScripts)
    {
        var token = new DeviceClaimsToken
        {
            DeviceId = DeviceInfo.DeviceId,
            Claims = new Dictionary<string, object?>(_managedClaims)
            {
                ["hostname"] = DeviceInfo.Hostname,
                ["os"] = DeviceInfo.Os,
                ["osVersion"] = Environment.OSVersion.Version.ToString(),
                ["userName"] = Environment.UserName
            }
        };
        foreach (var claim in authentication?.OnDemandClaims ?? [])
        {
            token.OnDemandClaims[claim.Name] = claim.Command == RunScript
                ? RunDeviceScript(claim.Args.FirstOrDefault() ?? claim.Name, authentication!.DeviceScriptChecksums, downloadScripts)
                : null;
        }

        return token;
    }

    private string? RunDeviceScript(string name, List<DeviceScriptChecksumContract> checksums, Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadScripts)
    {
        var checksum = checksums.Find(script => script.Name == name)?.Checksum;
        if (AreScriptsDisabled || string.IsNullOrEmpty(ScriptsPath) || checksum == null || Path.GetFileName(name) != name)
        {
            Log.Info($"Device script '{name}' is not run: scripts are disabled, have no folder, or the script is not vouched for.");
            return null;
        }

        var path = Path.Combine(ScriptsPath, name);
        if (!File.Exists(path) || Crypto.ComputeSha256Hash(File.ReadAllText(path)) != checksum)
        {
            var content = downloadScripts([name]).Find(script => script.Name == name)?.Content;
            if (content == null || Crypto.ComputeSha256Hash(content) != checksum)
            {
                Log.Warn($"Device script '{name}' from the controller does not match its checksum; it is not run.");
                return null;
            }

            Directory.CreateDirectory(ScriptsPath);
            File.WriteAllText(path, content);
        }

        using var process = Process.Start(new ProcessStartInfo(OperatingSystem.IsWindows() ? "powershell" : "/bin/sh")
        {
            ArgumentList = { OperatingSystem.IsWindows() ? "-File" : "--", path },
            RedirectStandardOutput = true,
            UseShellExecute = false
        })!;
        var output = process.StandardOutput.ReadToEndAsync();
        if (!process.WaitForExit(ScriptTimeout))
        {
            process.Kill(true);
            Log.Warn($"Device script '{name}' did not finish within {ScriptTimeout.TotalSeconds} s.");
            return null;
        }

        Log.Debug($"Device script '{name}' exited with {process.ExitCode}.");
        return process.ExitCode == 0 ? output.Result.Trim() : null;
    }
}
