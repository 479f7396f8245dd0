/*
 * Tests the release manifest checks that guard updates: Validate turns the version text into a
 * Version and rejects bad fields, and VerifyArchive compares a file's SHA-256 with the manifest
 * hash. The archive is the app.zip resource embedded in the setup assembly, reached through the
 * setup extern alias.
 */
extern alias setup;
using System;
using System.IO;
using System.Security.Cryptography;
using Xunit;

namespace GarleTo.Tests {
    public class UpdateTests {
        internal static string InstallerPackage(string folder) {
            string archive = Path.Combine(folder, "app.zip");
            using (Stream package = typeof(setup::Setup).Assembly.GetManifestResourceStream("app.zip"))
            using (Stream file = File.Create(archive)) package.CopyTo(file);
            return archive;
        }

        /// <summary>
        /// Builds a manifest that passes Validate by default; the default hash has the right
        /// 64-hex-character form, and VerifyArchive against the real package must reject it.
        /// </summary>
        static ReleaseManifest Manifest(string version = "0.1.25", string package = "R-VPN-0.1.25.zip", string hash = null) {
            return new ReleaseManifest { version = version, packageName = package, sha256 = hash ?? new string('a', 64) };
        }

        [Fact]
        public void ManifestGivesAFourPartVersionAndRefusesBadFields() {
            Version version = Manifest().Validate();
            Assert.Equal(new Version(0, 1, 25, 0), version);
            // This fails once the client assembly version reaches 0.1.25, so the default test
            // version must stay ahead of it.
            Assert.True(version > typeof(ClientStore).Assembly.GetName().Version);
            Assert.Equal(new Version(0, 1, 24, 0), Manifest("0.1.24").Validate());
            foreach (ReleaseManifest bad in new[] { Manifest("0.1.25-beta"), Manifest("1"), Manifest(null), Manifest(package: "../R-VPN.zip"), Manifest(package: "R-VPN.exe"),
                Manifest(package: "dir\\R-VPN.zip"), Manifest(hash: new string('a', 63)), Manifest(hash: new string('g', 64)) })
                Assert.Throws<InvalidDataException>(() => bad.Validate());
        }

        [Fact]
        public void ArchiveMustMatchTheManifestHash() {
            string folder = StateTests.NewFolder();
            string archive = InstallerPackage(folder);
            string hash;
            // BitConverter gives uppercase hex pairs joined by hyphens; stripping them and
            // lowercasing gives the 64-character lowercase form.
            using (var sha = SHA256.Create()) using (var file = File.OpenRead(archive)) hash = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "");
            Manifest(hash: hash.ToLowerInvariant()).VerifyArchive(archive);
            Assert.Throws<InvalidDataException>(() => Manifest().VerifyArchive(archive));
            Directory.Delete(folder, true);
        }
    }
}
