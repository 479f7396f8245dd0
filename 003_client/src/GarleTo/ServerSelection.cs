/*
 * Ranks servers for connection, resolves their probe hosts and times each server over HTTPS.
 * ConnectionChoices orders the ids to try by selection, reserve flag and load. ResolveEntries and
 * Check both go through ProbeUri, so a node without a valid probe URL gets no address entry and a
 * null timing. Check runs Measure for every online node in parallel on one shared HttpClient and
 * reduces each node's samples to a median.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace GarleTo {
  internal static class ServerSelection {
    /// <summary>
    /// The ordering puts the selected id first (false sorts before true), then non-reserve nodes,
    /// then lower load with unknown load last, then id. With selectedId "auto" or no country, every
    /// online node qualifies and "auto" leads the list.
    /// </summary>
    internal static string[] ConnectionChoices(ServerNode[] nodes, string selectedId, string rememberedCountry) {
      var selected = nodes.FirstOrDefault(node => node.id == selectedId);
      var country = selected == null ? rememberedCountry : selected.country;
      var automatic = selectedId == "auto" || String.IsNullOrEmpty(country);
      IEnumerable<string> others = nodes.Where(node => node.online && (automatic || node.country == country))
        .OrderBy(node => node.id != selectedId)
        .ThenBy(node => node.reserve)
        .ThenBy(node => node.loadPercent ?? int.MaxValue)
        .ThenBy(node => node.id)
        .Select(node => node.id);
      return (automatic ? new[] { "auto" }.Concat(others) : others).ToArray();
    }

    internal static async Task<Dictionary<string, IPAddress>> ResolveEntries(ServerNode[] nodes, CancellationToken cancel) {
      var hosts = nodes.Where(node => node != null && node.online).Select(node => new { node.id, Url = ProbeUri(node) })
        .Where(node => node.Url != null).ToDictionary(node => node.id, node => node.Url.DnsSafeHost);
      // Each distinct host is looked up once, compared case-insensitively, so nodes sharing a host
      // share one result.
      var lookups = hosts.Values.Distinct(StringComparer.OrdinalIgnoreCase)
        .ToDictionary(host => host, host => ResolveEntry(host, cancel), StringComparer.OrdinalIgnoreCase);
      await Task.WhenAll(lookups.Values).ConfigureAwait(false);
      // A lookup that raised UserFault maps its node to null.
      return hosts.ToDictionary(node => node.Key, node => lookups[node.Value].Result);
    }

    private static async Task<IPAddress> ResolveEntry(string host, CancellationToken cancel) {
      try {
        return IPAddress.Parse(await EngineSession.ResolveAddress(host, cancel).ConfigureAwait(false));
      } catch (UserFault) {
        return null;
      }
    }

    /// <summary>
    /// Proxy, cookies and redirects are off, and each request is limited to two seconds.
    /// </summary>
    internal static async Task<Dictionary<string, long?>> Check(ServerNode[] nodes, CancellationToken cancel) {
      var native = new HttpClientHandler();
      native.UseProxy = false;
      native.UseCookies = false;
      native.AllowAutoRedirect = false;
      using (var http = new HttpClient(native) { Timeout = TimeSpan.FromSeconds(2) }) {
        var results = await Task.WhenAll(nodes.Where(node => node != null && node.online).Select(async node =>
          new KeyValuePair<ServerNode, long[]>(node, await Measure(http, node, cancel).ConfigureAwait(false))))
          .ConfigureAwait(false);
        // Measure can return normally after cancellation was signalled, so this keeps a cancelled
        // check from returning partial timings.
        cancel.ThrowIfCancellationRequested();
        return results.ToDictionary(result => result.Key.id, result => Median(result.Value));
      }
    }

    /// <summary>
    /// Averages the two middle values with integer division: [10, 25] gives 17, and [30, 10, 20]
    /// gives 20.
    /// </summary>
    private static long? Median(long[] times) {
      if (times.Length == 0) return null;
      Array.Sort(times);
      return (times[(times.Length - 1) / 2] + times[times.Length / 2]) / 2;
    }

    private static Uri ProbeUri(ServerNode node) {
      Uri url;
      if (!Uri.TryCreate(node.probeUrl, UriKind.Absolute, out url) || url.Scheme != Uri.UriSchemeHttps || url.UserInfo.Length != 0 || url.Query.Length != 0 || url.Fragment.Length != 0 || url.AbsolutePath != "/garleto-probe/" + node.id) return null;
      return url;
    }

    private static async Task<long[]> Measure(HttpClient http, ServerNode node, CancellationToken cancel) {
      var url = ProbeUri(node);
      if (url == null) return new long[0];
      var values = new List<long>();
      for (var sample = 0; sample < 3; sample++) {
        cancel.ThrowIfCancellationRequested();
        using (var request = new HttpRequestMessage(HttpMethod.Get, url)) {
          try {
            // Connection close makes each sample open a new connection.
            request.Headers.ConnectionClose = true;
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            var time = Stopwatch.StartNew();
            // Timing stops once headers arrive, and only a 204 reply counts as a sample.
            using (var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false))
              if (response.StatusCode == HttpStatusCode.NoContent) values.Add(time.ElapsedMilliseconds);
          } catch (HttpRequestException) {
          } catch (OperationCanceledException) {
            // A caller cancellation is rethrown; any other cancellation, such as the client
            // timeout, just drops the sample.
            cancel.ThrowIfCancellationRequested();
          }
        }
      }
      return values.ToArray();
    }
  }
}
