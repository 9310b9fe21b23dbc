namespace Shared.Client.Logic.Provider;

public enum TokenValidity
{
    Valid,
    Expiring,
    Expired
}

/// <summary>What the controller logic must renew because of a certificate authority change.</summary>
public enum CertificationForceUpdate
{
    NoUpdate,
    NextCaCert,
    VpnCert
}
