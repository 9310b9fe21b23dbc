/*
 * Represents one VPN site on the proxy side. It keeps the site's configuration, picks a gateway,
 * opens a tunnel through SslWrapper and exchanges control messages over it. Connect must run
 * first, because HandleControlPacket and SendTo use the gateway it chose and the tunnel handle it
 * stored. Incoming control packets are dispatched by subtype. Fragments are reassembled into one
 * buffer and fed back through the same handler, route lists are diffed against the previous
 * message and pushed to the ProxyVpnDevice, and app-health reports can trigger a reconnect that
 * steers PickGateway toward a healthier gateway. SendTo builds outgoing JSON-RPC frames,
 * compressing large messages and splitting ones too long for the 16-bit length field into
 * fragments.
 */
using Shared.Client.Spa;
using Shared.Debug;
using Shared.Extensions;
using Shared.Ssl;
using Shared.Utility;
using Shared.Utility.Version;
using Shared.Vpn;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Serialization;

namespace Shared.Proxy
{
    public class VpnProxySite
    {
        /// <summary>
        /// Native tunnel handle from shim_connect, where 0 means no tunnel is open. Both the
        /// failed-connect path and CloseTunnel reset it to 0.
        /// </summary>
        private uint _tunnel;

#pragma warning disable IDE0044
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ProxyVpnDevice _vpnDevice = null!;
#pragma warning restore IDE0044

        /// <summary>
        /// Gateway chosen by the last Connect. AppHealth messages update its health counters and
        /// CheckAppHealth compares against it, so Connect must have run before any control packet
        /// arrives.
        /// </summary>
        private Vpn.VpnGateway _currentVpnGateway = null!;
        private const string _debugName = "VPN Proxy Site";
        /// <summary>
        /// Holds the gateway hostname when it had to be resolved, or an empty string when the
        /// gateway was given as an IP literal.
        /// </summary>
        private string _currentHost = null!;
        private string _currentIP = null!;
        /// <summary>
        /// Set when the gateway reports its rules in place and cleared by CloseTunnel.
        /// </summary>
        private bool _tunnelRulesReady;

        /// <summary>
        /// Every control message starts with a 4-byte header: type byte, subtype byte, then the
        /// payload length as a big-endian 16-bit value. JSON-RPC and route payloads begin with one
        /// compression byte. Fragments carry a 6-byte header of inner subtype, compression byte and
        /// a 32-bit count of bytes still to follow.
        /// </summary>
        private const int CTRL_MSG_HDR_SIZE = 4;
        private const int CTRL_COMPRESSION_HDR_SIZE = 1;
        private const int CTRL_FRAGMENT_HDR_SIZE = 6;

        /// <summary>
        /// Only used in SendTo, to reject oversized messages on DTLS gateways.
        /// </summary>
        private const int TLS_RECORD_SIZE = 16384;
        /// <summary>
        /// Largest data chunk per fragment, sized so that the chunk plus the 6-byte fragment header
        /// still fits the 16-bit length field: 65529 + 6 = 65535.
        /// </summary>
        private const int MAX_FRAGMENT_DATA_LEN = 65535 - CTRL_FRAGMENT_HDR_SIZE;
        // complete fragment TLS record, with header and type:
        private const int MAX_PACKET_SIZE = MAX_FRAGMENT_DATA_LEN + CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE;

        /// <summary>
        /// Type byte of every control message; the subtypes below go in the second byte.
        /// </summary>
        private const byte VpnTypeCtrl = 0xfa;
        private const byte VpnSubTypeReady = 0;
        private const byte VpnSubTypeStatistics = 1;
        private const byte VpnSubTypePing = 2;
        private const byte VpnSubTypePong = 3;
        private const byte VpnSubTypeRulesInPlace = 4;
        private const byte VpnSubTypeRoutes = 5;
        private const byte VpnSubTypeIpStates = 6;
        private const byte VpnSubTypeJsonRpc = 7;
        private const byte VpnSubTypeFragment = 8;
        private const byte VpnSubTypeAppHealth = 9;
        private const byte VpnSubTypeExcludedRoutes = 10;
        /// <summary>
        /// Values of the compression byte; on receive, only these two are accepted.
        /// </summary>
        private const byte Uncompressed = 0;
        private const byte ZlibCompression = 2;
        /// <summary>
        /// Address family bytes that open each route entry.
        /// </summary>
        private const byte IpRouteInet4 = 4;
        private const byte IpRouteInet6 = 6;

        /// <summary>
        /// Reassembly state for a fragmented control message. fragmentPacketPos counts data bytes
        /// copied so far and is 0 when no message is in progress. fragmentTotalLength is the data
        /// length announced by the first fragment, and the subtype and compression stored here must
        /// match on every later fragment.
        /// </summary>
        private byte[]? fragmentPacket;
        private uint fragmentPacketPos;
        private uint fragmentTotalLength;
        private byte fragmentSubtype;
        private byte fragmentCompression;

