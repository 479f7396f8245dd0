/*
 * Holds subscription data from the server and device state, and stores that state encrypted on
 * disk. Account.Validate fills a missing access token from the saved one, rejects malformed core
 * fields with UserFault, and trims node, domain and rule lists to well-formed entries. LocalState
 * bundles the device id, the account and user preferences. ClientStore writes LocalState as JSON
 * protected for the current Windows user. Load falls back to a fresh state with a new device id
 * whenever the file cannot be read, decrypted, parsed or checked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Text;

namespace GarleTo {
    internal sealed class Account {
        public string userId { get; set; }
        public string publicId { get; set; }
        public string accessToken { get; set; }
        public string status { get; set; }
        public string expiresAt { get; set; }
        public string vlessUrl { get; set; }
        public string[] alternateVlessUrls { get; set; }
        public long usedBytes { get; set; }
        public long limitBytes { get; set; }
        public long? availableKopecks { get; set; }
        public string assignedNode { get; set; }
        public ServerNode[] nodes { get; set; }
        public string[] directDomains { get; set; }
        public RoutingRule[] managedRules { get; set; }
        internal string DisplayId { get { return string.IsNullOrEmpty(publicId) ? userId : publicId; } }
        internal DateTimeOffset? Expiration {
            get {
                DateTimeOffset value;
                // Times without an offset are read as UTC. A null or unparsable expiresAt gives
                // null, which makes an active account fail both CanConnect and Validate.
                return DateTimeOffset.TryParse(expiresAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out value) ? value : (DateTimeOffset?)null;
            }
        }
        internal bool CanConnect {
            // A pending account connects regardless of expiry, and an active one only while its
            // expiry is still ahead. Expired, disabled and unknown statuses never connect.
            get { return status == "pending" || (status == "active" && Expiration.HasValue && Expiration.Value > DateTimeOffset.UtcNow); }
        }
        /// <summary>
        /// Changes this instance in place and returns it for chaining. The token fallback runs
        /// before the checks, so a response that omits the token keeps the saved one.
        /// </summary>
        internal Account Validate(string savedToken) {
            if (string.IsNullOrEmpty(accessToken)) { accessToken = savedToken; }
            bool validStatus = status == "pending" || status == "active" || status == "expired" || status == "disabled";
            if (string.IsNullOrEmpty(userId) || !Regex.IsMatch(userId, "^[a-zA-Z0-9._-]{3,64}$")
                || (!string.IsNullOrEmpty(publicId) && !Regex.IsMatch(publicId, "\\A[ABCDEFGHJKLMNPQRSTUVWXYZ23456789]{8}\\z"))
                || string.IsNullOrEmpty(accessToken) || !Regex.IsMatch(accessToken, "^[A-Za-z0-9._~-]{32,512}$")
                || !validStatus || (status == "active" && !Expiration.HasValue) || usedBytes < 0 || limitBytes < 0) {
                throw new UserFault("Сервер вернул неполные данные подписки.");
            }
            // The VLESS URL goes through VlessProfile.Parse only for connectable accounts, and the
            // result is not kept.
            if (CanConnect) { VlessProfile.Parse(vlessUrl); }
            if (nodes != null) {
                // Null nodes stay null. Otherwise the list keeps entries with a 2–24 character
                // lowercase id and a non-blank country and city. Among duplicate ids, the first
                // one in the original order wins.
                nodes = nodes.Where(node => node != null && Regex.IsMatch(node.id ?? "", "^[a-z0-9-]{2,24}$") && !string.IsNullOrWhiteSpace(node.country) && !string.IsNullOrWhiteSpace(node.city)).GroupBy(node => node.id).Select(group => group.First()).ToArray();
            }
            // Null becomes an empty array. Bare ru, su and xn--p1ai pass, as do dotted lowercase
            // names; uppercase input is rejected. The cap of 100 applies after ordinal sorting, so
            // the alphabetically last domains are dropped.
            directDomains = (directDomains ?? new string[0]).Where(domain => domain != null && domain.Length <= 253 && Regex.IsMatch(domain, "\\A(?:ru|su|xn--p1ai|(?:[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\\.)+(?:[a-z]{2,63}|xn--[a-z0-9-]{2,59}))\\z")).Distinct(StringComparer.Ordinal).OrderBy(domain => domain, StringComparer.Ordinal).Take(100).ToArray();
            // Only DOMAIN and DOMAIN-SUFFIX rules with an allowed action survive. Each is rebuilt
            // through RoutingRule.Parse, and nulls are dropped before the RoutingRule.Limit cap.
            managedRules = (managedRules ?? new RoutingRule[0]).Where(rule => rule != null && (rule.type == "DOMAIN" || rule.type == "DOMAIN-SUFFIX") && (rule.action == "DIRECT" || rule.action == "R VPN")).Select(rule => RoutingRule.Parse(rule.type, rule.value, rule.action)).Where(rule => rule != null).Take(RoutingRule.Limit).ToArray();
            return this;
        }
    }
    internal sealed class LocalState {
        public string deviceId { get; set; }
        public string billingInstallationKey { get; set; }
        public string origin { get; set; }
        public Account account { get; set; }
        public string[] bypassServices { get; set; }
        public string[] knownRouteServices { get; set; }
        public bool lightTheme { get; set; }
        public bool startupConfigured { get; set; }
        public string nodeSelection { get; set; }
        public Dictionary<string, bool> sites { get; set; }
        public string[] vpnSites { get; set; }
        public RoutingRule[] routingRules { get; set; }
    }
    internal sealed class ClientStore {
        /// <summary>
        /// Protect and Unprotect must use the same entropy. Changing it leaves existing files
        /// undecryptable, so Load silently returns a fresh state.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.ASCII.GetBytes("R VPN Desktop state v1");
        private readonly string file;
        internal ClientStore(string directory) { file = Path.Combine(directory, "state.dat"); }
        internal LocalState Load() {
            try {
                // Files of 196608 bytes or more are ignored.
                if (File.Exists(file) && new FileInfo(file).Length < 192 * 1024) {
                    byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(file), Entropy, DataProtectionScope.CurrentUser);
                    try {
                        LocalState state = DataJson.Read<LocalState>(Encoding.UTF8.GetString(plain));
                        Guid parsed;
                        // A state whose deviceId is not 32 hex digits is discarded.
                        if (state != null && Guid.TryParseExact(state.deviceId, "N", out parsed)) { return state; }
                    } finally { Array.Clear(plain, 0, plain.Length); }
                }
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {
            } catch (CryptographicException) {
            } catch (ArgumentException) {
            } catch (InvalidOperationException) {
            }
            return new LocalState { deviceId = Guid.NewGuid().ToString("N") };
        }
        internal void Save(LocalState state) {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            byte[] plain = Encoding.UTF8.GetBytes(DataJson.Write(state));
            // A unique temporary name beside state.dat means the existing file is replaced only
            // after the encrypted bytes are fully written. The finally block removes the leftover
            // if a step fails.
            string temporary = file + "." + Guid.NewGuid().ToString("N");
            try {
                byte[] encrypted = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(temporary, encrypted);
                if (File.Exists(file)) { File.Replace(temporary, file, null); } else { File.Move(temporary, file); }
            } finally { Array.Clear(plain, 0, plain.Length); if (File.Exists(temporary)) { File.Delete(temporary); } }
        }
    }
}
