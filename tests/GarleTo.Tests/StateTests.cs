/*
 * Tests for the client's saved state and for restoring service bypass choices, plus a shared
 * helper that makes an empty temporary folder. The state test saves and loads through separate
 * ClientStore instances on one folder, so only what reaches the file on disk can come back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace GarleTo.Tests {
    public class StateTests {
        /// <summary>
        /// Makes a new empty folder under the system temp path, named with a 32-digit hex GUID so
        /// tests don't share one; callers delete it themselves, and UpdateTests uses it too.
        /// </summary>
        internal static string NewFolder() {
            string folder = Path.Combine(Path.GetTempPath(), "garleto-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void SavedStateComesBackAndBrokenStateStartsFresh() {
            string folder = NewFolder();
            var store = new ClientStore(folder);
            LocalState state = store.Load();
            Assert.True(Guid.TryParseExact(state.deviceId, "N", out _));
            state.nodeSelection = "fi-01";
            state.account = DataJson.Read<Account>(ActivationTests.AccountJson());
            state.routingRules = new[] { RoutingRule.ParseLine("DOMAIN,example.com,DIRECT") };
            state.sites = new Dictionary<string, bool> { { "site.example", false } };
            store.Save(state);
            // The node name must not appear in the raw file, so the saved data is not stored as
            // plain text.
            Assert.DoesNotContain("fi-01", File.ReadAllText(Path.Combine(folder, "state.dat")));

            LocalState loaded = new ClientStore(folder).Load();
            Assert.Equal(state.deviceId, loaded.deviceId);
            Assert.Equal("fi-01", loaded.nodeSelection);
            Assert.Equal(ActivationTests.Token, loaded.account.accessToken);
            Assert.Equal("DOMAIN,example.com,DIRECT", loaded.routingRules[0].Line);
            Assert.False(loaded.sites["site.example"]);

            // Overwriting the file with content Load cannot read must not throw: Load returns a
            // new state with a new device id and no account.
            File.WriteAllText(Path.Combine(folder, "state.dat"), "not protected");
            LocalState fresh = store.Load();
            Assert.NotEqual(state.deviceId, fresh.deviceId);
            Assert.Null(fresh.account);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void RestoredBypassesKeepChoicesAndBypassNewServices() {
            Assert.Equal(RouteService.All.Length, RouteService.RestoreBypasses(null, null).Length);
            // Saved before instagram and the later services were known: those start bypassed, discord stays on the VPN.
            Assert.Equal(new[] { "telegram", "instagram", "whatsapp", "tiktok", "chatgpt", "claude", "cloudflare" },
                RouteService.RestoreBypasses(new[] { "telegram" }, new[] { "discord", "telegram", "youtube" }));
        }
    }
}
