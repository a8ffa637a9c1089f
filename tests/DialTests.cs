using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using DatevConnector.Domain;
using Xunit;

namespace DatevConnector.Webhook.Tests
{
    public class DialTests
    {
        private static IPbxController Prepare(string callUrl, string user, bool useOwnCallUrl)
        {
            var controller = new WebhookController();
            controller.PrepareConnection("key", callUrl, "030 1234567", "DE", "localhost:8443", "", user, "secret", useOwnCallUrl);
            return controller;
        }

        [Fact]
        public void OwnCallUrlIsRequestedWithTheEscapedNumberAndBasicCredentialsOnlyWhenSet()
        {
            var requests = new ConcurrentQueue<HttpListenerRequest>();
            using var listener = new HttpListener { Prefixes = { "http://127.0.0.1:18089/" } };
            listener.Start();
            // The loop serves requests for the rest of the test. Closing each response at once
            // answers the request, so the caller is not kept waiting.
            Task.Run(async () =>
            {
                while (true)
                {
                    var context = await listener.GetContextAsync();
                    requests.Enqueue(context.Request);
                    context.Response.Close();
                }
            });
            const string callUrl = "http://127.0.0.1:18089/dial?to=#tel#";
            Prepare(callUrl, "user", false).Dial("+49 30 1234567", "c1");
            // With useOwnCallUrl false, no request may reach the listener.
            Assert.Empty(requests);

            Prepare(callUrl, "user", true).Dial("+49 30 1234567", "c1");
            Prepare(callUrl, "", true).Dial("0301234567", "c2");
            // This count is taken right after Dial returns, so both requests must already have
            // been sent by then.
            Assert.Equal(2, requests.Count);
            var (withUser, withoutUser) = (requests.First(), requests.Last());
            // #tel# becomes the escaped number: "+49 30 1234567" gives "%2B49%2030%201234567",
            // with the plus as %2B and spaces as %20.
            Assert.Equal(("GET", "/dial?to=%2B49%2030%201234567"), (withUser.HttpMethod, withUser.RawUrl));
            Assert.Equal("Basic " + Convert.ToBase64String("user:secret"u8.ToArray()), withUser.Headers["Authorization"]);
            // An empty user means no Authorization header is sent.
            Assert.Equal(("/dial?to=0301234567", null), (withoutUser.RawUrl, withoutUser.Headers["Authorization"]));
        }

        [Fact]
        public void PlacetelCallIsPostedWithTheBearerKeySipuidAndTarget()
        {
            // A fresh key makes the expected log line unique to this run.
            var key = Guid.NewGuid().ToString("N");
            Prepare($"#placetel#?apikey={key}&sipuid=777", "", true).Dial("0301234567", "c1");
            var line = $"placetel: call key={key} sipuid=777 target=0301234567";
            var log = Environment.GetEnvironmentVariable("STUBS_LOG");
            // The log file is polled for up to 5 s, since the line may be written after Dial
            // returns.
            Assert.True(SpinWait.SpinUntil(() => File.ReadAllText(log).Contains(line), 5000), $"the calls API stand-in printed no \"{line}\"");
        }

        [Theory]
        [InlineData("not a url")]
        [InlineData("#placetel#apikey=K&sipuid=S")]
        public void CallUrlThatCannotBeSetUpGivesWebhookException(string callUrl)
        {
            // Unlike the URL used above, the second case has no "?" before its query, and it must
            // fail the same way as a malformed URL.
            Assert.Throws<WebhookException>(() => Prepare(callUrl, "", true).Dial("0301234567", "c1"));
        }
    }
}
