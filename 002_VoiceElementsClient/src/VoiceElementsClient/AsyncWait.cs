/*
 * Lets one thread block until another thread posts the reply to a numbered request. Each instance
 * takes a reset event from EventCache and registers itself under a fresh id in a static table that
 * one lock guards. PostReply finds the entry by id, stores the reply bytes and exception, and sets
 * the event. CancelAll empties the table and wakes every waiter with a cancellation exception. The
 * caller constructs, sends UniqueId with its request, calls WaitForReply, reads Reply and
 * Exception, then disposes, which returns the event to the cache.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using VoiceElements.Common;

namespace VoiceElements.Client
{
	internal class AsyncWait : IDisposable
	{
		private static object SyncVar = new object();
		private static Dictionary<int, AsyncWait> s_AsyncThreads = new Dictionary<int, AsyncWait>();
    /// <summary>
    /// Ids are taken under SyncVar, so the first instance gets 1 and each later one gets the next
    /// number.
    /// </summary>
    private static int s_UniqueId = 0;

		private ManualResetEvent m_ThreadEvent;
		private int m_UniqueId;
		private byte[] m_Reply;
    private Exception m_Exception;

		public ManualResetEvent ThreadEvent { get { return m_ThreadEvent; } }
		public int UniqueId { get { return m_UniqueId; } }
		public byte[] Reply { get { return m_Reply; } }
    public Exception Exception { get { return m_Exception; } }

		public AsyncWait()
		{
			m_ThreadEvent = EventCache.GetMRE();
			lock (SyncVar)
			{
        s_UniqueId++;
				m_UniqueId = s_UniqueId;
				s_AsyncThreads.Add(m_UniqueId, this);
			}
		}

		/// <summary>
		/// Waits in 5-second slices and rechecks the server state between them. If the state leaves
		/// Running, it returns without a signal, and Reply and Exception may both still be null.
		/// </summary>
		public void WaitForReply()
		{
			do
			{
				if (m_ThreadEvent.WaitOne(5000, false))
					break;
			} while (TelephonyServer.State == State.Running);
		}

		public void Dispose()
		{
			lock (SyncVar)
			{
				try
				{
					s_AsyncThreads.Remove(m_UniqueId);
				}
				catch (Exception) { }
			}
			// After this the event belongs to the cache again, and m_ThreadEvent is null, so
			// WaitForReply must not be called later.
			EventCache.ReturnMRE(m_ThreadEvent);
			m_ThreadEvent = null;
		}

		public static void CancelAll()
		{
			lock (SyncVar)
			{
				AsyncWait[] vals = new AsyncWait[s_AsyncThreads.Count];
				s_AsyncThreads.Values.CopyTo(vals, 0);
				// The table is cleared before the waiters are signalled, so a reply that arrives
				// later for one of these ids only logs that its thread was not found.
				s_AsyncThreads.Clear();
				foreach (AsyncWait aw in vals)
				{
					aw.m_Reply = null;
          aw.m_Exception = new ElementsException("Async Operation Cancelled. Connection to Host was reset!");
					aw.m_ThreadEvent.Set();
				}
			}
		}

    public static void PostReply(int uniqueId, byte[] reply, Exception ex)
		{
			lock (SyncVar)
			{
				AsyncWait threadInfo = null;
				if (s_AsyncThreads.TryGetValue(uniqueId, out threadInfo))
				{
					threadInfo.m_Reply = reply;
          threadInfo.m_Exception = ex;
					threadInfo.m_ThreadEvent.Set();
				}
				else
					TelephonyServer.StaticLog.Write("AsyncWait::PostReply() Could Not Find Target Thread!");
			}
		}
	}
}
