using System;
using System.IO;
using Xunit;

namespace GarleTo.Tests {
    public class SettingsTests {
        [Fact]
        public void SettingsNameTheServiceAndPrivacyChoicesFollowTheInstaller() {
            string folder = StateTests.NewFolder(), profile = StateTests.NewFolder();
            // Mono finds %LOCALAPPDATA% through XDG_DATA_HOME.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", profile);
            File.WriteAllText(Path.Combine(folder, "GARLETO.Settings.json"), "{\"service\":\"https://vpn.example.org/api/\",\"demo\":true}");
            ClientSettings settings = ClientSettings.Load(folder);
            Assert.Equal("https://vpn.example.org/api/", settings.Service.AbsoluteUri);
            Assert.True(settings.Demo);
            Assert.False(settings.automaticUpdateChecks || settings.connectionDiagnostics);
            // A saved origin is accepted only when it matches the configured service.
            Assert.True(settings.AcceptsSavedOrigin("https://vpn.example.org/api/"));
            Assert.False(settings.AcceptsSavedOrigin("https://other.example.org/api/"));

            Directory.CreateDirectory(Path.Combine(profile, "R VPN"));
            // privacy.json in the profile's "R VPN" folder overrides those defaults.
            File.WriteAllText(Path.Combine(profile, "R VPN", "privacy.json"), "{\"automaticUpdateChecks\":false,\"connectionDiagnostics\":true}");
            settings = ClientSettings.Load(folder);
            Assert.False(settings.automaticUpdateChecks);
            Assert.True(settings.connectionDiagnostics);

            // Refused: a non-http scheme, no scheme, truncated JSON, and no service. A missing
            // file is refused too.
            foreach (string broken in new[] { "{\"service\":\"ftp://vpn.example.org/\"}", "{\"service\":\"vpn.example.org\"}", "{\"service\":", "{}" }) {
                File.WriteAllText(Path.Combine(folder, "GARLETO.Settings.json"), broken);
                Assert.Throws<UserFault>(() => ClientSettings.Load(folder));
            }
            File.Delete(Path.Combine(folder, "GARLETO.Settings.json"));
            Assert.Throws<UserFault>(() => ClientSettings.Load(folder));
        }

        [Fact]
        public void ShippedSettingsPointAtTheLocalService() {
            // Reads the settings file copied next to the test binaries.
            ClientSettings settings = ClientSettings.Load(AppDomain.CurrentDomain.BaseDirectory);
            Assert.Equal("http://127.0.0.1:8460/", settings.Service.AbsoluteUri);
            Assert.False(settings.Demo);
        }
    }
}
