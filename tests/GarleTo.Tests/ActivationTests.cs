using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace GarleTo.Tests {
    // Answers each request with the reply it is given and keeps what was sent.
    sealed class Replies : HttpMessageHandler {
        readonly Func<HttpRequestMessage, HttpResponseMessage> reply;
        internal readonly List<string> Sent = new List<string>();
        internal Replies(Func<HttpRequestMessage, HttpResponseMessage> reply) { this.reply = reply; }
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel) {
            // Each entry is method, path, bearer parameter and body joined by spaces. A request
            // without Authorization leaves that field empty, which is why the expected redeem
            // entry has two spaces.
            Sent.Add(request.Method + " " + request.RequestUri.AbsolutePath + " " + (request.Headers.Authorization == null ? "" : request.Headers.Authorization.Parameter) + " "
                + (request.Content == null ? "" : await request.Content.ReadAsStringAsync()));
            return reply(request);
        }
        internal static HttpResponseMessage Json(HttpStatusCode status, string body, bool marked = false) {
            var response = new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
            // Marks an answer as coming from the activation service. Over an https origin, an
            // unmarked answer is refused.
            if (marked) response.Headers.Add("X-RProxy-Activation", "1");
            return response;
        }
    }

    public class ActivationTests {
        internal const string Token = "tok_0123456789abcdef0123456789abcdef";
        internal const string WsLink = "vless://11111111-2222-4333-8444-555555555555@vpn.example.org:443?security=tls&type=ws&path=%2Fws&host=cdn.example.org";
        /// <summary>
        /// `extra` is pasted in before the closing brace, so it must start with a comma.
        /// </summary>
        internal static string AccountJson(string status = "pending", string extra = "") {
            return "{\"userId\":\"user-1\",\"publicId\":\"FR7K2M8P\",\"accessToken\":\"" + Token + "\",\"status\":\"" + status + "\",\"vlessUrl\":\"" + WsLink + "\"" + extra + "}";
        }

        [Fact]
        public async Task RedeemSendsCodeAndDeviceAndReturnsTheAccount() {
            var service = new Replies(request => Replies.Json(HttpStatusCode.OK, AccountJson()));
            using (var client = new ActivationClient(new Uri("http://service.test/"), service)) {
                // The device id is 32 hex digits, the "N" form of a Guid that ClientStore creates.
                Account account = await client.Redeem("AB12-CD34", "0123456789abcdef0123456789abcdef", CancellationToken.None);
                Assert.Equal("user-1", account.userId);
                Assert.True(account.CanConnect);
            }
            Assert.Equal("POST /v1/redeem  {\"code\":\"AB12-CD34\",\"deviceId\":\"0123456789abcdef0123456789abcdef\"}", Assert.Single(service.Sent));
        }

        [Fact]
        public async Task RefusalsAndFaultsBecomeUserMessages() {
            // The lambda reads `status` on each call, so setting it later changes every following
            // reply.
            var status = HttpStatusCode.Unauthorized;
            var service = new Replies(request => Replies.Json(status, "{\"message\":\"Выбранный сервер не ответил. Выбери другой или «Авто».\"}"));
            using (var client = new ActivationClient(new Uri("http://service.test/"), service)) {
                var refused = await Assert.ThrowsAsync<UserFault>(() => client.Redeem("AB12-CD34", "device", CancellationToken.None));
                // The client shows its own text for a refused code, not the message the service
                // sent.
                Assert.Equal("Код не принят. Проверьте его у владельца PROXY.", refused.Message);
                // The same 401 on refresh means access was taken away, which is a different fault
                // type.
                await Assert.ThrowsAsync<AccessRevokedFault>(() => client.Refresh(Token, CancellationToken.None));
                status = HttpStatusCode.ServiceUnavailable;
                // A 503 on connect with a node id becomes a node fault, and the node is sent in
                // the request body.
                await Assert.ThrowsAsync<VpnNodeUnavailableFault>(() => client.Refresh(Token, CancellationToken.None, "de-01"));
                Assert.Equal("POST /v1/connect " + Token + " {\"node\":\"de-01\"}", service.Sent.Last());
                // A four-character code is refused before any request is made.
                var malformed = await Assert.ThrowsAsync<UserFault>(() => client.Redeem("AB12", "device", CancellationToken.None));
                Assert.Equal("Введите восемь символов кода.", malformed.Message);
            }
            // Redeem, refresh and connect reached the service; the malformed code did not.
            Assert.Equal(3, service.Sent.Count);
        }

        [Fact]
        public async Task HttpsOriginAcceptsOnlyMarkedActivationAnswers() {
            bool marked = false;
            var service = new Replies(request => Replies.Json(HttpStatusCode.OK, AccountJson(), marked));
            using (var client = new ActivationClient(new Uri("https://service.test/"), service)) {
                // Over https, a 200 without the marker header is treated as the service being
                // unavailable.
                var fault = await Assert.ThrowsAsync<UserFault>(() => client.Refresh(Token, CancellationToken.None));
                Assert.Equal("Сервис активации сейчас недоступен.", fault.Message);
                marked = true;
                Assert.Equal("user-1", (await client.Refresh(Token, CancellationToken.None)).userId);
            }
        }

        [Fact]
        public void AccountValidationKeepsOnlyUsableData() {
            var account = DataJson.Read<Account>(AccountJson("active", ",\"expiresAt\":\"2099-01-01T00:00:00Z\",\"directDomains\":[\"bank.example.com\",\"bad domain\",\"bank.example.com\"]," +
                "\"managedRules\":[{\"type\":\"DOMAIN-SUFFIX\",\"value\":\"Example.NET\",\"action\":\"DIRECT\"},{\"type\":\"PROCESS-NAME\",\"value\":\"x.exe\",\"action\":\"DIRECT\"}]," +
                "\"nodes\":[{\"id\":\"de-01\",\"country\":\"Германия\",\"city\":\"Берлин\"},{\"id\":\"DE 02\",\"country\":\"Германия\",\"city\":\"Берлин\"},{\"id\":\"de-01\",\"country\":\"X\",\"city\":\"Y\"}]"));
            // Validate fills a missing accessToken from the token it is given.
            account.accessToken = null;
            account.Validate(Token);
            Assert.Equal(Token, account.accessToken);
            // "bad domain" is dropped and the repeated domain is kept once.
            Assert.Equal(new[] { "bank.example.com" }, account.directDomains);
            // The managed PROCESS-NAME rule is dropped, and the domain value is lower-cased.
            Assert.Equal("DOMAIN-SUFFIX,example.net,DIRECT", Assert.Single(account.managedRules).Line);
            // "DE 02" is dropped for its space, and the second "de-01" loses to the first.
            Assert.Equal("Берлин", Assert.Single(account.nodes).city);
            Assert.True(account.CanConnect);

            // A past expiry blocks connecting even while the status is active.
            account.expiresAt = "2001-01-01T00:00:00Z";
            Assert.False(account.CanConnect);
            // Refused: active with no expiry, paused, and a token that is too short.
            // Validate(null) gives no fallback token.
            foreach (var broken in new[] { AccountJson("active"), AccountJson("paused"), AccountJson().Replace(Token, "short") })
                Assert.Throws<UserFault>(() => DataJson.Read<Account>(broken).Validate(null));
            Assert.Throws<UserFault>(() => DataJson.Read<Account>(AccountJson().Replace(WsLink, "vless://broken")).Validate(null));
        }
    }
}