        /// <summary>
        /// Routes learned from the last ROUTES and EXCLUDED ROUTES messages; each new message
        /// replaces its list.
        /// </summary>
        private List<string> _dynamicRoutes;
        private List<string> _dynamicExcludedRoutes;

        /// <summary>
        /// Copies the site configuration, starts the dynamic route lists empty and sets ProxySiteId
        /// to -1. Routes, Gateways and ExcludedRoutes refer to the same list objects as site, so
        /// gateway state changed here is visible through both.
        /// </summary>
        public VpnProxySite(VpnSite site, ProxyVpnDevice vpn)
        {
            _vpnDevice = vpn;
            _tunnel = 0;
            _tunnelRulesReady = false;
            fragmentPacketPos = 0;
            fragmentTotalLength = 0;
            fragmentSubtype = 0;
            fragmentCompression = 0;
            _dynamicRoutes = new List<string>();
            _dynamicExcludedRoutes = new List<string>();

            Name = site.Name;
            Ip4 = site.Ip4;
            Ip6 = site.Ip6;
            Routes = site.Routes;
            Gateways = site.Gateways;
            ExcludedRoutes = site.ExcludedRoutes;
            SpaConfigWithMode = site.SpaConfigWithMode;
            EntitlementBasedRouting = site.EntitlementBasedRouting;
            ProxySiteId = -1;
        }

        /// <summary>
        /// Returns the current list object. Each routes message replaces it rather than changing it
        /// in place, so a reference held by a caller stops tracking later updates.
        /// </summary>
        public List<string> DynamicRoutes => _dynamicRoutes;
        public List<string> DynamicExcludedRoutes => _dynamicExcludedRoutes;

