using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Automation;
using System.Security;
using System.Security.AccessControl;
using System.Windows.Media.Effects;

namespace GarleTo
{
sealed partial class Desktop
    {
        /// <summary>
        /// Does nothing unless the picker is visible and the link is fully on or off, so
        /// transitional states ignore clicks. When connected, "auto" reconnects only if the
        /// previous choice was not "auto", and a specific id reconnects only if it differs from
        /// connectedNode. Example: previous "auto", connected to "x", user picks "x", so the choice
        /// is saved without reconnecting.
        /// </summary>
        async Task SelectServer(string id)
        {
            // && binds tighter than ||, so this returns when the picker is hidden or the state is
            // neither On nor Off.
            if (Get<Border>("ServerPicker").Visibility != Visibility.Visible ||
                Connection != LinkState.On && Connection != LinkState.Off) return;
            string previous = local.nodeSelection;
            local.nodeSelection = id;
            if (!TrySave())
            {
                // Restores the previous selection so memory matches what is stored on disk.
                local.nodeSelection = previous;
                Text("ServerPickerFeedback", "Не удалось сохранить выбранный сервер.");
                return;
            }
            CloseServerPicker(true);
            PaintLocation();
            if (Connection == LinkState.On && (id == "auto" ? previous != "auto" : id != connectedNode))
                await Reconnect("Меняем локацию…");
            else if (Connection == LinkState.Off && id != previous)
                PaintLocationPing(null);
        }
    }
    /// <summary>
    /// A profile from Parse has WebSocketPath set only for the WebSocket form, and PublicKey and
    /// ShortId only for the REALITY form. Config uses WebSocketPath being non-null to pick the
    /// transport.
    /// </summary>
    sealed class VlessProfile
    {
        internal string Host;
        internal int Port;
        internal string Uuid, ServerName, PublicKey, ShortId, WebSocketPath, WebSocketHost;
        /// <summary>
        /// Throws UserFault for links longer than 4096 characters, a non-vless scheme, a missing
        /// port, an unrecognised host, user info that is not a hyphenated GUID, or the all-zero
        /// GUID.
        /// </summary>
        internal static VlessProfile Parse(string link)
        {
            Uri address;
            Guid uuid;
            if (string.IsNullOrEmpty(link) || link.Length > 4096 || !Uri.TryCreate(link, UriKind.Absolute, out address) ||
                address.Scheme != "vless" || address.Port < 1 || address.HostNameType == UriHostNameType.Unknown ||
                !Guid.TryParseExact(address.UserInfo, "D", out uuid) || uuid == Guid.Empty)
                throw new UserFault("Не удалось прочитать параметры сервера.");
            // Keys are case-insensitive, so "SNI" and "sni" in one link count as a repeat and are
            // rejected below.
            var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string pair in address.Query.TrimStart('?').Split('&'))
            {
                // Pairs with no '=' or an empty name are skipped. The value is everything after
                // the first '=', so "a=b=c" gives "b=c".
                int separator = pair.IndexOf('=');
                if (separator <= 0) continue;
                string name = Uri.UnescapeDataString(pair.Substring(0, separator));
                if (parameters.ContainsKey(name)) throw new UserFault("В ключе повторяются параметры сервера.");
                parameters[name] = Uri.UnescapeDataString(pair.Substring(separator + 1));
            }
            // An absent parameter reads as "", so a missing parameter and an empty one are treated
            // the same.
            Func<string, string> get = name => parameters.ContainsKey(name) ? parameters[name] : "";
            string type = get("type"), serverName = get("sni"), shortId = get("sid"), publicKey = get("pbk"), encryption = get("encryption"), flow = get("flow");
            // Only links without encryption can succeed. Anything else, and any branch below whose
            // checks fail, ends at the final throw.
            if (encryption == "" || encryption == "none")
            {
                if (type == "ws" && get("security") == "tls" && flow == "")
                {
                    string requestPath = get("path");
                    // Without sni, the TLS name falls back to the host's IDN (ASCII) form.
                    if (serverName == "") serverName = address.IdnHost;
                    // The path must be '/' plus at most 511 letters, digits or "_./~-". A query
                    // string or percent-escapes are rejected. An empty "host" becomes null, so
                    // Config adds no Host header.
                    if (Uri.CheckHostName(serverName) != UriHostNameType.Unknown && serverName.Length <= 253 &&
                        Regex.IsMatch(requestPath, @"\A/[A-Za-z0-9_./~-]{0,511}\z"))
                        return new VlessProfile { Host = address.IdnHost, Uuid = uuid.ToString("D"), ServerName = serverName, Port = address.Port,
                            WebSocketPath = requestPath, WebSocketHost = get("host") == "" ? null : get("host") };
                }
                else if (type == "tcp" || type == "raw" || type == "")
                    if (get("security") == "reality" && flow == "xtls-rprx-vision" && Uri.CheckHostName(serverName) == UriHostNameType.Dns &&
                        serverName.Length <= 253 && Regex.IsMatch(publicKey, @"^[A-Za-z0-9_-]{43}$") && Regex.IsMatch(shortId, @"^(?:[A-Fa-f0-9]{2}){0,8}$"))
                        return new VlessProfile { Host = address.IdnHost, Uuid = uuid.ToString("D"), ServerName = serverName,
                            PublicKey = publicKey, ShortId = shortId, Port = address.Port };
            }
            throw new UserFault("Нужен профиль VLESS WebSocket с TLS или VLESS TCP с REALITY.");
        }

