namespace Shared.Client.Vpn;

/// <summary>
/// The VPN device failed in a way the session cannot recover from without signing out.
/// </summary>
public class VpnDriverMalfunctionException : Exception
{
    public VpnDriverMalfunctionException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}
