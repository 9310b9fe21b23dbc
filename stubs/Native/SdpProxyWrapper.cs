using System.Collections.Concurrent;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using Shared.Debug;
using Shared.Ssl;

namespace Shared.Proxy;

/// <summary>
/// Stands in for the native local web proxy library (sdp_proxy_*). It keeps each proxy's
/// configuration in memory, runs until stopped, and reads the tunnel of every added gateway: each
/// control packet (type 0xfa, 4-byte header) goes to the control callback, the end of the tunnel to
/// the close callback. It serves the current PAC script and proxies no HTTP traffic.
/// </summary>
public static class SdpProxyWrapper
{
    public delegate void VpnCtrlCallback(long id, IntPtr buf, int len, IntPtr param);
    public delegate void VpnCloseCallback(long id, IntPtr param);
    public delegate void ProxyLogCallback(string msg, int level);
    public delegate void ProxyErrorCallback(string msg, IntPtr param);
    public delegate void ProxyPacCallback(string pacUrl);

    private const byte ControlType = 0xfa;
    private const int HeaderSize = 4;

    private sealed class ProxyState
    {
        public string ListenHost = "", PacListenHost = "", CurrentPacScript = "", DefaultProxy = "";
        public (ushort First, sbyte Count) ListenPorts, PacListenPorts;
        public ProxyLogCallback? LogCallback;
        public LogLevel LogLevel;
        public ProxyErrorCallback? ErrorCallback;
        public IntPtr ErrorParam;
        public ProxyPacCallback? PacCallback;
        public readonly List<string> NoProxy = new(), DnsServers = new(), SearchDomains = new();
        public (string Servers, string Rewrites) DnsRewriter = ("", "");
        public readonly HashSet<(string Address, string Prefix, long Gateway)> Routes = new(), ExcludedRoutes = new();
        public readonly ConcurrentDictionary<long, (string Name, uint Tunnel)> Gateways = new();
        public readonly ManualResetEventSlim Stopped = new();
        public long LastGateway;
    }

    public static IntPtr sdp_proxy_new() => GCHandle.ToIntPtr(GCHandle.Alloc(new ProxyState()));

    public static int sdp_proxy_run(IntPtr p)
    {
        var s = State(p);
        Emit(s, LogLevel.Info, $"proxy set for {s.ListenHost}:{s.ListenPorts.First} (+{s.ListenPorts.Count}), PAC {s.PacListenHost}:{s.PacListenPorts.First}");
        using var pac = ServePac(s);
        s.Stopped.Wait();
        return 0;
    }