        /// <summary>
        /// address must be an IP literal, because IPAddress.Parse throws otherwise. Its family
        /// decides the /32 or /128 exclusion and the bind address. Without tun, the inbound list is
        /// empty.
        /// </summary>
        internal string Config(string address, int controlPort, string secret, bool tun, string[] bypassServices = null,
            Dictionary<string, bool> sites = null, string[] directDomains = null, RoutingRule[] routingRules = null,
            RoutingRule[] managedRules = null, string[] vpnSites = null)
        {
            bool ipv4 = System.Net.IPAddress.Parse(address).AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork;
            // Excluding the server's own address from the tunnel keeps packets to the proxy server
            // from being routed back into the tunnel.
            object[] inbounds = tun ? new object[] { new { type = "tun", tag = "tun-in", interface_name = "R VPN", mtu = 1400,
                address = new[] { "172.31.249.1/30", "fdfe:dcba:9876::1/126" }, auto_route = true, strict_route = true,
                stack = "system", dns_mode = "hijack",
                route_exclude_address = new[] { address + (ipv4 ? "/32" : "/128") } } } : new object[] { };
            var proxy = new Dictionary<string, object> { { "type", "vless" }, { "tag", "garleto" }, { "server", address },
                { "server_port", Port }, { "uuid", Uuid }, { "packet_encoding", "xudp" } };
            if (tun) proxy.Add(ipv4 ? "inet4_bind_address" : "inet6_bind_address", ipv4 ? "0.0.0.0" : "::");
            if (WebSocketPath != null)
            {
                proxy["tls"] = new { enabled = true, server_name = ServerName, alpn = new[] { "http/1.1" } };
                var transport = new Dictionary<string, object> { { "type", "ws" }, { "path", WebSocketPath } };
                if (WebSocketHost != null) transport.Add("headers", new Dictionary<string, string> { { "Host", WebSocketHost } });
                proxy["transport"] = transport;
            }
            else
            {
                proxy["flow"] = "xtls-rprx-vision";
                proxy["tls"] = new { enabled = true, server_name = ServerName, utls = new { enabled = true, fingerprint = "chrome" },
                    reality = new { enabled = true, public_key = PublicKey, short_id = ShortId } };
            }
            // The tags "garleto" and "direct" are the targets that route rules and AddRoutingRules
            // refer to.
            object[] outbounds = { proxy, new { type = "direct", tag = "direct", domain_resolver = "direct-dns" } };
            // secure-dns resolves through the proxy outbound, while direct-dns goes out directly.
            // Unmatched queries use secure-dns as the DNS final.
            object[] dnsServers = { new { type = "https", tag = "secure-dns", server = "1.1.1.1", detour = "garleto",
                tls = new { enabled = true, server_name = "cloudflare-dns.com" } }, new { type = "https", tag = "direct-dns",
                server = "8.8.8.8", tls = new { enabled = true, server_name = "dns.google" } } };
            // AAAA queries get an empty NOERROR answer, so lookups return no IPv6 addresses.
            var dnsRules = new List<object> { new { query_type = new[] { "AAAA" }, action = "predefined", rcode = "NOERROR" } };
            var routes = new List<object> { new { action = "sniff" }, new { protocol = "dns", action = "hijack-dns" } };
            // A null bypassServices makes every service direct, while an empty array proxies them
            // all.
            var direct = new HashSet<string>(bypassServices ?? RouteService.All.Select(service => service.Id), StringComparer.Ordinal);
            RouteService[] processServices = RouteService.All.Where(service => service.Processes.Length > 0).ToArray();
            sites = sites ?? new Dictionary<string, bool>();
            directDomains = directDomains ?? new string[0];
            RoutingRule[] regionalRules = (routingRules ?? new RoutingRule[0]).Where(rule => rule.IsRegionalDirect).ToArray();
            // Starts with managed rules other than "R VPN", then sites whose value is false as
            // DIRECT suffix rules, longest first. Then come non-regional routingRules, and only
            // the four known actions are kept. Example: sites {"a.example.com": false,
            // "example.com": false, "x.org": true} adds a.example.com then example.com, and leaves
            // out x.org.
            RoutingRule[] managedRoutes = (managedRules ?? new RoutingRule[0]).Where(rule => rule.action != "R VPN").Concat(
                sites.Where(site => !site.Value).OrderByDescending(site => site.Key.Length)
                    .Select(site => RoutingRule.Parse("DOMAIN-SUFFIX", site.Key, "DIRECT")).Where(rule => rule != null))
                .Concat((routingRules ?? new RoutingRule[0]).Where(rule => !rule.IsRegionalDirect))
                .Where(rule => rule.action == "DIRECT" || rule.action == "R VPN" || rule.action == "REJECT" || rule.action == "REJECT-DROP").ToArray();
            // Managed rules are added before the domain and service rules, and regional rules are
            // added last.
            AddRoutingRules(routes, dnsRules, managedRoutes);
            if (directDomains.Length > 0)
            {
                routes.Add(new { domain_suffix = directDomains, action = "route", outbound = "direct" });
                dnsRules.Add(new { domain_suffix = directDomains, action = "route", server = "direct-dns" });
            }
            string[] vpnDomains = (vpnSites ?? new string[0]).Distinct(StringComparer.Ordinal).ToArray();
            if (vpnDomains.Length > 0)
            {
                routes.Add(new { domain_suffix = vpnDomains, action = "route", outbound = "garleto" });
                dnsRules.Add(new { domain_suffix = vpnDomains, action = "route", server = "secure-dns" });
            }
            foreach (RouteService service in processServices)
            {
                // Example: Processes {"app.exe"} gives (?i)(^|[\\/])(app\.exe)$. This matches
                // "C:\x\App.exe" but not "myapp.exe".
                var names = string.Join("|", service.Processes.Select(Regex.Escape));
                routes.Add(new { process_path_regex = new[] { @"(?i)(^|[\\/])(" + names + ")$" }, action = "route",
                    outbound = direct.Contains(service.Id) ? "direct" : "garleto" });
            }
            // Services not listed as direct go through the proxy, and their DNS also uses
            // secure-dns.
            string[] proxyDomains = RouteService.All.Where(service => !direct.Contains(service.Id))
                .SelectMany(service => service.Domains).Distinct().ToArray();
            if (proxyDomains.Length > 0)
            {
                routes.Add(new { domain_suffix = proxyDomains, action = "route", outbound = "garleto" });
                dnsRules.Add(new { domain_suffix = proxyDomains, action = "route", server = "secure-dns" });
            }
            string[] directServiceDomains = RouteService.All.Where(service => direct.Contains(service.Id))
                .SelectMany(service => service.Domains).Distinct().ToArray();
            if (directServiceDomains.Length > 0)
            {
                routes.Add(new { domain_suffix = directServiceDomains, action = "route", outbound = "direct" });
                dnsRules.Add(new { domain_suffix = directServiceDomains, action = "route", server = "direct-dns" });
            }
            AddRoutingRules(routes, dnsRules, regionalRules);
            // Process lookup is switched on only when some rule needs it. Rule sets come from the
            // distinct SetTags of managed and regional rules. Unmatched traffic goes to the proxy,
            // and the controller listens only on loopback and is protected by secret.
            return DataJson.Write(new { log = new { disabled = true }, inbounds = inbounds, outbounds = outbounds,
                dns = new { servers = dnsServers, rules = dnsRules, final = "secure-dns" },
                route = new { auto_detect_interface = tun,
                    find_process = processServices.Length > 0 || managedRoutes.Any(rule => rule.UsesProcess),
                    rule_set = managedRoutes.Concat(regionalRules).Select(rule => rule.SetTag).Where(tag => tag != null).Distinct()
                        .Select<string, object>(RoutingRule.InlineSet).ToArray(),
                    rules = routes, final = "garleto" },
                experimental = new { clash_api = new { external_controller = "127.0.0.1:" + controlPort, secret = secret, access_control_allow_private_network = false } } });
        }

