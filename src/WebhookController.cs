/*
 * Connects the connector's PBX interface to a webhook relay service. PrepareConnection stores the
 * settings and converts the own number to E.164. OpenConnection then opens a Socket.IO websocket
 * to the relay, turns its call_notify messages into CallEvent states and passes them to the
 * registered call handler, while connect results go to the connection-state handler. Dial places
 * outgoing calls over HTTP, either through a user-configured URL template or, when that URL starts
 * with a marker prefix, through a hosted calls API. Settings and handlers should be in place
 * before OpenConnection, because the socket callbacks read them.
 */
using DatevConnector.Domain;
using H.Socket.IO;
using PhoneNumbers;
using RestSharp;
using RestSharp.Authenticators;
using System;
using System.Web;

namespace DatevConnector.Webhook
{
    public class WebhookController : IPbxController
    {
        /// <summary>
        /// Holds a single handler: AddCallEventHandler assigns instead of combining, so a second
        /// registration replaces the first. ConnectionState below works the same way.
        /// </summary>
        private PbxCallEventHandler CallEvent;
        private PbxConnectionStateHandler ConnectionState;
        string auth_key = String.Empty;
        string call_url = String.Empty;
        string mytel = String.Empty;
        string webhookServer = String.Empty;
        /// <summary>
        /// When non-empty, ringing and connected notifications are limited to calls accepted on
        /// this device.
        /// </summary>
        string deviceID = String.Empty;
        /// <summary>
        /// Basic-auth credentials for the template call URL. An empty user name sends no
        /// authentication.
        /// </summary>
        string callURLUser = string.Empty;
        string callURLPassword = string.Empty;
        bool useOwnCallURL = false;
        /// <summary>
        /// Created on each connectWebsocket and disposed by disconnectWebsocket. It is null until
        /// the first open.
        /// </summary>
        private SocketIoClient client = null;

        public WebhookController()
        {
            
        }
        public void PrepareConnection(string _auth_key, string _call_url, string _mytel, string _countryCode, string _webhookServer, string _deviceID, string _callURLUser, string _callURLPassword, bool _useOwnCallUrl)
        {
            auth_key = _auth_key;
            call_url = _call_url;
            webhookServer = _webhookServer;
            deviceID = _deviceID;
            callURLUser = _callURLUser;
            callURLPassword = _callURLPassword;
            useOwnCallURL = _useOwnCallUrl;
            // Example: _mytel "030 1234567" with _countryCode "DE" formats to "+49301234567". A
            // parse failure is swallowed and leaves mytel at its previous value, which is empty on
            // the first call.
            PhoneNumberUtil phoneNumberUtil = PhoneNumberUtil.GetInstance();
            try
            {
                PhoneNumber newNumber = phoneNumberUtil.Parse(_mytel, _countryCode);
                mytel = phoneNumberUtil.Format(newNumber, PhoneNumberFormat.E164);
            }
            catch
            {

            }
        }
        void IPbxController.AddCallEventHandler(PbxCallEventHandler handler)
        {
            CallEvent = handler;
        }

        void IPbxController.AddCallIdChangedEventHandler(PbxCallIdChangedEventHandler handler)
        {
        }

        void IPbxController.AddConnectionStateHandler(PbxConnectionStateHandler handler)
        {
            ConnectionState = handler;
        }

