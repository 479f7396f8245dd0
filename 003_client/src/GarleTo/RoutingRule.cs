/*
 * Validates and normalizes user routing rules written as "TYPE,value,ACTION" and turns them into
 * sing-box matcher dictionaries. ParseLine splits a line and Parse checks the type, action and
 * value, returning null instead of throwing. Matcher and SetTag read a parsed rule to build the
 * sing-box fields. InlineSet supplies the embedded Russian IP and domain sets, which are read
 * lazily from gzip resources the first time each is needed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace GarleTo {
    // A small, ordered subset close to Clash/Surge rules, compiled to sing-box locally.
    sealed class RoutingRule {
        internal const int Limit = 100;
        /// <summary>
        /// Parse rejects any type outside this list after trimming and uppercasing.
        /// </summary>
        internal static readonly string[] Types = {"DOMAIN","DOMAIN-SUFFIX","DOMAIN-KEYWORD",
            "DOMAIN-REGEX","GEOSITE","GEOIP","SRC-GEOIP","IP-CIDR","IP-CIDR6","SRC-IP-CIDR","SRC-PORT",
            "DST-PORT","PROCESS-NAME","PROCESS-PATH","PROCESS-PATH-REGEX","NETWORK","IN-TYPE","IN-NAME",
            "RULE-SET","MATCH"};
        /// <summary>
        /// Actions are compared exactly after uppercasing, so "r vpn" is accepted but "RVPN" is
        /// not.
        /// </summary>
        internal static readonly string[] Actions = {"DIRECT","REJECT","REJECT-DROP","PASS","R VPN"};
        /// <summary>
        /// These two tags are the only RULE-SET values Parse accepts. They also name the embedded
        /// resources, read as the tag plus ".json.gz".
        /// </summary>
        internal const string RussiaAddresses="geoip-ru";
        internal const string RussiaDomains="geosite-category-ru";
        /// <summary>
        /// Each set is decompressed and parsed once on first use, and later InlineSet calls reuse
        /// the same array.
        /// </summary>
        static readonly Lazy<object[]> GeoIp = new Lazy<object[]>(() => ReadSet(RussiaAddresses));
        static readonly Lazy<object[]> GeoSite = new Lazy<object[]>(() => ReadSet(RussiaDomains));

        public string type { get; set; }
        public string value { get; set; }
        public string action { get; set; }
        /// <summary>
        /// Rebuilds the text form. For DOMAIN-REGEX or PROCESS-PATH-REGEX, a value containing
        /// commas still parses back, because ParseLine splits on the first and last comma.
        /// </summary>
        internal string Line { get { return type + "," + value + "," + action; } }

        /// <summary>
        /// Every default goes through ParseLine, so the defaults meet the same checks as user
        /// rules. Process rules precede the LAN and regional rules, so in the ordered list game
        /// clients go direct and torrent clients are rejected first. Names appear with and without
        /// ".exe" because a process name must match the final path segment exactly.
        /// </summary>
        internal static RoutingRule[] Defaults() {
            return new[] {
                ParseLine("PROCESS-NAME,steamwebhelper.exe,DIRECT"),
                ParseLine("PROCESS-NAME,steamservice.exe,DIRECT"),
                ParseLine("PROCESS-NAME,dota.exe,DIRECT"),
                ParseLine("PROCESS-NAME,dota2.exe,DIRECT"),
                ParseLine("PROCESS-NAME,steam.exe,DIRECT"),
                ParseLine("PROCESS-NAME,cs2.exe,DIRECT"),
                ParseLine("PROCESS-NAME,qbittorrent.exe,REJECT"),
                ParseLine("PROCESS-NAME,qbittorrent,REJECT"),
                ParseLine("PROCESS-NAME,uTorrent.exe,REJECT"),
                ParseLine("PROCESS-NAME,BitTorrent.exe,REJECT"),
                ParseLine("PROCESS-NAME,transmission-qt.exe,REJECT"),
                ParseLine("PROCESS-NAME,transmission-daemon,REJECT"),
                ParseLine("PROCESS-NAME,deluge.exe,REJECT"),
                ParseLine("PROCESS-NAME,deluge,REJECT"),
                ParseLine("PROCESS-NAME,WebTorrent.exe,REJECT"),
                ParseLine("PROCESS-NAME,WebTorrent,REJECT"),
                ParseLine("GEOIP,LAN,DIRECT"),
                ParseLine("DOMAIN-SUFFIX,ru,DIRECT"),
                ParseLine("DOMAIN-SUFFIX,su,DIRECT"),
                ParseLine("DOMAIN-SUFFIX,xn--p1ai,DIRECT"),
                ParseLine("GEOSITE,category-ru,DIRECT"),
                ParseLine("GEOIP,RU,DIRECT")
            };
        }

        /// <summary>
        /// Splitting on the first and last comma lets the value itself contain commas. For example,
        /// "DOMAIN-REGEX,^a{1,3}\.com$,DIRECT" yields the value "^a{1,3}\.com$". A line needs at
        /// least two commas: "MATCH,,DIRECT" parses, but "MATCH,DIRECT" returns null.
        /// </summary>
        internal static RoutingRule ParseLine(string line) {
            var first = line.IndexOf(','); var last = line.LastIndexOf(',');
            if(first < 0 || last == first) return null;
            return Parse(line.Substring(0, first), line.Substring(first + 1, last - first - 1), line.Substring(last + 1));
        }

        /// <summary>
        /// Returns null for any invalid input. Beyond the per-type checks, values must be at most
        /// 512 characters with no control characters, and may be empty only for MATCH.
        /// </summary>
        internal static RoutingRule Parse(string type, string value, string action) {
            type = (type ?? "").Trim().ToUpperInvariant();
            value = (value ?? "").Trim();
            action = (action ?? "").Trim().ToUpperInvariant();
            if(!Types.Contains(type) || !Actions.Contains(action) || value.Length > 512
                || value.Any(char.IsControl) || (value.Length == 0 && type != "MATCH")) return null;
            switch(type) {
                case "DOMAIN":
                case "DOMAIN-SUFFIX":
                    try {
                        // Surrounding dots are trimmed, and Unicode labels become their ASCII
                        // "xn--" form, lowercased. IdnMapping signals invalid labels with
                        // ArgumentException.
                        value=new IdnMapping().GetAscii(value.Trim('.')).ToLowerInvariant();
                    } catch(ArgumentException) { return null; }
                    // DOMAIN needs at least one dot, while DOMAIN-SUFFIX may be a bare label such
                    // as "ru".
                    if(Uri.CheckHostName(value) != UriHostNameType.Dns || value.Length > 253
                        || !Regex.IsMatch(value, @"\A[a-z0-9-]+(?:\.[a-z0-9-]+)*\z")
                        || type == "DOMAIN" && !value.Contains(".")) return null;
                    break;
                case "DOMAIN-KEYWORD":
                    if(!Regex.IsMatch(value, @"\A[a-zA-Z0-9.-]+\z")) return null;
                    value = value.ToLowerInvariant(); break;
                case "DOMAIN-REGEX":
                case "PROCESS-PATH-REGEX":
                    // The pattern is only compiled to check its syntax, and the value is kept as
                    // written.
                    try { new Regex(value); } catch(ArgumentException) { return null; } break;
                case "PROCESS-NAME":
                    if(value.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return null; break;
                case "PROCESS-PATH":
                    // Only absolute drive paths pass, such as "C:/Games/x.exe", which is stored as
                    // "C:\Games\x.exe".
                    if(!Regex.IsMatch(value, @"\A[A-Za-z]:[\\/]") || value.IndexOfAny(Path.GetInvalidPathChars()) >= 0) return null;
                    value = value.Replace('/', '\\'); break;
                case "GEOIP":
                case "SRC-GEOIP":
                    value = value.ToUpperInvariant();
                    if(value != "RU" && value != "LAN") return null; break;
                case "GEOSITE":
                    value = value.ToLowerInvariant();
                    if(value != "category-ru") return null; break;
                case "RULE-SET":
                    value = value.ToLowerInvariant();
                    if(value != RussiaAddresses && value != RussiaDomains) return null; break;
                case "IP-CIDR":
                case "IP-CIDR6":
                case "SRC-IP-CIDR":
                    {
                        var parts = value.Split('/');
                        System.Net.IPAddress address;
                        int bits;
                        if(parts.Length != 2 || !System.Net.IPAddress.TryParse(parts[0], out address)
                            || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out bits) || bits < 0) return null;
                        int maximum = address.AddressFamily==System.Net.Sockets.AddressFamily.InterNetwork ? 32 : 128;
                        if(bits > maximum || type == "IP-CIDR6" && address.AddressFamily!=System.Net.Sockets.AddressFamily.InterNetworkV6) return null;
                        value = address + "/" + bits; break;
                    }
                case "SRC-PORT":
                case "DST-PORT":
                    {
                        int port;
                        // Ports are range-checked and rewritten without leading zeros, so "080"
                        // becomes "80".
                        if(!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out port) || port < 1 || port > 65535) return null;
                        value = port.ToString(CultureInfo.InvariantCulture); break;
                    }
                case "NETWORK":
                    value = value.ToLowerInvariant();
                    if(value != "tcp" && value != "udp" && value != "icmp") return null; break;
                case "IN-TYPE":
                case "IN-NAME":
                    value = value.ToLowerInvariant();
                    // Only the single inbound this client uses is accepted: type "tun" or name
                    // "tun-in".
                    if(value != (type == "IN-TYPE" ? "tun" : "tun-in")) return null; break;
                case "MATCH":
                    if(value.Length > 0) return null; break;
            }
            return new RoutingRule { type = type, value = value, action = action };
        }

        internal bool UsesProcess {
            get { return type.StartsWith("PROCESS-", StringComparison.Ordinal); }
        }
        internal bool UsesDns {
            // True for every DOMAIN type, and also for rules whose set is the Russian domain set,
            // whether written as GEOSITE or as RULE-SET.
            get { return type.StartsWith("DOMAIN", StringComparison.Ordinal) || SetTag == RussiaDomains; }
        }
        /// <summary>
        /// Matches only DIRECT rules of the regional kind found in Defaults. GEOIP LAN and the
        /// process rules are excluded.
        /// </summary>
        internal bool IsRegionalDirect {
            get {
                return action == "DIRECT" && (type == "GEOSITE"
                    || type == "GEOIP" && value == "RU"
                    || type == "DOMAIN-SUFFIX" && (value == "ru" || value == "su" || value == "xn--p1ai"));
            }
        }
        /// <summary>
        /// GEOSITE and RU geo rules map to the embedded tags, and RULE-SET passes its value
        /// through. For other types, including GEOIP LAN, this is null.
        /// </summary>
        internal string SetTag {
            get {
                if(type == "GEOSITE") return RussiaDomains;
                if((type == "GEOIP" || type == "SRC-GEOIP") && value == "RU") return RussiaAddresses;
                return type == "RULE-SET" ? value : null;
            }
        }

        /// <summary>
        /// Builds only the matching fields, without the action, and assumes the rule came through
        /// Parse: the port cases call int.Parse on the stored value.
        /// </summary>
        internal Dictionary<string, object> Matcher() {
            var result = new Dictionary<string, object>();
            switch(type) {
                case "DOMAIN": result["domain"] = new[]{value}; break;
                case "DOMAIN-SUFFIX": result["domain_suffix"] = new[]{value}; break;
                case "DOMAIN-KEYWORD": result["domain_keyword"] = new[]{value}; break;
                case "DOMAIN-REGEX": result["domain_regex"] = new[]{value}; break;
                // The name must be the whole path or follow a slash or backslash, ignoring case.
                // For example, "steam.exe" matches "C:\Steam\steam.exe" but not
                // "C:\x\mysteam.exe".
                case "PROCESS-NAME": result["process_path_regex"] = new[]{"(?i)(?:^|[\\\\/])" + Regex.Escape(value) + "$"}; break;
                case "PROCESS-PATH": result["process_path_regex"] = new[]{"(?i)^" + Regex.Escape(value) + "$"}; break;
                case "PROCESS-PATH-REGEX": result["process_path_regex"] = new[]{value}; break;
                case "IP-CIDR":
                case "IP-CIDR6": result["ip_cidr"] = new[]{value}; break;
                case "SRC-IP-CIDR": result["source_ip_cidr"] = new[]{value}; break;
                case "SRC-PORT": result["source_port"] = new[]{int.Parse(value, CultureInfo.InvariantCulture)}; break;
                case "DST-PORT": result["port"] = new[]{int.Parse(value, CultureInfo.InvariantCulture)}; break;
                case "NETWORK": result["network"] = new[]{value}; break;
                case "IN-TYPE":
                case "IN-NAME":
                // Parse admits only the tun inbound for these types, so all three match every
                // connection arriving on "tun-in".
                case "MATCH": result["inbound"] = new[]{"tun-in"}; break;
                case "GEOIP":
                case "SRC-GEOIP":
                    // LAN becomes sing-box's private-address flag on the destination or source
                    // side. RU uses the embedded set, and the source variant adds the flag that
                    // matches the set against the source address.
                    if(value == "LAN") result[type == "GEOIP" ? "ip_is_private" : "source_ip_is_private"] = true;
                    else {
                        result["rule_set"] = new[]{SetTag};
                        if(type == "SRC-GEOIP") result["rule_set_ip_cidr_match_source"] = true;
                    }
                    break;
                case "GEOSITE":
                case "RULE-SET": result["rule_set"] = new[]{SetTag}; break;
            }
            return result;
        }

        /// <summary>
        /// Any tag other than the address tag gets the domain set. The object is an inline sing-box
        /// rule set carrying its rules directly.
        /// </summary>
        internal static object InlineSet(string tag) {
            return new{type="inline",tag=tag,rules=tag==RussiaAddresses ? GeoIp.Value : GeoSite.Value};
        }
        /// <summary>
        /// Streams the resource through gzip, reads it fully as text, and hands it to DataJson for
        /// parsing.
        /// </summary>
        private static object[] ReadSet(string tag) {
            using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream(tag + ".json.gz"))
            using(var gzip=new GZipStream(stream,CompressionMode.Decompress)) using(var reader=new StreamReader(gzip))
                return DataJson.Read<object[]>(reader.ReadToEnd());
        }
    }
}