        /// <summary>
        /// Maps DIRECT to a route to "direct" and "R VPN" to a route to "garleto". REJECT-DROP
        /// becomes reject with method drop, and any other action becomes reject with the default
        /// method. Only rules with UsesDns also get a DNS rule.
        /// </summary>
        static void AddRoutingRules(List<object> routes, List<object> dns, IEnumerable<RoutingRule> rules)
        {
            foreach (RoutingRule rule in rules)
            {
                Dictionary<string, object> matcher = rule.Matcher();
                bool toDirect = rule.action == "DIRECT", toVpn = rule.action == "R VPN";
                string action = toDirect || toVpn ? "route" : "reject";
                string method = rule.action == "REJECT-DROP" ? "drop" : "default";
                if (rule.UsesDns)
                {
                    // The DNS rule copies the matcher before "action" and "outbound" are written
                    // into it below. Without that order, route-only keys would leak into the DNS
                    // rule.
                    var dnsRule = new Dictionary<string, object>(matcher) { { "action", action } };
                    if (toDirect || toVpn) dnsRule["server"] = toDirect ? "direct-dns" : "secure-dns";
                    else dnsRule["method"] = method;
                    dns.Add(dnsRule);
                }
                matcher["action"] = action;
                if (toDirect || toVpn) matcher["outbound"] = toDirect ? "direct" : "garleto";
                else matcher["method"] = method;
                routes.Add(matcher);
            }
        }
    }
    /// <summary>
    /// Carries a fixed user-facing message and takes no details from the caller.
    /// </summary>
    sealed class VpnProbeFault : Exception
    {
        internal VpnProbeFault() : base("Сервер PROXY не ответил. Попробуйте подключиться ещё раз.") { }
    }
}
