/*
 * Builds a Site from an entitlement token by copying its site name, allocated IPv4 and IPv6
 * addresses, routing settings, gateways and connection brokers, together with the supplied SPA
 * configuration.
 */
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Shared.Client.Logic.Provider
{
    public static class SiteParser
    {
        public static Site CreateSite(
            EntitlementToken entitlementToken,
            SpaConfigWithMode spaConfigWithMode)
        {
            var name = entitlementToken.SiteInfo.Name;
            // Missing route lists become empty lists, so the Site never receives null routes or
            // excluded routes.
            var routes = entitlementToken.SiteInfo.Routes ?? new List<string>();
            var excludedRoutes = entitlementToken.SiteInfo.ExcludedRoutes ?? new List<string>();
            var ipv4 = entitlementToken.TokenInfo.AllocatedIpv4;
            var ipv6 = entitlementToken.TokenInfo.AllocatedIpv6;

            // Each gateway's protocol enum is passed on as its lowercase name, and ToList runs the
            // projections at once so the Site holds concrete lists rather than deferred queries.
            var gateways = entitlementToken.SiteInfo.Gateways.Select(gatewayInfo =>
                new Gateway(
                    gatewayInfo.Name,
                    gatewayInfo.Host,
                    gatewayInfo.VpnProtocol.ToString().ToLower(),
                    gatewayInfo.Weight)).ToList();

            var connectionBrokers = entitlementToken.SiteInfo.ConnectionBrokers.Select(broker =>
                new ConnectionBroker(broker.Name, broker.Host)).ToList();

            return new Site(
                name,
                ipv4,
                ipv6,
                gateways,
                connectionBrokers,
                entitlementToken.SiteInfo.EntitlementBasedRouting,
                routes,
                excludedRoutes,
                spaConfigWithMode);
        }
    }
}
