using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace GarleTo {
    // Starting and stopping the tunnel: the connect button, location changes and applied rules go through here.
    internal sealed partial class Desktop {
        /// <summary>
        /// While a connection is starting, the button cancels that attempt instead.
        /// </summary>
        internal async Task ToggleConnection() {
            if (Connection == LinkState.Off) await Connect(null);
            else if (Connection == LinkState.Connecting) { if (pending != null) pending.Cancel(); }
            else if (Connection == LinkState.On) await Disconnect(null);
        }

        async Task Connect(string note) {
            if (closed || Connection != LinkState.Off) return;
            if (demo) {
                // Demo mode never touches the network. An unknown selection falls back to the
                // first demo node.
                connectedLocation = DemoNodes.FirstOrDefault(node => node.id == local.nodeSelection) ?? DemoNodes[0];
                connectedNode = connectedLocation.id;
                RecordApplied();
                SetConnection(LinkState.On, note);
                PaintPing(DemoEntryPing);
                return;
            }
            if (account == null || !account.CanConnect) {
                SetConnection(LinkState.Off, account == null ? DefaultFeedback() : "Доступ закончился. Введите новый код.");
                return;
            }
            // Linked to the window lifetime, so closing also cancels the attempt.
            var cancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            pending = cancel;
            SetConnection(LinkState.Connecting, note);
            // This default is shown if there are no choices or every one fails.
            string fault = "Нет доступных серверов. Попробуйте позже.";
            try {
                string[] choices = ServerSelection.ConnectionChoices(AvailableNodes(), local.nodeSelection, connectedLocation == null ? null : connectedLocation.country);
                foreach (string choice in choices) {
                    Account fresh;
                    // An unavailable node only moves on to the next choice, keeping its message.
                    try { fresh = await activation.Refresh(account.accessToken, cancel.Token, choice); }
                    catch (VpnNodeUnavailableFault unavailable) { fault = unavailable.Message; continue; }
                    SaveAccount(fresh);
                    if (!fresh.CanConnect) throw new UserFault("Доступ закончился. Введите новый код.");
                    string node = fresh.assignedNode ?? choice;
                    // The primary link is tried first, then the alternates. A failed probe moves
                    // on to the next link.
                    foreach (string link in new[] { fresh.vlessUrl }.Concat(fresh.alternateVlessUrls ?? new string[0])) {
                        VlessProfile profile = VlessProfile.Parse(link);
                        EngineSession started;
                        try {
                            started = await EngineSession.Start(directory, profile, activation.LastOrigin, local.bypassServices, local.sites, fresh.directDomains,
                                local.routingRules, fresh.managedRules, local.vpnSites, cancel.Token);
                        } catch (VpnProbeFault probe) {
                            fault = probe.Message;
                            Report(fresh.accessToken, profile.Port, false, node);
                            continue;
                        }
                        // Cancellation can arrive after Start returns. Dispose the session so it
                        // does not keep running unowned.
                        if (cancel.IsCancellationRequested || closed) { started.Dispose(); throw new OperationCanceledException(); }
                        Report(fresh.accessToken, profile.Port, true, node);
                        session = started;
                        connectedNode = node;
                        connectedLocation = AvailableNodes().FirstOrDefault(item => item.id == node);
                        RecordApplied();
                        nextProfileRefresh = DateTimeOffset.UtcNow.AddSeconds(35);
                        SetConnection(LinkState.On, null);
                        return;
                    }
                }
            }
            catch (OperationCanceledException) { fault = null; }
            catch (AccessRevokedFault revoked) { SaveAccount(null); fault = revoked.Message; }
            catch (UserFault problem) { fault = problem.Message; }
            finally {
                // A newer attempt may already own pending, so clear it only if it is still ours.
                if (ReferenceEquals(pending, cancel)) pending = null;
                cancel.Dispose();
            }
            // After cancellation fault is null, so the Off state shows no error.
            if (!closed) SetConnection(LinkState.Off, fault);
        }

        // What the running tunnel was started with; the routing screens compare it with the current choices.
        void RecordApplied() {
            appliedBypasses = local.bypassServices.ToArray();
            appliedLocalRules = local.routingRules.ToArray();
            appliedSites = new Dictionary<string, bool>(local.sites);
            appliedVpnSites = local.vpnSites.ToArray();
        }

        /// <summary>
        /// Fire-and-forget. Diagnostics errors are swallowed so they never affect the connection.
        /// </summary>
        async void Report(string token, int port, bool reachable, string node) {
            if (!settings.connectionDiagnostics) return;
            try { await activation.ReportConnection(token, port, reachable, node, lifetime.Token); }
            catch (HttpRequestException) { } catch (OperationCanceledException) { } catch (InvalidOperationException) { }
        }

        internal async Task Disconnect(string note) {
            if (Connection != LinkState.On) return;
            EngineSession ending = session;
            // Cleared before the await so nothing else picks up the ending session. Disposal runs
            // off the UI thread.
            session = null;
            SetConnection(LinkState.Stopping, null);
            if (ending != null) await Task.Run(() => ending.Dispose());
            if (!closed) SetConnection(LinkState.Off, note);
        }

        async Task Reconnect(string note) {
            if (Connection != LinkState.On) return;
            await Disconnect(null);
            // Connect needs Off. Disconnect sets Off unless the window has closed, and then
            // Connect returns.
            await Connect(note);
        }
    }
}
