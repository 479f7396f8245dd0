/*
 * Validates an update manifest before its fields are used. Validate checks the shape of all three
 * fields and returns a version padded to four parts. VerifyArchive then compares a downloaded file
 * against the declared hash.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace GarleTo {
    // windows.json on the update server: the offered version, its package and the package's SHA-256.
    internal sealed class ReleaseManifest {
        public string version { get; set; }
        public string packageName { get; set; }
        public string sha256 { get; set; }

        internal Version Validate() {
            Version parsed;
            // Accepts 2 to 4 dot-separated parts of 1 to 9 digits each. For example, "1.2.3"
            // passes but "v1.2" and "1" do not.
            if (!Regex.IsMatch(version ?? "", "\\A[0-9]{1,9}(?:\\.[0-9]{1,9}){1,3}\\z") || !Version.TryParse(version, out parsed))
                throw new InvalidDataException("Некорректная версия обновления.");
            // The name must start with a letter or digit, with up to 120 more characters before
            // ".zip".
            if (!Regex.IsMatch(packageName ?? "", "\\A[A-Za-z0-9][A-Za-z0-9._-]{0,120}\\.zip\\z"))
                throw new InvalidDataException("Некорректное имя пакета обновления.");
            if (!Regex.IsMatch(sha256 ?? "", "\\A[0-9A-Fa-f]{64}\\z"))
                throw new InvalidDataException("Некорректная контрольная сумма обновления.");
            return new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0), Math.Max(parsed.Revision, 0));
        }

        internal void VerifyArchive(string path) {
            if (!CoreFiles.Matches(path, sha256)) throw new InvalidDataException("Контрольная сумма обновления не совпадает.");
        }
    }
}
