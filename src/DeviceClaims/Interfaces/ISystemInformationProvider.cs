using System.Net.NetworkInformation;

namespace Shared.Client.DeviceClaims.Interfaces;

public interface ISystemInformationProvider
{
    /// <summary>The device's network adapters, without loopback ones.</summary>
    IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces();

    /// <summary>The distinct, non-empty DNS suffixes of the adapters that are up.</summary>
    IEnumerable<string> GetFilteredDnsSuffixes();
}
