using System;
using System.Collections.Generic;
using System.Threading;
using VoiceElements.Common;

namespace VoiceElements.Client
{
    /// <summary>
    /// The SimultaneousCall class handles a simultaneous dialing
    /// </summary>
    internal class SimultaneousCall
    {
        #region Protected Member Variables
        /// <summary>
        /// Matched to m_DialerList.Calls by index: channel i dials call i, so it must hold at least
        /// as many channels as there are calls.
        /// </summary>
        internal List<ChannelResource> m_ChannelResources;
        internal DialerList m_DialerList;
        /// <summary>
        /// Every SingleCall gets this same instance; it starts unset, and MonitorCalls waits on it
        /// until RunScript has started every call thread.
        /// </summary>
        private ManualResetEvent m_SimultaneousMRE;
        private bool m_MonitorActive = false;
        /// <summary>
        /// Cleared by the OnQueueStop handler and read under DialerQueue.SyncVar.
        /// </summary>
        private bool allowCalls = true;
        /// <summary>
        /// Once call threads are running, removals and scans take DialerQueue.SyncVar.
        /// </summary>
        private List<SingleCall> m_CallList = new List<SingleCall>();
        #endregion

        #region Public Events
        /// <summary>
        /// This event gets called when all dial attempts complete
        /// </summary>
        internal event SimultaneousCallComplete SimultaneousCallComplete;

        #endregion

        #region Public Properties
        /// <summary>
        /// SyncVar is used for thread safety
        /// </summary>
        internal object SyncVar = new object();

        /// <summary>
        /// This indicates whether or not the simultaneous call was a success or a failure
        /// </summary>
        internal bool IsSuccessful = false;

        /// <summary>
        /// When the DialerQueue is made, this property is set to indicate the started time.
        /// </summary>
        internal DateTime m_QueueStarted;

        /// <summary>
        /// The queue that started this call
        /// </summary>
        internal DialerQueue m_DialerQueue;
        #endregion

        #region Public Methods

        /// <summary>
        /// This function runs the simultaneous call
        /// </summary>
        public void RunScript()
        {
            DialerQueue.Log.Write("Started simultaneous call");
            // Attached only for the setup phase and removed at the end of RunScript, so a queue
            // stop after that point no longer cancels these calls.
            m_DialerQueue.OnQueueStop += new OnQueueStop(m_DialerQueue_OnQueueStop);

            //Setup ManualResetEvent
            m_SimultaneousMRE = new ManualResetEvent(false);

            //Setup all the calls.
            for (int i = 0; i < m_DialerList.Calls.Count; i++)
            {
                SingleCall sc = new SingleCall();
                m_DialerList.Calls[i].QueueId = m_DialerList.UniqueId;
                sc.m_ChannelResource = m_ChannelResources[i];
                sc.m_QueueStarted = m_QueueStarted;
                sc.m_VoiceResource = sc.m_ChannelResource.VoiceResource;
                sc.m_PhoneNumber = m_DialerList.Calls[i].PhoneNumber;
                sc.m_SuccessCriteria = m_DialerList.SuccessCriteria;
                sc.m_AcceptableDigits = m_DialerList.AcceptableDTMF;
                sc.m_FileToPlay = m_DialerList.Filename;
                sc.Log = DialerQueue.Log;
                sc.m_TelephonyServer = DialerQueue.TelephonyServer;
                sc.m_SimultaneousMRE = m_SimultaneousMRE;
                sc.SimultaneousCall = this;

                // An expired call is marked but its thread still starts; what it does with the
                // mark is up to SingleCall.
                if (m_DialerList.Calls[i].CallExpires <= DateTime.Now)
                {
                    m_DialerList.Calls[i].DialReturnType = DialReturnType.Expired;
                    DialerQueue.Log.WriteWithId(m_DialerList.Calls[i].UniqueId.ToString(), "PhoneNumber: {0} CallExpired!", sc.m_PhoneNumber);
                }
                // Attached before the thread starts, so a quick completion is not missed.
                sc.OnDialComplete += new OnDialComplete(oCall_OnDialComplete);
                sc.m_Dialer = m_DialerList.Calls[i];
                m_CallList.Add(sc);

                Thread t = new Thread(sc.RunScript);
                t.Name = "Simultaneous" + sc.m_PhoneNumber;
                t.Start();
            }

            Thread monitorThread = new Thread(MonitorCalls);
            monitorThread.Name = "MonitorCalls";
            monitorThread.Start();

            //Everything setup.
            DialerQueue.Log.Write("Simultaneous Call - About to Begin. ");

            lock (DialerQueue.SyncVar)
            {
                // If the queue stopped during setup, every call is marked Cancelled before the
                // event is set.
                if (allowCalls == false)
                {
                    foreach (SingleCall sc in m_CallList)
                    {
                        sc.m_Dialer.DialReturnType = DialReturnType.Cancelled;
                    }
                    m_SimultaneousMRE.Set();
                }
                else
                {
                m_SimultaneousMRE.Set();
                }
            }
            // Removal works with a new delegate because delegates with the same target and method
            // compare equal.
            m_DialerQueue.OnQueueStop -= new OnQueueStop(m_DialerQueue_OnQueueStop);
        }

        void m_DialerQueue_OnQueueStop()
        {
            lock (DialerQueue.SyncVar)
            {
                allowCalls = false;
            }
        }


        /// <summary>
        /// This function gets called when a simultaneous call attempt completes.
        /// </summary>
        /// <param name="singleCall">returns the single call that just completed.</param>
        void oCall_OnDialComplete(SingleCall singleCall)
        {
            lock (DialerQueue.SyncVar)
            {
                // SimultaneousCallComplete fires once, when the last call reports, and runs while
                // DialerQueue.SyncVar is held.
                m_CallList.Remove(singleCall);
                if (m_CallList.Count == 0)
                {
                    if (SimultaneousCallComplete != null)
                    {
                        SimultaneousCallComplete(this);
                    }
                }
            }

        }


        #endregion

        #region Private Methods
        /// <summary>
        /// This public void runs in the background monitoring active dialing completion.
        /// </summary>
        public void MonitorCalls()
        {
            // Starts only after RunScript has set the shared event.
            m_SimultaneousMRE.WaitOne();
            m_MonitorActive = true;
            bool isSuccess = false;
            while (m_MonitorActive)
            {
                lock (DialerQueue.SyncVar)
                {
                    // Ends once every call has reported completion.
                    if (m_CallList.Count == 0)
                    {
                        break;
                    }
                    foreach (SingleCall sc in m_CallList)
                    {
                        if (sc.IsSuccessful == true)
                        {
                            isSuccess = true;
                            // This leaves only the inner loop; isSuccess stays true, so the
                            // success branch runs next.
                            break;
                        }
                    }
                }

                if (isSuccess == false)
                {
                    // Checks for a successful call every 100 ms.
                    Thread.Sleep(100);
                }
                else
                {
                    //One of the calls was successful.  We need to kill this call and all other calls in progress.
                    lock (DialerQueue.SyncVar)
                    {
                        foreach (SingleCall sc in m_CallList)
                        {
                            // KillDial is set on every remaining call, the successful one
                            // included; StopDial is sent only to calls still dialing, and its
                            // exceptions are ignored.
                            sc.KillDial = true;
                            if (sc.IsDialing)
                            {
                                try
                                {
                                    sc.m_ChannelResource.StopDial();
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                    m_MonitorActive = false;
                }
            }
        }
        #endregion

    }
}