    /// <summary>Serves the current PAC script on the first free port of the PAC range and hands its URL to the PAC callback.</summary>
    private static HttpListener? ServePac(ProxyState s)
    {
        for (var port = s.PacListenPorts.First; port < s.PacListenPorts.First + s.PacListenPorts.Count; port++)
        {
            var url = $"http://{s.PacListenHost}:{port}/sdp_proxy_pac_{port}/";
            var listener = new HttpListener { Prefixes = { url } };
            try
            {
                listener.Start();
            }
            catch (HttpListenerException)
            {
                continue;
            }
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    var context = await listener.GetContextAsync();
                    context.Response.ContentType = "application/x-ns-proxy-autoconfig";
                    await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(s.CurrentPacScript));
                    context.Response.Close();
                }
            });
            s.PacCallback?.Invoke(url);
            return listener;
        }
        Emit(s, LogLevel.Warn, "no free PAC port");
        return null;
    }

    public static void sdp_proxy_stop(IntPtr p) => State(p).Stopped.Set();

    public static void sdp_proxy_free(IntPtr p)
    {
        State(p).Gateways.Clear();
        GCHandle.FromIntPtr(p).Free();
    }

    /// <summary>Drops the gateways (closing their tunnels), routes and DNS settings of the previous deployment.</summary>
    public static void sdp_proxy_reset(IntPtr p) => Change(p, s =>
    {
        foreach (var id in s.Gateways.Keys)
        {
            if (s.Gateways.TryRemove(id, out var gateway))
            {
                SslWrapper.shim_disconnect(gateway.Tunnel);
            }
        }
        s.Routes.Clear();
        s.ExcludedRoutes.Clear();
        s.DnsServers.Clear();
        s.SearchDomains.Clear();
        s.DnsRewriter = ("", "");
    });

    public static void sdp_proxy_set_listen_host(IntPtr p, string host) => Change(p, s => s.ListenHost = host);
    public static void sdp_proxy_set_pac_listen_host(IntPtr p, string host) => Change(p, s => s.PacListenHost = host);
    public static void sdp_proxy_set_listen_port_range(IntPtr p, ushort port, sbyte count) => Change(p, s => s.ListenPorts = (port, count));
    public static void sdp_proxy_set_pac_listen_port_range(IntPtr p, ushort port, sbyte count) => Change(p, s => s.PacListenPorts = (port, count));

    public static void sdp_proxy_set_logcallback(IntPtr p, ProxyLogCallback callback, int level) =>
        Change(p, s => (s.LogCallback, s.LogLevel) = (callback, (LogLevel)level));

    public static void sdp_proxy_set_errorcallback(IntPtr p, ProxyErrorCallback callback, IntPtr param) =>
        Change(p, s => (s.ErrorCallback, s.ErrorParam) = (callback, param));

    public static void sdp_proxy_set_paccallback(IntPtr p, ProxyPacCallback callback) => Change(p, s => s.PacCallback = callback);
    public static void sdp_proxy_set_current_pac_script(IntPtr p, string script) => Change(p, s => s.CurrentPacScript = script);
    public static void sdp_proxy_update_current_pac_script(IntPtr p, string script) => Change(p, s => s.CurrentPacScript = script);
    public static void sdp_proxy_set_default_proxy(IntPtr p, string hostAndPort) => Change(p, s => s.DefaultProxy = hostAndPort);
    public static void sdp_proxy_add_noproxy_regexp(IntPtr p, string regexp) => Change(p, s => s.NoProxy.Add(regexp));

    /// <summary>Registers a connected tunnel and starts reading it; returns the gateway id.</summary>
    public static long sdp_proxy_add_gateway(IntPtr p, string name, string ip4, string ip6, uint tunnel,
                                             VpnCtrlCallback ctrlCallback, IntPtr ctrlParam,
                                             VpnCloseCallback closeCallback, IntPtr closeParam)
    {
        var s = State(p);
        var id = Interlocked.Increment(ref s.LastGateway);
        s.Gateways[id] = (name, tunnel);
        Emit(s, LogLevel.Info, $"gateway {id} '{name}' ({ip4} {ip6}) on tunnel {tunnel}");
        new Thread(() => ReadTunnel(s, id, tunnel, ctrlCallback, ctrlParam, closeCallback, closeParam))
        {
            IsBackground = true,
            Name = $"tunnel {tunnel}"
        }.Start();
        return id;
    }

    /// <summary>Unregisters a gateway and its routes; its tunnel is read no further and its end not reported.</summary>
    public static void sdp_proxy_del_gateway(IntPtr p, long id) => Change(p, s =>
    {
        s.Gateways.TryRemove(id, out _);
        s.Routes.RemoveWhere(r => r.Gateway == id);
        s.ExcludedRoutes.RemoveWhere(r => r.Gateway == id);
    });

    public static void sdp_proxy_add_route(IntPtr p, string address, string prefix, long id) => Change(p, s => AddRoute(s, s.Routes, address, prefix, id));
    public static void sdp_proxy_add_excluded_route(IntPtr p, string address, string prefix, long id) => Change(p, s => AddRoute(s, s.ExcludedRoutes, address, prefix, id));
    public static void sdp_proxy_del_route(IntPtr p, string address, string prefix, long id) => Change(p, s => s.Routes.Remove((address, prefix, id)));
    public static void sdp_proxy_del_excluded_route(IntPtr p, string address, string prefix, long id) => Change(p, s => s.ExcludedRoutes.Remove((address, prefix, id)));

    public static void sdp_proxy_add_dns_server(IntPtr p, string server) => Change(p, s => s.DnsServers.Add(server));
    public static void sdp_proxy_add_dns_search_domain(IntPtr p, string domain) => Change(p, s => s.SearchDomains.Add(domain));

    /// <summary>Both lists are comma separated: the default servers and the raw "dns.server." entries.</summary>
    public static void sdp_proxy_setup_dns_rewriter(IntPtr p, string servers, string rewrites) => Change(p, s => s.DnsRewriter = (servers, rewrites));

    private static ProxyState State(IntPtr p) => (ProxyState)GCHandle.FromIntPtr(p).Target!;

    private static void Change(IntPtr p, Action<ProxyState> change)
    {
        var s = State(p);
        lock (s)
        {
            change(s);
        }
    }

    private static void AddRoute(ProxyState s, HashSet<(string, string, long)> routes, string address, string prefix, long id)
    {
        if (s.Gateways.ContainsKey(id))
        {
            routes.Add((address, prefix, id));
        }
        else
        {
            Emit(s, LogLevel.Warn, $"route {address}/{prefix} for unknown gateway {id} ignored");
        }
    }

    private static void ReadTunnel(ProxyState s, long id, uint tunnel, VpnCtrlCallback ctrlCallback, IntPtr ctrlParam,
                                   VpnCloseCallback closeCallback, IntPtr closeParam)
    {
        var header = new byte[HeaderSize];
        while (s.Gateways.ContainsKey(id) && SslWrapper.shim_read(tunnel, header, 0, HeaderSize) == HeaderSize)
        {
            var packet = new byte[HeaderSize + (header[2] << 8 | header[3])];
            header.CopyTo(packet, 0);
            if (SslWrapper.shim_read(tunnel, packet, HeaderSize, packet.Length - HeaderSize) != packet.Length - HeaderSize)
            {
                break;
            }
            if (packet[0] != ControlType || !s.Gateways.ContainsKey(id))
            {
                continue;
            }
            var buffer = Marshal.AllocHGlobal(packet.Length);
            try
            {
                Marshal.Copy(packet, 0, buffer, packet.Length);
                ctrlCallback(id, buffer, packet.Length, ctrlParam);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        if (s.Gateways.TryRemove(id, out var gateway))
        {
            s.ErrorCallback?.Invoke($"tunnel of gateway {id} '{gateway.Name}' closed", s.ErrorParam);
            closeCallback(id, closeParam);
        }
    }

    private static void Emit(ProxyState s, LogLevel level, string message)
    {
        if (level >= s.LogLevel)
        {
            s.LogCallback?.Invoke(message, (int)level);
        }
    }
}
