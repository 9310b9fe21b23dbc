/*
 * Tracks the device's usable IP addresses and whether the device sits on a trusted network, and
 * raises events when either changes. Initialize records the starting address set and subscribes to
 * OS address-change notifications. Process is then called repeatedly with the current time; once
 * the check timer expires it compares addresses, restarts the timer, and looks for the trusted DNS
 * suffix to toggle suspend and resume. Each address change resets the timer through ResetTimer,
 * and Initialize must run before Process because _adapterIps is first set there.
 */
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using Shared.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Shared.Client.Logic.Components.DeviceNetwork;

public class DeviceNetworkLogic : IDeviceNetworkLogic
{
    private ITokenProvider _tokenProvider;
    private SiteStatusProvider _siteStatusProvider;
    private ISystemInformationProvider _systemInformationProvider;

    /// <summary>
    /// Created inactive with NetworkCheckFrequency as its interval; Process restarts it in Normal
    /// mode after each check, and ResetTimer resets it on address changes.
    /// </summary>
    private readonly RetryTimer _checkDeviceNetworkRetryTimer;
    private const int NetworkCheckFrequency = 30;

    /// <summary>
    /// True after OnSuspend was raised for a trusted network; cleared when OnResume is raised.
    /// </summary>
    private bool _suspended;
    /// <summary>
    /// Last non-empty set of (lowercased adapter description, address text) pairs; equal pairs
    /// collapse, so the set comparison ignores order and duplicates.
    /// </summary>
    private HashSet<(string name, string addr)> _adapterIps;
    /// <summary>
    /// Static, so the last warned error text is shared by all instances and a repeat is logged only
    /// at Debug level.
    /// </summary>
    private static string _loggedErrorMessage;
    private NetworkChangeSubscription? _networkChangeSubscription;

    public event Suspend OnSuspend;
    public event Resume OnResume;
    public event IpAddressChange OnIpAddressChange;

    public DeviceNetworkLogic(
        ITokenProvider tokenProvider,
        SiteStatusProvider siteStatusProvider,
        ISystemInformationProvider systemInformationProvider)
    {
        _tokenProvider = tokenProvider;
        _siteStatusProvider = siteStatusProvider;
        _systemInformationProvider = systemInformationProvider;

        _checkDeviceNetworkRetryTimer = new RetryTimer(NetworkCheckFrequency, RetryTimer.Behavior.Inactive);
    }

    public void Initialize()
    {
        Log.Debug("Getting initial network info.");
        _adapterIps = GetValidAdapterIps();
        Log.Info("Initial network: " + string.Join(", ", _adapterIps));
        
        // The subscription calls ResetTimer on every OS network address change; Dispose releases
        // it.
        _networkChangeSubscription = new NetworkChangeSubscription(ResetTimer);
    }

    /// <summary>
    /// Returns an empty set, never null, when the interface query or address reading throws.
    /// </summary>
    private HashSet<(string name, string addr)> GetValidAdapterIps()
    {
        try
        {
            var adapterIps = new HashSet<(string name, string addr)>();
            var interfaces = _systemInformationProvider.GetFilteredNetworkInterfaces();
            foreach (var i in interfaces)
            {
                Log.Debug("Checking adapter " + i.Name + ".");
                // The stored name is the lowercased Description, not the adapter Name used in the
                // log lines.
                string? name = i.Description.ToLower();
                if (i.OperationalStatus != OperationalStatus.Up)
                {
                    Log.Debug("Adapter " + i.Name + " is ignored.");
                    continue;
                }

                foreach (var ip in i.GetIPProperties().UnicastAddresses)
                {
                    Log.Debug($"Processing address {ip.Address} for adapter {i.Name}.");

                    byte[] addressBytes = ip.Address.GetAddressBytes();
                    string ipString = ip.Address.ToString();

                    if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        // Skips 0.x, loopback 127.x, link-local 169.254.x, the broadcast address,
                        // and multicast (first byte 224–239, so the top four bits are 1110).
                        if (ipString.StartsWith("0.") ||
                            ipString.StartsWith("127.") ||
                            ipString.StartsWith("169.254.") ||
                            ipString == "255.255.255.255" ||
                            (addressBytes[0] & 0xf0) == 0xe0)
                        {
                            continue;
                        }
                    }
                    else if (ip.Address.AddressFamily == AddressFamily.InterNetworkV6)
                    {
                        // Skips the all-zero unspecified address, loopback ::1, link-local
                        // fe80::/10 (first byte 0xfe, top two bits of the second byte 10), and any
                        // text beginning with "2001::".
                        if (addressBytes.All(x => x == 0) ||
                            ipString == "::1" ||
                            addressBytes[0] == 0xfe && (addressBytes[1] & 0xc0) == 0x80 ||
                            ipString.StartsWith("2001::"))
                        {
                            continue;
                        }
                    }
                    else
                    {
                        // Any family other than IPv4 or IPv6 is dropped.
                        continue;
                    }

                    adapterIps.Add((name, ipString));
                }
            }

            return adapterIps;
        }
        catch (Exception ex)
        {
            Log.Warn($"GetValidAdapterIps exception: {ex}");
        }

