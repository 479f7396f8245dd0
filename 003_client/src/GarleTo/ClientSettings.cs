/*
 * Loads the service address and demo flag from the settings file in the given directory. A
 * missing, unreadable or invalid file, or an address that is not absolute http or https, becomes a
 * UserFault that the user sees. The two privacy choices come from a separate per-user file, and
 * any failure there leaves both choices false.
 */
using System;
using System.IO;

namespace GarleTo {
    // GARLETO.Settings.json beside R VPN.exe, and the privacy choices that the installer writes.
    internal sealed class ClientSettings {
        const string FileName = "GARLETO.Settings.json";
        internal Uri Service { get; private set; }
        internal bool Demo { get; private set; }
        /// <summary>
        /// Both stay false unless privacy.json is present and readable.
        /// </summary>
        internal bool automaticUpdateChecks, connectionDiagnostics;

        sealed class Source { public string service { get; set; } public bool demo { get; set; } }
        sealed class Privacy { public bool automaticUpdateChecks { get; set; } public bool connectionDiagnostics { get; set; } }

        internal static ClientSettings Load(string directory) {
            Source source = null;
            try { source = DataJson.Read<Source>(File.ReadAllText(Path.Combine(directory, FileName))); }
            catch (IOException) { } catch (UnauthorizedAccessException) { } catch (ArgumentException) { } catch (InvalidOperationException) { }
            Uri service;
            if (source == null || !Uri.TryCreate(source.service, UriKind.Absolute, out service) || (service.Scheme != Uri.UriSchemeHttp && service.Scheme != Uri.UriSchemeHttps))
                throw new UserFault("Файл настроек " + FileName + " не найден или повреждён. Распакуйте архив заново.");
            var settings = new ClientSettings { Service = service, Demo = source.demo };
            // Stored under the per-user local application data folder, for example
            // %LOCALAPPDATA%\R VPN\privacy.json.
            string privacy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "R VPN", "privacy.json");
            try {
                Privacy choices = File.Exists(privacy) ? DataJson.Read<Privacy>(File.ReadAllText(privacy)) : null;
                if (choices != null) { settings.automaticUpdateChecks = choices.automaticUpdateChecks; settings.connectionDiagnostics = choices.connectionDiagnostics; }
            } catch (IOException) { } catch (UnauthorizedAccessException) { } catch (ArgumentException) { } catch (InvalidOperationException) { }
            return settings;
        }

        internal bool AcceptsSavedOrigin(string origin) { return string.Equals(origin, Service.AbsoluteUri, StringComparison.Ordinal); }
        /// <summary>
        /// The service itself is the only activation origin.
        /// </summary>
        internal static Uri[] ActivationOrigins(Uri service) { return new[] { service }; }
        internal static bool IsHttpsRelay(Uri origin) { return origin.Scheme == Uri.UriSchemeHttps; }
    }
}
