/*
 * Drives the live connection's periodic status and the server picker panel. Sample pings the
 * configured entry host while disconnected; with a session, it refreshes traffic rates, the entry
 * ping every 10 seconds and the account every 35 seconds, and disconnects when the engine exits or
 * access ends. OpenServerPicker shows cached nodes, then refreshes the account and runs
 * reachability checks and MeasurePickerPings in parallel before repainting the cards. The sampling
 * flag, nextEntryPing, nextProfileRefresh and pickerRequest are shared between these calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

using Microsoft.Win32;

using Forms = System.Windows.Forms;
using UI = System.Windows.Controls;

namespace GarleTo
{
    internal sealed partial class Desktop
    {
        private async Task Sample()
        {
            // The session is captured once so the ReferenceEquals checks after each await can spot
            // a session that was replaced or cleared meanwhile.
            EngineSession session = this.session;
            // The flag stops a new run from overlapping one still waiting on network calls, and
            // the finally block always clears it.
            if (sampling || closed) return;
            sampling = true;
            // A revocation is only recorded here and handled after the finally block, once
            // sampling is already false.
            string liveFault = null;
            try
            {
                if (session == null)
                {
                    if (!demo && Connection == LinkState.Off && DateTimeOffset.UtcNow >= nextEntryPing)
                    {
                        IPAddress entry;
                        // Only a literal IP host is pinged; a host name is skipped and no location
                        // ping is painted.
                        if (IPAddress.TryParse(settings.Service.Host, out entry))
                        {
                            // The deadline is moved before awaiting, so a slow or failed probe
                            // still waits 10 seconds before the next try.
                            nextEntryPing = DateTimeOffset.UtcNow.AddSeconds(10);
                            long? locationPing = await EngineSession.MeasureEntryPing(entry, lifetime.Token);
                            // Connection is checked again because a connect may have started
                            // during the probe.
                            if (Connection == LinkState.Off) PaintLocationPing(locationPing);
                        }
                    }
                    return;
                }
                if (session.HasExited)
                {
                    await Disconnect("Соединение завершилось. Можно подключиться заново.");
                    return;
                }
                if (account != null && !account.CanConnect)
                {
                    await Disconnect("Доступ закончился. Введите новый код.");
                    return;
                }
                try
                {
                    long[] counters = await session.Traffic(lifetime.Token);
                    if (ReferenceEquals(this.session, session))
                    {
                        // Time is the Stopwatch tick count divided by Frequency, in seconds:
                        // 25,000,000 ticks at 10,000,000 per second give 2.5. Index 0 feeds the Rx
                        // metric and index 1 feeds Tx.
                        double[] rate = counters == null ? null : trafficRates.Sample(counters[0], counters[1], (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency);
                        // Null counters reset the sampler, so both metrics show zero and the next
                        // rate starts from a fresh baseline.
                        if (counters == null) trafficRates.Reset();
                        Metric("Rx", TrafficRateSampler.Format(rate == null ? 0 : rate[0]));
                        Metric("Tx", TrafficRateSampler.Format(rate == null ? 0 : rate[1]));
                    }
                    if (ReferenceEquals(this.session, session) && DateTimeOffset.UtcNow >= nextEntryPing)
                    {
                        nextEntryPing = DateTimeOffset.UtcNow.AddSeconds(10);
                        long? measured = await EngineSession.MeasureEntryPing(session.EntryAddress, lifetime.Token);
                        if (ReferenceEquals(this.session, session)) PaintPing(measured);
                    }
                    if (ReferenceEquals(this.session, session) && account != null && nextProfileRefresh <= DateTimeOffset.UtcNow)
                    {
                        // The account is saved even when it can no longer connect, and then the
                        // link is dropped.
                        nextProfileRefresh = DateTimeOffset.UtcNow.AddSeconds(35);
                        Account fresh = await activation.Refresh(account.accessToken, lifetime.Token);
                        if (ReferenceEquals(this.session, session))
                        {
                            SaveAccount(fresh);
                            if (!fresh.CanConnect)
                            {
                                await Disconnect("Доступ закончился или отозван. Введите новый код.");
                            }
                        }
                    }
                }
                catch (OperationCanceledException) { }
                catch (AccessRevokedFault refused)
                {
                    // Cancellation, UserFault and InvalidOperationException are swallowed so a
                    // later sample simply tries again. Only a revocation leads to disconnecting.
                    liveFault = refused.Message;
                }
                catch (UserFault) { }
                catch (InvalidOperationException) { }
            }
            finally { sampling = false; }
            // The saved account is cleared only while the same session is still the live,
            // connected one.
            if (liveFault != null && ReferenceEquals(this.session, session) && Connection == LinkState.On)
            {
                SaveAccount(null);
                await Disconnect(liveFault);
            }
        }

        /// <summary>
        /// Returns a ping per node id, keyed by node. Nodes whose entry equals the shared address
        /// (the live session's entry, or the configured host) are added to sharedNodes and left out
        /// of the result. Nodes that don't resolve are also left out.
        /// </summary>
        private async Task<Dictionary<string, long?>> MeasurePickerPings(ServerNode[] nodes, HashSet<string> sharedNodes, CancellationToken cancel)
        {
            EngineSession active = session;
            string connected = connectedNode;
            IPAddress sharedEntry;
            if (active != null) sharedEntry = active.EntryAddress;
            else IPAddress.TryParse(settings.Service.Host, out sharedEntry);
            Dictionary<string, IPAddress> entries = await ServerSelection.ResolveEntries(nodes, cancel);
            cancel.ThrowIfCancellationRequested();
            // The connected node is given the address actually in use, so it always ends up in the
            // shared set.
            if (active != null && entries.ContainsKey(connected)) entries[connected] = active.EntryAddress;
            foreach (KeyValuePair<string, IPAddress> node in entries)
                if (node.Value != null && node.Value.Equals(sharedEntry)) sharedNodes.Add(node.Key);
            // Distinct probes each address once: three nodes resolving to two addresses start two
            // pings.
            Dictionary<IPAddress, Task<long?>> probes = entries.Values.Where(address => address != null && !address.Equals(sharedEntry)).Distinct().ToDictionary(address => address, address => EngineSession.MeasureEntryPing(address, cancel));
            await Task.WhenAll(probes.Values);
            // Every address left here has a probe, so Result is already complete after WhenAll.
            return entries.Where(node => node.Value != null && !sharedNodes.Contains(node.Key)).ToDictionary(node => node.Key, node => probes[node.Value].Result);
        }

        private async void OpenPicker(object sender, RoutedEventArgs e)
        {
            // A click closes the picker if it was open and opens it otherwise.
            if (!CloseServerPicker(false)) await OpenServerPicker();
        }

        private async Task OpenServerPicker()
        {
            // Outside demo mode the picker needs an account, because its access token is used for
            // the refresh.
            if (closed || (!demo && account == null)) return;
            UI.Border host = Get<UI.Border>("ServerPicker");
            host.Visibility = Visibility.Visible;
            if (SystemParameters.ClientAreaAnimation)
            {
                TranslateTransform lift = new TranslateTransform();
                host.RenderTransform = lift;
                // FillBehavior.Stop drops the animated values when the animation ends, leaving the
                // panel at its base position and opacity.
                lift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(7, 0, TimeSpan.FromMilliseconds(240)) { FillBehavior = FillBehavior.Stop, EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
                host.BeginAnimation(UI.Border.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)) { FillBehavior = FillBehavior.Stop });
            }
            if (demo)
            {
                Text("ServerPickerFeedback", "");
                // In demo mode fi-01 shows 96 ms and every other node shows DemoEntryPing.
                Dictionary<string, long?> pings = DemoNodes.ToDictionary<ServerNode, string, long?>(node => node.id, node => node.id == "fi-01" ? 96 : DemoEntryPing);
                PaintServerCards(DemoNodes, null, pings);
                FocusServerCard();
                return;
            }

            // The linked source ends with the window's lifetime but can also be cancelled on its
            // own.
            var request = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            try
            {
                pickerRequest = request;
                ServerNode[] nodes = AvailableNodes();
                Text("ServerPickerFeedback", "Обновляем список серверов…");
                // Cached nodes are painted at once, without check or ping data, while the refresh
                // runs.
                PaintServerCards(nodes);
                FocusServerCard();

                try
                {
                    Account fresh = await activation.Refresh(account.accessToken, request.Token);
                    // Cancellation is checked after each await, because a refresh can finish
                    // without throwing after the picker was closed.
                    if (request.IsCancellationRequested) return;
                    nodes = fresh.nodes ?? new ServerNode[0];
                    PaintServerCards(nodes);
                    Text("ServerPickerFeedback", nodes.Length == 0 ? "Список серверов пуст." : "Проверяем доступность и пинг…");
                    var shared = new HashSet<string>();
                    Task<Dictionary<string, long?>> checks = ServerSelection.Check(nodes, request.Token);
                    // Both tasks share the request token. MeasurePickerPings fills the shared set,
                    // which is passed to the final paint.
                    Task<Dictionary<string, long?>> pings = MeasurePickerPings(nodes, shared, request.Token);
                    await Task.WhenAll(checks, pings);
                    if (request.IsCancellationRequested) return;
                    PaintServerCards(nodes, checks.Result, pings.Result, shared);
                    if (nodes.Length > 0) Text("ServerPickerFeedback", "");
                }
                catch (OperationCanceledException) { }
                catch (UserFault problem)
                {
                    // Errors are shown only if the picker request is still live.
                    if (!request.IsCancellationRequested) Text("ServerPickerFeedback", problem.Message);
                }
                finally
                {
                    // The field is cleared only if it still holds this request, so a newer picker
                    // request is kept.
                    if (ReferenceEquals(pickerRequest, request)) pickerRequest = null;
                }
            }
            finally
            {
                request.Dispose();
            }
        }

        private async void ChooseServer(object sender, RoutedEventArgs e)
        {
            await SelectServer("auto");
        }
    }
}