        void IPbxController.Dial(string number, string callId)
        {
            // With the own call URL disabled, Dial does nothing and raises no error.
            if (useOwnCallURL)
            {
                try
                {
                    // The marker prefix selects the hosted calls API, and the rest of the URL only
                    // carries its query parameters.
                    if (call_url.StartsWith("#placetel#"))
                    {
                        try
                        {
                            // Substring keeps the leading '?', which ParseQueryString skips. For
                            // "...?apikey=k&sipuid=7" this gives apikey "k" and sipuid "7". A URL
                            // without '?' makes Substring throw, which surfaces as the setup error
                            // below.
                            var paras = HttpUtility.ParseQueryString(call_url.Substring(call_url.IndexOf("?")));
                            string apikey = paras["apikey"];
                            string sipuser = paras["sipuid"];

                            var client = new RestClient(new Uri("https://api.placetel.de/v2"));
                            client.AddDefaultHeader("Authorization", string.Format("Bearer {0}", apikey));
                            var request = new RestRequest("/calls", Method.POST);
                            // The body names the SIP user that places the call and the dialled
                            // number as target.
                            string postdata = "{\"sipuid\":\"" + sipuser + "\", \"target\":\"" + number + "\"}";

                            request.AddParameter("application/json; charset=utf-8", postdata, ParameterType.RequestBody);
                            request.RequestFormat = DataFormat.Json;

                            try
                            {
                                var response = client.Execute(request);
                                // A non-success status becomes an exception here, so it passes
                                // through the same wrapping as transport errors. It ends up nested
                                // under "Error processing…" and then "Error setting up placetel
                                // call".
                                if (!response.IsSuccessful) throw new WebhookException(response.StatusDescription, response.ErrorException);
                            }
                            catch (Exception e)
                            {
                                throw new WebhookException("Error processing placetel call", e);
                            }
                        }
                        catch (Exception e)
                        {
                            throw new WebhookException("Error setting up placetel call", e);
                        }
                    }
                    else
                    {
                        var client = new RestClient(new Uri(call_url.Replace("#tel#", Uri.EscapeDataString(number))));

                        if (callURLUser.Length > 0)
                        {
                            client.Authenticator = new HttpBasicAuthenticator(callURLUser, callURLPassword);
                        }
                        try
                        {
                            // A default RestRequest is a GET to the client's base URL, so the
                            // template URL itself triggers the call.
                            var response = client.Execute(new RestRequest());
                            if (!response.IsSuccessful) throw new WebhookException(response.StatusDescription, response.ErrorException);
                        }
                        catch (Exception e)
                        {
                            throw new WebhookException("Error setting up webhook call", e);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Rewraps any inner WebhookException with its own message, so callers always
                    // get a WebhookException from Dial.
                    throw new WebhookException(e.Message, e);
                }
            }
        }

        void IPbxController.Drop(string callId)
        {
        }

        /// <summary>
        /// Returns to OpenConnection at the first await, so opening does not wait for the
        /// handshake. The outcome reaches callers only through the connection-state handler.
        /// </summary>
        async private void connectWebsocket()
        {
            client = new();

            // These subscriptions only write diagnostics to the console and do not affect call
            // handling.
            client.Connected += (sender, args) => Console.WriteLine($"Connected: {args.Namespace}");
            client.Disconnected += (sender, args) => Console.WriteLine($"Disconnected. Reason: {args.Reason}, Status: {args.Status:G}");

            client.EventReceived += (sender, args) => Console.WriteLine($"EventReceived: Namespace: {args.Namespace}, Value: {args.Value}, IsHandled: {args.IsHandled}");
            client.HandledEventReceived += (sender, args) => Console.WriteLine($"HandledEventReceived: Namespace: {args.Namespace}, Value: {args.Value}");
            client.UnhandledEventReceived += (sender, args) => Console.WriteLine($"UnhandledEventReceived: Namespace: {args.Namespace}, Value: {args.Value}");

            client.ErrorReceived += (sender, args) => Console.WriteLine($"ErrorReceived: Namespace: {args.Namespace}, Value: {args.Value}");

            client.ExceptionOccurred += (sender, args) => Console.WriteLine($"ExceptionOccurred: {args.Value}");

            // Event types other than the four below are ignored. OutgoingCall and HungUp are
            // forwarded for every device. Ringing and Connected depend on deviceID.
            client.On<CallEvents>("call_notify", (CallEvents callEvents) =>
            {
                switch (callEvents.event_type)
                {
                    case "IncomingCall":
                        // Without a device filter, ringing is reported as soon as the call comes
                        // in. With a filter, incoming calls are held back until a device accepts.
                        if (deviceID.Length == 0)
                        {
                            this.CallEvent(this, new CallEvent(callEvents.call_id, CallEventState.Ringing.ToString(), DateTime.Now, callEvents.to, "", callEvents.from, ""));
                        }
                        break;
                    case "OutgoingCall":
                        this.CallEvent(this, new CallEvent(callEvents.call_id, CallEventState.Dialing.ToString(), DateTime.Now, callEvents.to, "", callEvents.from, ""));
                        break;
                    case "CallAccepted":
                        // With a filter, a call accepted on this device reports Ringing and then
                        // Connected back to back, so consumers still see the usual state order.
                        // Calls accepted on other devices report nothing.
                        if (deviceID.Length > 0 && deviceID == callEvents.device)
                        {
                            this.CallEvent(this, new CallEvent(callEvents.call_id, CallEventState.Ringing.ToString(), DateTime.Now, callEvents.to, "", callEvents.from, ""));
                        }
                        if (deviceID.Length == 0 || deviceID == callEvents.device)
                        {
                            this.CallEvent(this, new CallEvent(callEvents.call_id, CallEventState.Connected.ToString(), DateTime.Now, callEvents.to, "", callEvents.from, ""));
                        }
                        break;
                    case "HungUp":
                        this.CallEvent(this, new CallEvent(callEvents.call_id, CallEventState.Released.ToString(), DateTime.Now, callEvents.to, "", callEvents.from, ""));
                        break;
                }
            });
            // The relay identifies the client by the auth key and the E.164 own number in the
            // query string, so PrepareConnection must run first. If parsing failed there, mytel
            // stays empty. Connected is reported once the handshake is done, a failure as not
            // connected.
            try
            {
                await client.ConnectAsync(new Uri("wss://" + webhookServer + "?id=" + Uri.EscapeDataString(auth_key) + "&mytel=" + Uri.EscapeDataString(mytel)));
                this.ConnectionState(this, new ConnectionEventArgs(true));
            }
            catch
            {
                this.ConnectionState(this, new ConnectionEventArgs(false));
            }
        }
        private void disconnectWebsocket()
        {
            // Disposing ends the websocket. A later OpenConnection creates a fresh client instead
            // of reusing this one.
            client.Dispose();
        }

        void IPbxController.OpenConnection()
        {
            this.connectWebsocket();
        }
        void IPbxController.CloseConnection()
        {
            // The socket is closed before the disconnected state is reported, so the handler never
            // sees "not connected" while events can still arrive.
            this.disconnectWebsocket();
            this.ConnectionState(this, new ConnectionEventArgs(false));
        }
        /// <summary>
        /// Shape of the call_notify payload. The property names match the incoming JSON keys, so
        /// renaming them stops the values from being filled.
        /// </summary>
        private class CallEvents 
        {
            public string event_type { get; set; }
            public string from { get; set; }
            public string to { get; set; }
            public string call_id { get; set; }
            public string device { get; set; }
        }
    }
}
