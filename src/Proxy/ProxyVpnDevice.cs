/*
 * Runs a native local proxy as a VPN device: the constructor creates the native proxy, captures
 * the OS proxy settings and starts the proxy's blocking run loop on a background thread. Deploy
 * parses a deployment, and Redeploy resets the native proxy, starts one connect thread per site,
 * waits until at least one site has registered as a gateway, then pushes DNS servers, search
 * domains and PAC settings. Each connected site is registered with GCHandles so the static native
 * callbacks can find the site or device again. A closed site is marked down and reconnected unless
 * a redeploy is underway. Logout clears _keepConnecting and the credentials so connect threads
 * stop, removes the registered gateways and restores or pins the OS proxy settings.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;
using Shared.Vpn;

namespace Shared.Proxy;

public class ProxyVpnDevice : IVpnDevice
{
	/// <summary>
	/// Status table per site name, reported through OnSiteStatusChanged; every read or write
	/// happens under lock(_sites).
	/// </summary>
	private readonly Sites _sites = new();
    private VpnDeployment _vpnDeployment;
    private bool _redeploying;
    private readonly nint _proxyPtr;
    /// <summary>
    /// Holds only sites that connected and were registered with the native proxy, keyed by site
    /// name, and is its own lock object; when locks are nested, _sites is taken before this one.
    /// </summary>
    private readonly Dictionary<String, VpnProxySite> _vpnProxySites = new();
    private readonly Thread _sdpProxyThread;

    /// <summary>
    /// Static, so the static PAC callback can reach it; a later instance replaces the one set by an
    /// earlier one.
    /// </summary>
    private static IProxyAutoConfig _proxyAutoConfig;
    /// <summary>
    /// Guards _redeploying so Restart can test and set it as one step.
    /// </summary>
    private readonly Object _redeployLock = new();
    /// <summary>
    /// PAC script of the OS settings as found at construction; Redeploy hands it back to the native
    /// proxy when a policy PAC is dropped.
    /// </summary>
    private readonly string _currentPacScript = String.Empty;
    /// <summary>
    /// Last policy PAC script pushed to the native proxy, or empty when none is in force.
    /// </summary>
    private string _enforcePacScript = String.Empty;
    private string? _jsonDeployment;
    private string? _p12;
    private string? _ca;
    private string? _ip4;
    private string? _ip6;
    private Boolean _proxyRunning = false;
    /// <summary>
    /// Volatile because connect threads and sleeps poll it while Logout and Redeploy change it on
    /// other threads.
    /// </summary>
    private volatile Boolean _keepConnecting = true;

    // Function callbacks
    private static readonly SdpProxyWrapper.VpnCtrlCallback vpnCtrlCallback = VpnProxySiteHandlerControlPacket;
    /// <summary>
    /// Keeping each delegate in a static field keeps it reachable for as long as native code may
    /// call it; a collected delegate would leave the native side with a dangling function pointer.
    /// </summary>
    private static readonly SdpProxyWrapper.VpnCloseCallback vpnCloseCallback = VpnProxySiteClose;
    private static readonly SdpProxyWrapper.ProxyLogCallback proxyLogCallback = ProxyLog;
    private static readonly SdpProxyWrapper.ProxyErrorCallback proxyErrorCallback = ProxyError;
    private static readonly SdpProxyWrapper.ProxyPacCallback proxyPacCallback = ProxyPacUpdated;
    /// <summary>
    /// OS proxy settings captured at construction; Logout writes them back unless the policy asks
    /// to keep its PAC URL.
    /// </summary>
    private static OsProxyConfig _currentOsProxyConfig = null;

    /// <summary>
    /// Last PAC URL reported by the native proxy, stored even while OS updates are suspended so
    /// Redeploy can apply it afterwards.
    /// </summary>
    private static string _currentPacUrl = String.Empty;
    private static Boolean _proxyPacUpdateDisabled = false;
    private const string _debugName = "VPN Proxy Device";
    private const string _dnsPolicyFallbackServer = "169.254.254.169";

   
    /// <summary>
    /// listenHost serves both the proxy and its PAC script; each port is passed together with
    /// maxListenPorts to set a port range.
    /// </summary>
    public ProxyVpnDevice(IProxyAutoConfig? proxyAutoConfig = null, string listenHost = "localhost", ushort listenPort = 3128, ushort listenPacScriptPort = 3198, sbyte maxListenPorts = 10)
    {
        // The handle to this device is handed to the native error callback as its context pointer.
        GCHandle thisGch = GCHandle.Alloc(this);
        _proxyPtr = SdpProxyWrapper.sdp_proxy_new();
        SdpProxyWrapper.sdp_proxy_set_listen_host(_proxyPtr, listenHost);
        SdpProxyWrapper.sdp_proxy_set_pac_listen_host(_proxyPtr, listenHost);

        SdpProxyWrapper.sdp_proxy_set_listen_port_range(_proxyPtr, listenPort, maxListenPorts);
        SdpProxyWrapper.sdp_proxy_set_pac_listen_port_range(_proxyPtr, listenPacScriptPort, maxListenPorts);

        // The current managed log level is passed along with the log callback.
        SdpProxyWrapper.sdp_proxy_set_logcallback(_proxyPtr, proxyLogCallback, (int)Log.Level);
        SdpProxyWrapper.sdp_proxy_set_errorcallback(_proxyPtr, proxyErrorCallback, GCHandle.ToIntPtr(thisGch));
        SdpProxyWrapper.sdp_proxy_set_paccallback(_proxyPtr, proxyPacCallback);
        _proxyRunning = false;

        _proxyAutoConfig = proxyAutoConfig ?? new NullProxyAutoConfig();
        _currentOsProxyConfig = _proxyAutoConfig.GetOsProxyConfig();

        // When the OS auto-config URL already points at a PAC URL of this proxy on listenHost
        // (path containing /sdp_proxy_pac_), it is cleared and disabled first, so the captured
        // settings and PAC script below are not the proxy's own.
        if (_currentOsProxyConfig.AutoConfigUrl.StartsWith("http://" + listenHost + ":") && _currentOsProxyConfig.AutoConfigUrl.Contains("/sdp_proxy_pac_"))
        {
            _currentOsProxyConfig.AutoConfigUrl = "";
            _currentOsProxyConfig.IsAutoConfigUrlEnabled = false;
            _proxyAutoConfig.SetOsProxyConfig(_currentOsProxyConfig);
        }

        _currentPacScript = _currentOsProxyConfig.GetProxyAutoConfigScript();
        SdpProxyWrapper.sdp_proxy_set_current_pac_script(_proxyPtr, _currentPacScript);

        // An upstream default proxy is set only when the OS has an HTTP proxy enabled and it is
        // the only proxy configured.
        if (_currentOsProxyConfig.HttpProxy.IsEnabled && _currentOsProxyConfig.TotalProxies == 1)
        {
            Log.Info($"Setting default proxy to use: {_currentOsProxyConfig.HttpProxy.Server}:{_currentOsProxyConfig.HttpProxy.Port}");
            SdpProxyWrapper.sdp_proxy_set_default_proxy(_proxyPtr, _currentOsProxyConfig.HttpProxy.Server + ":" + _currentOsProxyConfig.HttpProxy.Port);
        }

        if (!string.IsNullOrEmpty(_currentOsProxyConfig.ProxyOverride))
        {
            var bypassList = _currentOsProxyConfig.ProxyOverride.Split(';');
            foreach (var bypassHosts in bypassList)
            {
                // "<local>" is skipped; every other entry in the semicolon list is a wildcard
                // pattern, converted to an anchored regular expression for hosts that bypass any proxy.
                if (bypassHosts != "<local>")
                {
                    Log.Info($"Not using any proxy for hostnames or IPs matching: {bypassHosts}");
                    // Example: "*.corp.test" is escaped to "\*\.corp\.test", the escaped "*"
                    // becomes ".*", giving "^.*\.corp\.test$"; an escaped "?" likewise becomes
                    // ".".
                    SdpProxyWrapper.sdp_proxy_add_noproxy_regexp(_proxyPtr, "^" + Regex.Escape(bypassHosts).Replace("\\*", ".*").Replace("\\?", ".") + "$");
                }
            }
        }

        Log.Info("Running Evsatix Sdp Proxy");
        // The loop thread blocks inside the native run call until sdp_proxy_stop; as a background
        // thread it does not keep the process alive.
        _sdpProxyThread = new Thread(SdpProxyLoop) { IsBackground = true };
        _sdpProxyThread.Start();
    }

    /// <summary>
    /// Runs only if the loop thread is still running; stop, join and free go in that order so the
    /// native proxy is not freed while its loop still uses it.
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

    public string Ip6 => _ip6;
    public string Ip4 => _ip4;
    public bool IsRedeploying => _redeploying;
    public event OnProxySiteStatusChangedDelegate? OnSiteStatusChanged;
    public event OnProxyControlChannelMessageReceivedDelegate? OnControlChannelMessageReceived;
    public event OnProxyControlChannelErrorReceivedDelegate? OnControlChannelErrorReceived;

    public void Connect()
    {
    }

    /// <summary>
    /// Native callback for control data from a site; param is the GCHandle to the VpnProxySite
    /// allocated in ConnectSite. The native buffer is copied into a managed array before the site
    /// handles it, since the pointer is only known to be valid during the call.
    /// </summary>
    protected static void VpnProxySiteHandlerControlPacket(long id, IntPtr buf, int len, IntPtr param)
    {
        GCHandle pinnedObj = GCHandle.FromIntPtr(param);
        VpnProxySite siteObj = (VpnProxySite)pinnedObj.Target;

        Log.Debug($"Vpn Control Packet Received on site: '{siteObj.Name}' ControlPacketLen: {len}");

        byte[] b = new byte[len];
        Marshal.Copy(buf, b, 0, len);

        siteObj.HandleControlPacket(b, len, true);
    }

    /// <summary>
    /// Native callback when a site's gateway closes; param is the GCHandle to this device, and id
    /// is the native gateway id used to find the site. During a redeploy it does nothing, because
    /// Redeploy tears down and rebuilds every site itself; otherwise the site is marked Down and
    /// reconnected.
    /// </summary>
    protected static void VpnProxySiteClose(long id, IntPtr param)
    {
        if (param != IntPtr.Zero)
        {
            GCHandle pinnedObj = GCHandle.FromIntPtr(param);
            ProxyVpnDevice obj = (ProxyVpnDevice)pinnedObj.Target;
            VpnProxySite? siteObj = obj.GetProxySiteByVpnId(id);

            if (!obj.IsRedeploying && siteObj != null)
            {
                Log.Info($"Vpn Site '{siteObj.Name}' closed. Reconnecting.");
                obj.SetSiteStatus(siteObj.Name, string.Empty, string.Empty, string.Empty, VpnSiteStatus.Down, VpnErrorCode.None);
                obj.ReconnectSite(siteObj);
            }
        }
    }

    /// <summary>
    /// The param pointer from the constructor is not used here; the message is only logged.
    /// </summary>
    protected static void ProxyError(string message, IntPtr param)
    {
        Log.Error(_debugName.CreateCallerLog("Error: " + message));
    }

    /// <summary>
    /// Maps the native integer level onto LogLevel; a null message is logged as empty, and an
    /// unknown level is logged as a warning with the message appended.
    /// </summary>
    protected static void ProxyLog(string message, int level)
    {
        switch ((LogLevel)level)
        {
            case LogLevel.Debug:
                Log.Debug(_debugName.CreateCallerLog(message ?? ""));
                break;

            case LogLevel.Dump:
                Log.Dump(_debugName.CreateCallerLog(message ?? ""));
                break;

            case LogLevel.Error:
                Log.Error(_debugName.CreateCallerLog(message ?? ""));
                break;

            case LogLevel.Fatal:
                Log.Fatal(_debugName.CreateCallerLog(message ?? ""));
                break;

            case LogLevel.Info:
                Log.Info(_debugName.CreateCallerLog(message ?? ""));
                break;

            case LogLevel.Trace:
                Log.Trace(_debugName.CreateCallerLog(message ?? ""));
                break;

            case LogLevel.Warn:
                Log.Warn(_debugName.CreateCallerLog(message ?? ""));
                break;

            default:
                Log.Warn(_debugName.CreateCallerLog("Invalid Log Level. Message: " + message));
                break;
        }
    }

    /// <summary>
    /// An empty URL is ignored. A non-empty one is always remembered, but the OS settings only
    /// change while _proxyPacUpdateDisabled is false; during Redeploy the URL waits and is replayed
    /// once DNS setup is done.
    /// </summary>
    protected static void ProxyPacUpdated(string pacurl)
    {
        if (!string.IsNullOrEmpty(pacurl))
        {
            _currentPacUrl = pacurl;

            if (!_proxyPacUpdateDisabled)
            {
                Log.Info("Updating per-user proxy settings to PAC Url: " + pacurl);
                var osProxyConfig = new OsProxyConfig() {AutoConfigUrl = pacurl, IsAutoConfigUrlEnabled = true};
                _proxyAutoConfig.SetOsProxyConfig(osProxyConfig);
            }
        }
    }

    /// <summary>
    /// Linear search under the map lock; returns the first site with that native id, or null when
    /// none is registered, for example after Logout cleared the map.
    /// </summary>
    public VpnProxySite? GetProxySiteByVpnId(long id)
    {
        lock (_vpnProxySites)
        {
            foreach (KeyValuePair<string, VpnProxySite> kvp in _vpnProxySites)
            {
                if (kvp.Value.ProxySiteId == id)
                {
                    return kvp.Value;
                }
            }
        }

        return null;
    }

    public bool WritePacket(byte[] pkt, int len)
    {
        Log.Info("WritePacket: Do Nothing");
        return true;
    }

    /// <summary>
    /// Ignored when nothing is deployed. ConvertToSiteStatus can yield several name/status pairs;
    /// each overwrites its entry, then listeners get the whole table with the device's IPv4 and
    /// IPv6.
    /// </summary>
    public void SetSiteStatus(string site, string gatewayId, string gatewayHost, string gatewayIp, VpnSiteStatus status, VpnErrorCode vpnErrorCode, string? natMode = null)
    {
        if (_vpnDeployment == null) return;
        Log.Info($"Update Site Status '{site}' - Status: {status}");

        lock (_sites)
        {
            var siteStatuses = SiteConfigToDeploy.ConvertToSiteStatus(site, gatewayId, gatewayHost, gatewayIp, status, vpnErrorCode, natMode);
            foreach (var (siteName, siteStatus) in siteStatuses)
            {
                _sites.Statuses[siteName] = siteStatus;
            }
            OnSiteStatusChanged?.Invoke(_sites, _ip4, _ip6);
        }
    }
   
    public void Deploy(String deploymentJson, String p12, String ca)
    {
        // A null JSON, certificate bundle or CA aborts the deploy and leaves the current state
        // untouched.
        if (deploymentJson == null || p12 == null || ca == null)
        {
            Log.Warn("Got bad deployment " + deploymentJson + " * " + ca);
            return;
        }

        // An identical redeploy is skipped, first by raw JSON and credentials, then by comparing
        // the parsed deployment; an unchanged deployment still stores new credentials for reconnects.
        if (_vpnDeployment != null && deploymentJson == _jsonDeployment && p12 == _p12 && ca == _ca)
        {
            return;
        }

        var deployment = Serializer.ToObject<VpnDeployment>(deploymentJson);
        if (deployment.Equals(_vpnDeployment))
        {
            _p12 = p12;
            _ca = ca;
            return;
        }

        // The flag is set before any state changes, so VpnProxySiteClose skips reconnects while
        // sites are being torn down and rebuilt; finally clears it even if Redeploy throws.
        lock (_redeployLock)
        {
            _redeploying = true;
        }

        try
        {
            _p12 = p12;
            _ca = ca;
            _jsonDeployment = deploymentJson;
            _vpnDeployment = deployment;

            Redeploy();
        }
        finally
        {
            lock (_redeployLock)
            {
                _redeploying = false;
            }
        }
    }

    public void SendToServer(VpnDriverControlChannelMessageContract contract)
    {
        var json = Serializer.ToJson(contract);
        // Only the logged copy is masked: for example "claimsToken":"abc" becomes
        // "claimsToken":"*". The message sent to the site is serialized separately from
        // contract.Message.
        var sanitizedJson = Regex.Replace(json, @"""(claimsToken|entitlementToken|untrustedClaimsToken)""[^""]*""[^""]*""", "\"$1\":\"*\"");
        var succeed = false;
        lock (_vpnProxySites)
        {
            // The dictionary indexer throws KeyNotFoundException when SiteId has no registered
            // site, so only connected sites can be addressed.
            VpnProxySite vpnProxySite = _vpnProxySites[contract.SiteId];
            Log.Debug($"SendToServer / {vpnProxySite.Name} : {sanitizedJson}");
            succeed = vpnProxySite.SendTo(Serializer.ToJson(contract.Message));
        }

        // A failed send is reported through the error event after the lock is released.
        if (!succeed)
        {
            OnControlChannelErrorReceived?.Invoke(contract.SiteId);
        }
    }

    /// <summary>
    /// Reply text from a site is parsed into a JsonNode and raised as a control-channel message for
    /// that site.
    /// </summary>
    public void SendTo(string site, string msg)
    {
        Log.Debug("SendTo reply " + msg);
        var contractMessage = Serializer.ToObject<System.Text.Json.Nodes.JsonNode>(msg);
        OnControlChannelMessageReceived?.Invoke(site, contractMessage);
    }

    public void Restart()
    {
        Log.Info("Restarting connection with all sites");

        // Only one restart runs at a time, and none starts while the flag is set; the flag is
        // cleared in the worker's finally block.
        lock (_redeployLock)
        {
            if (_redeploying)
            {
                return;
            }

            _redeploying = true;
        }

        Thread thread = new Thread(() =>
        {
            try
            {
                // With undeploy false, Logout only logs, and Redeploy(false) keeps the status
                // table; the one-second pause comes before the sites are torn down and
                // reconnected.
                Logout(false);
                Thread.Sleep(1000);
                Redeploy(false);
            }
            finally
            {
                lock (_redeployLock)
                {
                    _redeploying = false;
                }
            }
        });

        thread.Start();
    }

    public void Logout(Boolean undeploy = true)
    {
        Log.Info($"Logout undeploy={undeploy}");
        // Logout(false) and a call with nothing deployed skip everything but the log lines.
        if (undeploy && _vpnDeployment != null)
        {
            var deployment = _vpnDeployment;

            // Cleared first so ReconnectSite refuses new work and connect loops and their sleeps
            // end; clearing the credentials also makes any ConnectSite that has not started yet
            // abort.
            _keepConnecting = false;
            _vpnDeployment = null;
            _p12 = null;
            _ca = null;
            _jsonDeployment = null;
            _ip4 = null;
            _ip6 = null;

            // Tunnel down all sites
            lock (_vpnProxySites)
            {
                Log.Debug("Sites Logout");
                foreach (var site in deployment?.Sites ?? new())
                {
                    if (_vpnProxySites.ContainsKey(site.Name))
                    {
                        VpnProxySite siteObj = _vpnProxySites[site.Name];
                        if (siteObj != null)
                        {
                            Log.Info($"Unregistering site '{site.Name}' from SdpProxy");
                            // The gateway is removed from the native proxy before the site's
                            // tunnel is closed, with half a second in between.
                            SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, siteObj.ProxySiteId);
                            Thread.Sleep(500);
                            siteObj.Logout();
                            siteObj.CloseTunnel(true);
                        }
                    }
                }
            }

            // Statuses are first reported as disconnected, then the table and the site map are
            // emptied; the nested locks keep the order _sites then _vpnProxySites.
            MarkAllSitesDown();
            lock (_sites)
            {
                _sites.Statuses.Clear();
                lock (_vpnProxySites)
                {
                    _vpnProxySites.Clear();
                }
            }

            // When the policy asks to keep its PAC URL, the OS stays pointed at it; otherwise the
            // OS settings captured at construction are written back.
            if (deployment.ProxyAutoConfigUrlPersist == true && !string.IsNullOrEmpty(deployment.ProxyAutoConfigUrl))
            {
                Log.Info($"Leaving policy enforced settings to Proxy Auto Config Url: '{deployment.ProxyAutoConfigUrl}'");
                var osProxySettings = new OsProxyConfig() {IsAutoConfigUrlEnabled = true, AutoConfigUrl = deployment.ProxyAutoConfigUrl};
                _proxyAutoConfig.SetOsProxyConfig(osProxySettings);
            }
            else
            {
                Log.Info("Restoring OS Proxy Settings.");
                _proxyAutoConfig.SetOsProxyConfig(_currentOsProxyConfig);
            }
        }

        Log.Info("Logout finished");
    }

    /// <summary>
    /// Entries are kept but reset to "disconnected" with no host, IP, NAT mode or error, and
    /// listeners are told once for the whole table.
    /// </summary>
    private void MarkAllSitesDown()
    {
        lock (_sites)
        {
            foreach (var siteKv in _sites.Statuses)
            {
                var siteStatus = siteKv.Value;
                siteStatus.Host = null;
                siteStatus.Ip = null;
                siteStatus.NatMode = null;
                siteStatus.Status = "disconnected";
                siteStatus.VpnErrorCode = VpnErrorCode.None;
            }

            OnSiteStatusChanged?.Invoke(_sites, _ip4, _ip6);
        }
    }

    /// <summary>
    /// newSites true rebuilds the status table from the deployment's sites; Restart passes false so
    /// existing entries stay.
    /// </summary>
    private void Redeploy(Boolean newSites = true)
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
                foreach (var site in _vpnDeployment.Sites)
                {
                    _sites.Statuses[site.Name] = new SiteStatus();
                }
			}
		}

		Log.Info($"Deploying {_vpnDeployment.Sites.Count} sites");

        String ip4 = null;
        String ip6 = null;

        // Set again because a preceding Logout cleared it, and ReconnectSite and ConnectSite do
        // nothing while it is false.
        _keepConnecting = true;

        // A redeploy resets the native proxy once before sites are added again, so the old
        // gateways, routes and DNS entries are dropped, also after a logout; as in Logout, each old
        // site gets half a second before its tunnel is closed.
        lock (_vpnProxySites)
        {
            SdpProxyWrapper.sdp_proxy_reset(_proxyPtr);
            foreach (VpnProxySite oldSite in _vpnProxySites.Values)
            {
                Thread.Sleep(500);
                oldSite.Logout();
                oldSite.CloseTunnel(false);
            }
            _vpnProxySites.Clear();
        }

        // The device IPv4 and IPv6 are the first non-null values among the sites in deployment
        // order; each site gets its own connect thread through ReconnectSite.
        foreach (VpnSite site in _vpnDeployment.Sites)
        {
            if (ip4 == null)
            {
                ip4 = site.Ip4;
            }

            if (ip6 == null)
            {
                ip6 = site.Ip6;
            }

            Log.Info($"Site '{site.Name}' Dynamic routes: {site.EntitlementBasedRouting}");

            VpnProxySite siteObj = new VpnProxySite(site, this);
            ReconnectSite(siteObj);

            _ip4 = ip4;
            _ip6 = ip6;
        }

        Log.Info($"Allocated IPv4: {_ip4} IPv6: {_ip6}");


        // Now update proxy settings
        _proxyPacUpdateDisabled = true;

        // Polls every half second until at least one connect thread has registered its site in
        // _vpnProxySites; DNS and PAC setup below starts only after that.
        Boolean waitSdpProxyRunning = true;
        do
        {
            lock (_vpnProxySites)
            {
                waitSdpProxyRunning = _vpnProxySites.Count == 0;
            }

            Thread.Sleep(500);
        } while (waitSdpProxyRunning);

        Boolean dnsRewriterNeeded = false;
        Boolean searchDomainAdded = false;
        List<string> appliedDnsServers = new List<string>();
        List<String> dnsRewriterDomains = new List<String>();

        // Entries containing ':' are IPv6 and are skipped; IPv4 servers are used only when the
        // deployment gave an IPv4 address.
        foreach (string dnsServerIp in _vpnDeployment.DnsServers ?? new List<string>())
        {
            if (dnsServerIp.IndexOf(':') == -1 && _ip4 != null) // skip ipv6 dns servers entries
            {
                SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, dnsServerIp);
                appliedDnsServers.Add(dnsServerIp);
                Log.Info($"Default DNS Server: {dnsServerIp}");
            }
        }

        foreach (String domain in _vpnDeployment.SearchDomains ?? new())
        {
            string serverIp = String.Empty;
            String dom = domain;

            // A "dns.server." entry names a DNS server and a domain together; any such entry,
            // valid or not, turns on the DNS rewriter.
            if (domain.StartsWith("dns.server."))
            {
                dnsRewriterNeeded = true;
                int prefixLen = "dns.server.".Length;
                if (domain.IndexOf(':', prefixLen) == -1) // this is an ipv4 or name
                {
                    int dots = 0;
                    int cur = prefixLen;
                    // If the name has fewer than four dots after the prefix, IndexOf returns -1 and
                    // cur becomes -1; such an entry is skipped as invalid, as in the IPv6 branch.
                    while (dots < 4 && ((cur = domain.IndexOf('.', cur + 1)) != -1))
                    {
                        dots++;
                    }

                    if (cur != -1)
                    {
                        dom = domain.Substring(cur + 1);
                        serverIp = domain.Substring(prefixLen, cur - prefixLen);
                        dnsRewriterDomains.Add(domain);
                    }
                    else
                    {
                        dom = String.Empty;
                        Log.Warn($"Invalid DNS Search Domain: {domain}");
                    }
                }
                else // This is an ipv6      
                {
                    // An IPv6 server ends at the first dot after the prefix:
                    // "dns.server.fd00::53.corp" gives serverIp "fd00::53" and dom "corp".
                    int dot = domain.IndexOf('.', prefixLen);
                    if (dot != -1)
                    {
                        dom = domain.Substring(dot + 1);
                        serverIp = domain.Substring(prefixLen, dot - prefixLen);
                        dnsRewriterDomains.Add(domain);
                    }
                    else
                    {
                        dom = String.Empty;
                        Log.Warn($"Invalid DNS Search Domain: {domain}");
                    }
                }
            }

            if (dom != String.Empty)
            {
                // The domain "default" makes its server a default DNS server, and "nxdomain" is
                // not added; any other domain becomes a search domain, with its server only logged
                // here and handled by the rewriter.
                if (dom == "default" && serverIp != String.Empty)
                {
                    Log.Info("Found special DNS domain .default");
                    Log.Info($"Default DNS Server: {serverIp}");
                    SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, serverIp);
                    appliedDnsServers.Add(serverIp);
                }
                else if (dom == "nxdomain" && serverIp != String.Empty)
                {
                    Log.Info("Skipping special DNS domain .nxdomain");
                }
                else
                {
                    searchDomainAdded = true;
                    SdpProxyWrapper.sdp_proxy_add_dns_search_domain(_proxyPtr, dom);
                    if (serverIp != String.Empty)
                    {
                        Log.Info($"DNS Server {serverIp} will be used for Domain: {dom}");
                    }
                    else
                    {
                        Log.Info($"DNS Domain {dom} added");
                    }
                }
            }
        }

        // EDGE-108680 we need to make sure we have a dns server as a fallback for domain requests regardless if any is specified.
        if (appliedDnsServers.Count == 0 && searchDomainAdded && _ip4 != null)
        {
            Log.Info($"No default DNS Server configured. Using fallback DNS Server: {_dnsPolicyFallbackServer}");
            SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, _dnsPolicyFallbackServer);
            appliedDnsServers.Add(_dnsPolicyFallbackServer);
        }

        var appliedDnsServerListAsString = String.Join(",", appliedDnsServers);
        var dnsRewriterDomainsAsString = String.Join(",", dnsRewriterDomains);

        if (dnsRewriterNeeded)
        {
            // The rewriter gets the applied DNS servers and the full "dns.server." entries as
            // comma-joined lists.
            SdpProxyWrapper.sdp_proxy_setup_dns_rewriter(_proxyPtr, appliedDnsServerListAsString, dnsRewriterDomainsAsString);
        }

        _proxyPacUpdateDisabled = false;

        // Update Proxy with current settings (if already available)
        ProxyPacUpdated(_currentPacUrl);

        if (!string.IsNullOrEmpty(_vpnDeployment.ProxyAutoConfigUrl))
        {
            Log.Info("Using Proxy Auto Config URL from policy: " + _vpnDeployment.ProxyAutoConfigUrl);

            var osProxyConfig = new OsProxyConfig() {IsAutoConfigUrlEnabled = true, AutoConfigUrl = _vpnDeployment.ProxyAutoConfigUrl};
            String newEnforcePacScript = osProxyConfig.GetProxyAutoConfigScript();

            Log.Debug("Pac File Content " + newEnforcePacScript);

            // The enforced PAC script is only pushed to the native proxy when it has changed; when
            // the policy has no URL, the native proxy is given back the PAC script found at start.
            if (_enforcePacScript != newEnforcePacScript)
            {
                SdpProxyWrapper.sdp_proxy_update_current_pac_script(_proxyPtr, newEnforcePacScript);
                _enforcePacScript = newEnforcePacScript;
            }
        }
        else
        {
            if (_enforcePacScript != String.Empty)
            {
                SdpProxyWrapper.sdp_proxy_update_current_pac_script(_proxyPtr, _currentPacScript);
            }

            _enforcePacScript = String.Empty;
        }
    }

    /// <summary>
    /// ProxySiteId -1 marks a site not registered in the native proxy. A registered site first has
    /// its gateway removed, is marked unregistered and has its tunnel closed, then a new background
    /// thread connects it; the 50 ms pause staggers sites started in a loop.
    /// </summary>
    public void ReconnectSite(VpnProxySite site)
    {
        if (!_keepConnecting) return;

        if (site.ProxySiteId != -1)
        {
            SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, site.ProxySiteId);
            Thread.Sleep(500);
            site.ProxySiteId = -1;
            site.CloseTunnel(true);
            Log.Info($"Reconnecting to Site: '{site.Name}'");
        }

        Thread t = new Thread(() => ConnectSite(site)) { IsBackground = true };
        t.Start();
        Thread.Sleep(50);
    }

    private void ConnectSite(VpnProxySite site)
    {
        // Deployment and credentials are read once into locals, so a Logout clearing the fields
        // during the retries does not change what this thread uses.
        var deployment = _vpnDeployment;
        if (deployment == null)
        {
            Log.Info($"Deployment had been aborted. Aborting connection to site {site.Name}");
            return;
        }

        var p12 = _p12;
        var ca = _ca;

        if (p12 == null || ca == null)
        {
            Log.Info($"Credentials cleared. Aborting connection to site {site.Name}");
            return;
        }

        int failures = 0;

        while (_keepConnecting)
        {
            VpnErrorCode err = site.Connect(p12, ca);

            if (err == VpnErrorCode.None)
            {
                Log.Info($"Site '{site.Name}' connected. Registering in SdpProxy");

                // Both handles are passed as native context pointers so the control and close
                // callbacks can recover this site and this device.
                GCHandle pinnedSite = GCHandle.Alloc(site);
                GCHandle pinnedThis = GCHandle.Alloc(this);
                site.ProxySiteId = SdpProxyWrapper.sdp_proxy_add_gateway(_proxyPtr, site.Name ?? "", site.Ip4 ?? "", site.Ip6 ?? "",
                    site.Tunnel, vpnCtrlCallback, GCHandle.ToIntPtr(pinnedSite), vpnCloseCallback, GCHandle.ToIntPtr(pinnedThis));
                Log.Info($"Site '{site.Name}' registered in SdpProxy");

                lock (_vpnProxySites)
                {
                    // Adding the site here is what ends Redeploy's wait for a first registered
                    // site.
                    _vpnProxySites[site.Name] = site;
                }

                Log.Info($"Registering routes for '{site.Name}'");

                foreach (String route in site.Routes)
                {
                    string[] parts = route.Split('/');
                    bool isIpv6Route = parts[0].IndexOf(':') != -1;
                    if ((!isIpv6Route && site.Ip4 != null) || (isIpv6Route && site.Ip6 != null))
                    {
                        AddSiteRoute(site.ProxySiteId, route);
                        Log.Debug($"Site '{site.Name}' Static route: {route}");
                    }
                }

                foreach (String route in site.ExcludedRoutes)
                {
                    string[] parts = route.Split('/');
                    bool isIpv6Route = parts[0].IndexOf(':') != -1;
                    if ((!isIpv6Route && site.Ip4 != null) || (isIpv6Route && site.Ip6 != null))
                    {
                        AddSiteExcludedRoute(site.ProxySiteId, route);
                        Log.Debug($"Site '{site.Name}' Excluded route: {route}");
                    }
                }

                foreach (String route in site.DynamicRoutes)
                {
                    string[] parts = route.Split('/');
                    bool isIpv6Route = parts[0].IndexOf(':') != -1;
                    if ((!isIpv6Route && site.Ip4 != null) || (isIpv6Route && site.Ip6 != null))
                    {
                        AddSiteRoute(site.ProxySiteId, route);
                        Log.Debug($"Site '{site.Name}' Dynamic route: {route}");
                    }
                }

                break;
            }
            // Certificate and CRL errors allow five retries five seconds apart; the sixth such
            // failure marks the site Down with that error and stops. Other errors retry every two
            // seconds for as long as _keepConnecting stays true, without resetting the count.
            switch (err)
            {
                case VpnErrorCode.BadClientCertificate:
                case VpnErrorCode.BadServerCertificate:
                case VpnErrorCode.BadCACertificate:
                case VpnErrorCode.ServerNameError:
                case VpnErrorCode.CrlMissing:
                case VpnErrorCode.CrlCertRevoked:
                    failures++;

                    if (failures <= 5)
                    {
                        Log.Warn($"SSL Error ({err}) while connecting with site. Certificate errors can be caused by expired certificates, clock skew or network issues. Retrying connection. Attempt {failures}/5");
                        if (!SleepWithCancellation(5000)) return;
                    }
                    else
                    {
                        Log.Warn("Unrecoverable SSL Error while connecting with site. Aborting site connection");
                        SetSiteStatus(site.Name, null!, null!, null!, VpnSiteStatus.Down, err, null);
                        return;
                    }

                    break;
                default:
                    if (!SleepWithCancellation(2000)) return;
                    break;
            }
        }
    }

    /// <summary>
    /// The route must contain '/': parts[0] is the address and parts[1] the prefix length, passed
    /// as strings to the native proxy with the gateway id.
    /// </summary>
    public void AddSiteRoute(long siteId, String route)
    {
        if (_proxyPtr == IntPtr.Zero) return;
        String[] parts = route.Split('/');

        Log.Debug($"Adding route {route} through site {siteId}");
        SdpProxyWrapper.sdp_proxy_add_route(_proxyPtr, parts[0], parts[1], siteId);
    }

    public void AddSiteExcludedRoute(long siteId, String route)
    {
        if (_proxyPtr == IntPtr.Zero) return;
        String[] parts = route.Split('/');

        Log.Debug($"Adding Excluded route {route} through site {siteId}");
        SdpProxyWrapper.sdp_proxy_add_excluded_route(_proxyPtr, parts[0], parts[1], siteId);
    }

    public void RemoveSiteRoute(long siteId, String route)
    {
        if (_proxyPtr == IntPtr.Zero) return;
        String[] parts = route.Split('/');

        Log.Debug($"Removing route {route} from site {siteId}");
        SdpProxyWrapper.sdp_proxy_del_route(_proxyPtr, parts[0], parts[1], siteId);
    }

    public void RemoveSiteExcludedRoute(long siteId, String route)
    {
        if (_proxyPtr == IntPtr.Zero) return;
        String[] parts = route.Split('/');

        Log.Debug($"Removing Excluded route {route} from site {siteId}");
        SdpProxyWrapper.sdp_proxy_del_excluded_route(_proxyPtr, parts[0], parts[1], siteId);
    }

    /// <summary>
    /// Blocks in the native run loop until sdp_proxy_stop; a non-zero result throws on this
    /// background thread. _proxyRunning tells the finalizer whether a stop and join are needed.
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

    /// <summary>
    /// Sleeps in slices of at most 100 ms, so 5000 ms is 50 slices, and stops early when
    /// _keepConnecting is cleared; returns false in that case, which callers use to end their
    /// connect loop.
    /// </summary>
    private Boolean SleepWithCancellation(int milliseconds)
    {
        while (milliseconds > 0 && _keepConnecting)
        {
            int sleep = Math.Min(100, milliseconds);
            Thread.Sleep(sleep);
            milliseconds -= sleep;
        }

        return _keepConnecting;
    }
}
