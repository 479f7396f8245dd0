extern alias setup;
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using Setup = setup::Setup;

namespace GarleTo.Tests {
    public class SetupTests {
        static readonly string[] Package = {
            "R VPN.exe", "R VPN.exe.config", "README.md", "GARLETO.Settings.json", "core/GARLETO.EngineHost.exe", "core/sing-box.exe", "core/wintun.dll",
            "fonts/Comfortaa-Regular.ttf", "fonts/BebasNeue-OFL.txt", "R VPN Uninstall.exe"
        };

        static void RemoveFiles(string folder) {
            // RemoveFiles is private. The reflection wrapper is unwrapped so callers see the
            // IOException itself.
            try { typeof(Setup).GetMethod("RemoveFiles", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { folder }); }
            catch (TargetInvocationException error) { throw error.InnerException; }
        }

        [Fact]
        public async Task InstallPlacesThePackageAndRemovalTakesItAway() {
            // A folder that does not exist yet; its parent is deleted at the end.
            string folder = Path.Combine(StateTests.NewFolder(), "R VPN");
            Setup.Install(folder, false, false, new Progress<int>());
            foreach (string name in Package) Assert.True(File.Exists(Path.Combine(folder, name)), name);
            Assert.True(WindowsShell.IsInstalled(folder));
            // The uninstaller is written from the embedded resource.
            Assert.Equal(typeof(Setup).Assembly.GetManifestResourceStream("uninstall.exe").Length, new FileInfo(Path.Combine(folder, "R VPN Uninstall.exe")).Length);
            Assert.Equal("{\"service\":\"http://127.0.0.1:8460/\",\"demo\":false}", File.ReadAllText(Path.Combine(folder, "GARLETO.Settings.json")).Trim());

            // The placeholders for sing-box and WinTun do not pass the client's file check.
            var damaged = await Assert.ThrowsAsync<UserFault>(() => EngineSession.Start(folder, VlessProfile.Parse(ActivationTests.WsLink), new Uri("http://127.0.0.1:8460/"),
                null, null, null, null, null, null, CancellationToken.None));
            Assert.Equal("Файлы PROXY повреждены. Распакуйте архив заново.", damaged.Message);

            // Installing again keeps an existing settings file.
            File.WriteAllText(Path.Combine(folder, "GARLETO.Settings.json"), "{\"service\":\"https://own.example/\"}");
            Setup.Install(folder, false, false, new Progress<int>());
            Assert.Contains("own.example", File.ReadAllText(Path.Combine(folder, "GARLETO.Settings.json")));

            File.WriteAllText(Path.Combine(folder, "notes.txt"), "kept");
            RemoveFiles(folder);
            // Removal leaves unknown files and the folder itself in place.
            Assert.Equal(new[] { Path.Combine(folder, "notes.txt") }, Directory.GetFileSystemEntries(folder));
            Assert.False(WindowsShell.IsInstalled(folder));
            // A second removal throws IOException.
            Assert.Throws<IOException>(() => RemoveFiles(folder));
            Directory.Delete(Path.GetDirectoryName(folder), true);
        }

        [Fact]
        public void InstallRefusesAFolderThatHoldsSomethingElse() {
            string folder = StateTests.NewFolder();
            File.WriteAllText(Path.Combine(folder, "document.txt"), "mine");
            // A folder holding an unrelated file is refused, and so is a marker file with other
            // content.
            var refused = Assert.Throws<IOException>(() => Setup.Install(folder, false, false, new Progress<int>()));
            Assert.Equal("Выберите пустую папку или существующую папку установки R PROXY.", refused.Message);
            File.WriteAllText(Path.Combine(folder, ".garleto-install"), "something else");
            Assert.Throws<IOException>(() => Setup.Install(folder, false, false, new Progress<int>()));
            // Neither refused install wrote anything.
            Assert.Equal(2, Directory.GetFiles(folder).Length);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void SignInStartRunsTheClientWithStartup() {
            string executable = Path.Combine(StateTests.NewFolder(), "R VPN.exe");
            WindowsShell.SetLaunchAtSignIn(executable, true);
            Assert.True(WindowsShell.LaunchAtSignIn(executable));
            // A different executable path does not count as registered.
            Assert.False(WindowsShell.LaunchAtSignIn(executable + ".old"));
            using (var run = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.Equal("\"" + executable + "\" --startup", run.GetValue("R PROXY"));
            WindowsShell.SetLaunchAtSignIn(executable, false);
            Assert.False(WindowsShell.LaunchAtSignIn(executable));
        }
    }
}