        return new HashSet<(string, string)>();
    }

    public void Process(Time currentTime)
    {
        // While the site is suspended and this logic has not suspended itself, no checks run and
        // the timer is left untouched.
        if (_siteStatusProvider.Suspended && !_suspended)
        {
            return;
        }

        if (!_checkDeviceNetworkRetryTimer.HasTimedOut(currentTime))
        {
            return;
        }

        var newAdapterIps = GetValidAdapterIps();
        // An empty result never replaces the stored set or raises OnIpAddressChange, so a failed
        // lookup is not reported as a change.
        if (newAdapterIps.Any() && !_adapterIps.SetEquals(newAdapterIps))
        {
            Log.Info($"Device IP address has changed.\nBefore: {string.Join(", ", _adapterIps)}\n" +
                          $"After: {string.Join(", ", newAdapterIps)}");
            _adapterIps = newAdapterIps;
            OnIpAddressChange?.Invoke();
        }

        // Restarted only after the address comparison, so every expiry triggers one full check.
        _checkDeviceNetworkRetryTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);

        var trustedDnsSuffix = _tokenProvider.AuthorizationData?.TrustedNetworkCheckDnsSuffix;
        
        Log.Debug("Checking trusted DNS Suffix '" + trustedDnsSuffix + "'.");
        
        // Suffix matches are logged only while not suspended, so an ongoing trusted state does not
        // log on every check.
        var logWhatYouFind = !_suspended;
        if (IsDnsSuffixPresent(trustedDnsSuffix, logWhatYouFind))
        {
            // Already suspended on a trusted network: no repeat event.
            if (_suspended)
            {
                return;
            }

            Log.Info("Running on a trusted network. Suspending.");
            // The event fires before the flag is set, so handlers still see the old state if they
            // read it.
            OnSuspend?.Invoke();
            _suspended = true;
            return;
        }

        // Untrusted network while not suspended: nothing changes; resume happens only after an
        // earlier suspend.
        if (!_suspended)
        {
            return;
        }

        Log.Info("Running on an untrusted network. Resuming.");
        OnResume?.Invoke();
        _suspended = false;
    }

    /// <summary>
    /// Any exception counts as no suffix found, so errors keep the device unsuspended or lead to a
    /// resume.
    /// </summary>
    private bool IsDnsSuffixPresent(string trustedDnsSuffix, bool logWhatYouFind)
    {
        try
        {
            return _systemInformationProvider.GetFilteredDnsSuffixes()
                .ContainsMatchingDnsSuffix(trustedDnsSuffix, logWhatYouFind);
        }
        catch (Exception ex)
        {
            string message = "Error when trying to check if DnsSuffix is set to verify if running in a trusted network. " +
                             ex.Message;
            if (message != _loggedErrorMessage)
            {
                _loggedErrorMessage = message;
                Log.Warn(message);
            }
            else
            {
                Log.Debug(message);
            }

            return false;
        }
    }

    /// <summary>
    /// Invoked from the address-change handler, so the next check waits on the reset timer plus a
    /// 3.0 buffer, not on the interval set by RestartTimer.
    /// </summary>
    private void ResetTimer()
    {
        _checkDeviceNetworkRetryTimer.Reset();
        _checkDeviceNetworkRetryTimer.AddTimeoutBuffer(3.0);
    }

    public void Dispose()
    {
        _networkChangeSubscription?.Dispose();
    }
}
