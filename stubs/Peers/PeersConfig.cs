using System.Text.Json;

namespace Peers;

/// <summary>
/// The stand-in's configuration file: who may sign in, and the sites and gateways they reach.
/// </summary>
public class PeersConfig
{
    public int ControllerPort { get; set; }
    public List<PeerUser> Users { get; set; } = new();
    public List<PeerSite> Sites { get; set; } = new();
    public PeerController Controller { get; set; } = new();

    public static PeersConfig Load(string path) =>
        JsonSerializer.Deserialize<PeersConfig>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web))
        ?? throw new InvalidDataException($"{path} holds no configuration");
}

public class PeerUser
{
    public string Name { get; set; } = "";
    public string Password { get; set; } = "";
    public List<string> Sites { get; set; } = new();
    /// <summary>Signing in needs a one-time code (TOTP) until the device is on-boarded.</summary>
    public bool Mfa { get; set; }
    /// <summary>The second factor: "Totp", "Push" (approved on the phone when ApprovesPush) or "Fido2" (a security key).</summary>
    public string MfaType { get; set; } = "Totp";
    public bool ApprovesPush { get; set; }
    public DateTime? PasswordExpires { get; set; }
    /// <summary>Where the peers write the user's certificate token at start (PKCS#12), its PIN being TokenPin.</summary>
    public string? TokenFile { get; set; }
    public string? TokenPin { get; set; }
}

public class PeerSite
{
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public List<string> Routes { get; set; } = new();
    public List<string> ExcludedRoutes { get; set; } = new();
    /// <summary>At most one network per address family, giving each user an address in the site.</summary>
    public List<string> ClientNetworks { get; set; } = new();
    public List<PeerGateway> Gateways { get; set; } = new();
    public List<PeerEntitlement> Entitlements { get; set; } = new();
    /// <summary>What the gateways ask the user for before they admit these entitlements.</summary>
    public List<PeerRemedy> Remedies { get; set; } = new();
}

/// <summary>A remedy: "message" (only told), "reason", or "password" / "otp" giving ClaimSuffix to the claims token.</summary>
public class PeerRemedy
{
    public string Entitlement { get; set; } = "";
    public string Type { get; set; } = "message";
    public string? Message { get; set; }
    public string? ClaimSuffix { get; set; }
}

public class PeerGateway
{
    public string Name { get; set; } = "";
    public int Port { get; set; }
    public int Weight { get; set; } = 1;

    /// <summary>When above 0, the gateway reports this app health after connecting.</summary>
    public uint AppsTotal { get; set; }
    public uint AppsUnhealthy { get; set; }
}
