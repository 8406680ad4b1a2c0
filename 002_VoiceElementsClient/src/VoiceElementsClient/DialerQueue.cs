using System;
using System.Collections.Generic;
using VoiceElements.Interface;
using VoiceElements.Common;
using System.Threading;

namespace VoiceElements.Client
{
    /// <summary>
    /// Queues dialer lists and starts their dials as channels become available.
    /// </summary>
    internal class DialerQueue
    {
        #region Protected Member Variables
        /// <summary>
        /// These dictionaries and lists contain the pending dialer lists.
        /// </summary>
        Dictionary<Guid, DialerList> m_QueueItems = new Dictionary<Guid, DialerList>();
        /// <summary>
        /// Each queued key sits in exactly one of these lists and is also a key in m_QueueItems.
        /// Lists are served high first, then normal, then low, oldest first within each.
        /// </summary>
        List<Guid> m_lowPriorityItems = new List<Guid>();
        List<Guid> m_normalPriorityItems = new List<Guid>();
        List<Guid> m_highPriorityItems = new List<Guid>();
        /// <summary>
        /// Edge flags, so each threshold crossing raises at most one event: high is re-armed only
        /// by an add that leaves the count below HighMark; low is armed at LowMark and cleared once
        /// OnQueueLow fires.
        /// </summary>
        bool shouldFireHigh = true;
        bool shouldFireLow = false;
        /// <summary>
        /// These lists contains dialers that are on deck to be dialed.
        /// </summary>
        List<DialerList> m_DialerOnDeck = new List<DialerList>();
        /// <summary>
        /// Holds channels only during one pass of the simultaneous branch; every path through that
        /// branch leaves it empty.
        /// </summary>
        List<ChannelResource> m_ResourcesOnDeck = new List<ChannelResource>();       
        #endregion

        #region Events
        /// <summary>
        /// This event gets called when the queue stops
        /// </summary>
        internal event OnQueueStop OnQueueStop;
        #endregion

        #region Internal Static Members
        /// <summary>
        /// SyncVar is used for thread-safety.
        /// </summary>
        public static object SyncVar = new object();
        /// <summary>
        /// Static, so every DialerQueue shares the same log, server and port counter; they must be
        /// assigned before StartQueue runs.
        /// </summary>
        internal static Log Log;
        internal static TelephonyServer TelephonyServer;
        /// <summary>
        /// Counts channels handed to call threads across all queues; this class only ever
        /// increments it.
        /// </summary>
        internal static int portsInUse = 0;
        internal static int portsReserved = 200;
        /// <summary>
        /// Makes sure the connection handlers are attached once per queue, even though StartQueue
        /// runs again after every restored connection.
        /// </summary>
        internal bool m_WiredEvents = false;
        #endregion

        #region Internal Member Variables
        /// <summary>
        /// While true, the loop takes nothing from the queue and checks again about every 260 ms
        /// (10 + 250).
        /// </summary>
        internal bool m_Pause = false;
        public bool IsAlive = false;
        Thread m_QueueThread = null;
        #endregion


        #region Public Methods
        /// <summary>
        /// Add a dialer list object to the dialerList object.
        /// </summary>
        /// <param name="dialerList">Object that is containing a list of dialers.</param>
        /// <returns>The Guid that represents the pending dialer list object that got queued.</returns>
        public Guid AddToQueue(DialerList dialerList)
        {
            Guid returnGuid = new Guid();
            lock (SyncVar)
            {
                // A fresh key on every add, so adding the same DialerList twice queues it twice,
                // and its UniqueId keeps the last key.
                returnGuid = Guid.NewGuid();
                switch (dialerList.CallPriority)
                {
                    case CallPriority.High:
                        m_highPriorityItems.Add(returnGuid);
                        break;
                    case CallPriority.Normal:
                        m_normalPriorityItems.Add(returnGuid);
                        break;
                    case CallPriority.Low:
                        m_lowPriorityItems.Add(returnGuid);
                        break;
                }
                m_QueueItems.Add(returnGuid, dialerList);
                dialerList.UniqueId = returnGuid;
                // Example with LowMark 5 and HighMark 10: the tenth add fires OnQueueHigh(10) and
                // the eleventh stays quiet; only an add that leaves the count below 10 re-arms it.
                if (m_QueueItems.Count >= TelephonyServer.LowMark)
                {
                    shouldFireLow = true;
                }
                if (m_QueueItems.Count >= TelephonyServer.HighMark)
                {
                    if (shouldFireHigh == true)
                    {
                        TelephonyServer.FireOnQueueHigh(m_QueueItems.Count);
                        shouldFireHigh = false;
                        // Low is disarmed as well; the next add or removal that leaves the count
                        // at or above LowMark arms it again.
                        shouldFireLow = false;
                    }

                }
                else
                {
                    shouldFireHigh = true;
                }

            }
            // Runs after the lock is released.
            Log.Write("Item added to queue: {0}", returnGuid);
            return returnGuid;
        }

