/*
 * Keeps static pools of ManualResetEvent and AutoResetEvent handles for reuse. The Get methods
 * hand out a queued handle, or a new unsignaled one when the pool is empty. The Return methods
 * ignore null, reset the handle and queue it again.
 */
using System.Collections.Generic;
using System.Threading;

namespace VoiceElements.Common
{
    public class EventCache
    {
        private static Queue<ManualResetEvent> _MREQ = new Queue<ManualResetEvent>();
        private static Queue<AutoResetEvent> _AREQ = new Queue<AutoResetEvent>();

        public static ManualResetEvent GetMRE()
        {
            lock (_MREQ)
            {
                if (_MREQ.Count > 0)
                    return _MREQ.Dequeue();
            }
            return new ManualResetEvent(false);
        }

        public static AutoResetEvent GetARE()
        {
            lock (_AREQ)
            {
                if (_AREQ.Count > 0)
                    return _AREQ.Dequeue();
            }
            return new AutoResetEvent(false);
        }

        public static void ReturnMRE(ManualResetEvent mre)
        {
            if (mre == null) return;
            // Resetting before queueing means every handle GetMRE hands out starts unsignaled,
            // even if the caller left it set.
            mre.Reset();
            lock (_MREQ) 
                _MREQ.Enqueue(mre);
        }

        public static void ReturnARE(AutoResetEvent are)
        {
            if (are == null) return;
            are.Reset();
            lock (_AREQ)
                _AREQ.Enqueue(are);
        }
    }
}
