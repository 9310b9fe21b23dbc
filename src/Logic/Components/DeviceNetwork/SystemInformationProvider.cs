using System.Net.NetworkInformation;
using Shared.Client.DeviceClaims.Interfaces;

namespace Shared.Client.Logic.Components.DeviceNetwork;

public class SystemInformationProvider : ISystemInformationProvider
{
    /// <summary>
    /// ToList takes one snapshot, so enumerating the result again does not query the system again.
    /// </summary>
    public IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(i => i.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .ToList();

    /// <summary>
    /// Only interfaces that are up count. Blank suffixes are dropped, and suffixes that differ only
    /// in case are kept once, in their first spelling.
    /// </summary>
    public IEnumerable<string> GetFilteredDnsSuffixes() =>
        GetFilteredNetworkInterfaces()
            .Where(i => i.OperationalStatus == OperationalStatus.Up)
            .Select(i => i.GetIPProperties().DnsSuffix)
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
}
