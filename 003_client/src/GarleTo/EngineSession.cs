/*
 * Starts and controls a background proxy engine process, and validates routing rules with the core
 * executable. Start resolves the entry host, picks a loopback port and a random bearer secret, and
 * creates a named stop event. It then launches the engine host, writes the generated config to its
 * standard input, and polls the local control API until the engine answers and a delay probe
 * succeeds. Traffic reads counters through the same authenticated HTTP client. Dispose signals the
 * stop event and kills the process only if it does not exit in time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GarleTo {
    sealed class EngineSession:IDisposable {
        /// <summary>
        /// disposed is 0 while live and set to 1 exactly once by Dispose through
        /// Interlocked.Exchange.
        /// </summary>
        readonly Process host; readonly EventWaitHandle stop; readonly HttpClient control; int disposed;
        internal IPAddress EntryAddress { get; private set; }
        /// <summary>
        /// The disposed flag is checked first, so after Dispose the disposed Process object is not
        /// queried.
        /// </summary>
        internal bool HasExited { get { return Volatile.Read(ref disposed) != 0 || host.HasExited; } }

        /// <summary>
        /// Builds a full config from a fixed probe profile plus the given rules and runs the core's
        /// check command on it through stdin. It returns true only on exit code 0 within 8 seconds,
        /// and false on bad core files, timeout or launch and pipe errors.
        /// </summary>
        internal static bool CheckRules(string directory, RoutingRule[] rules) {
            string core = Path.Combine(directory, "core");
            if (!CoreFiles.Check(core)) return false;
            VlessProfile probe = VlessProfile.Parse("vless://00000000-0000-4000-8000-000000000001@203.0.113.11:443?security=tls&type=ws&path=%2Ftest");
            try {
                using (Process p = Process.Start(new ProcessStartInfo(Path.Combine(core, "sing-box.exe"), "check -c stdin --disable-color") {
                    WorkingDirectory = core, CreateNoWindow = true, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardError = true
                })) {
                    // Stderr is drained asynchronously so the child cannot block on a full error
                    // pipe.
                    p.BeginErrorReadLine();
                    p.StandardInput.Write(probe.Config(probe.Host, 46329, "check-rules-only", true, null, null, null, rules, null, null));
                    // Closing stdin marks the end of the config, so the check can finish.
                    p.StandardInput.Close();
                    if (!p.WaitForExit(8000)) { p.Kill(); return false; }
                    return p.ExitCode == 0;
                }
            } catch (IOException) { return false; } catch (InvalidOperationException) { return false; } catch (Win32Exception) { return false; }
        }
        EngineSession(Process host, EventWaitHandle stop, int port, string secret, IPAddress entryAddress) {
            this.host = host; this.stop = stop; EntryAddress = entryAddress;
            // The client has no proxy, redirects or cookies, so control calls reach only the
            // loopback port. A 6-second timeout and a 1 MiB response cap bound each call.
            control = new HttpClient(new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false, UseCookies = false }) {
                BaseAddress = new Uri("http://127.0.0.1:" + port + "/"), Timeout = TimeSpan.FromSeconds(6),
                MaxResponseContentBufferSize = 1048576
            };
            control.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", secret);
        }
        internal static async Task<EngineSession> Start(string baseDirectory, VlessProfile profile, Uri probe, string[] bypassServices, Dictionary<string, bool> sites, string[] directDomains,
            RoutingRule[] routingRules, RoutingRule[] managedRules, string[] vpnSites, CancellationToken cancel) {
            string core = Path.Combine(baseDirectory, "core");
            string engine = Path.Combine(core, "GARLETO.EngineHost.exe");
            if (!File.Exists(engine) || !await Task.Run(() => CoreFiles.Check(core), cancel).ConfigureAwait(false)) throw new UserFault("Файлы PROXY повреждены. Распакуйте архив заново.");
            string address = await ResolveAddress(profile.Host, cancel).ConfigureAwait(false); cancel.ThrowIfCancellationRequested();
            // Port 0 lets the OS pick a free loopback port, and the engine is later configured to
            // serve its API there.
            int port = FreePort(); byte[] secretBytes = new byte[32]; using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(secretBytes);
            // 32 bytes give 44 Base64 characters ending in one '='. Trimming and swapping '+' and
            // '/' leave a 43-character URL-safe token, and the raw bytes are then zeroed.
            string secret = Convert.ToBase64String(secretBytes).TrimEnd('=').Replace('+', '-').Replace('/', '_'); Array.Clear(secretBytes, 0, secretBytes.Length);
            Guid sid = Guid.NewGuid(); string stopName = "Local\\GARLETO.Stop." + sid.ToString("N");
            // A manual-reset event stays signalled once Dispose sets it.
            EventWaitHandle stop = new EventWaitHandle(false, EventResetMode.ManualReset, stopName); EngineSession session = null; Process started = null;
            try {
                // The arguments are this process's id and the same session id that forms the stop
                // event name.
                ProcessStartInfo info = new ProcessStartInfo(engine, Process.GetCurrentProcess().Id + " " + sid.ToString("N")) {
                    UseShellExecute = false, WorkingDirectory = core, RedirectStandardInput = true, WindowStyle = ProcessWindowStyle.Hidden
                };
                started = Process.Start(info); if (started == null) throw new UserFault("Не удалось запустить PROXY.");
                session = new EngineSession(started, stop, port, secret, IPAddress.Parse(address));
                byte[] config = Encoding.UTF8.GetBytes(profile.Config(address, port, secret, true, bypassServices, sites, directDomains, routingRules, managedRules, vpnSites));
                // The config holds the secret, so its bytes are cleared even if the write fails or
                // is cancelled.
                try { await started.StandardInput.BaseStream.WriteAsync(config, 0, config.Length, cancel).ConfigureAwait(false); started.StandardInput.Close(); } finally { Array.Clear(config, 0, config.Length); }
                bool ready = false; Stopwatch wait = Stopwatch.StartNew();
                // The version endpoint is polled every 230 ms for up to 9 seconds, stopping early
                // if the engine exits.
                while (wait.Elapsed < TimeSpan.FromSeconds(9) && !session.HasExited) {
                    cancel.ThrowIfCancellationRequested();
                    if (await session.Read("version", cancel).ConfigureAwait(false) != null) { ready = true; break; }
                    await Task.Delay(230, cancel).ConfigureAwait(false);
                }
                if (!ready) throw new UserFault("Не удалось запустить сетевой адаптер R PROXY.");
                var delay = await session.Read("proxies/garleto/delay?timeout=4500&url=" + Uri.EscapeDataString(probe.AbsoluteUri), cancel).ConfigureAwait(false);
                // A delay outside 1..4500 ms, a missing field read as 0 or less, or an exited
                // engine counts as a failed tunnel probe.
                long ms = DataJson.Long(delay, "delay"); if (ms <= 0 || ms > 4500 || session.HasExited) throw new VpnProbeFault();
                return session;
            } catch { if (session != null) session.Dispose(); else { if (started != null) { try { started.Kill(); } catch(InvalidOperationException) {} started.Dispose(); } stop.Dispose(); } throw; }
        }
        /// <summary>
        /// Returns the round-trip time in ms of one ICMP echo with a 1-second timeout, or null on a
        /// non-success status or PingException. Cancellation is checked only before and after the
        /// ping.
        /// </summary>
        internal static async Task<long?> MeasureEntryPing(IPAddress address, CancellationToken cancel) {
            cancel.ThrowIfCancellationRequested();
            try {
                using (Ping ping = new Ping()) {
                    PingReply reply = await ping.SendPingAsync(address, 1000).ConfigureAwait(false);
                    cancel.ThrowIfCancellationRequested();
                    return reply.Status == IPStatus.Success ? (long?)reply.RoundtripTime : null;
                }
            } catch (PingException) { return null; }
        }
        internal static async Task<string> ResolveAddress(string hostname, CancellationToken cancel) {
            try {
                // An IP literal skips DNS and is returned in its normalized text form.
                IPAddress literal; if (IPAddress.TryParse(hostname, out literal)) return literal.ToString();
                Task<IPAddress[]> task = Dns.GetHostAddressesAsync(hostname);
                // Waits up to 9 seconds for DNS. If cancellation ends the delay first, the check
                // below throws OperationCanceledException instead of the lookup fault.
                if (await Task.WhenAny(task, Task.Delay(9000, cancel)).ConfigureAwait(false) == task) {
                    IPAddress[] addresses = await task.ConfigureAwait(false);
                    // The first IPv4 address is preferred, else any first address. An empty result
                    // falls through to the lookup fault.
                    IPAddress selected = addresses.FirstOrDefault(value => value.AddressFamily == AddressFamily.InterNetwork) ?? addresses.FirstOrDefault();
                    if (selected != null) return selected.ToString();
                }
            } catch (SocketException) {}
            cancel.ThrowIfCancellationRequested();
            throw new VpnEntryLookupFault();
        }
        static int FreePort() {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
            try { return ((IPEndPoint)listener.LocalEndpoint).Port; } finally { listener.Stop(); }
        }
        /// <summary>
        /// Returns the parsed JSON object, or null on a non-success status, transport error, client
        /// timeout or bad argument. A TaskCanceledException is rethrown only when the caller's
        /// token was cancelled, so a 6-second timeout reads as null.
        /// </summary>
        async Task<Dictionary<string, object>> Read(string path, CancellationToken cancel) {
            try {
                using (HttpResponseMessage response = await control.GetAsync(path, cancel).ConfigureAwait(false)) {
                    if (!response.IsSuccessStatusCode) return null;
                    return DataJson.Read<Dictionary<string, object>>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                }
            } catch (HttpRequestException) { } catch (TaskCanceledException) { cancel.ThrowIfCancellationRequested(); } catch (InvalidOperationException) { } catch (ArgumentException) { }
            return null;
        }
        internal async Task<long[]> Traffic(CancellationToken cancel) {
            Dictionary<string, object> data = await Read("connections", cancel).ConfigureAwait(false);
            if (data == null) return null;
            // The result is [download, upload] totals from the connections endpoint.
            return new long[] { DataJson.Long(data, "downloadTotal"), DataJson.Long(data, "uploadTotal") };
        }
        public void Dispose() {
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            // The stop event gives the engine 6.5 seconds to exit on its own. Only after that is
            // it killed, with a further 1-second wait.
            try { stop.Set(); if (!host.WaitForExit(6500)) { host.Kill(); host.WaitForExit(1000); } }
            catch (InvalidOperationException) {} catch (Win32Exception) {} finally { control.Dispose(); host.Dispose(); stop.Dispose(); }
        }
    }
}
