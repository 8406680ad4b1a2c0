using System;
using System.Collections.Generic;
using System.Threading;

namespace VoiceElements.Client
{
    /// <summary>
    /// Empties a queue of data received from the server into a TelephonyServer event, on a thread of its own,
    /// so that the server's event packet is answered at once.
    /// </summary>
    internal abstract class EventQueueHandler<T> where T : class
    {
        protected readonly Queue<T> m_Queue = new Queue<T>();
        protected readonly TelephonyServer m_TelephonyServer;

        protected EventQueueHandler(TelephonyServer telephonyServer, string name)
        {
            m_TelephonyServer = telephonyServer;
            Thread thread = new Thread(Run);
            thread.Name = name;
            thread.IsBackground = true;
            thread.Start();
        }

        protected abstract void Fire(T item);

        private void Run()
        {
            while (!m_TelephonyServer.IsDisposed)
            {
                T item = null;
                lock (m_Queue)
                {
                    if (m_Queue.Count > 0)
                    {
                        item = m_Queue.Dequeue();
                    }
                }
                if (item == null)
                {
                    Thread.Sleep(20);
                    continue;
                }
                try
                {
                    Fire(item);
                }
                catch (Exception exp)
                {
                    TelephonyServer.StaticLog.WriteException(exp, "{0}::Run()", GetType().Name);
                }
            }
        }
    }
}
