using System.Collections.Generic;

namespace VoiceElements.Client
{
    /// <summary>
    /// Fires TelephonyServer.SessionStatsData for the session statistics received from the server.
    /// </summary>
    internal class SessionStatsHandler : EventQueueHandler<byte[]>
    {
        internal Queue<byte[]> m_SessionStatsQueue;

        public SessionStatsHandler(TelephonyServer telephonyServer)
            : base(telephonyServer, "SessionStats")
        {
            m_SessionStatsQueue = m_Queue;
        }

        protected override void Fire(byte[] data)
        {
            m_TelephonyServer.FireSessionStats(data);
        }
    }
}
