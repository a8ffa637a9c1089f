using System;

namespace DatevConnector.Domain
{
    /// <summary>
    /// What the host program asks of a PBX controller: it registers its handlers, opens and
    /// closes the connection, and dials or drops calls.
    /// </summary>
    public interface IPbxController
    {
        void AddCallEventHandler(PbxCallEventHandler handler);
        void AddCallIdChangedEventHandler(PbxCallIdChangedEventHandler handler);
        void AddConnectionStateHandler(PbxConnectionStateHandler handler);
        void Dial(string number, string callId);
        void Drop(string callId);
        void OpenConnection();
        void CloseConnection();
    }

    public delegate void PbxCallEventHandler(object sender, CallEvent e);
    public delegate void PbxCallIdChangedEventHandler(object sender, string oldCallId, string newCallId);
    public delegate void PbxConnectionStateHandler(object sender, ConnectionEventArgs e);

    public enum CallEventState
    {
        Ringing,
        Dialing,
        Connected,
        Released
    }

    /// <summary>
    /// One state change of a call, as the host hands it on.
    /// </summary>
    public class CallEvent : EventArgs
    {
        public CallEvent(string callId, string state, DateTime time, string to, string toName, string from, string fromName)
        {
            CallId = callId;
            State = state;
            Time = time;
            To = to;
            ToName = toName;
            From = from;
            FromName = fromName;
        }

        public string CallId { get; }
        public string State { get; }
        public DateTime Time { get; }
        public string To { get; }
        public string ToName { get; }
        public string From { get; }
        public string FromName { get; }
    }

    public class ConnectionEventArgs : EventArgs
    {
        public ConnectionEventArgs(bool connected)
        {
            Connected = connected;
        }

        public bool Connected { get; }
    }
}
