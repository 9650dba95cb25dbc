using Shared.Base.Exceptions;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Communication;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Sites;

/// <summary>
/// Keeps a control channel with the gateway of each connected site: logs in with the session's
/// tokens, sends them again when they change, and tells the session when every site has been down
/// for a while. What the gateways ask goes to the remedy handler.
/// </summary>
public partial class SitesLogic(IVpnDriverControlChannelCommunication vpnDriver, RemedyHandler remedyHandler,
    ITokenProvider tokenProvider, IDeviceClaimsHandler deviceClaimsHandler, SiteStatusProvider siteStatusProvider)
{
    private static readonly TimePassed AllSitesDownTimeout = (TimePassed)60;
    private readonly Dictionary<string, SiteChannel> _channels = [];
    private Sites.Types.Sites _sites = new();
    private List<string> _unreachableSites = [];
    private Time? _allSitesDownSince;

    /// <summary>
    /// Every site has been down for a while: the session's failover handler answers whether it
    /// fell over to another profile.
    /// </summary>
    public event Func<Task<bool>>? OnAllSitesUnavailableAsync;

    /// <summary>
    /// A gateway sent the apps it offers.
    /// </summary>
    public event Action<AppsContract>? OnAppUpdate
    {
        add => remedyHandler.OnAppUpdate += value;
        remove => remedyHandler.OnAppUpdate -= value;
    }

    /// <summary>
    /// Working while a request to a gateway is under way.
    /// </summary>
    public LogicStatus Status => _channels.Values.Any(channel => channel.Request != null) ? LogicStatus.Working : LogicStatus.None;

    /// <summary>
    /// Takes the site statuses when they changed: channels of sites no longer connected close (an
    /// empty set closes all), connected sites get one. Then handles the requests' results and sends
    /// changed tokens.
    /// </summary>
    public async Task SynchronizeSitesAsync(Sites.Types.Sites sites, bool hasChanged, Time currentTime)
    {
        if (hasChanged)
        {
            _sites = sites;
            foreach (var site in _channels.Keys.Where(site => !IsConnected(site)).ToList())
            {
                Close(site);
            }
        }

        foreach (var site in _sites.Statuses.Keys.Where(site => IsConnected(site) && !_channels.ContainsKey(site)).ToList())
        {
            Open(site);
        }

        foreach (var channel in _channels.Values.ToList())
        {
            Process(channel);
        }

        await CheckAllSitesDownAsync(currentTime).ConfigureAwait(false);
    }

    public void ResetAllSitesDownTimeStamp() => _allSitesDownSince = null;

    public List<SiteDetails>? GetSites()
        => _sites.Statuses.Select(site => new SiteDetails(site.Key, IsConnected(site.Key), site.Value.Ip)).ToList();

    /// <summary>
    /// Tells the logged-in gateways which sites this client cannot reach.
    /// </summary>
    public void NotifySitesUnreachableUpdated(List<string> fallbackSites, List<string> unreachableSites)
    {
        _unreachableSites = unreachableSites;
        foreach (var channel in _channels.Values.Where(channel => channel.LoggedIn))
        {
            channel.Client.BeginSendUnreachableSites(_unreachableSites);
        }
    }

    public ValueTask DisposeAsync()
    {
        foreach (var site in _channels.Keys.ToList())
        {
            Close(site);
        }

        return ValueTask.CompletedTask;
    }

    private bool IsConnected(string site) => _sites.Statuses.GetValueOrDefault(site)?.Status == "connected";

    private void Open(string site)
    {
        Log.Debug($"Opening the control channel of '{site}'.");
        var rpc = CommunicationHelper.CreateJsonRpc(new VpnDriverControlChannel(vpnDriver, site),
            new ControlChannelClientRpcService(remedyHandler));
        _channels[site] = new SiteChannel(site, new ControlChannelClient(rpc, ControllerCoreApi.ApiVersion, site));
        rpc.StartListening();
    }

    private void Close(string site)
    {
        Log.Debug($"Closing the control channel of '{site}'.");
        _channels[site].Client.Dispose();
        _channels.Remove(site);
    }

    /// <summary>
    /// Handles the finished request, then logs in, or sends the tokens whose ids changed.
    /// </summary>
    private void Process(SiteChannel channel)
    {
        if (channel.Request is { Completion.IsCompleted: true } request)
        {
            channel.Request = null;
            if (!HandleResult(channel, request.Completion.Result))
            {
                return;
            }
        }

        if (channel.Request != null)
        {
            return;
        }

        if (channel.Client.Connection == Connection.Disconnected)
        {
            Close(channel.Site);
            return;
        }

        var claimsToken = tokenProvider.ClaimsToken;
        var entitlementToken = tokenProvider.GetEntitlementToken(channel.Site);
        if (claimsToken == null || entitlementToken == null)
        {
            return;
        }

        var claimsChanged = claimsToken.Info.TokenId != channel.ClaimsTokenId;
        var entitlementChanged = entitlementToken.TokenInfo.TokenId != channel.EntitlementTokenId;
        if (!claimsChanged && !entitlementChanged)
        {
            return;
        }

        channel.ClaimsTokenId = claimsToken.Info.TokenId;
        channel.EntitlementTokenId = entitlementToken.TokenInfo.TokenId;
        var deviceClaims = deviceClaimsHandler.DeviceClaimsToken;
        channel.Request = channel.LoggedIn
            ? channel.Client.BeginUpdateTokens(claimsChanged ? claimsToken : null, deviceClaims,
                entitlementChanged ? entitlementToken : null)
            : channel.Client.BeginLogin(claimsToken, deviceClaims, entitlementToken);
    }

    /// <returns>False when the channel was dropped.</returns>
    private bool HandleResult(SiteChannel channel, AsyncRequestResult<bool> result)
    {
        if (result.Result)
        {
            if (!channel.LoggedIn)
            {
                Log.Info($"Logged in at the gateway of '{channel.Site}'.");
                channel.LoggedIn = true;
                if (_unreachableSites.Count > 0)
                {
                    channel.Client.BeginSendUnreachableSites(_unreachableSites);
                }
            }

            return true;
        }

        Log.Warn($"The gateway of '{channel.Site}' refused the tokens: {result.Error?.Message}");
        switch (result.Error)
        {
            case NewClaimsTokenRequiredException or ClaimsTokenInvalidException:
                tokenProvider.ClaimsTokenValidity = TokenValidity.Expiring;
                break;
            case NewEntitlementTokenRequiredException:
                tokenProvider.EntitlementTokensValidity = TokenValidity.Expiring;
                break;
            case SessionNotFoundException:
                channel.LoggedIn = false;
                channel.ClaimsTokenId = channel.EntitlementTokenId = null;
                break;
            case IOException:
                Close(channel.Site);
                siteStatusProvider.MarkGatewayDisconnected(new DisconnectedGateway(channel.Site, null));
                return false;
        }

        return true;
    }

    private async Task CheckAllSitesDownAsync(Time currentTime)
    {
        if (_sites.Statuses.Count == 0 || _sites.Statuses.Keys.Any(IsConnected))
        {
            _allSitesDownSince = null;
            return;
        }

        _allSitesDownSince ??= currentTime;
        if (currentTime < _allSitesDownSince.Value + AllSitesDownTimeout || OnAllSitesUnavailableAsync == null)
        {
            return;
        }

        _allSitesDownSince = currentTime;
        Log.Warn($"Every site has been down for {AllSitesDownTimeout.Seconds} seconds.");
        var failedOver = await OnAllSitesUnavailableAsync().ConfigureAwait(false);
        Log.Info(failedOver ? "Falling over to another profile." : "No other profile to fall over to.");
    }

    /// <summary>
    /// A site's control channel, its request under way and the ids of the tokens last sent.
    /// </summary>
    private sealed class SiteChannel(string site, ControlChannelClient client)
    {
        public string Site { get; } = site;

        public ControlChannelClient Client { get; } = client;

        public IControlChannelRequestHandler? Request { get; set; }

        public bool LoggedIn { get; set; }

        public string? ClaimsTokenId { get; set; }

        public string? EntitlementTokenId { get; set; }
    }
}
