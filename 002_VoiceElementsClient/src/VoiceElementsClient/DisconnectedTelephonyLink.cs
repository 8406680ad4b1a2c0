/*
 * Tracks a client object whose remote link is down, in a static list locked on the list itself.
 * Construction adds the entry and sets TelephonyServer.ThreadEvent. Setting RemoteObjectState back
 * to Disconnected resets LastConnectionAttempt, re-adds the entry without duplicates and signals
 * again. Any other state removes the entry and drops its ClientObject. Setting the current value
 * again does nothing.
 */
using System;
using System.Collections.Generic;

using VoiceElements.Interface;
using VoiceElements.Common;

namespace VoiceElements.Client
{
	internal class DisconnectedTelephonyLink
	{
		public static List<DisconnectedTelephonyLink> DisconnectedTelephonyLinks = new List<DisconnectedTelephonyLink>();

		/// <summary>
		/// MinValue means no attempt has been made yet, so any elapsed-time check treats the link
		/// as due.
		/// </summary>
		private DateTime m_LastConnectionAttempt = DateTime.MinValue;
    private RemoteObjectState m_LastState;
		private int m_ConnectionAttemptCount;
		private RemoteObjectState m_RemoteObjectState = RemoteObjectState.Disconnected;
		private ClientObject m_ClientObject;

		public int ConnectionAttemptCount { get { return m_ConnectionAttemptCount; } set { m_ConnectionAttemptCount = value; } }
		public DateTime LastConnectionAttempt { get { return m_LastConnectionAttempt; } set { m_LastConnectionAttempt = value; } }
    public ClientObject ClientObject { get { return m_ClientObject; } }
    public RemoteObjectState LastState { get { return m_LastState; } set { m_LastState = value; } }

    public RemoteObjectState RemoteObjectState
		{
			get
			{
				return m_RemoteObjectState;
			}
			set
			{
				if (m_RemoteObjectState == value) return;

				m_RemoteObjectState = value;
				if (m_RemoteObjectState == RemoteObjectState.Disconnected)
				{
					m_LastConnectionAttempt = DateTime.MinValue;
					lock (DisconnectedTelephonyLinks)
						if (!DisconnectedTelephonyLinks.Contains(this))
							DisconnectedTelephonyLinks.Add(this);
          TelephonyServer.ThreadEvent.Set();
				}
				else
				{
					lock (DisconnectedTelephonyLinks)
						DisconnectedTelephonyLinks.Remove(this);
					// Once the link leaves Disconnected, ClientObject returns null, even if the
					// state later goes back to Disconnected.
					m_ClientObject = null;
				}
			}
		}

    public DisconnectedTelephonyLink(ClientObject clientObject)
		{
			m_ClientObject = clientObject;
			lock (DisconnectedTelephonyLinks)
				DisconnectedTelephonyLinks.Add(this);
      TelephonyServer.ThreadEvent.Set();
		}

	}
}
