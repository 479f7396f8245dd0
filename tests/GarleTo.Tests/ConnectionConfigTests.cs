using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace GarleTo.Tests {
    public class ConnectionConfigTests {
        /// <summary>
        /// DataJson reads objects as Dictionary&lt;string, object&gt; and arrays as enumerables of
        /// them.
        /// </summary>
        static Dictionary<string, object> Section(Dictionary<string, object> config, string name) { return (Dictionary<string, object>)config[name]; }
        static List<Dictionary<string, object>> Items(object list) { return ((IEnumerable)list).Cast<Dictionary<string, object>>().ToList(); }

        [Fact]
        public void WebSocketProfileBecomesTheTunnelConfigWithRulesInOrder() {
            VlessProfile profile = VlessProfile.Parse(ActivationTests.WsLink);
            var managed = new[] { RoutingRule.Parse("DOMAIN-SUFFIX", "corp.example", "DIRECT") };
            var own = new[] { RoutingRule.ParseLine("DST-PORT,25,REJECT") }.Concat(RoutingRule.Defaults()).ToArray();
            var config = DataJson.Read<Dictionary<string, object>>(profile.Config("203.0.113.5", 9090, "secret", true, new[] { "discord" },
                new Dictionary<string, bool> { { "site.example", false } }, new[] { "bank.example" }, own, managed, new[] { "vpn.example" }));

            var proxy = Items(config["outbounds"])[0];
            Assert.Equal("vpn.example.org", ((Dictionary<string, object>)proxy["tls"])["server_name"]);
            var transport = (Dictionary<string, object>)proxy["transport"];
            Assert.Equal("/ws", transport["path"]);
            Assert.Equal("cdn.example.org", ((Dictionary<string, object>)transport["headers"])["Host"]);
            // The server address comes back as a single /32 exclusion on the first inbound.
            Assert.Equal("203.0.113.5/32", ((IEnumerable)Items(config["inbounds"])[0]["route_exclude_address"]).Cast<string>().Single());

            var route = Section(config, "route");
            var rules = Items(route["rules"]).Select(rule => DataJson.Write(rule)).ToList();
            int Position(string fragment) { return rules.FindIndex(rule => rule.Contains(fragment)); }
            // FindIndex returns the first rule holding each fragment. Managed rules come first,
            // then site choices, the user's own rules, the defaults, private addresses, direct
            // domains, the server names, and the Russian geo rules last.
            var order = new[] { "corp.example", "site.example", "\"port\":[25]", "steamwebhelper", "ip_is_private", "bank.example", "vpn.example", "DiscordCanary", "\"discord.com", "[\"ru\"]", "geosite-category-ru", "geoip-ru" }
                .Select(Position).ToArray();
            // Every fragment has to appear somewhere in the rules.
            Assert.DoesNotContain(-1, order);
            // The positions must already be in ascending order.
            Assert.Equal(order.OrderBy(index => index), order);
            // discord was passed as bypassed so it goes direct; youtube was not, so it goes
            // through the tunnel.
            Assert.Contains("\"outbound\":\"direct\"", rules[Position("\"discord.com")]);
            Assert.Contains("\"outbound\":\"garleto\"", rules[Position("youtube.com")]);
            // geoip-ru is the last rule set defined.
            Assert.Equal("geoip-ru", Items(Section(config, "route")["rule_set"]).Select(set => (string)set["tag"]).Last());
            // Anything no rule matches goes through the tunnel.
            Assert.Equal("garleto", route["final"]);
        }

        [Fact]
        public void DefaultRulesCarryTheirInlineRuleSets() {
            RoutingRule[] defaults = RoutingRule.Defaults();
            // All 22 default lines have to parse, since a refused line would come back as null.
            Assert.Equal(22, defaults.Length);
            Assert.DoesNotContain(null, defaults);
            // Writing and reading back turns the sets into dictionaries that can be inspected.
            var sets = Items(DataJson.Read<Dictionary<string, object>>(DataJson.Write(new { sets = new[] { RoutingRule.InlineSet("geoip-ru"), RoutingRule.InlineSet("geosite-category-ru") } }))["sets"]);
            Assert.Equal("inline", sets[0]["type"]);
            Assert.Contains("77.88.0.0/18", ((IEnumerable)Items(sets[0]["rules"])[0]["ip_cidr"]).Cast<string>());
            Assert.Contains("yandex.net", ((IEnumerable)Items(sets[1]["rules"])[0]["domain_suffix"]).Cast<string>());
        }

        [Fact]
        public void RealityProfileAndBrokenLinks() {
            // A 43-character pbk is accepted; "short" is refused below.
            VlessProfile reality = VlessProfile.Parse("vless://11111111-2222-4333-8444-555555555555@198.51.100.7:8443?security=reality&flow=xtls-rprx-vision&sni=www.example.com&pbk=" + new string('A', 43) + "&sid=ab12");
            Assert.Equal(8443, reality.Port);
            string config = reality.Config("198.51.100.7", 1, "s", false);
            Assert.Contains("\"flow\":\"xtls-rprx-vision\"", config);
            Assert.Contains("\"short_id\":\"ab12\"", config);
            // Refused: a non-vless scheme, a repeated query parameter, security=none, a short pbk.
            foreach (string link in new[] {
                "https://11111111-2222-4333-8444-555555555555@vpn.example.org:443?security=tls&type=ws&path=%2Fws",
                "vless://00000000-0000-0000-0000-000000000000@vpn.example.org:443?security=tls&type=ws&path=%2Fws",
                "vless://11111111-2222-4333-8444-555555555555@vpn.example.org:443?security=tls&type=ws&path=%2Fws&path=%2Fx",
                "vless://11111111-2222-4333-8444-555555555555@vpn.example.org:443?security=none&type=ws&path=%2Fws",
                "vless://11111111-2222-4333-8444-555555555555@vpn.example.org:443?security=reality&flow=xtls-rprx-vision&sni=www.example.com&pbk=short" })
                Assert.Throws<UserFault>(() => VlessProfile.Parse(link));
        }

        [Fact]
        public void RoutingRulesAreNormalisedOrRefused() {
            // Type and action are upper-cased, spaces and the leading dot dropped, and an
            // international name is stored in ASCII form.
            Assert.Equal("DOMAIN-SUFFIX,xn--d1acufc.xn--p1ai,DIRECT", RoutingRule.ParseLine("domain-suffix, .домен.рф ,direct").Line);
            Assert.Equal("IP-CIDR,10.0.0.0/8,R VPN", RoutingRule.ParseLine("IP-CIDR,10.0.0.0/8,r vpn").Line);
            // Only the first and last commas split a line, so a regex may hold commas.
            Assert.Equal("DOMAIN-REGEX,^a,b$,DIRECT", RoutingRule.ParseLine("DOMAIN-REGEX,^a,b$,DIRECT").Line);
            // MATCH takes an empty value, and the refusals below show any other value is refused.
            Assert.Equal("MATCH,,REJECT", RoutingRule.ParseLine("MATCH,,REJECT").Line);
            // The name becomes a case-insensitive regex anchored after a slash or backslash, with
            // the dot escaped.
            Assert.Equal("(?i)(?:^|[\\\\/])chrome\\.exe$", ((string[])RoutingRule.ParseLine("PROCESS-NAME,chrome.exe,DIRECT").Matcher()["process_path_regex"])[0]);
            Assert.Equal(new[] { "geoip-ru" }, (string[])RoutingRule.ParseLine("GEOIP,ru,DIRECT").Matcher()["rule_set"]);
            // A line that is refused gives null rather than an exception.
            foreach (string line in new[] { "DOMAIN,localhost,DIRECT", "IP-CIDR,10.0.0.0/33,DIRECT", "IP-CIDR6,10.0.0.0/8,DIRECT", "DST-PORT,0,DIRECT",
                "DST-PORT,65536,DIRECT", "GEOIP,US,DIRECT", "GEOSITE,category-us,DIRECT", "NETWORK,sctp,DIRECT", "MATCH,x,DIRECT", "DOMAIN,example.com,PROXY",
                "CIDR,10.0.0.0/8,DIRECT", "DOMAIN-REGEX,(,DIRECT", "PROCESS-PATH,chrome.exe,DIRECT", "DOMAIN,example.com" })
                Assert.Null(RoutingRule.ParseLine(line));
        }

        [Fact]
        public void ServerChoicesPreferTheSelectionThenReserveLoadAndId() {
            var nodes = new[] {
                new ServerNode { id = "de-03", country = "Германия", online = true, loadPercent = 10, reserve = true },
                new ServerNode { id = "de-02", country = "Германия", online = true },
                new ServerNode { id = "de-01", country = "Германия", online = true, loadPercent = 90 },
                new ServerNode { id = "de-04", country = "Германия", online = false, loadPercent = 1 },
                new ServerNode { id = "fi-01", country = "Финляндия", online = true, loadPercent = 5 },
            };
            // The selection leads, and the reserve de-03 goes after de-01 despite its lower load.
            // The offline de-04 and the other country's fi-01 are left out.
            Assert.Equal(new[] { "de-02", "de-01", "de-03" }, ServerSelection.ConnectionChoices(nodes, "de-02", null));
            Assert.Equal(new[] { "auto", "fi-01", "de-01", "de-02", "de-03" }, ServerSelection.ConnectionChoices(nodes, "auto", "Германия"));
            // An unknown selection gives just the online nodes of the country, with no "auto".
            Assert.Equal(new[] { "fi-01" }, ServerSelection.ConnectionChoices(nodes, "fi-09", "Финляндия"));
            // With no nodes at all, only "auto" is left.
            Assert.Equal(new[] { "auto" }, ServerSelection.ConnectionChoices(new ServerNode[0], "de-01", null));
        }
    }
}
