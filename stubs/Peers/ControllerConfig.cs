namespace Peers;

/// <summary>The controller stand-in's part of the configuration file ("controller").</summary>
public class PeerController
{
    /// <summary>The API version it speaks (discovery, sites' control channel).</summary>
    public string ApiVersion { get; set; } = "20";
    /// <summary>Clients asking for a lower API version get 406.</summary>
    public string MinimumApiVersion { get; set; } = "18";
    public string Version { get; set; } = "1.0";
    public int ClaimsTokenSeconds { get; set; } = 3600;
    public int EntitlementTokenSeconds { get; set; } = 3600;
    public int VpnCertificateMinutes { get; set; } = 30 * 1440;
    /// <summary>How long an on-boarding holds; after it a sign-in asks for the second factor again.</summary>
    public int OnBoardingSeconds { get; set; } = 30 * 86400;
    /// <summary>How long a push waits for the user's phone (the extra time the client gives the request).</summary>
    public int PushTimeoutSeconds { get; set; } = 30;
    public List<PeerIdentityProvider> IdentityProviders { get; set; } = new() { new() };
    /// <summary>Plays a controller that knows only the GET form of OTP seed initialization.</summary>
    public bool LegacyOtpInitialize { get; set; }
    /// <summary>Offers a next CA (a fresh one) to signed-in clients.</summary>
    public bool NextCa { get; set; }
    /// <summary>How many distinct users may get entitlements; 0: no limit.</summary>
    public int UserLicenses { get; set; }
    public List<string> DnsServers { get; set; } = new();
    public List<string> DnsSearchDomains { get; set; } = new();
    public int InactivityTimeoutMinutes { get; set; }
    /// <summary>Also signs out after that long without tunnel traffic.</summary>
    public bool NetworkInactivityTimeoutEnabled { get; set; }
    public string? MessageOfTheDay { get; set; }
    public string? HelpUrl { get; set; }
    /// <summary>A client update to announce: a file in the working folder, served over plain HTTP as a download site would be.</summary>
    public string? ClientUpdateFile { get; set; }
    public bool ForceClientUpdate { get; set; }
    public PeerProfileSettings? ProfileSettings { get; set; }
    public string? TrustedNetworkCheckDnsSuffix { get; set; }
    /// <summary>Scripts every device runs for its on-demand claims.</summary>
    public List<PeerDeviceScript> DeviceScripts { get; set; } = new();
    /// <summary>Controller names vouched for in a Verified DNS Names JWT (signed with the stand-in's own key).</summary>
    public List<string> VerifiedDnsNames { get; set; } = new();
}

/// <summary>The profile configuration the controller pushes.</summary>
public class PeerProfileSettings
{
    public bool ControlledByAdmin { get; set; }
    public bool Force { get; set; }
}

public class PeerIdentityProvider
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "local";
    /// <summary>"Credentials", "Radius", "Saml", "Oidc" (external) or "Certificate".</summary>
    public string Type { get; set; } = "Credentials";
    /// <summary>An external provider's sign-in page signs this user in at once.</summary>
    public string? User { get; set; }
}

public class PeerDeviceScript
{
    public string Name { get; set; } = "";
    public string Content { get; set; } = "";
}

public class PeerEntitlement
{
    public string Name { get; set; } = "";
    public List<string> Hosts { get; set; } = new();
    public List<string> AppShortcuts { get; set; } = new();
}
