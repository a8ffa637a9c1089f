using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using DatevConnector.Domain;
using Xunit;

namespace DatevConnector.Webhook.Tests
{
    public class RelayTests
    {
        /// <summary>
        /// Each test instance gets its own relay id, so notifications reach only this test's
        /// connection.
        /// </summary>
        private readonly string id = Guid.NewGuid().ToString("N");
        private readonly BlockingCollection<CallEvent> events = new();
        private readonly List<bool> states = new();
        private static readonly HttpClient http = new();

        private IPbxController Open(WebhookController controller)
        {
            IPbxController pbx = controller;
            pbx.AddCallEventHandler((sender, e) => events.Add(e));
            pbx.AddConnectionStateHandler((sender, e) => states.Add(e.Connected));
            pbx.OpenConnection();
            return pbx;
        }

        private int Notify(string eventType, string callId, string device = "")
        {
            var body = JsonSerializer.Serialize(new { event_type = eventType, from = "+4940123", to = "+49301234567", call_id = callId, device });
            // mytel is the own number "030 1234567" for DE in E.164 form, +49301234567, escaped so
            // that "+" survives the query string.
            var answer = http.PostAsync($"https://localhost:8443/notify?id={id}&mytel=%2B49301234567", new StringContent(body)).Result;
            // The relay answers with the number of clients the notification reached.
            return JsonDocument.Parse(answer.Content.ReadAsStringAsync().Result).RootElement.GetProperty("reached").GetInt32();
        }

        // Other event types give no call event, so waiting adds nothing to the events seen.
        private void WaitUntilReached(int clients)
        {
            // The relay's client count may lag behind OpenConnection and CloseConnection, so it is
            // polled for up to 10 s.
            Assert.True(SpinWait.SpinUntil(() => Notify("Ping", "none") == clients, 10000), $"the relay never reached {clients} client(s)");
        }

        private void AssertNext(string callId, CallEventState state)
        {
            // Events are taken in arrival order, waiting up to 10 s for each.
            Assert.True(events.TryTake(out var e, 10000), $"no {state} event came");
            Assert.Equal((callId, state.ToString(), "+4940123", "+49301234567"), (e.CallId, e.State, e.From, e.To));
        }

        [Fact]
        public void NotificationsForTheOwnNumberInE164BecomeCallEventsUntilClosed()
        {
            var controller = new WebhookController();
            controller.PrepareConnection(id, "", "030 1234567", "DE", "localhost:8443", "", "", "", false);
            var pbx = Open(controller);
            WaitUntilReached(1);
            Notify("IncomingCall", "c1");
            Notify("OutgoingCall", "c2");
            Notify("CallAccepted", "c3");
            Notify("HungUp", "c4");
            // In sending order, IncomingCall, OutgoingCall, CallAccepted and HungUp map to
            // Ringing, Dialing, Connected and Released.
            AssertNext("c1", CallEventState.Ringing);
            AssertNext("c2", CallEventState.Dialing);
            AssertNext("c3", CallEventState.Connected);
            AssertNext("c4", CallEventState.Released);
            pbx.CloseConnection();
            // Opening and closing give exactly one true and then one false.
            Assert.Equal(new[] { true, false }, states);
            WaitUntilReached(0);
        }

        [Fact]
        public void WithADeviceIdOnlyThatDeviceAcceptingRingsAndConnects()
        {
            var controller = new WebhookController();
            controller.PrepareConnection(id, "", "030 1234567", "DE", "localhost:8443", "", "", "", false);
            // An own number that does not parse keeps the earlier one.
            controller.PrepareConnection(id, "", "no number", "DE", "localhost:8443", "desk", "", "", false);
            var pbx = Open(controller);
            WaitUntilReached(1);
            Notify("IncomingCall", "c1");
            // With device "desk", the deviceless IncomingCall and the accept by "other" give no
            // event. Desk's accept gives Ringing then Connected for c3.
            Notify("CallAccepted", "c2", "other");
            Notify("CallAccepted", "c3", "desk");
            AssertNext("c3", CallEventState.Ringing);
            AssertNext("c3", CallEventState.Connected);
            pbx.CloseConnection();
        }

        [Fact]
        public void AnUnreachableRelayIsReportedAsNotConnected()
        {
            var controller = new WebhookController();
            // Nothing answers on port 8444, so the only state reported is false.
            controller.PrepareConnection(id, "", "030 1234567", "DE", "localhost:8444", "", "", "", false);
            Open(controller);
            // The state may arrive after OpenConnection returns, so it is awaited.
            Assert.True(SpinWait.SpinUntil(() => states.Count > 0, 10000));
            Assert.Equal(new[] { false }, states);
        }
    }
}
