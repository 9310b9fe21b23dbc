namespace Shared.Vpn;

public enum VpnSiteStatus
{
    Down,
    Connected,
    Up
}

/// <summary>
/// The certificate and CRL errors cannot be recovered by retrying; ConnectionFailed can.
/// </summary>
public enum VpnErrorCode
{
    None,
    BadClientCertificate,
    BadServerCertificate,
    BadCACertificate,
    ServerNameError,
    CrlMissing,
    CrlCertRevoked,
    ConnectionFailed
}

public readonly record struct VpnDriverError(VpnErrorCode VpnErrorCode, string Message)
{
    public string ToLogString() => $"{VpnErrorCode}: {Message}";
}
