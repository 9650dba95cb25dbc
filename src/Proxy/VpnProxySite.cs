/*
 * Keeps one VPN site's tunnel and handles the control traffic on it. Connect picks a gateway by
 * weight and health, resolves its host, opens the tunnel through SslWrapper and reports the site's
 * status to the owning ProxyVpnDevice. After that, HandleControlPacket is fed each control
 * message: it answers pings, reassembles fragments, unpacks compressed JSON-RPC and route tables,
 * updates the site's dynamic route sets and can ask the device to reconnect when a gateway reports
 * worse app health. SendTo goes the other way: it frames, optionally compresses and, when needed,
 * fragments JSON-RPC text onto the same tunnel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Serialization;
using Shared.Client.Spa;
using Shared.Debug;
using Shared.Extensions;
using Shared.Ssl;
using Shared.Utility.Url;
using Shared.Utility.Version;
using Shared.Vpn;

namespace Shared.Proxy;

/// <summary>
/// Holds at most one open tunnel at a time, whose handle is stored in _tunnel, plus the fragment
/// reassembly state and the last route sets seen on that tunnel.
/// </summary>
public class VpnProxySite
{
    /// <summary>
    /// Receives every status change, inbound JSON-RPC message, dynamic route change and reconnect
    /// request that this site produces.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private ProxyVpnDevice _vpnDevice;

    private const string _debugName = "VPN Proxy Site";


    // Control message types

    // Header
    private const int CTRL_MSG_HDR_SIZE = 4;
    // Compression indicator
    private const int CTRL_COMPRESSION_HDR_SIZE = 1;
    // Fragment header
    private const int CTRL_FRAGMENT_HDR_SIZE = 6;

    /// <summary>
    /// This is the largest TLS plaintext record, 16384 bytes; SendTo refuses DTLS messages whose
    /// framed size goes over it.
    /// </summary>
    private const int TLS_RECORD_SIZE = 1 << 14;
    /// <summary>
    /// 0xFFFF minus the 6-byte fragment header, so that the 16-bit length field of a fragment (data
    /// plus 6) never overflows.
    /// </summary>
    private const int MAX_FRAGMENT_DATA_LEN = 0xFFF9; // 65529
    /// <summary>
    /// Room for a full fragment: 4-byte control header, 6-byte fragment header and 65529 data
    /// bytes.
    /// </summary>
    private const int MAX_PACKET_SIZE = 0x10003;  // 65539

    // Constants for control traffic
    private const byte VpnTypeCtrl = 250;
    /// <summary>
    /// Subtypes are carried in byte 1 of a control message; byte 0 holds VpnTypeCtrl and bytes 2
    /// and 3 hold the big-endian payload length.
    /// </summary>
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

    // Constants for compression
    private const byte Uncompressed = 0;
    private const byte ZlibCompression = 2;

    // Constants for routes
    private const byte IpRouteInet4 = 4;
    private const byte IpRouteInet6 = 6;


    /// <summary>
    /// A handle from shim_connect; 0 means no tunnel is open, and Connect, CloseTunnel and Logout
    /// all test for it.
    /// </summary>
    private uint _tunnel; // the client
    private VpnGateway _currentVpnGateway;
    private string _currentHost;
    private string _currentIP;
    private string _natMode;

    /// <summary>
    /// Set when the gateway sends a rules-in-place message and cleared by CloseTunnel.
    /// </summary>
    private bool _tunnelRulesReady;
    /// <summary>
    /// This state survives between HandleControlPacket calls. A fragmentPacketPos of 0 means no
    /// reassembly is in progress, and any invalid fragment resets it to 0.
    /// </summary>
    private byte[] fragmentPacket;
    private uint fragmentPacketPos;
    private uint fragmentTotalLength;
    private byte fragmentSubtype;
    private byte fragmentCompression;
    /// <summary>
    /// These hold the last route set received for each kind, so that UpdateDynamicRoutes can send
    /// only the changes to the device.
    /// </summary>
    private List<string> _dynamicRoutes;
    private List<string> _dynamicExcludedRoutes;

    /// <summary>
    /// Copies the site configuration. The tunnel starts closed and both dynamic route sets start
    /// empty.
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
        _dynamicRoutes = [];
        _dynamicExcludedRoutes = [];

        Name = site.Name;
        Ip4 = site.Ip4;
        Ip6 = site.Ip6;
        Routes = site.Routes;
        Gateways = site.Gateways;
        ExcludedRoutes = site.ExcludedRoutes;
        SpaConfigWithMode = site.SpaConfigWithMode;
        EntitlementBasedRouting = site.EntitlementBasedRouting;
        ConnectionBrokers = site.ConnectionBrokers;
        // -1 so unset will be represented by -1.
        ProxySiteId = -1;
    }

    public List<string> DynamicRoutes => _dynamicRoutes;
    public List<string> DynamicExcludedRoutes => _dynamicExcludedRoutes;

    [JsonPropertyName("Name")]
    public string Name { get; set; }

    [JsonPropertyName("Ip4"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string Ip4 { get; set; }

    [JsonPropertyName("Ip6"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string Ip6 { get; set; }

    [JsonPropertyName("Routes")]
    public List<string> Routes { get; set; }
    
    [JsonPropertyName("Gateways")]
    public List<VpnGateway> Gateways { get; set; }

    [JsonPropertyName("ExcludedRoutes")]
    public List<string> ExcludedRoutes { get; set; }

    [JsonPropertyName("SpaConfigWithMode")]
    public SpaConfigWithMode SpaConfigWithMode { get; set; }

    [JsonPropertyName("EntitlementBasedRouting")]
    public bool EntitlementBasedRouting { get; set; }

    [JsonPropertyName("ConnectionBrokers"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string ConnectionBrokers { get; set; }

    [JsonPropertyName("ProxySiteId")]
    public long ProxySiteId { get; set; }

    public uint Tunnel => _tunnel;

    /// <summary>
    /// Returns an IP literal unchanged. A hostname is resolved, and one of its addresses is chosen
    /// at random to spread load. On socket or IO failures it logs and returns an empty string.
    /// </summary>
    private string Lookup(string host)
    {
        string ip;
        if (IPAddress.TryParse(host, out _))
        {
            ip = host;
        }
        else
        {
            try
            {
                DNSLookup.Resolve(host, 10, out var result);
                var rnd = new Random();
                ip = result.AddressList[rnd.Next(0, result.AddressList.Length)].ToString();
            }
            catch (SocketException e)
            {
                SslWrapper.shim_log_device($"lookup of {host} failed: {e.Message}");
                ip = "";
            }
            catch (AggregateException e)
            {
                // Handle marks only the inner SocketExceptions as dealt with; any other inner
                // exception makes it throw a new AggregateException out of Lookup.
                e.Handle(inner => {
                    if (inner is SocketException) {
                        SslWrapper.shim_log_device($"lookup of {host} failed: {inner.Message}");
                        return true;
                    }
                    return false;
                });
                ip = "";
            }
            catch (System.IO.IOException e)
            {
                SslWrapper.shim_log_device($"lookup of {host} failed: {e.Message}");
                ip = "";
            }
        }

        return ip;
    }

    /// <summary>
    /// Chooses a gateway at random, weighted by Weight, among those not marked dead in the last 30
    /// seconds and tied for the fewest unhealthy apps. If no such gateway has positive weight, it
    /// falls back in turn to one never marked dead, then to the one with the oldest DeadAt, then to
    /// the one with the fewest unhealthy apps. Gateways must not be empty, because Min throws on an
    /// empty sequence.
    /// </summary>
    private VpnGateway PickGateway()
    {
        uint minAppsUnhealthy = Gateways.Min(gw => gw.AppsUnhealthy);
        int weightsum = 0;

        foreach (var gw in Gateways)
        {
            // A gateway whose DeadAt is less than 30 seconds old is skipped. DeadAt is
            // DateTime.MinValue until a connect to that gateway fails.
            if (DateTime.Now.Subtract(gw.DeadAt).TotalSeconds < 30) continue;
            if (gw.AppsUnhealthy > minAppsUnhealthy) continue;
            weightsum += gw.Weight;
        }

        if (weightsum > 0)
        {
            var random = new Random();
            // For example, with eligible weights 1 and 3, weightsum is 4. A draw of 0 returns the
            // first gateway, because the running sum 1 is greater than 0, while a draw of 1, 2 or
            // 3 returns the second.
            var which = random.Next(0, weightsum);
            weightsum = 0;
            foreach (var gw in Gateways)
            {
                if (DateTime.Now.Subtract(gw.DeadAt).TotalSeconds < 30) continue;
                if (gw.AppsUnhealthy > minAppsUnhealthy) continue;
                weightsum += gw.Weight;
                if (weightsum > which) return gw;
            }
        }

        // Prefer a gateway that has never been marked dead.
        foreach (var gw in Gateways)
        {
            if (gw.DeadAt == DateTime.MinValue)
                return gw;
        }

        // As a last resort, try first gw we can find, and that is healthy the longest.
        if (minAppsUnhealthy == 0)
            return Gateways.Aggregate((VpnGateway) null, (best, next) => best == null || best.DeadAt > next.DeadAt ? next : best, best => best);

        // Final resort is, take the gateway with the least unhealthy apps.
        return Gateways.Aggregate((VpnGateway) null, (best, next) => best == null || best.AppsUnhealthy > next.AppsUnhealthy ? next : best, best => best);
    }

    /// <summary>
    /// Picks a gateway and clears its health data and dead mark, then connects. On failure it marks
    /// the gateway dead, reports Down and closes any half-open handle. On success it records the
    /// NAT mode and reports Connected; the Up status only follows later, when READY arrives.
    /// Returns the driver's error code.
    /// </summary>
    public VpnErrorCode Connect(string p12, string ca)
    {
        _currentVpnGateway = PickGateway();
        _currentVpnGateway.AppsTotal = 0;
        _currentVpnGateway.AppsUnhealthy = 0;
        _currentVpnGateway.AppsHealthTime = DateTime.MinValue;
        _currentVpnGateway.DeadAt = DateTime.MinValue;

        _currentIP = Lookup(_currentVpnGateway.Hostname);
        // When the hostname was already an IP literal, Lookup returns it unchanged, so the host
        // passed to shim_connect is empty and only the IP is used.
        _currentHost = _currentIP != _currentVpnGateway.Hostname ? _currentVpnGateway.Hostname : "";

        Log.Info(_debugName.CreateCallerLog($"Connecting to Site '{Name}' using {_currentHost}:{_currentVpnGateway.Port} ({_currentIP}) with {_currentVpnGateway.Protocol}."));

        _natMode = null;

        _tunnel = SslWrapper.shim_connect(Name, _currentHost, _currentIP, _currentVpnGateway.Port, 30, true, _currentVpnGateway.Protocol.Equals("dtls"), _currentVpnGateway.Protocol.Equals("quic"), p12, ca,
            SpaConfigWithMode?.Mode.ToLower(),
            SpaConfigWithMode?.Name,
            SpaConfigWithMode?.Key,
            null, ApplicationVersion.Current().Version, ConnectionBrokers, out VpnDriverError error);

        if (_tunnel == 0 || error.VpnErrorCode != VpnErrorCode.None)
        {
            // Stamping DeadAt keeps PickGateway away from this gateway for 30 seconds and makes
            // CheckAppHealth treat it as not alive for 120 seconds.
            _currentVpnGateway.DeadAt = DateTime.Now;
            _natMode = null;
            _vpnDevice.SetSiteStatus(Name, null, null, null, VpnSiteStatus.Down, error.VpnErrorCode, null);
            Log.Info(_debugName.CreateCallerLog($"Connection to {_currentHost} ({_currentIP}) failed: {error.ToLogString()}"));
            // A nonzero handle together with an error code still has to be disconnected so that no
            // tunnel is left open.
            if (_tunnel != 0)
            {
                SslWrapper.shim_disconnect(_tunnel);
                _tunnel = 0;
            }
        }
        else
        {
            _natMode = SslWrapper.shim_get_nat_mode(_tunnel);
            _vpnDevice.SetSiteStatus(Name, _currentVpnGateway.Id, _currentHost, _currentIP, VpnSiteStatus.Connected, VpnErrorCode.None, _natMode);
            Log.Info(_debugName.CreateCallerLog($"Connection opened with {_currentHost} ({_currentIP})"));
        }

        return error.VpnErrorCode;
    }

    /// <summary>
    /// Only writes a log line when a tunnel is open; it does not close the tunnel.
    /// </summary>
    public void Logout()
    {
        if (_tunnel != 0)
            Log.Info(_debugName.CreateCallerLog("Logging out from Site '" + Name + "'"));
    }

    /// <summary>
    /// Resets the rules flag even when no tunnel is open. With sendStatus false, the Down status
    /// report is skipped.
    /// </summary>
    public void CloseTunnel(bool sendStatus = true)
    {
        if (sendStatus)
        {
            _natMode = null;
            _vpnDevice.SetSiteStatus(Name, null, null, null, VpnSiteStatus.Down, VpnErrorCode.None, null);
        }
        _tunnelRulesReady = false;
        if (_tunnel == 0)
            return;
        Log.Info(_debugName.CreateCallerLog("Closing VpnTunnel from Site '" + Name + "'"));
        // The handle is cleared before shim_disconnect, so Tunnel already reads 0 while the
        // disconnect runs.
        var tun = _tunnel;
        _tunnel = 0;
        SslWrapper.shim_disconnect(tun);
        _natMode = null;
    }

    private static bool IsIP4Routeable(byte[] addr)
    {
        return addr[0] != 0 && addr[0] != 127 &&
               (addr[0] != 255 || addr[1] != 255 || addr[2] != 255 || addr[3] != 255) &&
               (addr[0] & 0xF0) != 0xE0 && // Multicast
               (addr[0] != 169 || addr[1] != 254); // Link-local
    }

    /// <summary>
    /// Rejects addresses whose first byte is 0xff, those in fe80::/10, those whose first two bytes
    /// are 20 01 or 20 02, the all-zero address and ::1.
    /// </summary>
    private static bool IsIP6Routeable(byte[] addr)
    {
        if (addr[0] == 0xff || (addr[0] == 0xfe && (addr[1] & 0xc0) == 0x80) || (addr[0] == 0x20 && (addr[1] == 0x01 || addr[1] == 0x02)))
            return false;
        int i;
        // i ends as the index of the first nonzero byte, or 16 if every byte is zero. i equal to
        // 15 with a last byte of 1 means ::1.
        for (i = 0; i < 16; i++)
        {
            if (addr[i] != 0) break;
        }
        return (i != 16 && (i != 15 || addr[15] != 1));
    }

    /// <summary>
    /// Dispatches one control message on its subtype in byte 1. With checkHeader set, the
    /// big-endian length in bytes 2 and 3 must equal len minus 4; otherwise length is simply taken
    /// as len minus 4. Reassembled fragments come back in here with the header check off.
    /// </summary>
    public void HandleControlPacket(byte[] packet, int len, bool checkHeader = false)
    {
        if (len < CTRL_MSG_HDR_SIZE)
            return;

        int length;
        if (checkHeader)
        {
            // For example, bytes 2 and 3 of 0x01 0x02 give length 258, so len must be 262.
            length = packet[2] * 256 + packet[3];
            if (CTRL_MSG_HDR_SIZE + length != len)
            {
                Log.Info(_debugName.CreateCallerLog("Invalid control packet."));
                return;
            }
        }
        else
        {
            length = len - CTRL_MSG_HDR_SIZE;
        }

        switch (packet[1])
        {
            case VpnSubTypeReady:
                Log.Debug(_debugName.CreateCallerLog("READY"));
                _vpnDevice.SetSiteStatus(Name, _currentVpnGateway.Id, _currentHost, _currentIP, VpnSiteStatus.Up, VpnErrorCode.None, _natMode);
                break;

            case VpnSubTypeIpStates:
                // Ignore
                break;

            case VpnSubTypePing:
                // Pingpong
                Log.Debug(_debugName.CreateCallerLog("PING"));
                // The received buffer is reused as the reply: only the subtype changes, and the
                // same len bytes are written back.
                packet[1] = VpnSubTypePong;
                SslWrapper.shim_write(_tunnel, packet, len, 0);
                Log.Debug(_debugName.CreateCallerLog("Sent PONG back"));
                break;

            case VpnSubTypePong:
                // Pongpong
                Log.Debug(_debugName.CreateCallerLog("PONG"));
                break;

            case VpnSubTypeRulesInPlace:
                // Rules successfully applied
                Log.Debug(_debugName.CreateCallerLog("RULES"));
                if (!_tunnelRulesReady)
                {
                    _tunnelRulesReady = true;
                }
                break;

            case VpnSubTypeJsonRpc:
                // Control message
                Log.Debug(_debugName.CreateCallerLog("JSONRPC"));
                // The payload must hold the compression byte and at least one byte of message.
                if (length < 2)
                {
                    Log.Debug(_debugName.CreateCallerLog("Empty JSONRPC Packet."));
                    break;
                }

                byte compression = packet[CTRL_MSG_HDR_SIZE];
                Log.Debug(_debugName.CreateCallerLog($"Compression '{compression}'"));
                var controlMessage = packet;
                var controlOffset = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE;
                // From here on, length counts only the message bytes after the compression byte.
                length--; // Remove compression header

                if (compression == Uncompressed)
                {
                    // Regular ASCII JSONRPC message
                }
                else if (compression == ZlibCompression)
                {
                    Log.Debug(_debugName.CreateCallerLog("Got compressed SendTo"));
                    // The output buffer is 64 times the compressed size. shim_unpack returns the
                    // unpacked length, or a negative value on failure.
                    var unpacked = new byte[length * 64];
                    length = SslWrapper.shim_unpack(compression, controlMessage, controlOffset, length, unpacked, unpacked.Length);
                    if (length < 0)
                    {
                        Log.Debug(_debugName.CreateCallerLog("Failed to unpack SendTo"));
                        break;
                    }
                    controlMessage = unpacked;
                    controlOffset = 0;
                }
                else
                {
                    Log.Debug(_debugName.CreateCallerLog("Unsupported compression type"));
                    break;
                }

                // The message text is decoded as UTF-8 and passed to the device under this site's
                // name.
                _vpnDevice.SendTo(Name, Encoding.UTF8.GetString(controlMessage, controlOffset, length));
                break;

            case VpnSubTypeRoutes:
            case VpnSubTypeExcludedRoutes:
                Log.Debug(_debugName.CreateCallerLog("ROUTES"));
                // Route messages are ignored unless EntitlementBasedRouting is on, so the dynamic
                // route sets stay empty without it.
                if (!EntitlementBasedRouting) break;

                // An empty payload is read as an uncompressed, empty route table, which removes
                // every dynamic route of that kind.
                byte compressionRoute = length > 0 ? packet[CTRL_MSG_HDR_SIZE] : Uncompressed;
                Log.Debug(_debugName.CreateCallerLog($"Compression '{compressionRoute}'"));
                var routesTable = packet;
                var routesOffset = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE;
                var routesLength = length > 0 ? length - 1 : 0;

                if (compressionRoute == Uncompressed)
                {
                    // Regular route message
                }
                else if (compressionRoute == ZlibCompression)
                {
                    Log.Debug(_debugName.CreateCallerLog("Got compressed routes"));
                    var unpacked = new byte[routesLength * 64];
                    routesLength = SslWrapper.shim_unpack(compressionRoute, routesTable, routesOffset, routesLength, unpacked, unpacked.Length);
                    if (routesLength < 0)
                    {
                        Log.Debug(_debugName.CreateCallerLog("Failed to unpack routes"));
                        break;
                    }
                    routesTable = unpacked;
                    routesOffset = 0;
                }
                else
                {
                    Log.Debug(_debugName.CreateCallerLog("Unsupported compression type"));
                    break;
                }

                var resultRoutes = new List<string>();
                int routesEnd = routesOffset + routesLength;
                while (routesOffset < routesEnd)
                {
                    if (routesOffset + 2 > routesEnd)
                    {
                        Log.Debug(_debugName.CreateCallerLog($"Short route data in ROUTES message, {routesOffset}/{routesEnd}"));
                        break;
                    }

                    // Entries that are truncated or have an unknown family stop parsing. The
                    // routes collected up to that point are still passed to UpdateDynamicRoutes.
                    byte type = routesTable[routesOffset];
                    int prefixLength = routesTable[routesOffset + 1];
                    routesOffset += 2;
                    string newroute = null;

                    if (type == IpRouteInet4 && prefixLength < 33) // Inet4
                    {
                        if (routesOffset + 4 > routesEnd)
                        {
                            Log.Debug(_debugName.CreateCallerLog($"Short IPv4 route data in ROUTES message, {routesOffset}/{routesEnd}"));
                            break;
                        }

                        byte[] addr = new byte[4];
                        Array.Copy(routesTable, routesOffset, addr, 0, 4);
                        // An entry is skipped but still consumed when the site has no IPv4
                        // address, its prefix is 0 or its address is not routeable.
                        if (Ip4 != null && prefixLength > 0 && IsIP4Routeable(addr))
                        {
                            newroute = new IPAddress(addr).ToString() + "/" + prefixLength.ToString();
                        }
                        routesOffset += 4;
                    }
                    else if (type == IpRouteInet6 && prefixLength < 129) // Inet6
                    {
                        if (routesOffset + 16 > routesEnd)
                        {
                            Log.Debug(_debugName.CreateCallerLog($"Short IPv6 route data in ROUTES message, {routesOffset}/{routesEnd}"));
                            break;
                        }

                        byte[] addr = new byte[16];
                        Array.Copy(routesTable, routesOffset, addr, 0, 16);
                        if (Ip6 != null && prefixLength > 0 && IsIP6Routeable(addr))
                        {
                            newroute = new IPAddress(addr).ToString() + "/" + prefixLength.ToString();
                        }
                        routesOffset += 16;
                    }
                    else
                    {
                        Log.Debug(_debugName.CreateCallerLog("Got illegal address family"));
                        break;
                    }

                    // A route listed twice in one message is added only once.
                    if (newroute != null && !resultRoutes.Exists(x => x.Equals(newroute)))
                    {
                        resultRoutes.Add(newroute);
                        Log.Debug("Got dynamic route: " + newroute);
                    }
                }
                // Byte 1 tells which set the result replaces: excluded routes or included routes.
                UpdateDynamicRoutes(resultRoutes, packet[1] == VpnSubTypeExcludedRoutes);
                break;

            case VpnSubTypeFragment:
                // Big one, how are you going to fit into 64k
                if (length <= CTRL_FRAGMENT_HDR_SIZE)
                {
                    // The payload needs more than the 6-byte fragment header, so each fragment
                    // carries at least one data byte.
                    Log.Debug(_debugName.CreateCallerLog("Too short fragment"));
                    fragmentPacketPos = 0;
                    fragmentPacket = null;
                    break;
                }
                // Fragment payload layout: byte 4 is the inner subtype, byte 5 is the compression,
                // bytes 6 to 9 are a big-endian count of the bytes still to come after this
                // fragment, and the data follows. For example, 150000 bytes arrive as 65529 (84471
                // left), 65529 (18942 left) and 18942 (0 left).
                var currentFragmentTotalLength = GetUInt32(packet, CTRL_MSG_HDR_SIZE + 2);
                var currentFragmentLength = (uint)(length - CTRL_FRAGMENT_HDR_SIZE);
                // The first fragment fixes the subtype, the compression and the total size, which
                // is the bytes left plus this fragment's data, 150000 in the example.
                if (fragmentPacketPos == 0)
                {
                    fragmentSubtype = packet[CTRL_MSG_HDR_SIZE];
                    fragmentCompression = packet[CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE];
                    // The total plus the 5-byte header must fit in a .NET array. The check is
                    // written as a subtraction, so the uint addition cannot overflow.
                    if (currentFragmentTotalLength > (uint)Array.MaxLength - CTRL_MSG_HDR_SIZE - CTRL_COMPRESSION_HDR_SIZE - currentFragmentLength)
                    {
                        Log.Debug(_debugName.CreateCallerLog("Too large fragmented packet"));
                        fragmentPacketPos = 0;
                        fragmentPacket = null;
                        break;
                    }
                    fragmentTotalLength = currentFragmentTotalLength + currentFragmentLength;
                    // Grown as fragments arrive, up to the announced total length
                    fragmentPacket = new byte[CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + currentFragmentLength];
                }
                else if (packet[CTRL_MSG_HDR_SIZE] != fragmentSubtype ||
                        packet[CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE] != fragmentCompression ||
                        fragmentTotalLength - fragmentPacketPos != currentFragmentTotalLength + currentFragmentLength)
                {
                    // A later fragment must repeat the first fragment's subtype and compression,
                    // and its data plus the bytes left must equal what is still missing; in the
                    // example, 150000 minus 65529 gives 84471, which equals 65529 plus 18942. A
                    // mismatch drops the partial message.
                    Log.Debug(_debugName.CreateCallerLog("Out of order fragment"));
                    fragmentPacketPos = 0;
                    fragmentPacket = null;
                    break;
                }
                else
                {
                    // The buffer grows to at least what this fragment needs, doubling where
                    // possible but never past the full size.
                    uint needed = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + fragmentPacketPos + currentFragmentLength;
                    if (needed > (uint)fragmentPacket.Length)
                    {
                        uint full = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + fragmentTotalLength;
                        Array.Resize(ref fragmentPacket, (int)Math.Max(needed, Math.Min((uint)fragmentPacket.Length * 2, full)));
                    }
                }
                Array.Copy(packet, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE, fragmentPacket, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + fragmentPacketPos, currentFragmentLength);
                fragmentPacketPos += currentFragmentLength;

                // Call back with reassembled packet
                if (fragmentPacketPos == fragmentTotalLength)
                {
                    // A synthetic header is built with length 0, so the recursive call, which
                    // skips the header check, reads byte 4 as the compression byte just as a
                    // single JSON-RPC or route message would.
                    fragmentPacket[0] = VpnTypeCtrl;
                    fragmentPacket[1] = fragmentSubtype;
                    fragmentPacket[2] = fragmentPacket[3] = 0;
                    fragmentPacket[4] = fragmentCompression;
                    // The state is cleared only after the call returns, so a fragment subtype
                    // nested inside the reassembled data would see reassembly still in progress.
                    HandleControlPacket(fragmentPacket, (int)(CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + fragmentTotalLength));
                    fragmentPacketPos = 0;
                    fragmentPacket = null;
                }
                break;

            case VpnSubTypeAppHealth:
                // App health only matters when there is another gateway to move to. The payload
                // must be exactly 9 bytes: byte 4, then a big-endian total at 5 and an unhealthy
                // count at 9.
                if (Gateways.Count > 1)
                {
                    // Unhealthy apps %, currently no weighting
                    if (length == 9)
                    {
                        _currentVpnGateway.AppsTotal = GetUInt32(packet, 5);
                        _currentVpnGateway.AppsUnhealthy = GetUInt32(packet, 9);
                        _currentVpnGateway.AppsHealthTime = DateTime.Now;
                        Log.Info(_debugName.CreateCallerLog($"[{_currentVpnGateway.Id}] Got AppHealth {_currentVpnGateway.AppsUnhealthy}/{_currentVpnGateway.AppsTotal}"));
                        // When another live gateway reports fewer unhealthy apps, the device is
                        // asked to reconnect this site, which makes PickGateway choose again.
                        if (!CheckAppHealth())
                        {
                            _vpnDevice.ReconnectSite(this);
                        }
                    }
                    else
                    {
                        Log.Warn(_debugName.CreateCallerLog("Bad apphealth message"));
                    }
                }
                break;
        }
    }

    /// <summary>
    /// First clears health data older than 600 seconds on every gateway. Then it returns false if
    /// any gateway not marked dead in the last 120 seconds has fewer unhealthy apps than the
    /// current one. For example, current 3 against another at 1 gives false, while a tie gives
    /// true. It needs a current gateway from Connect.
    /// </summary>
    public bool CheckAppHealth()
    {
        var now = DateTime.Now;

        foreach (var gw in Gateways)
        {
            if (gw.AppsHealthTime > DateTime.MinValue && now.Subtract(gw.AppsHealthTime).TotalSeconds > 600)
            {
                Log.Info(_debugName.CreateCallerLog("Reset AppHealth for gateway with id '" + gw.Id + "'"));
                gw.AppsTotal = 0;
                gw.AppsUnhealthy = 0;
                gw.AppsHealthTime = DateTime.MinValue;
            }
        }

        foreach (var gw in Gateways)
        {
            // A gateway never marked dead has DeadAt equal to MinValue, so it always counts as
            // alive here.
            var alive = now.Subtract(gw.DeadAt).TotalSeconds > 120;
            if (alive && gw.AppsUnhealthy < _currentVpnGateway.AppsUnhealthy)
            {
                Log.Warn(_debugName.CreateCallerLog("Unhealthy gateway detected"));
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Reads four bytes at pos as a big-endian unsigned value; pos + 3 must lie inside the array.
    /// </summary>
    private uint GetUInt32(byte[] x, int pos)
    {
        return ((uint)x[pos] << 24) | ((uint)x[pos+1] << 16) | ((uint)x[pos+2] << 8) | (x[pos+3]);
    }

    /// <summary>
    /// Compares the new set with the previous set of the same kind. It tells the device to remove
    /// routes that disappeared and to add routes that appeared, then keeps the new list, which the
    /// DynamicRoutes properties then return.
    /// </summary>
    private void UpdateDynamicRoutes(List<string> routes, bool excluded)
    {
        List<string> dynamicRoutes = excluded ? _dynamicExcludedRoutes : _dynamicRoutes;

        foreach (string route in dynamicRoutes)
        {
            if (!routes.Exists(x => x.Equals(route)))
            {
                Log.Debug(_debugName.CreateCallerLog("Route '" + route + "' was removed, removing from SdpProxy"));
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

        foreach (string route in routes)
        {
            // New routes that already appear in the static Routes list are not sent to the device
            // as additions.
            if (!dynamicRoutes.Exists(x => x.Equals(route)) && !Routes.Exists(x => x.Equals(route)))
            {
                Log.Debug(_debugName.CreateCallerLog("Route '" + route + "' was added, updating in SdpProxy"));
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
    /// Frames msg as a JSON-RPC control message: a 4-byte header, a compression byte, then UTF-8
    /// text. It zlib-packs text longer than 100 bytes when that makes it shorter, and fragments
    /// results that do not fit a 16-bit length. Returns true only if every write took the full byte
    /// count.
    /// </summary>
    public bool SendTo(string msg)
    {
        byte[] message = Encoding.UTF8.GetBytes(msg);
        int msgLen = message.Length;
        var outm = new byte[CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + msgLen];

        // Header
        outm[0] = VpnTypeCtrl;
        outm[1] = VpnSubTypeJsonRpc;
        // Zero length to be filled in

        // Compression type
        outm[4] = Uncompressed;

        // Actual data
        Buffer.BlockCopy(message, 0, outm, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE, msgLen);

        // Try to compress if it's large enough
        if (msgLen > 100)
        {
            // Packing writes over the copied text in the same buffer, with room only for the
            // original length. It is used only when shim_pack returns a positive size.
            var ret = SslWrapper.shim_pack(ZlibCompression, message, msgLen, outm, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE, msgLen);
            if (ret > 0)
            {
                msgLen = ret;
                outm[CTRL_MSG_HDR_SIZE] = ZlibCompression;
            }
        }
        // msgLen now includes the compression byte, matching the length field of an unfragmented
        // message.
        msgLen += CTRL_COMPRESSION_HDR_SIZE;

        // DTLS messages over one TLS record are refused outright rather than fragmented. This
        // check runs before the fragmentation path, so no DTLS message is ever fragmented.
        if (msgLen + CTRL_MSG_HDR_SIZE > TLS_RECORD_SIZE && _currentVpnGateway.Protocol.Equals("dtls"))
        {
            Log.Debug(_debugName.CreateCallerLog($"Packet size too large for DTLS: {msgLen + CTRL_MSG_HDR_SIZE}"));
            return false;
        }

        bool ok;
        // Need to break into smaller packets
        if (msgLen > 0xFFFF)
        {
            // Each fragment carries its own compression byte in the fragment header, so only the
            // message bytes are split up. For example, 150000 bytes become writes of 65529, 65529
            // and 18942 data bytes.
            ok = true;
            var pos = 0;

            // Do not include the compression byte
            msgLen--;

            var fragment = new byte[MAX_PACKET_SIZE];
            while (pos < msgLen)
            {
                var rest = msgLen - pos;

                fragment[0] = VpnTypeCtrl;
                fragment[1] = VpnSubTypeFragment;

                if (rest > MAX_FRAGMENT_DATA_LEN)
                {
                    rest = MAX_FRAGMENT_DATA_LEN;
                }
                // The length field covers the 6-byte fragment header plus the data, at most
                // 0xFFFF.
                fragment[2] = (byte)((rest + CTRL_FRAGMENT_HDR_SIZE) / 256);
                fragment[3] = (byte)((rest + CTRL_FRAGMENT_HDR_SIZE) % 256);

                fragment[4] = VpnSubTypeJsonRpc;
                fragment[5] = outm[CTRL_MSG_HDR_SIZE];

                // The bytes still to come after this fragment; the receiver uses this count to
                // check order and find the total size.
                var leftLength = msgLen - pos - rest;
                fragment[6] = (byte)((leftLength >> 24) & 0xFF);
                fragment[7] = (byte)((leftLength >> 16) & 0xFF);
                fragment[8] = (byte)((leftLength >> 8) & 0xFF);
                fragment[9] = (byte)(leftLength & 0xFF);

                Array.Copy(outm, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + pos, fragment, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE, rest);
                var written = SslWrapper.shim_write(_tunnel, fragment, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE + rest, 0);
                // A short write stops sending, and the remaining fragments are never sent.
                if (written != CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE + rest)
                {
                    ok = false;
                    break;
                }
                pos += rest;
            }

        }
        else
        {
            // The length is written big-endian and covers the compression byte plus the payload.
            outm[2] = (byte)((msgLen) / 0x100);
            outm[3] = (byte)((msgLen) % 0x100);
            ok = (SslWrapper.shim_write(_tunnel, outm, CTRL_MSG_HDR_SIZE + msgLen, 0) == CTRL_MSG_HDR_SIZE + msgLen);
        }

        return ok;
    }
}
