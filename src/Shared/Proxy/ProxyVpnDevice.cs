using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Runtime.InteropServices;
using System.Threading;
using System.Text.RegularExpressions;
using Shared.Debug;
using Shared.Extensions;
using Shared.Vpn;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Utility;
using Shared.Utility.Json;


namespace Shared.Proxy;


public class ProxyVpnDevice : IVpnDevice
{
    /// <summary>
    /// The delegates are held in static readonly fields so the garbage collector never collects
    /// them while native code still holds the function pointers; passing a fresh delegate to each
    /// native call would leave dangling callbacks.
    /// </summary>
    static private readonly SdpProxyWrapper.VpnCtrlCallback vpnCtrlCallback = new SdpProxyWrapper.VpnCtrlCallback(VpnProxySiteHandlerControlPacket);
    static private readonly SdpProxyWrapper.VpnCloseCallback vpnCloseCallback = new SdpProxyWrapper.VpnCloseCallback(VpnProxySiteClose);
    static private readonly SdpProxyWrapper.ProxyLogCallback proxyLogCallback = new SdpProxyWrapper.ProxyLogCallback(ProxyLog);
    static private readonly SdpProxyWrapper.ProxyErrorCallback proxyErrorCallback = new SdpProxyWrapper.ProxyErrorCallback(ProxyError);
    static private readonly SdpProxyWrapper.ProxyPacCallback proxyPacCallback = new SdpProxyWrapper.ProxyPacCallback(ProxyPacUpdated);
    static private OsProxyConfig _currentOsProxyConfig = null;
    static private string _currentPacUrl = string.Empty;
    static private bool _proxyPacUpdateDisabled = false;

    private VpnDeployment _vpnDeployment = null;
    private bool _redeploying = false;
    private readonly IntPtr _proxyPtr;
    private readonly Thread _sdpProxyThread;
    private readonly Sites _sites = new Sites();
    private readonly Dictionary<string, VpnProxySite> _vpnProxySites = new Dictionary<string, VpnProxySite>();
    private readonly object _redeployLock = new object();
    static IProxyAutoConfig _proxyAutoConfig = null;
    private readonly string _currentPacScript = string.Empty;
    private string _enforcePacScript = string.Empty;
    private string _jsonDeployment = null;
    private string _p12 = null;
    private string _ca = null;
    private string _ip4 = null;
    private string _ip6 = null;
    private bool _proxyRunning = false;
    private bool _keepConnecting = true;
    private int _sitesConnecting = 0;
    const string _debugName = "VPN Proxy Device";
    const string _dnsPolicyFallbackServer = "169.254.254.169";

    public string Ip6 { get { return _ip6; } }

    public string Ip4 { get { return _ip4; } }

    public bool IsRedeploying { get { return _redeploying; } }


