using System.Collections.Generic;

namespace VoiceElements.Client
{
    /// <summary>
    /// A SIP request received by the server outside a call.
    /// </summary>
    internal class MessageRequestData
    {
        public string RequestId { get; set; }
        public string SessionId { get; set; }
        public string DialogId { get; set; }
        public string SipMethod { get; set; }
        public string RequestLine { get; set; }
        public string[] Headers { get; set; }
        public string[] Sdp { get; set; }
    }

    /// <summary>
    /// Fires TelephonyServer.MessageRequest for the SIP requests received from the server.
    /// </summary>
    internal class MessageRequestHandler : EventQueueHandler<MessageRequestData>
    {
        internal Queue<MessageRequestData> m_MessageRequestQueue;

        public MessageRequestHandler(TelephonyServer telephonyServer)
            : base(telephonyServer, "MessageRequest")
        {
            m_MessageRequestQueue = m_Queue;
        }

        protected override void Fire(MessageRequestData messageRequestData)
        {
            m_TelephonyServer.FireMessageRequest(messageRequestData);
        }
    }
}
