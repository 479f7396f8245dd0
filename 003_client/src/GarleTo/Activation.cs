/*
 * Normalizes typed activation codes by uppercasing them and dropping everything except A–Z and
 * 0–9. Format keeps eight symbols and hyphenates after the fourth: "ab12 cd34ef" becomes
 * "AB12-CD34".
 */
using System;
using System.Text.RegularExpressions;

namespace GarleTo {
    internal static class ActivationCode {
        internal static string Symbols(string value) {
            return Regex.Replace((value ?? "").ToUpperInvariant(), "[^A-Z0-9]", "");
        }
        internal static string Format(string value) {
            string symbols = Symbols(value);
            if (symbols.Length > 8) { symbols = symbols.Substring(0, 8); }
            return symbols.Length <= 4 ? symbols : symbols.Insert(4, "-");
        }
    }
}