        [JsonPropertyName("Name")] public string Name { get; set; }
        /// <summary>
        /// Omitted from JSON when null. A null Ip4 or Ip6 also makes route parsing drop all routes
        /// of that family.
        /// </summary>
        [JsonPropertyName("Ip4"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public string? Ip4 { get; set; }
        [JsonPropertyName("Ip6"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public string? Ip6 { get; set; }
        [JsonPropertyName("Routes")] public List<string> Routes { get; set; }
        [JsonPropertyName("Gateways")] public List<VpnGateway> Gateways { get; set; }
        [JsonPropertyName("ExcludedRoutes")] public List<string>? ExcludedRoutes { get; set; }
        [JsonPropertyName("SpaConfigWithMode")] public SpaConfigWithMode? SpaConfigWithMode { get; set; }
        [JsonPropertyName("EntitlementBasedRouting")] public bool EntitlementBasedRouting { get; set; }
        [JsonPropertyName("ProxySiteId")] public long ProxySiteId { get; set; }

        public uint Tunnel => _tunnel;

        /// <summary>
        /// Resolves a gateway hostname to one address picked at random from the DNS answer. An IP
        /// literal is returned unchanged, which Connect relies on to tell literals from names.
        /// Socket and IO failures are logged and yield an empty string. An AggregateException is
        /// swallowed only when every inner exception is a SocketException; otherwise Handle
        /// rethrows the remaining ones.
        /// </summary>
        private string Lookup(string host)
        {
            // If the URI is an IP skip DNS resolution and return the same IP address.
            if (IPAddress.TryParse(host, out _))
            {
                return host;
            }

            string ipAddress;
            try
            {
                DNSLookup.Resolve(host, 10, out IPHostEntry ipEntry);

                var random = new Random();
                ipAddress = ipEntry.AddressList[random.Next(0, ipEntry.AddressList.Length)].ToString();
            }
            catch (SocketException e)
            {
                SslWrapper.shim_log_device($"lookup of {host} failed: {e.Message}");
                ipAddress = "";
            }
            catch (AggregateException ae)
            {
                ae.Handle(e =>
                {
                    if (e is SocketException)
                    {
                        SslWrapper.shim_log_device($"lookup of {host} failed: {e.Message}");
                        return true;
                    }

                    return false;
                });
                ipAddress = "";
            }
            catch (IOException e)
            {
                SslWrapper.shim_log_device($"lookup of {host} failed: {e.Message}");
                ipAddress = "";
            }

            return ipAddress;
        }

        /// <summary>
        /// Chooses the gateway to connect to. Eligible gateways are those not marked dead within
        /// the last 30 seconds whose unhealthy-app count equals the lowest in the list, and one of
        /// them is drawn at random, weighted by Weight. If none is eligible, or their weights sum
        /// to zero, the fallbacks below apply in order.
        /// </summary>
        private Vpn.VpnGateway PickGateway()
        {
            // Lowest unhealthy count across all gateways, dead or not. A gateway with a higher
            // count is skipped even when it is the only live one.
            var minError = Gateways.Min(gw => gw.AppsUnhealthy);
            var totalWeight = 0;

            foreach (var gw in Gateways)
            {
                // A DeadAt of DateTime.MinValue gives a huge elapsed time, so gateways that never
                // failed pass the 30-second test.
                if (DateTime.Now.Subtract(gw.DeadAt).TotalSeconds < 30.0 || gw.AppsUnhealthy > minError)
                {
                    continue;
                }
                totalWeight += gw.Weight;
            }

            if (totalWeight > 0)
            {
                var random = new Random();
                // Example: weights 1 and 3 give a total of 4. Index 0 picks the first gateway and
                // 1 to 3 pick the second, because the running sum must exceed the index.
                var index = random.Next(0, totalWeight);
                totalWeight = 0;

                foreach (var gw in Gateways)
                {
                    if (DateTime.Now.Subtract(gw.DeadAt).TotalSeconds < 30.0 || gw.AppsUnhealthy > minError)
                    {
                        continue;
                    }

                    totalWeight += gw.Weight;
                    if (totalWeight > index)
                    {
                        return gw;
                    }
                }
            }

            // Fallback 1: the first gateway never marked dead, regardless of its weight or health
            // counts.
            foreach (var gw in Gateways)
            {
                if (gw.DeadAt == DateTime.MinValue)
                {
                    return gw;
                }
            }

            // Fallback 2, when some gateway reports no unhealthy apps: the gateway that failed
            // longest ago, keeping the earlier one on equal DeadAt. Fallback 3: the gateway with
            // the fewest unhealthy apps, again keeping the earlier one on ties.
            if (minError == 0)
            {
                return Gateways.Aggregate((VpnGateway?)null,
                        (best, next) =>
                            best == null
                            || best.DeadAt > next.DeadAt
                                ? next
                                : best,
                        best => best)!;
            }

            return Gateways.Aggregate((VpnGateway?)null,
                    (best, next) =>
                        best == null
                        || best.AppsUnhealthy > next.AppsUnhealthy
                            ? next
                            : best,
                    best => best)!;
        }

        /// <summary>
        /// Picks a gateway, clears its health counters and dead mark, resolves it and opens the
        /// tunnel, then returns the driver's error code (None on success). The gateway left behind
        /// keeps its counters, so a high unhealthy count keeps it out of the weighted pick until
        /// CheckAppHealth clears it after 600 seconds.
        /// </summary>
        public VpnErrorCode Connect(string? p12, string? ca)
        {
            _currentVpnGateway = PickGateway();
            _currentVpnGateway.AppsTotal = 0;
            _currentVpnGateway.AppsUnhealthy = 0;
            _currentVpnGateway.AppsHealthTime = DateTime.MinValue;
            _currentVpnGateway.DeadAt = DateTime.MinValue;
            _currentIP = Lookup(_currentVpnGateway.Hostname);

            // The hostname is passed only when it differs from the resolved address. For an IP
            // literal Lookup returns the same string, so host is empty. A failed lookup returns an
            // empty IP, which differs from the name, so the name is still passed.
            _currentHost = _currentIP != _currentVpnGateway.Hostname ? _currentVpnGateway.Hostname : "";

            Log.Info(LogExtensions.CreateCallerLog(_debugName, $"Connecting to Site '{Name}' using {_currentHost}:{_currentVpnGateway.Port} ({_currentIP}) with {_currentVpnGateway.Protocol}."));

            // Protocol selects DTLS or QUIC by exact, case-sensitive match, and any other value
            // leaves both flags false. The SPA mode is passed lowercased, and all three SPA values
            // are null when the site has no SPA config.
            _tunnel = SslWrapper.shim_connect(
                               Name,
                               _currentHost,
                               _currentIP,
                               _currentVpnGateway.Port,
                               30,
                               true,
                               _currentVpnGateway.Protocol.Equals("dtls"),
                               _currentVpnGateway.Protocol.Equals("quic"),
                               p12,
                               ca,
                               SpaConfigWithMode?.Mode.ToLower(),
                               SpaConfigWithMode?.Name,
                               SpaConfigWithMode?.Key,
                               null,
                               ApplicationVersion.Current().Version,
                               out VpnDriverError error);

            // No handle, or a handle together with an error code, both count as failure. The
            // gateway is marked dead so PickGateway skips it for 30 seconds, and a handle that did
            // open is released.
            if (_tunnel == 0 || error.VpnErrorCode != VpnErrorCode.None)
            {
                _currentVpnGateway.DeadAt = DateTime.Now;
                _vpnDevice.SetSiteStatus(Name, null, null, null, VpnSiteStatus.Down, error.VpnErrorCode);

                Log.Info(LogExtensions.CreateCallerLog(_debugName, $"Connection to {_currentHost} ({_currentIP}) failed: {error.ToLogString()}"));
                if (_tunnel != 0)
                {
                    _ = SslWrapper.shim_disconnect(_tunnel);
                    _tunnel = 0;
                }
            }
            else
            {
                _vpnDevice.SetSiteStatus(Name, _currentVpnGateway.Id, _currentHost, _currentIP, VpnSiteStatus.Connected, VpnErrorCode.None);
                Log.Info(LogExtensions.CreateCallerLog(_debugName, $"Connection opened with {_currentHost} ({_currentIP})"));
            }

            return error.VpnErrorCode;
        }

        /// <summary>
        /// Only writes a log entry when a tunnel is open; it does not close the tunnel, which is
        /// CloseTunnel's job.
        /// </summary>
        public void Logout()
        {
            if (_tunnel != 0)
            {
                Log.Info(LogExtensions.CreateCallerLog(_debugName, $"Logging out from Site '{Name}'"));
            }
        }

        /// <summary>
        /// Reports the site Down unless sendStatus is false, and clears the rules-ready flag even
        /// when no tunnel is open.
        /// </summary>
        public void CloseTunnel(bool sendStatus = true)
        {
            if (sendStatus)
            {
                _vpnDevice.SetSiteStatus(Name, null, null, null, VpnSiteStatus.Down, VpnErrorCode.None);
            }

            _tunnelRulesReady = false;

            if (_tunnel == 0)
            {
                return;
            }

            Log.Info(LogExtensions.CreateCallerLog(_debugName, $"Closing VpnTunnel from Site '{Name}'"));

            // The handle is copied and the field zeroed before shim_disconnect, so Tunnel reads 0
            // from here on and a repeated call returns early instead of disconnecting the same
            // handle twice.
            var t = _tunnel;
            _tunnel = 0;

            _ = SslWrapper.shim_disconnect(t);
        }

        /// <summary>
        /// Rejects addresses that cannot be a usable route target, using the ranges noted on each
        /// line. Expects a 4-byte array in network order.
        /// </summary>
        private static bool IsIP4Routeable(byte[] addr)
        {
            return addr[0] != 0   // 0.0.0.0/8
                   && addr[0] != 127 // 127.0.0.0/8
                   && (addr[0] != 255 || addr[1] != 255 || addr[2] != 255 || addr[3] != 255) // 255.255.255.255/32
                   && (addr[0] & 0xf0) != 224 // 224.0.0.0/4
                   && !(addr[0] == 169 && addr[1] == 254); // 169.254.0.0/16
        }

        /// <summary>
        /// Accepts a 16-byte address unless it is multicast (first byte ff), link-local
        /// (fe80::/10), starts with bytes 20 01 or 20 02, or is the unspecified address :: or
        /// loopback ::1.
        /// </summary>
        private static bool IsIP6Routeable(byte[] addr)
        {

            if ((addr[0] != 0xff) 
                    && !(addr[0] == 0xfe && ((addr[1] & 0xc0) == 0x80))
                    && !(addr[0] == 0x20 && (addr[1] == 0x01 || addr[1] == 0x02)))
            {
                 /* We do not do anything with AnyCast addresses - ff05:215:5555::1215 or site-local anymore
                  * 00000000.. =  ::1 or :: has been returned.
                  */
                int i;
                // Finds the first nonzero byte. i reaching 16 means the address is ::, and i of 15
                // with a last byte of 1 means ::1.
                for (i = 0; i < 16; i++)
                {
                    if (addr[i] != 0)
                    {
                        break;
                    }
                }

                if (i != 16 && !(i == 15 && addr[15] == 1))
                {
                    return true;
                }
            }

           return false;
        }

        /// <summary>
        /// Dispatches one control message by the subtype in packet[1]; plen is the payload length
        /// after the 4-byte header. With checkHeader set, the big-endian length in bytes 2-3 must
        /// equal len minus 4, or the packet is dropped. Without it the length is taken from len,
        /// which lets the reassembled fragment buffer, whose length bytes are zero, use the same
        /// path.
        /// </summary>
        public void HandleControlPacket(byte[] packet, int len, bool checkHeader = false)
        {
            if (len < CTRL_MSG_HDR_SIZE)
            {
                return;
            }

            int plen;
            if (checkHeader)
            {
                // Example: bytes 01 2C give 300, so len must be 304.
                plen = packet[2] * 256 + packet[3];
                if (CTRL_MSG_HDR_SIZE + plen != len)
                {
                    Log.Info(LogExtensions.CreateCallerLog(_debugName, "Invalid control packet."));
                    return;
                }
            }
            else
            {
                plen = len - CTRL_MSG_HDR_SIZE;
            }

            switch (packet[1])
            {
                case VpnSubTypeReady:
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, "READY"));
                    _vpnDevice.SetSiteStatus(Name, _currentVpnGateway.Id, _currentHost, _currentIP, VpnSiteStatus.Up, VpnErrorCode.None);
                    break;

                case VpnSubTypeIpStates:
                    break;

                case VpnSubTypePing:
                    {
                        Log.Debug(LogExtensions.CreateCallerLog(_debugName, "PING"));
                        // The ping is answered by echoing the same buffer, all len bytes, with
                        // only the subtype changed to PONG.
                        packet[1] = VpnSubTypePong;
                        _ = SslWrapper.shim_write(_tunnel, packet, len);
                        Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Sent PONG back"));
                    }
                    break;

                case VpnSubTypePong:
                    {
                        Log.Debug(LogExtensions.CreateCallerLog(_debugName, "PONG"));
                    }
                    break;

                case VpnSubTypeRulesInPlace:
                    {
                        Log.Debug(LogExtensions.CreateCallerLog(_debugName, "RULES"));
                        if (!_tunnelRulesReady)
                        {
                            _tunnelRulesReady = true;
                        }
                    }
                    break;

                case VpnSubTypeJsonRpc:
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, "JSONRPC"));
                    // plen includes the compression byte, so a value below 2 means there is no
                    // JSON text.
                    if (plen < 2)
                    {
                        Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Empty JSONRPC Packet."));
                    }
                    else
                    {
                        var c = packet[4];
                        Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Compression '{c}'"));
                        var data = packet;
                        var dpos = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE;
                        // Drops the compression byte from the count, so plen becomes the text
                        // length starting at dpos.
                        plen--;

                        if (c == Uncompressed)
                        {
                            // do nothing
                        }
                        else if (c == ZlibCompression)
                        {
                            Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Got compressed SendTo"));

                            // The output buffer is 64 times the compressed size, e.g. 200
                            // compressed bytes get 12800. shim_unpack returns the unpacked length,
                            // and a negative result drops the message.
                            var unpacked = new byte[plen * 64];

                            plen = SslWrapper.shim_unpack(c, data, dpos, plen, unpacked, unpacked.Length);

                            if (plen < 0)
                            {
                                Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Failed to unpack SendTo"));
                                break;
                            }

                            data = unpacked;
                            dpos = 0;
                        }
                        else
                        {
                            Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Unsupported compression type"));
                            break;
                        }

                        _vpnDevice.SendTo(Name, Encoding.UTF8.GetString(data, dpos, plen));
                    }
                    break;

                case VpnSubTypeRoutes:
                case VpnSubTypeExcludedRoutes:
                    {
                        Log.Debug(LogExtensions.CreateCallerLog(_debugName, "ROUTES"));

                        // Route messages are ignored entirely unless the site uses
                        // entitlement-based routing.
                        if (!EntitlementBasedRouting)
                        {
                            break;
                        }

                        // An empty payload is treated as uncompressed with no entries. It reaches
                        // UpdateDynamicRoutes with an empty list, which withdraws every dynamic
                        // route not also in Routes.
                        var c = plen > 0 ? packet[4] : Uncompressed;
                        Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Compression '{c}'"));
                        var data = packet;
                        var dpos = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE;
                        var dlen = plen > 0 ? plen - 1 : 0;

                        if (c == Uncompressed)
                        {
                            // do nothing
                        }
                        else if (c == ZlibCompression)
                        {
                            Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Got compressed routes"));

                            var unpacked = new byte[dlen * 64];

                            dlen = SslWrapper.shim_unpack(c, data, dpos, dlen, unpacked, unpacked.Length);

                            if (dlen < 0)
                            {
                                Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Failed to unpack routes"));
                                break;
                            }

                            data = unpacked;
                            dpos = 0;
                        }
                        else
                        {
                            Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Unsupported compression type"));
                            break;
                        }

                        var routes = new List<string>();
                        var data_end = dlen + dpos;

                        while (dpos < data_end)
                        {
                            if (dpos + 2 > data_end)
                            {
                                Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Short route data in ROUTES message, {dpos}/{data_end}"));
                                break;
                            }

                            var af = data[dpos];
                            var suff = data[dpos + 1];
                            dpos += 2;

                            string? newroute = null;

                            // A prefix above 32 for IPv4, or above 128 for IPv6, is handled like
                            // an unknown family and ends parsing.
                            if (af == IpRouteInet4 && suff < 33)
                            {
                                if (dpos + 4 > data_end)
                                {
                                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Short IPv4 route data in ROUTES message, {dpos}/{data_end}"));
                                    break;
                                }

                                var addr = new byte[4];
                                Array.Copy(data, dpos, addr, 0, 4);

                                // The entry is consumed but not kept when the site has no IPv4
                                // address, the prefix is 0 or the address is not routable; parsing
                                // then continues with the next entry.
                                if (Ip4 != null && suff > 0 && IsIP4Routeable(addr))
                                {
                                    newroute = new IPAddress(addr).ToString() + "/" + suff.ToString();
                                }

                                dpos += 4;
                            }
                            else if (af == IpRouteInet6 && suff < 129)
                            {
                                if (dpos + 16 > data_end)
                                {
                                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Short IPv6 route data in ROUTES message, {dpos}/{data_end}"));
                                    break;
                                }

                                var addr = new byte[16];
                                Array.Copy(data, dpos, addr, 0, 16);

                                if (Ip6 != null && suff > 0 && IsIP6Routeable(addr))
                                {
                                    newroute = new IPAddress(addr).ToString() + "/" + suff.ToString();
                                }

                                dpos += 16;
                            }
                            else
                            {
                                Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Got illegal address family"));
                                break;
                            }

                            if (newroute != null)
                            {
                                // A route repeated within one message is kept once.
                                if (!routes.Exists(x => x.Equals(newroute)))
                                {
                                    routes.Add(newroute);
                                    Log.Debug("Got dynamic route: " + newroute);
                                }
                            }
                        }

                        // packet[1] selects which list the message updates. For a reassembled
                        // message it holds the subtype carried by the fragments.
                        UpdateDynamicRoutes(routes, packet[1] == VpnSubTypeExcludedRoutes);
                    }
                    break;

                // Reassembles a message split by the sender. The fragment payload is the inner
                // subtype, the compression byte, a big-endian 32-bit count of bytes that follow
                // this fragment, then the data. remaining is this fragment's data plus that count,
                // i.e. the bytes still due from here on.
                case VpnSubTypeFragment:
                    {
                        if (plen <= CTRL_FRAGMENT_HDR_SIZE)
                        {
                            Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Too short fragment"));
                            fragmentPacketPos = 0;
                            fragmentPacket = null;
                            break;
                        }

                        var off = CTRL_MSG_HDR_SIZE + 2;

                        // 4 bytes total length
                        var total = GetUInt32(packet, off);
                        off += 4;

                        var fragl = (uint)(plen - CTRL_FRAGMENT_HDR_SIZE);
                        // Example: a 100000-byte message sent in chunks of 65529 announces 34471
                        // in the first fragment, so remaining is 100000 there. The second fragment
                        // announces 0, so remaining is 34471, which must equal 100000 minus the
                        // 65529 already held.
                        var remaining = (ulong)total + fragl;

                        if (fragmentPacketPos == 0)
                        {
                            // first fragment
                            if (remaining > (ulong)(Array.MaxLength - CTRL_MSG_HDR_SIZE - CTRL_COMPRESSION_HDR_SIZE))
                            {
                                Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Too large fragmented packet"));
                                fragmentPacket = null;
                                break;
                            }

                            fragmentSubtype = packet[CTRL_MSG_HDR_SIZE];
                            fragmentCompression = packet[CTRL_MSG_HDR_SIZE + 1];
                            fragmentTotalLength = (uint)remaining;

                            // the buffer grows with the fragments actually received
                            fragmentPacket = new byte[CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + (int)fragl];
                        }
                        else
                        {
                            // A changed subtype or compression byte, or a remaining count that
                            // does not match what is still missing, abandons the whole message.
                            // The next fragment is then taken as a new first fragment.
                            if (packet[CTRL_MSG_HDR_SIZE] !=
                                    fragmentSubtype ||
                                    packet[CTRL_MSG_HDR_SIZE + 1] !=
                                    fragmentCompression
                                    || fragmentTotalLength - fragmentPacketPos != remaining)
                            {
                                Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Out of order fragment"));
                                fragmentPacketPos = 0;
                                fragmentPacket = null;
                                break;
                            }

                            Array.Resize(ref fragmentPacket, (int)(CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + fragmentPacketPos + fragl));
                        }

                        // Data goes after 5 reserved bytes, where the header and compression byte
                        // are written once the message is complete.
                        Array.Copy(packet, off, fragmentPacket!, (int)(CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + fragmentPacketPos), (int)fragl);

                        fragmentPacketPos += fragl;

                        if (fragmentPacketPos == fragmentTotalLength)
                        {
                            // The rebuilt header is the type byte, the subtype at index 1, two
                            // zero length bytes, then the compression byte. The length bytes are
                            // never read, because the recursive call passes checkHeader false and
                            // gives len as 5 plus the data length.
                            fragmentPacket![0] = VpnTypeCtrl;
                            fragmentPacket[CTRL_COMPRESSION_HDR_SIZE] = fragmentSubtype;

                            fragmentPacket[2] = fragmentPacket[3] = 0;

                            fragmentPacket[4] = fragmentCompression;

                            HandleControlPacket(fragmentPacket, (int)(CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + fragmentTotalLength), checkHeader: false);
                            // State is cleared only after the recursive call returns, so a
                            // completed message leaves no partial reassembly behind.
                            fragmentPacketPos = 0;
                            fragmentPacket = null;
                        }
                    }
                    break;

                case VpnSubTypeStatistics:
                    break;

                case VpnSubTypeAppHealth:
                    // App health is only tracked when there is another gateway to switch to.
                    if (Gateways.Count > 1)
                    {
                        // Packet type (VpnSubTypeAppHealth) + 8 bytes
                        if (plen == 9)
                        {
                            // The payload is one byte at offset 4 followed by two big-endian
                            // 32-bit counts: total apps at offset 5 and unhealthy apps at offset
                            // 9.
                            _currentVpnGateway.AppsTotal = GetUInt32(packet, 5);
                            _currentVpnGateway.AppsUnhealthy = GetUInt32(packet, 9);
                            _currentVpnGateway.AppsHealthTime = DateTime.Now;

                            Log.Info(LogExtensions.CreateCallerLog(_debugName, $"[{_currentVpnGateway.Id}] Got AppHealth {_currentVpnGateway.AppsUnhealthy}/{_currentVpnGateway.AppsTotal}"));

                            // A false result asks the device to reconnect this site. A later
                            // Connect goes through PickGateway, which favours gateways with the
                            // fewest unhealthy apps.
                            if (!CheckAppHealth())
                            {
                                _vpnDevice.ReconnectSite(this);
                            }
                        }
                        else
                        {
                            Log.Warn(LogExtensions.CreateCallerLog(_debugName, "Bad apphealth message"));
                            break;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Returns false when another gateway looks healthier than the current one. First, health
        /// data older than 600 seconds is cleared on every gateway. Then any gateway not marked
        /// dead in the last 120 seconds that has fewer unhealthy apps than the current one fails
        /// the check. The current gateway never fails against itself.
        /// </summary>
        public bool CheckAppHealth()
        {
            var now = DateTime.Now;

            foreach (var gateway in Gateways)
            {
                if (gateway.AppsHealthTime > DateTime.MinValue && now.Subtract(gateway.AppsHealthTime).TotalSeconds > 600.0)
                {
                    Log.Info(LogExtensions.CreateCallerLog(_debugName, $"Reset AppHealth for gateway with id '{gateway.Id}'"));
                    gateway.AppsTotal = 0;
                    gateway.AppsUnhealthy = 0;
                    gateway.AppsHealthTime = DateTime.MinValue;
                }
            }


            foreach (var gateway in Gateways)
            {
                // Example: the current gateway reports 3 unhealthy apps and another gateway has 0
                // and was never marked dead, so the check fails.
                if (now.Subtract(gateway.DeadAt).TotalSeconds > 120.0 && gateway.AppsUnhealthy < _currentVpnGateway.AppsUnhealthy)
                {
                    Log.Warn(LogExtensions.CreateCallerLog(_debugName, "Unhealthy gateway detected"));
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Reads four bytes at pos as a big-endian unsigned value; bytes 00 00 01 02 give 258.
        /// </summary>
        private uint GetUInt32(byte[] x, int pos)
        {
            return (uint)x[pos] << 24 | (uint)x[pos + 1] << 16 | (uint)x[pos + 2] << 8 | x[pos + 3];
        }

        /// <summary>
        /// Removals are sent first, then additions. Routes in the static Routes list are neither
        /// added again nor removed. The stored list is replaced at the end so the next message is
        /// compared against this one.
        /// </summary>
        private void UpdateDynamicRoutes(List<string> routes, bool excluded)
        {
            // dr is the list stored from the previous message of the same kind.
            var dr = excluded ? _dynamicExcludedRoutes : _dynamicRoutes;

            foreach (var route in dr)
            {
                // Comparison is exact string equality, so routes match only in the textual form
                // the parser produces.
                if (!routes.Exists(x => x.Equals(route)) && !Routes.Exists(x => x.Equals(route)))
                {
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Route '{route}' was removed, removing from SdpProxy"));
                    if (excluded)
                    {
                        _vpnDevice.RemoveSiteExcludedRoute(ProxySiteId, route);
                    }
                    else
                    {
                        _vpnDevice.RemoveSiteRoute(ProxySiteId, route);
                    }
                }
            }

            foreach (var route in routes)
            {
                if (!dr.Exists(x => x.Equals(route)))
                {
                    if (!Routes.Exists(x => x.Equals(route)))
                    {
                        Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Route '{route}' was added, updating in SdpProxy"));
                        if (excluded)
                        {
                            _vpnDevice.AddSiteExcludedRoute(ProxySiteId, route);
                        }
                        else
                        {
                            _vpnDevice.AddSiteRoute(ProxySiteId, route);
                        }
                    }
                }
            }

            // The passed list object itself is stored, so the caller must not reuse it afterwards.
            if (excluded)
            {
                _dynamicExcludedRoutes = routes;
            }
            else
            {
                _dynamicRoutes = routes;
            }
        }

        /// <summary>
        /// Sends one JSON-RPC message over the tunnel and returns true only when every byte was
        /// written. Messages over 100 bytes are zlib-compressed when packing succeeds. A payload
        /// whose 16-bit length would overflow is split into fragments, while on DTLS anything
        /// beyond one 16384-byte record is refused.
        /// </summary>
        public bool SendTo(string msg)
        {
            var src = Encoding.UTF8.GetBytes(msg);
            var slen = src.Length;

            var data = new byte[CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + slen];

            data[0] = VpnTypeCtrl;
            data[1] = VpnSubTypeJsonRpc;
            data[4] = Uncompressed;

            // The raw text is copied in first, so the frame already holds uncompressed data when
            // packing is skipped.
            Buffer.BlockCopy(src, 0, data, 5, slen);

            if (slen > 100)
            {
                // shim_pack writes into the same buffer at offset 5 with room for only slen bytes,
                // the uncompressed size. A result of 0 or less leaves the compression byte at
                // Uncompressed and slen unchanged.
                var pack = SslWrapper.shim_pack(ZlibCompression, src, slen, data, 5, slen);

                if (pack > 0)
                {
                    slen = pack;
                    data[4] = ZlibCompression;
                }
            }

            ++slen;// compression byte
      
            // Counts the header, compression byte and payload against one 16384-byte record; the
            // check applies only to gateways using DTLS.
            if (slen + CTRL_MSG_HDR_SIZE > TLS_RECORD_SIZE && _currentVpnGateway.Protocol.Equals("dtls"))
            {
                Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Packet size too large for DTLS: {slen + CTRL_MSG_HDR_SIZE}"));
                return false;
            }

            // 0xffff is the largest value the 2-byte length field can hold, so larger payloads are
            // fragmented.
            if (slen > 0xffff)
            {
                var res = true;
                var flen = 0;

                // Each fragment header carries the compression byte itself, so only the payload
                // after offset 5 is split.
                --slen;

                var fdata = new byte[MAX_PACKET_SIZE];

                while (flen < slen)
                {
                    fdata[0] = VpnTypeCtrl;
                    fdata[1] = VpnSubTypeFragment;

                    // Example: a 100000-byte payload goes out as 65529 bytes with length field
                    // 65535 (ff ff) and remaining count 34471, then 34471 bytes with length 34477
                    // and count 0.
                    var fraglen = slen - flen;

                    if (fraglen > MAX_FRAGMENT_DATA_LEN)
                    {
                        fraglen = MAX_FRAGMENT_DATA_LEN;
                    }

                    // packet length high byte
                    fdata[2] = (byte)((fraglen + CTRL_FRAGMENT_HDR_SIZE) / 256);
                    // packet length low byte
                    fdata[3] = (byte)((fraglen + CTRL_FRAGMENT_HDR_SIZE) % 256);

                    // VpnSubTypeJsonRpc
                    fdata[4] = VpnSubTypeJsonRpc;

                    // compression of the whole message
                    fdata[5] = data[4];

                    var off = 6;

                    // total length
                    var total = slen - flen - fraglen;
                    fdata[off++] = (byte)(total >> 24 & 0xff);
                    fdata[off++] = (byte)(total >> 16 & 0xff);
                    fdata[off++] = (byte)(total >> 8 & 0xff);
                    fdata[off++] = (byte)(total & 0xff);

                    Array.Copy(data, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + flen, fdata, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE, fraglen);

                    var n = SslWrapper.shim_write(_tunnel, fdata, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE + fraglen);

                    // A short write stops the loop and reports failure; fragments already written
                    // stay sent.
                    if (n != CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE + fraglen)
                    {
                        res = false;
                        break;
                    }

                    flen += fraglen;
                }

                return res;
            }

            // The big-endian length covers the compression byte plus the payload. The write counts
            // as success only if it covers the header and payload in full.
            data[2] = (byte)(slen / 256);
            data[3] = (byte)(slen % 256);

            return SslWrapper.shim_write(_tunnel, data, CTRL_MSG_HDR_SIZE + slen) == CTRL_MSG_HDR_SIZE + slen;
        }

    }
}