    public ProxyVpnDevice(IProxyAutoConfig proxyAutoConfig = null,
                          string listenHost = "localhost",
                          ushort listenPort = 3128,
                          ushort listenPacScriptPort = 3198,
                          sbyte maxListenPorts = 10)
    {
        // This handle is never freed, so the object stays reachable for as long as native code may
        // pass it back to the error callback; this also means the finalizer cannot run while the
        // handle exists.
        GCHandle thisHandle = GCHandle.Alloc(this);
        _proxyPtr = SdpProxyWrapper.sdp_proxy_new();
        SdpProxyWrapper.sdp_proxy_set_listen_host(_proxyPtr, listenHost);
        SdpProxyWrapper.sdp_proxy_set_pac_listen_host(_proxyPtr, listenHost);
        SdpProxyWrapper.sdp_proxy_set_listen_port_range(_proxyPtr, listenPort, maxListenPorts);
        SdpProxyWrapper.sdp_proxy_set_pac_listen_port_range(_proxyPtr, listenPacScriptPort, maxListenPorts);
        SdpProxyWrapper.sdp_proxy_set_logcallback(_proxyPtr, proxyLogCallback, (int)Log.Level);
        SdpProxyWrapper.sdp_proxy_set_errorcallback(_proxyPtr, proxyErrorCallback, GCHandle.ToIntPtr(thisHandle));
        SdpProxyWrapper.sdp_proxy_set_paccallback(_proxyPtr, proxyPacCallback);

        _proxyRunning = false;

        _proxyAutoConfig = proxyAutoConfig ?? new NullProxyAutoConfig();

        _currentOsProxyConfig = _proxyAutoConfig.GetOsProxyConfig();

        // A PAC URL that already points at this proxy's own listener is left over from an earlier
        // run that did not restore settings; it is cleared so logout never restores a PAC pointing
        // at a listener that no longer exists.
        if (_currentOsProxyConfig.AutoConfigUrl.StartsWith("http://" + listenHost + ":") &&
            _currentOsProxyConfig.AutoConfigUrl.Contains("/sdp_proxy_pac_"))
        {
            // Detect if only PAC URL is enabled and it points to the proxy and there is no other proxy configured
            // in that case set the PAC url to disabled
            _currentOsProxyConfig.AutoConfigUrl = "";
            _currentOsProxyConfig.IsAutoConfigUrlEnabled = false;
            _proxyAutoConfig.SetOsProxyConfig(_currentOsProxyConfig);
        }

        // The PAC script built from the OS settings found at startup is handed to the proxy so
        // hosts not routed through a site keep following the user's own proxy rules.
        _currentPacScript = _currentOsProxyConfig.GetProxyAutoConfigScript();
        SdpProxyWrapper.sdp_proxy_set_current_pac_script(_proxyPtr, _currentPacScript);

        // TotalProxies == 1 means the HTTP proxy is the only one configured, so it is safe to use
        // it as the upstream default; with several proxies or a PAC the choice is left to the PAC
        // script.
        if (_currentOsProxyConfig.HttpProxy.IsEnabled && _currentOsProxyConfig.TotalProxies == 1)
        {
            // Detect if only HTTP Proxy is enabled and no other proxy/pac is configured
            // in that case set the default proxy to the specified HTTP Proxy address
            Log.Info("Setting default proxy to use: " + _currentOsProxyConfig.HttpProxy.Server + ":" + _currentOsProxyConfig.HttpProxy.Port);
            SdpProxyWrapper.sdp_proxy_set_default_proxy(_proxyPtr, _currentOsProxyConfig.HttpProxy.Server + ":" + _currentOsProxyConfig.HttpProxy.Port);
        }

        if(!string.IsNullOrEmpty(_currentOsProxyConfig.ProxyOverride))
        {
            IEnumerable<string> bypassArray = _currentOsProxyConfig.ProxyOverride.Split(';');
            foreach (string s in bypassArray)
            {
                // "<local>" is the OS shorthand for bypassing plain host names, not a regular
                // expression, so it is not passed to the proxy as a no-proxy pattern.
                if (s != "<local>")
                {
                   Log.Info("Not using any proxy for hostnames or IPs matching: " + s);
                   SdpProxyWrapper.sdp_proxy_add_noproxy_regexp(_proxyPtr, s);
                }
            }
        }

        Log.Info("Running Evsatix Sdp Proxy");
        _sdpProxyThread = new Thread(new ThreadStart(this.SdpProxyLoop));
        _sdpProxyThread.IsBackground = true;
        _sdpProxyThread.Start();
    }

    /// <summary>
    /// Shutdown happens only if the loop thread reported it was running; stop must come before
    /// Join, or the join blocks on a loop that never returns, and free must come last because the
    /// loop still uses the pointer.
    /// </summary>
    ~ProxyVpnDevice()
    {
        if (_proxyRunning && _proxyPtr != IntPtr.Zero)
        {
            Log.Info("Stopping SdpProxy Loop Thread.");
            SdpProxyWrapper.sdp_proxy_stop(_proxyPtr);
            Log.Info("Waiting for SdpProxy loop thread to stop.");
            _sdpProxyThread.Join();
            SdpProxyWrapper.sdp_proxy_free(_proxyPtr);
            Log.Info("SdpProxy loop thread stopped.");
        }
    }

    public void Connect()
    {

    }

    /// <summary>
    /// Native callback: param is the GCHandle of the VpnProxySite allocated when the gateway was
    /// added. The buffer is copied out because it is only guaranteed valid during the call.
    /// </summary>
    protected static void VpnProxySiteHandlerControlPacket(long id ,IntPtr buf, int len, IntPtr param)
    {
        GCHandle handle = GCHandle.FromIntPtr(param);
        VpnProxySite site = (VpnProxySite)handle.Target;
        Log.Debug($"Vpn Control Packet Received on site: '{site.Name}' ControlPacketLen: {len}");
        Byte[] netPacket = new Byte[len];
        Marshal.Copy(buf, netPacket, 0, len);
        site.HandleControlPacket(netPacket, len, true);
    }

    /// <summary>
    /// Native close callback: param is this device's GCHandle, and id is the gateway id returned by
    /// sdp_proxy_add_gateway. Reconnection is skipped while redeploying, because Redeploy is
    /// already rebuilding every site.
    /// </summary>
    protected static void VpnProxySiteClose(long id, IntPtr param)
    {
        if (param != IntPtr.Zero)
        {
            GCHandle handle = GCHandle.FromIntPtr(param);
            ProxyVpnDevice dev = (ProxyVpnDevice)handle.Target;
            VpnProxySite site = dev.GetProxySiteByVpnId(id);
            if (!dev.IsRedeploying && site != null)
            {
                Log.Info("Vpn Site '" + site.Name + "' closed. Reconnecting.");
                dev.SetSiteStatus(site.Name, "", "", "", VpnSiteStatus.Down, VpnErrorCode.None);
                dev.ReconnectSite(site);
            }
        }
    }