        /// <summary>
        /// Private function to check if the low mark is hit.
        /// </summary>
        private void CheckLowMark()
        {
            if (m_QueueItems.Count < TelephonyServer.LowMark)
            {
                if (shouldFireLow == true)
                {
                    if (m_QueueItems.Count < TelephonyServer.LowMark)
                    {
                        TelephonyServer.FireOnQueueLow(m_QueueItems.Count);
                        shouldFireLow = false;
                    }
                }
            }
            else
            {
                shouldFireLow = true;
            }
        }

        /// <summary>
        /// Use this function to remove a dialerlist Guid from the dialerQueue.
        /// </summary>
        /// <param name="guid">The guid that identifies the dialerList that you want to remove.</param>
        public void RemoveFromQueue(Guid guid)
        {
            // An unknown key returns without error. A list already taken by GetNextItemInQueue is
            // no longer in the queue, so a list that is on deck or dialing cannot be removed here.
            bool removed = false;
            bool complete = false;
            lock (SyncVar)
            {
                if (m_QueueItems.ContainsKey(guid) == true)
                {
                    m_QueueItems.Remove(guid);
                    removed = true;
                }
                else
                {
                    return;
                }

                // Normal is searched first, then high, then low; because a key sits in only one
                // list, the first hit ends the search.
                if (m_normalPriorityItems.Contains(guid) == true)
                {
                    m_normalPriorityItems.Remove(guid);
                    complete = true;
                }

                if (complete == false)
                {
                    if (m_highPriorityItems.Contains(guid) == true)
                    {
                        m_highPriorityItems.Remove(guid);
                        complete = true;
                    }
                }
                if (complete == false)
                {
                    if (m_lowPriorityItems.Contains(guid) == true)
                    {
                        m_lowPriorityItems.Remove(guid);
                        complete = true;
                    }
                }
                CheckLowMark();
            }
            if (removed == false)
            {
                throw new ElementsException("Could not remove item from Queue!");
            }
        }       

