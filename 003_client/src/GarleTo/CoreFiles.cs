/*
 * Confirms that a directory holds two expected binaries by SHA-256 hashing each file and comparing
 * it with a fixed hex digest. Check stops at the first mismatch without reading the second file.
 */
using System;
using System.IO;
using System.Security.Cryptography;
namespace GarleTo {
 internal static class CoreFiles {
  internal const string SingBoxHash="8F30682EE198855440D2A7FE070D5D3653793B2D01BB8C85EEA88F93BBE7C8B9",WintunHash="E5DA8447DC2C320EDC0FC52FA01885C103DE8C118481F683643CACC3220DAFCE";
  internal static bool Check(string directory){return Matches(Path.Combine(directory,"sing-box.exe"),SingBoxHash)&&Matches(Path.Combine(directory,"wintun.dll"),WintunHash);}
  /// <summary>
  /// A missing, locked or access-denied file returns false instead of throwing. Dashes are stripped
  /// from the hex digest, and the comparison ignores letter case.
  /// </summary>
  internal static bool Matches(string path,string expected){try{using(var file=File.OpenRead(path))using(var sha=SHA256.Create())return string.Equals(BitConverter.ToString(sha.ComputeHash(file)).Replace("-",""),expected,StringComparison.OrdinalIgnoreCase);}catch(IOException){return false;}catch(UnauthorizedAccessException){return false;}}
 }
}