    protected static void ProxyError(string message, IntPtr param)
    {
        Log.Error(LogExtensions.CreateCallerLog(_debugName, $"Error: {message}") );
    }

    protected static void ProxyLog(string message, int level)
    {
        LogLevel logLevel = (LogLevel)level;
        switch (logLevel)
        {
            case LogLevel.Debug: Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"{message}")); break;
            case LogLevel.Dump:  Log.Dump(LogExtensions.CreateCallerLog(_debugName, $"{message}")); break;
            case LogLevel.Error: Log.Error(LogExtensions.CreateCallerLog(_debugName, $"{message}")); break;
            case LogLevel.Fatal: Log.Fatal(LogExtensions.CreateCallerLog(_debugName, $"{message}")); break;
            case LogLevel.Info:  Log.Info(LogExtensions.CreateCallerLog(_debugName, $"{message}")); break;
            case LogLevel.Trace: Log.Trace(LogExtensions.CreateCallerLog(_debugName, $"{message}")); break;
            case LogLevel.Warn:  Log.Warn(LogExtensions.CreateCallerLog(_debugName, $"{message}")); break;
            default:             Log.Warn(LogExtensions.CreateCallerLog(_debugName, $"Invalid Log Level. Message: {message}")); break;
        }
    }

    /// <summary>
    /// Runs on a native thread whenever the proxy's PAC listener URL changes. The URL is always
    /// remembered, even while updates are disabled, so Redeploy can push the latest value once it
    /// re-enables them.
    /// </summary>
    protected static void ProxyPacUpdated(string pacurl)
    {
        if (!string.IsNullOrEmpty(pacurl))
        {
            // Only update if it is not empty, to avoid empty calls during startup
            _currentPacUrl = pacurl;
            if (!_proxyPacUpdateDisabled)
            {
                Log.Info("Updating per-user proxy settings to PAC Url: " + pacurl);

                OsProxyConfig proxyConfig = new OsProxyConfig();
                proxyConfig.AutoConfigUrl = pacurl;
                proxyConfig.IsAutoConfigUrlEnabled = true;
                _proxyAutoConfig.SetOsProxyConfig(proxyConfig);
            }
        }
    }

    /// <summary>
    /// Linear search by native gateway id, because the dictionary is keyed by site name. It returns
    /// null when the site was already removed, for example after a logout.
    /// </summary>
    public VpnProxySite GetProxySiteByVpnId(long id)
    {
        lock (_vpnProxySites)
        {
            foreach (var site in _vpnProxySites)
            {
                if (site.Value.ProxySiteId == id)
                {
                    return site.Value;
                }
            }
        }
        return null;
    }

    public bool WritePacket(Byte[] pkt, int len)
    {
        // Dummy. Do nothing (not used by WebProxy implementation)
        Log.Info("WritePacket: Do Nothing");
        return true;
    }

    /// <summary>
    /// Ignored when there is no deployment, so late callbacks that arrive after logout do not
    /// create new status entries. One input site name can expand to several status entries through
    /// ConvertToSiteStatus.
    /// </summary>
    public void SetSiteStatus(String site, String gatewayId, String gatewayHost, String gatewayIp, VpnSiteStatus status, VpnErrorCode vpnErrorCode)
    {
        if (_vpnDeployment == null)
        {
            return;
        }
        Log.Info($"Update Site Status '{site}' - Status: {status}");
        lock (_sites)
        {
            var toUpdate = SiteConfigToDeploy.ConvertToSiteStatus(site, gatewayId, gatewayHost, gatewayIp, status, vpnErrorCode);
            foreach (var statusToUpdate in toUpdate)
            {
                var siteName = statusToUpdate.Key;
                var siteStatus = statusToUpdate.Value;
                _sites.Statuses[siteName] = siteStatus;
            }
            OnSiteStatusChanged?.Invoke(_sites, _ip4, _ip6);
        }
    }

    public void Deploy(string deploymentJson, string p12, string ca)
    {
        if (deploymentJson == null || p12 == null || ca == null)
        {
            Log.Warn("Got bad deployment " + deploymentJson + " * " + ca);
            return;
        }
        // An unchanged JSON string with the same certificates is treated as a no-op before
        // parsing; the parsed Equals check below also catches JSON that differs only in form.
        if (_vpnDeployment != null && deploymentJson == _jsonDeployment && p12 == _p12 && ca == _ca)
        {
            return;
        }
        VpnDeployment vpnDeployment = deploymentJson.ToObject<VpnDeployment>();
        if (vpnDeployment.Equals(_vpnDeployment) && p12 == _p12 && ca == _ca)
        {
            return;
        }

        // _redeploying is raised before Redeploy so close callbacks from tearing down old gateways
        // do not start their own reconnects. A restart still running is waited for.
        lock (_redeployLock)
        {
            while (_redeploying)
            {
                Monitor.Wait(_redeployLock);
            }
            _redeploying = true;
        }
        try
        {
            _p12 = p12;
            _ca = ca;
            _jsonDeployment = deploymentJson;
            _vpnDeployment = vpnDeployment;
            Redeploy(true);
        }
        finally
        {
            lock (_redeployLock)
            {
                _redeploying = false;
                Monitor.PulseAll(_redeployLock);
            }
        }
    }


    public void SendToServer(VpnDriverControlChannelMessageContract contract)
    {
        // we can't log entitlementToken, it is a JWT signed by the controller containing the certificate fingerprint
        // for the current client. Leaking this token will allow an attacker to steal sessions.
        string redactedContract = Regex.Replace(contract.ToJson(), "\"(claimsToken|entitlementToken|untrustedClaimsToken)\"[^\"]*\"[^\"]*\"", "\"$1\":\"*\"");

        bool delivered = false;
        lock (_vpnProxySites)
        {
            // A site that has not finished connecting or was removed by logout is not delivered to.
            if (_vpnProxySites.TryGetValue(contract.SiteId, out VpnProxySite site))
            {
                Log.Debug("SendToServer / " + site.Name + " : " + redactedContract);
                delivered =  site.SendTo(contract.Message.ToJson());
            }
        }
        if (!delivered)
        {
            OnControlChannelErrorReceived?.Invoke(contract.SiteId);
        }
    }

    public void SendTo(string site, string msg)
    {
        Log.Debug("SendTo reply " + msg);
        JsonNode node = msg.ToObject<JsonNode>();
        OnControlChannelMessageReceived?.Invoke(site, node);
    }

    /// <summary>
    /// Only one restart or deploy may run at a time; a restart while _redeploying is set returns at
    /// once, and a deploy waits. The work runs on its own thread because the pause and the site
    /// reconnects block.
    /// </summary>
    public void Restart()
    {
        // Full reset
        Log.Info("Restarting connection with all sites");
        lock (_redeployLock)
        {
            if (_redeploying)
            {
                return;
            }
            _redeploying = true;
        }
        Thread newThread
           = new Thread(() =>
           {
                try
                {
                    this.Logout(false);
                    // The one second pause gives native gateways time to close before they are
                    // registered again.
                    Thread.Sleep(1000);
                    this.Redeploy(false);
                }
                finally
                {
                    lock (_redeployLock)
                    {
                        _redeploying = false;
                        Monitor.PulseAll(_redeployLock);
                    }
                }
           });
        newThread.Start();
    }

    public void Logout(bool undeploy=true)
    {
        Log.Info($"Logout undeploy={undeploy}");
        // Logout(false), used by Restart, only writes a log line; the deployment, sites and OS
        // proxy settings are kept so Redeploy(false) can reuse them.
        if (undeploy && _vpnDeployment != null)
        {
            var deployment = _vpnDeployment;
            // Remove deployment immediately to enable redeployment during connection timeout / retry
            _vpnDeployment = null;
            _p12 = null;
            _ca = null;
            _jsonDeployment = null;
            _ip4 = null;
            _ip6 = null;
            _keepConnecting = false;
            lock (_vpnProxySites)
            {
                Log.Debug("Sites Logout");
                foreach (VpnSite site in deployment?.Sites ?? new List<VpnSite>())
                {
                    if (_vpnProxySites.ContainsKey(site.Name))
                    {
                        VpnProxySite proxySite = _vpnProxySites[site.Name];
                        if (proxySite != null)
                        {
                            Log.Info("Unregistering site '" + site.Name + "' from SdpProxy");
                            SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, proxySite.ProxySiteId);
                            // The pause gives the native side time to drop the gateway before the
                            // tunnel under it is closed.
                            Thread.Sleep(500);
                            proxySite.Logout();
                            proxySite.CloseTunnel(undeploy);
                        }
                    }
                }
                _vpnProxySites.Clear();
            }
            MarkAllSitesDown();
            lock (_sites)
            {
                _sites.Statuses.Clear();
            }
            // A deployment may require its PAC URL to stay active after logout; otherwise the
            // settings captured at construction are restored.
            if (deployment.ProxyAutoConfigUrlPersist && !string.IsNullOrEmpty(deployment.ProxyAutoConfigUrl))
            {
                // Keep current enforced PAC url
                Log.Info("Leaving policy enforced settings to Proxy Auto Config Url: '" + deployment.ProxyAutoConfigUrl + "'");
                OsProxyConfig proxyConfig = new OsProxyConfig();
                proxyConfig.IsAutoConfigUrlEnabled = true;
                proxyConfig.AutoConfigUrl = deployment.ProxyAutoConfigUrl;
                _proxyAutoConfig.SetOsProxyConfig(proxyConfig);
            }
            else
            {
                // Restore current proxy settings
                Log.Info("Restoring OS Proxy Settings.");
                _proxyAutoConfig.SetOsProxyConfig(_currentOsProxyConfig);
            }
        }
       Log.Info("Logout finished");
    }

    private void MarkAllSitesDown()
    {
        lock (_sites)
        {
            foreach (var status in _sites.Statuses)
            {
                status.Value.Host = null;
                status.Value.Ip = null;
                status.Value.Status = "disconnected";
                status.Value.VpnErrorCode = VpnErrorCode.None;
            }
            OnSiteStatusChanged?.Invoke(_sites, _ip4, _ip6);
        }
    }

    /// <summary>
    /// newSites resets the status table to one fresh entry per deployed site; Restart passes false
    /// to keep the existing entries. The sites connect on background threads, and this method
    /// blocks until at least one has registered.
    /// </summary>
    private void Redeploy(bool newSites=true)
    {
        if (_vpnDeployment == null)
        {
            Log.Warn("Deploy nothing");
            return;
        }
        lock (_sites)
        {
            if (newSites)
            {
                _sites.Statuses.Clear();
                foreach (VpnSite site in _vpnDeployment.Sites)
                {
                    _sites.Statuses[site.Name] = new SiteStatus();
                }
            }
        }
        Log.Info($"Deploying {_vpnDeployment.Sites.Count} sites");
        string allocatedIp4 = null;
        string allocatedIp6 = null;
        _keepConnecting = true;

        lock (_vpnProxySites)
        {
            if (_vpnProxySites.Count > 0)
            {
                // Clears the native gateways, routes and DNS state and closes the sites of the
                // previous deployment before sites are registered again.
                SdpProxyWrapper.sdp_proxy_reset(_proxyPtr);
                foreach (VpnProxySite oldSite in _vpnProxySites.Values)
                {
                    oldSite.Logout();
                    oldSite.CloseTunnel(false);
                }
                _vpnProxySites.Clear();
            }
        }

        // Create new connection(s)
        foreach (VpnSite site in _vpnDeployment.Sites)
        {
            // The first site that carries an address sets the device's IPv4 and IPv6 values;
            // addresses from later sites are ignored.
            if (allocatedIp4 == null)
            {
                allocatedIp4 = site.Ip4;
            }
            if (allocatedIp6 == null)
            {
                allocatedIp6 = site.Ip6;
            }
            Log.Info($"Site '{site.Name}' Dynamic routes: {site.EntitlementBasedRouting}");
            VpnProxySite proxySite = new VpnProxySite(site, this);
            ReconnectSite(proxySite);
            _ip4 = allocatedIp4;
            _ip6 = allocatedIp6;
        }

        Log.Info("Allocated IPv4: " + _ip4 + " IPv6: " + _ip6);

        // Stays set while DNS and PAC state is rebuilt, so PAC callbacks only record the URL and
        // do not write OS settings halfway through.
        _proxyPacUpdateDisabled = true; // Disable sending pac & proxy settings until full redeploy
        bool waitingForSites = true;
        // The wait ends once a site has registered or no site is still connecting, for example
        // after certificate errors only or a logout.
        do
        {
            lock (_vpnProxySites)
            {
                waitingForSites = _vpnProxySites.Count == 0 && _sitesConnecting > 0;
            }
            Thread.Sleep(500);
        }
        while(waitingForSites);

        if (_vpnDeployment == null)
        {
            return;
        }

        bool haveEvsatixDns = false;
        bool addDnsWithoutWebInspection = false;
        List<string> evsatixDnsServers = new List<string>();
        List<string> evsatixDnsRewrites = new List<string>();

        foreach (string dnsServer in _vpnDeployment.DnsServers ?? new List<string>())
        {
            // Only IPv4 servers are used, and only when an IPv4 address was allocated; an entry
            // with ':' is taken as IPv6 and skipped.
            if (dnsServer.IndexOf(':') == -1 && _ip4 != null)
            {
                // IPv4 DNS Server (Domains ignore IPv6 for now, nowhere to bind it)
                SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, dnsServer);
                evsatixDnsServers.Add(dnsServer);
                Log.Info("Default DNS Server: " + dnsServer);
            }
        }

        foreach (string searchDomainOrDnsStr in _vpnDeployment.SearchDomains ?? new List<string>())
        {
            string dnsServerIp = string.Empty;
            string searchDomainOrDns = searchDomainOrDnsStr;
            if (searchDomainOrDnsStr.StartsWith("dns.server."))
            {
                // If DNS based DNS entry
                haveEvsatixDns = true;
                int dnsServerIpStartIndex = "dns.server.".Length;
                if (searchDomainOrDnsStr.IndexOf(':', dnsServerIpStartIndex) == -1)
                {
                    // IPv4 "dns.server.11.10.10.11.testdomain.com" (Limitation: A string representation of an
                    // IPv4 DNS server "11.10.10.10", then needs to be followed by a domain in the next token in the string array)
                    // So basically take dns.servers.1.2.3.4 and search for the next '.' starting the it the DNS address
                    int i;
                    int firstDotIndex = dnsServerIpStartIndex;
                    // Moving past four dots from the prefix end lands on the dot after the fourth
                    // octet. If there are fewer dots, firstDotIndex becomes -1, so the Substring
                    // calls below get a wrong or negative range.
                    for (i = 0; i < 4 /*4 bytes per IPv4*/ ; i++)
                    {
                        if ((firstDotIndex = searchDomainOrDnsStr.IndexOf('.', firstDotIndex + 1)) == -1)
                        {
                            break;
                        }
                    }
                    searchDomainOrDns = searchDomainOrDnsStr.Substring(firstDotIndex + 1);
                    dnsServerIp = searchDomainOrDnsStr.Substring(dnsServerIpStartIndex, firstDotIndex - dnsServerIpStartIndex);
                    evsatixDnsRewrites.Add(searchDomainOrDnsStr);
                }
                else
                {
                    // IPv6 "dns.server.2001:1458:d00:2c::1026:testdomain.com" (Unlimited search length)
                    // So basically take dns.servers.2001:1458:d00:2c::1026
                    int firstDotIndex = searchDomainOrDnsStr.IndexOf('.', dnsServerIpStartIndex);
                    if (firstDotIndex != -1)
                    {
                        searchDomainOrDns = searchDomainOrDnsStr.Substring(firstDotIndex + 1);
                        dnsServerIp = searchDomainOrDnsStr.Substring(dnsServerIpStartIndex, firstDotIndex - dnsServerIpStartIndex);
                        evsatixDnsRewrites.Add(searchDomainOrDnsStr);
                    }
                    else
                    {
                        searchDomainOrDns = string.Empty;
                        Log.Warn("Invalid DNS Search Domain: " + searchDomainOrDnsStr);
                    }
                }
            }
            // Empty means a malformed IPv6 entry that was already logged above.
            if (searchDomainOrDns != string.Empty)
            {
                // A domain part of "default" makes that server a default DNS server rather than a
                // search domain.
                if (searchDomainOrDns == "default" && dnsServerIp != string.Empty)
                {
                    // Special case to "force" default DNS
                    Log.Info("Found special DNS domain .default");
                    Log.Info("Default DNS Server: " + dnsServerIp);
                    SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, dnsServerIp);
                    evsatixDnsServers.Add(dnsServerIp);
                }
                else if (searchDomainOrDns == "nxdomain" && dnsServerIp != string.Empty)
                {
                    // Special case to skip this DNS search domain handling. This will break standard DNS rebind protection (private ranges).
                    Log.Info("Skipping special DNS domain .nxdomain");
                }
                else
                {
                    // Regular DNS Search Domain, matching DNS Server
                    addDnsWithoutWebInspection = true;
                    SdpProxyWrapper.sdp_proxy_add_dns_search_domain(_proxyPtr, searchDomainOrDns);
                    if (dnsServerIp != string.Empty)
                    {
                        Log.Info("DNS Server " + dnsServerIp + " will be used for Domain: " + searchDomainOrDns);
                    }
                    else
                    {
                        Log.Info("DNS Domain " + searchDomainOrDns + " added");
                    }
                }
            }
        }

        // When search domains exist but no default server does, the fallback server is added so
        // other names still resolve; see the reasons below.
        if (evsatixDnsServers.Count == 0 && addDnsWithoutWebInspection && _ip4 != null)
        {
            // Special case to deal with DNS Rebind Protection and google.is, showmypublicip.com and other IP info sites.
            // Google and other sites reverse the IP address in a sub domain before asking for it. This can only be setup for a single IP address. The
            // reverse DNS lookup is fired once, when the webpage resolves the .is address. Solution: return IPv4 for all entries. IPv6 will still be usable.
            Log.Info("No default DNS Server configured. Using fallback DNS Server: " + _dnsPolicyFallbackServer);
            SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, _dnsPolicyFallbackServer);
            evsatixDnsServers.Add(_dnsPolicyFallbackServer);
        }

        string evsatixDnsServersInCommaSepString = string.Join(",", evsatixDnsServers);
        string evsatixDnsRewritesInCommaSepString = string.Join(",", evsatixDnsRewrites);

        // The rewriter gets every default server and every raw "dns.server." entry, each list
        // joined by commas.
        if (haveEvsatixDns)
        {
            SdpProxyWrapper.sdp_proxy_setup_dns_rewriter(_proxyPtr, evsatixDnsServersInCommaSepString, evsatixDnsRewritesInCommaSepString);
        }

        _proxyPacUpdateDisabled = false; // Enable sending pac & proxy settings again, when full redeploy is finished
        // Pushes the PAC URL recorded while updates were disabled, if any.
        ProxyPacUpdated(_currentPacUrl);
        if (!string.IsNullOrEmpty(_vpnDeployment.ProxyAutoConfigUrl))
        {
            Log.Info("Using Proxy Auto Config URL from policy: " + _vpnDeployment.ProxyAutoConfigUrl);
            OsProxyConfig proxyConfig = new OsProxyConfig();
            proxyConfig.IsAutoConfigUrlEnabled = true;
            proxyConfig.AutoConfigUrl = _vpnDeployment.ProxyAutoConfigUrl;
            string enforcePacFileContent = proxyConfig.GetProxyAutoConfigScript();
            Log.Debug("Pac File Content " + enforcePacFileContent);
            // The proxy's current PAC script is only replaced when the policy script actually
            // changed, avoiding a reload on every redeploy.
            if (_enforcePacScript != enforcePacFileContent)
            {
                SdpProxyWrapper.sdp_proxy_update_current_pac_script(_proxyPtr, enforcePacFileContent);
                _enforcePacScript = enforcePacFileContent;
            }
        }
        else
        {
            _enforcePacScript = string.Empty;
        }
    }

    /// <summary>
    /// The old gateway, if any, is unregistered and its tunnel closed before connecting again; -1
    /// marks a site with no registered gateway. Connecting runs on a background thread so a
    /// retrying site never blocks the caller.
    /// </summary>
    public void ReconnectSite(VpnProxySite site)
    {
        if(!_keepConnecting)
        {
            return;
        }
        if (site.ProxySiteId != -1)
        {
            SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, site.ProxySiteId);
            Thread.Sleep(500);
            site.ProxySiteId = -1;
            site.CloseTunnel(true);
            Log.Info("Reconnecting to Site: '" + site.Name + "'");
        }

        Interlocked.Increment(ref _sitesConnecting);
        Thread newThread
           = new Thread(() =>
           {
               this.ConnectSite(site);
               Interlocked.Decrement(ref _sitesConnecting);
           });
        newThread.IsBackground = true;
        newThread.Start();

        // The short pause spaces out thread starts when many sites are connected in a row.
        Thread.Sleep(50);
    }

    private void ConnectSite(VpnProxySite site)
    {
        // The deployment is read once, so a logout that clears it during the call does not cause a
        // null access here; later loops still stop through _keepConnecting.
        VpnDeployment localDeployment = _vpnDeployment;

        if (localDeployment == null)
        {
           Log.Info("Deployment had been aborted. Aborting connection to site " + site.Name);
           return;
        }
        while (_keepConnecting && localDeployment == _vpnDeployment)
        {

            VpnErrorCode err = site.Connect(_p12, _ca);
            if (err == VpnErrorCode.None)
            {
                Log.Info("Site '" + site.Name + "' connected. Registering in SdpProxy");
                // These handles are never freed, so the site and device stay reachable for as long
                // as native code may call back with them.
                GCHandle vpnProxySiteHandle = GCHandle.Alloc(site);
                GCHandle proxyVpnDeviceHandle = GCHandle.Alloc(this);
                site.ProxySiteId = SdpProxyWrapper.sdp_proxy_add_gateway(_proxyPtr,
                                              site.Name ?? "",
                                              site.Ip4 ?? "",
                                              site.Ip6 ?? "",
                                              site.Tunnel,
                                              vpnCtrlCallback,
                                              GCHandle.ToIntPtr(vpnProxySiteHandle),
                                              vpnCloseCallback,
                                              GCHandle.ToIntPtr(proxyVpnDeviceHandle));
                Log.Info("Site '" + site.Name + "' registered in SdpProxy");

                lock (_vpnProxySites)
                {
                    // A logout or a new deployment while this site connected leaves it unregistered.
                    if (localDeployment != _vpnDeployment)
                    {
                        SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, site.ProxySiteId);
                        site.CloseTunnel(false);
                        return;
                    }
                    _vpnProxySites[site.Name] = site;
                }
                Log.Info("Registering routes for '" + site.Name + "'");
                foreach (string route in site.Routes)
                {
                    // Limitation with this DLL. All IPv4 routes are registered first, then all the IPv6 routes.
                    string[] routeParts = route.Split('/');
                    // Routes whose address family has no allocated site address are skipped; an
                    // entry with ':' counts as IPv6.
                    if ((routeParts[0].IndexOf(':') == -1 && site.Ip4 != null) ||
                        (routeParts[0].IndexOf(':') != -1 && site.Ip6 != null))
                    {
                        AddSiteRoute(site.ProxySiteId, route);
                        Log.Debug("Site '" + site.Name + "' Static route: " + route);
                    }
                }
                foreach (string route in site.ExcludedRoutes)
                {
                    // Limitation with this DLL. All IPv4 routes are registered first, then all the IPv6 routes.
                    string[] routeParts = route.Split('/');
                    if ((routeParts[0].IndexOf(':') == -1 && site.Ip4 != null) ||
                        (routeParts[0].IndexOf(':') != -1 && site.Ip6 != null))
                    {
                        AddSiteExcludedRoute(site.ProxySiteId, route);
                        Log.Debug("Site '" + site.Name + "' Excluded route: " + route);
                    }
                }
                foreach (string route in site.DynamicRoutes)
                {
                    // Limitation with this DLL. All IPv4 routes are registered first, then all the IPv6 routes.
                    string[] routeParts = route.Split('/');
                    if ((routeParts[0].IndexOf(':') == -1 && site.Ip4 != null) ||
                        (routeParts[0].IndexOf(':') != -1 && site.Ip6 != null))
                    {
                        AddSiteRoute(site.ProxySiteId, route);
                        Log.Debug("Site '" + site.Name + "' Dynamic route: " + route);
                    }
                }
                break;
            }
            else if (err == VpnErrorCode.BadClientCertificate ||
                     err == VpnErrorCode.BadServerCertificate ||
                     err == VpnErrorCode.BadCACertificate ||
                     err == VpnErrorCode.ServerNameError ||
                     err == VpnErrorCode.CrlMissing ||
                     err == VpnErrorCode.CrlCertRevoked)
            {
                // Certificate or CRL errors cannot be recovered, stop connection attempts
                Log.Warn("Unrecoverable SSL Error while connecting with site. Aborting site connection");
                break;
            }
            else
            {
                // Any other error, retry after a while
                Thread.Sleep(2000);
            }
        }
    }

    /// <summary>
    /// The route must be "address/prefix"; a string without '/' throws IndexOutOfRangeException
    /// when index 1 is read.
    /// </summary>
    public void AddSiteRoute(long siteId, string route)
    {
        if (_proxyPtr != IntPtr.Zero)
        {
            string[] routeParts = route.Split('/');
            Log.Debug($"Adding route {route} through site {siteId}");
            SdpProxyWrapper.sdp_proxy_add_route(_proxyPtr, routeParts[0], routeParts[1], siteId);
        }
    }

    public void AddSiteExcludedRoute(long siteId, string route)
    {
        if (_proxyPtr != IntPtr.Zero)
        {
            string[] routeParts = route.Split('/');
            Log.Debug($"Adding Excluded route {route} through site {siteId}");
            SdpProxyWrapper.sdp_proxy_add_excluded_route(_proxyPtr, routeParts[0], routeParts[1], siteId);
        }
    }

    public void RemoveSiteRoute(long siteId, string route)
    {
        if (_proxyPtr != IntPtr.Zero)
        {
            string[] routeParts = route.Split('/');
            Log.Debug($"Removing route {route} from site {siteId}");
            SdpProxyWrapper.sdp_proxy_del_route(_proxyPtr, routeParts[0], routeParts[1], siteId);
        }
    }

    public void RemoveSiteExcludedRoute(long siteId, string route)
    {
        if (_proxyPtr != IntPtr.Zero)
        {
            string[] routeParts = route.Split('/');
            Log.Debug($"Removing Excluded route {route} from site {siteId}");
            SdpProxyWrapper.sdp_proxy_del_excluded_route(_proxyPtr, routeParts[0], routeParts[1], siteId);
        }
    }

    public event OnProxySiteStatusChangedDelegate OnSiteStatusChanged;
    public event OnProxyControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
    public event OnProxyControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;

    /// <summary>
    /// Blocks in native code until sdp_proxy_stop. A non-zero result throws on a background thread,
    /// which ends the process, and _proxyRunning then stays true.
    /// </summary>
    private void SdpProxyLoop()
    {
        _proxyRunning = true;
        if (_proxyPtr != IntPtr.Zero)
        {
            if (SdpProxyWrapper.sdp_proxy_run(_proxyPtr) != 0)
            {
                throw new ApplicationException("SdpProxy Aborted!");
            }
        }
        _proxyRunning = false;
    }
}
