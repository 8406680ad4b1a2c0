/*
 * Dials the numbers of one dialer list one after another on a single borrowed channel, building a
 * SingleCall for every entry and running it on the current thread. Entries that have expired, or
 * that follow a call whose completion handler returned true, are marked Expired or Cancelled but
 * still go through a SingleCall so their completion is reported. A channel is taken from the
 * telephony server whenever none is held or the last one was disposed, and it is counted in
 * DialerQueue's shared port tally under DialerQueue.SyncVar. The queue's stop event clears
 * allowCalls so that later entries are cancelled.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using VoiceElements.Common;

namespace VoiceElements.Client
{
    internal class SequentialCall
    {
        /// <summary>
        /// Reused across entries. SingleCall.Disposer calls Dispose on this same object after each
        /// call, and the IsDisposed check in the loop relies on that to fetch a fresh channel for
        /// the next entry.
        /// </summary>
        internal ChannelResource m_ChannelResource = null;
        /// <summary>
        /// Holds calls still in progress. oCall_OnDialComplete removes each one when its SingleCall
        /// raises OnDialComplete from Disposer.
        /// </summary>
        internal List<SingleCall> m_CallList = new List<SingleCall>();
        internal DialerList m_DialerList;
        internal DateTime m_QueueStarted;
        internal DialerQueue m_DialerQueue;
        internal Log Log;
        internal TelephonyServer TelephonyServer;
        /// <summary>
        /// Cleared by the queue's stop event and read under DialerQueue.SyncVar before each call,
        /// so entries reached after a stop are marked Cancelled.
        /// </summary>
        bool allowCalls = true;

        public void RunScript()
        {
            // The static logger and server on DialerQueue, when set, take the place of the
            // instance fields.
            if (DialerQueue.Log!= null)
                Log = DialerQueue.Log;
            if (DialerQueue.TelephonyServer != null)
                this.TelephonyServer = DialerQueue.TelephonyServer;

            Log.Write("Started sequential call");
            // The handler is attached only while this list runs and is removed after the loop, so
            // a stop only affects lists that are still dialing.
            if (m_DialerQueue != null)
                m_DialerQueue.OnQueueStop += new OnQueueStop(m_DialerQueue_OnQueueStop);

            // Becomes true once any call's ReturnValue is true, and every later entry is then
            // forced to Cancelled. For example, if entry 0 of three succeeds, entries 1 and 2 are
            // never dialed.
            bool prevCall = false;
            for (int i = 0; i < m_DialerList.Calls.Count; i++)
            {
                m_DialerList.Calls[i].QueueId = m_DialerList.UniqueId;

                //Check Call Expiration
                if (m_DialerList.Calls[i].CallExpires <= DateTime.Now)
                {
                    m_DialerList.Calls[i].DialReturnType = DialReturnType.Expired;
                    Log.WriteWithId(m_DialerList.Calls[i].UniqueId.ToString(),"PhoneNumber: {0} CallExpired!", m_DialerList.Calls[i].PhoneNumber);
                }

                //If Hangup or Stop Dial Set Remaining
                if (prevCall)
                    m_DialerList.Calls[i].DialReturnType = DialReturnType.Cancelled;

                // Only entries that will really dial need a channel, so cancelled or expired ones
                // skip acquiring one.
                if (m_DialerList.Calls[i].DialReturnType != DialReturnType.Cancelled && m_DialerList.Calls[i].DialReturnType != DialReturnType.Expired)
                {
                    //Make Sure a Port is Available
                    if (m_ChannelResource == null || m_ChannelResource.IsDisposed)
                    {
                        lock (DialerQueue.SyncVar)
                        {
                            // The queue stays paused while this list waits for a port, and the
                            // pause is lifted once a channel is obtained.
                            m_DialerQueue.m_Pause = true;
                        }
                        m_ChannelResource = null;
                        while (true)
                        {
                            // A portsReserved of zero means there is no cap. Otherwise the loop
                            // polls every 250 ms until portsInUse drops below the cap; with 4
                            // reserved and 4 in use it keeps waiting.
                            if (DialerQueue.portsReserved != 0 && DialerQueue.portsInUse >= DialerQueue.portsReserved)
                            {
                                Thread.Sleep(250);
                                continue;
                            }
                            try
                            {
                                // GetChannel failures are swallowed and retried after 250 ms, so
                                // this loop runs until a channel is returned.
                                m_ChannelResource = DialerQueue.TelephonyServer.GetChannel();
                            }
                            catch { }
                            
                            if (m_ChannelResource != null)
                            {
                                lock (DialerQueue.SyncVar)
                                {
                                    // Counted once for each channel obtained. SingleCall.Disposer
                                    // gives the count back when the call had a voice resource.
                                    DialerQueue.portsInUse++;
                                    m_DialerQueue.m_Pause = false;
                                }
                                break;
                            }
                            else
                            {
                                Thread.Sleep(250);
                            }
                        }

                        
                    }
                }
                
                SingleCall call = new SingleCall();
                call.m_ChannelResource = m_ChannelResource;
                // The voice resource is copied only from a live channel. SingleCall.Disposer uses
                // its presence to decide whether to release the port count.
                if (call.m_ChannelResource != null && !call.m_ChannelResource.IsDisposed)
                    call.m_VoiceResource = call.m_ChannelResource.VoiceResource;

                call.m_PhoneNumber = m_DialerList.Calls[i].PhoneNumber;
                call.m_QueueStarted = m_QueueStarted;
                call.m_SuccessCriteria = m_DialerList.SuccessCriteria;
                call.m_AcceptableDigits = m_DialerList.AcceptableDTMF;
                call.m_FileToPlay = m_DialerList.Filename;
                call.Log = Log;
                call.m_TelephonyServer = TelephonyServer;
                
                call.m_Dialer = m_DialerList.Calls[i];
                // A stop raised while the previous call was running is applied here. This entry
                // then passes through SingleCall as Cancelled and only reports completion.
                lock (DialerQueue.SyncVar)
                {
                    if (!allowCalls)
                        m_DialerList.Calls[i].DialReturnType = DialReturnType.Cancelled;
                }
                call.OnDialComplete += new OnDialComplete(oCall_OnDialComplete);
                lock (m_CallList)
                {
                    m_CallList.Add(call);
                }
                // Runs synchronously, so the next entry starts only after this call's dial,
                // completion callback and disposal have finished.
                call.RunScript();
                prevCall = prevCall || call.ReturnValue;
                if (!prevCall)
                    Log.WriteWithId(m_DialerList.Calls[i].UniqueId.ToString(),"PhoneNumber: {0} Returned false back from dial method", call.m_PhoneNumber);               
            }
            if (m_DialerQueue != null)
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
        /// Raised from SingleCall.Disposer once the call's channel has been released.
        /// </summary>
        void oCall_OnDialComplete(SingleCall singleCall)
        {
            lock (DialerQueue.SyncVar)
            {
                m_CallList.Remove(singleCall);
            }
        }
    }
}