        /// <summary>
        /// Use this function to get the next DialerList that will be attempted.
        /// </summary>
        /// <returns>The next DialerList object to be processed.</returns>
        public DialerList GetNextItemInQueue()
        {
            // Returns null when all three priority lists are empty. The key leaves both its
            // priority list and the dictionary, and the low mark is checked against the smaller
            // count.
            lock (SyncVar)
            {
                Guid testGuid = new Guid();
                Guid emptyGuid = new Guid();
                if (m_highPriorityItems.Count > 0)
                {
                    testGuid = m_highPriorityItems[0];
                    m_highPriorityItems.Remove(testGuid);
                }
                else if (m_normalPriorityItems.Count > 0)
                {
                    testGuid = m_normalPriorityItems[0];
                    m_normalPriorityItems.Remove(testGuid);
                }
                else if (m_lowPriorityItems.Count > 0)
                {
                    testGuid = m_lowPriorityItems[0];
                    m_lowPriorityItems.Remove(testGuid);
                }
                if (testGuid != emptyGuid)
                {
                    DialerList returnDialer = m_QueueItems[testGuid];
                    m_QueueItems.Remove(testGuid);
                    CheckLowMark();
                    return returnDialer;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// This property tells you the number of dial queued up
        /// </summary>
        public int Count
        {
            // Counts only waiting lists, not the one on deck or those already dialing.
            get
            {
                lock (SyncVar)
                {
                    return m_QueueItems.Count;
                }

            }
        }

        #endregion


        #region Wire Events

        private void WireEvents()
        {
            TelephonyServer.ConnectionLost += new ConnectionLost(TelephonyServer_ConnectionLost);
            TelephonyServer.ConnectionRestored += new ConnectionRestored(TelephonyServer_ConnectionRestored);
        }

        /// <summary>
        /// This function gets called when the applications restores connectivity to the server
        /// </summary>
        /// <param name="sender">The sender object</param>
        /// <param name="e">The event arguments</param>
        void TelephonyServer_ConnectionRestored(object sender, ConnectionRestoredEventArgs e)
        {
                Log.Write("TelephonyServer Connection Restored! Re-starting Queue");
                //The queue runs on a thread of its own, so that every other handler of the event runs too.
                Thread restartThread = new Thread(StartQueue);
                restartThread.Name = "StartQueueThread";
                restartThread.Start();
        }

        /// <summary>
        /// This function gets called when the application loses connectivity to the server.
        /// </summary>
        /// <param name="sender">The sender object</param>
        /// <param name="e">The event arguments</param>
        void TelephonyServer_ConnectionLost(object sender, ConnectionLostEventArgs e)
        {
            Log.Write("TelephonyServer Connection Lost! Stopping Queue");
            // This only clears IsAlive; the loop thread ends on its next check, and the restart's
            // StartQueue joins it before looping again.
            StopQueue();
        } 
        #endregion


        /// <summary>
        /// This function starts the dial queue.  The Dial Queue deals with only starting a given number of simultaneous
        /// dials associated with any given telephony server instance.  The TelephonyServer may issue several queues.
        /// Each queue that has been instantiated runs this function.
        /// </summary>
        public void StartQueue()
        {
            Log.Write("Started Queue!");
            //One loop at a time: the one stopped before this start ends first.
            Thread previousQueueThread = m_QueueThread;
            // The new loop records itself before joining, so a further restart waits for this loop
            // to end.
            m_QueueThread = Thread.CurrentThread;
            if (previousQueueThread != null)
            {
                // Blocks until the stopped loop notices IsAlive is false, which takes one pass, at
                // least 10 ms and up to about 260 ms plus any dial setup.
                previousQueueThread.Join();
            }
            lock (SyncVar)
            {
                if (IsAlive == false)
                {
                    IsAlive = true;
                }

                if (m_WiredEvents == false)
                {
                    WireEvents();
                    m_WiredEvents = true;
                }
            }
            // Every pass sleeps 10 ms, plus sleepTime when the previous pass asked for it: an idle
            // queue polls every 30 ms, a busy or paused one every 260 ms.
            bool sleep = false;
            int sleepTime = 5;
            while (IsAlive)
            {
                Thread.Sleep(10);
                if (sleep == true)
                {
                    Thread.Sleep(sleepTime);
                    sleep = false;
                }
                bool tempPause;
                lock (SyncVar)
                {
                    tempPause = m_Pause;
                }
                if (tempPause)
                {
                    //A sequential list is waiting for a port: let it take the next one.
                    sleep = true;
                    sleepTime = 250;
                    continue;
                }
                // The list on deck stays there until it gets its channels, so a list that cannot
                // be dialed holds back every list behind it, whatever their priority.
                if ((m_QueueItems.Count > 0 || m_DialerOnDeck.Count > 0))
                {
                    if (m_DialerOnDeck.Count > 0 && m_DialerOnDeck != null)
                    {
                        DialType dialType = m_DialerOnDeck[0].DialType;
                        switch (dialType)
                        {
                            case DialType.Single:
                                //This is a single call that needs to be dialed.
                                ChannelResource singleResource = null;
                                try
                                {
                                    // An exception from GetChannel is treated like a null channel:
                                    // the list stays on deck and is tried again after 250 ms.
                                    singleResource = TelephonyServer.GetChannel();
                                }
                                catch
                                {
                                    //Exception probably occured because all channels are busy.
                                }
                                if (singleResource != null)
                                {
                                    // The call thread takes over the channel; the loop keeps no
                                    // reference to it.
                                    portsInUse++;
                                    // A single call runs through SequentialCall, on one channel,
                                    // like the Sequential branch.
                                    SequentialCall sc = new SequentialCall();
                                    sc.m_ChannelResource = singleResource;
                                    sc.m_DialerList = m_DialerOnDeck[0];
                                    sc.m_QueueStarted = DateTime.Now;
                                    sc.m_DialerQueue = this;
                                    Thread singleThread = new Thread(sc.RunScript);
                                    singleThread.Name = "SingleCall";
                                    singleThread.Start();
                                    // Cleared only once the thread is started, so a failed
                                    // acquisition tries the same list again on the next pass.
                                    m_DialerOnDeck.Clear();
                                }
                                else
                                {
                                    sleep = true;
                                    sleepTime = 250;
                                }
                                break;
                            case DialType.Sequential:
                                //This is a list of calls that need to be dialed sequentially.
                                ChannelResource sequentialResource = null;
                                try
                                {
                                    sequentialResource = TelephonyServer.GetChannel();
                                }
                                catch
                                {
                                    //Exception probably occured because all channels are busy.
                                }
                                // A sequential list takes a single channel here, whatever
                                // PortsRequired reports.
                                if (sequentialResource != null)
                                {
                                    portsInUse++;
                                    SequentialCall sequentialCall = new SequentialCall();
                                    sequentialCall.m_DialerList = m_DialerOnDeck[0];
                                    sequentialCall.m_ChannelResource = sequentialResource;
                                    sequentialCall.m_DialerQueue = this;
                                    sequentialCall.m_QueueStarted = DateTime.Now;
                                    Thread sequentialThread = new Thread(sequentialCall.RunScript);
                                    sequentialThread.Name = "SequentialScript";
                                    sequentialThread.Start();
                                    m_DialerOnDeck.Clear();
                                }
                                else
                                {
                                    sleep = true;
                                    sleepTime = 250;
                                }
                                break;
                            case DialType.Simultaneous:
                                //This is a list of calls that need to be dialed simultaneously at the same time.
                                for (int i = 0; i < m_DialerOnDeck[0].Calls.Count; i++)
                                {
                                    ChannelResource simultaneousResource = null;
                                    try
                                    {
                                        simultaneousResource = TelephonyServer.GetChannel();
                                    }
                                    catch
                                    {
                                        //Exception probably occured because all channels are busy
                                    }
                                    if (simultaneousResource == null)
                                    {
                                        // The first channel that cannot be had ends acquisition
                                        // for this pass.
                                        break;
                                    }
                                    else
                                    {
                                        m_ResourcesOnDeck.Add(simultaneousResource);
                                        if (m_ResourcesOnDeck.Count == m_DialerOnDeck[0].Calls.Count)
                                        {
                                            break;
                                        }
                                    }
                                }

                                // All or nothing. Example: three calls but only two channels: both
                                // are disposed and the list tries again in about 260 ms, needing
                                // all three once more. Dispose exceptions are ignored and the list
                                // is cleared either way.
                                if (m_ResourcesOnDeck.Count < m_DialerOnDeck[0].Calls.Count)
                                {
                                    //We dont have enough ports on deck.  Release the resources we reserved.
                                    for (int z = 0; z < m_ResourcesOnDeck.Count; z++)
                                    {
                                        try
                                        {
                                            m_ResourcesOnDeck[z].Dispose();
                                            m_ResourcesOnDeck[z] = null;
                                        }
                                        catch
                                        {
                                            //Just in case a resource has already been released
                                        }
                                    }
                                    m_ResourcesOnDeck.Clear();
                                    sleep = true;
                                    sleepTime = 250;
                                }
                                else
                                {
                                    //We have enough channels on deck, thread a simultaneous call.
                                    SimultaneousCall simultaneousCall = new SimultaneousCall();
                                    simultaneousCall.m_ChannelResources = new List<ChannelResource>();
                                    foreach (ChannelResource channelResource in m_ResourcesOnDeck)
                                    {
                                        simultaneousCall.m_ChannelResources.Add(channelResource);
                                        // One count per channel, so a three-call list adds 3.
                                        portsInUse++;
                                    }
                                    simultaneousCall.m_DialerQueue = this;
                                    simultaneousCall.m_DialerList = m_DialerOnDeck[0];
                                    simultaneousCall.m_QueueStarted = DateTime.Now;
                                    Thread simultaneousThread = new Thread(simultaneousCall.RunScript);
                                    simultaneousThread.Name = "SimultaneousScript";
                                    simultaneousThread.Start();
                                    m_ResourcesOnDeck.Clear();
                                    m_DialerOnDeck.Clear();
                                }
                                break;
                        }
                    }
                    else
                    {
                        //No dialer on deck yet.  Take the next dialer list from the queue.
                        DialerList nextItem = GetNextItemInQueue();
                        // Null when every priority list is empty; the loop simply tries again on
                        // the next pass.
                        if (nextItem != null)
                        {
                            m_DialerOnDeck.Add(nextItem);
                        }
                    }
                }
                else
                {
                    // An empty queue is polled every 30 ms (10 + 20).
                    sleepTime = 20;
                    sleep = true;
                    //This means our queues are empty.  There are no more calls.  
                    continue;
                }
            }
        }

        /// <summary>
        /// This function allows you to stop the queue.
        /// </summary>
        public void StopQueue()
        {
            lock (SyncVar)
            {
                // Queued and on-deck lists are left in place, so the next StartQueue picks them up
                // again.
                IsAlive = false;
            }
            // The handler is copied first, so a handler removed between the null check and the
            // call cannot cause a null call.
            OnQueueStop onQueueStop = OnQueueStop;
            if (onQueueStop != null)
            {
                // Handlers run on the thread that called StopQueue, for example the ConnectionLost
                // handler, after IsAlive is cleared and outside the lock.
                onQueueStop();
            }
        }

    } //class DialerQueue
}
