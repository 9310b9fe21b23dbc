// Stands in for the native FIDO2 shim library and the security key behind it: a software authenticator whose key pairs and PIN live in a folder.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Shared.FIDO2;

public static class Fido2Wrapper
{
    public delegate void LogCallback(string text);

    public enum Fido2ShimLogLevel
    {
        Level0,
        Level1,
        Level2,
        Level3
    }

    /// <summary>The CTAP2 status codes the client tells apart; NoDevice: no authenticator answers.</summary>
    public enum Fido2Result
    {
        Ok = 0,
        NoDevice = -1,
        NoCredentials = 0x2e,
        PinInvalid = 0x31,
        PinRequired = 0x36
    }

    private static readonly object Lock = new();
    private static LogCallback? _log;

    /// <summary>The authenticator's folder, the client's data folder (by default the default one); without it no device is attached.</summary>
    public static string? DeviceFolder { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "client");

    /// <summary>
    /// As the native shim does, confirms the new log sink through it.
    /// </summary>
    public static void shim_fido2_set_log_callback(LogCallback callback, Fido2ShimLogLevel level)
    {
        _log = callback;
        callback($"fido2 log level {(int)level}, authenticator in '{DeviceFolder}'");
    }

    /// <summary>Makes a new key pair for the relying party and signs the challenge with it; publicKey is the SPKI, base64.</summary>
    public static Fido2Result shim_fido2_make_credential(string rpId, string challenge, string? pin, out string credentialId, out string publicKey, out string signature)
    {
        credentialId = publicKey = signature = "";
        lock (Lock)
        {
            if (Open(pin) is not { } device)
            {
                return Check(pin);
            }

            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var credential = new Credential(Convert.ToBase64String(RandomNumberGenerator.GetBytes(16)), rpId, Convert.ToBase64String(key.ExportPkcs8PrivateKey()));
            device.Credentials.RemoveAll(c => c.RpId == rpId);
            device.Credentials.Add(credential);
            Save(device);
            credentialId = credential.Id;
            publicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
            signature = Sign(key, rpId, challenge);
            _log?.Invoke($"credential {credentialId} made for '{rpId}'");
            return Fido2Result.Ok;
        }
    }

    /// <summary>Signs the challenge with the relying party's key pair.</summary>
    public static Fido2Result shim_fido2_get_assertion(string rpId, string challenge, string? pin, out string credentialId, out string signature)
    {
        credentialId = signature = "";
        lock (Lock)
        {
            if (Open(pin) is not { } device)
            {
                return Check(pin);
            }

            if (device.Credentials.Find(c => c.RpId == rpId) is not { } credential)
            {
                return Fido2Result.NoCredentials;
            }

            using var key = ECDsa.Create();
            key.ImportPkcs8PrivateKey(Convert.FromBase64String(credential.PrivateKey), out _);
            credentialId = credential.Id;
            signature = Sign(key, rpId, challenge);
            return Fido2Result.Ok;
        }
    }

    /// <summary>Sets or changes the PIN; the old one must be given once one is set.</summary>
    public static Fido2Result shim_fido2_set_pin(string? oldPin, string newPin)
    {
        lock (Lock)
        {
            if (Open(oldPin) is not { } device)
            {
                return Check(oldPin);
            }

            Save(device with { PinHash = Hash(newPin) });
            return Fido2Result.Ok;
        }
    }

    private static string Sign(ECDsa key, string rpId, string challenge) =>
        Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes($"{rpId} {challenge}"), HashAlgorithmName.SHA256));

    private static string? StorePath => DeviceFolder == null ? null : Path.Combine(DeviceFolder, "fido2-authenticator.json");

    private static Device? Load() =>
        StorePath == null ? null : File.Exists(StorePath) ? JsonSerializer.Deserialize<Device>(File.ReadAllText(StorePath)) : new Device(null, new List<Credential>());

    /// <summary>The device when it is attached and the PIN (needed once one is set) is right.</summary>
    private static Device? Open(string? pin) => Load() is { } device && (device.PinHash == null || device.PinHash == Hash(pin)) ? device : null;

    private static Fido2Result Check(string? pin) => Load() == null ? Fido2Result.NoDevice : string.IsNullOrEmpty(pin) ? Fido2Result.PinRequired : Fido2Result.PinInvalid;

    private static void Save(Device device)
    {
        Directory.CreateDirectory(DeviceFolder!);
        File.WriteAllText(StorePath!, JsonSerializer.Serialize(device));
        File.SetUnixFileMode(StorePath!, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }

    private static string? Hash(string? pin) => string.IsNullOrEmpty(pin) ? null : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(pin)));

    private sealed record Credential(string Id, string RpId, string PrivateKey);

    private sealed record Device(string? PinHash, List<Credential> Credentials);
}
