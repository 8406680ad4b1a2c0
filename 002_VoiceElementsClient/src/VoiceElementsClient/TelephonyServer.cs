/*
 * Client-side handle to one remote telephony server. Constructing it validates a license, starts a
 * process-wide maintenance thread (MainCode) when it is the first live instance, opens a
 * per-instance log and calls WaitForConnection, rethrowing LastConnectionException if that fails.
 * Almost every outbound operation builds a VPacket stamped with this instance's Guid, sends it
 * through ExecuteCommandHelper or ExecuteCommandHelperAsync, and throws unless the reply's version
 * is 1. Inbound packets enter through ProcessCommand, which handles those addressed to this Guid
 * itself and forwards the rest to the ClientObject whose link Guid matches. Static state
 * (s_ServerCount, m_State, the MainCode thread, SyncVar) is shared by all instances, while
 * failover, primary-server monitoring and the replay of settings after a reconnect are per
 * instance.
 */
using System;
using System.Runtime.CompilerServices;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Management;
using System.ComponentModel;

using VoiceElements.Common;
using VoiceElements.Interface;
using IpcElements;

namespace VoiceElements.Client
{
    /// <summary>
    /// Inherits link handling, Log, m_Session and the base ProcessCommand from ClientObject. It
    /// overrides ConstructLink and ConstructClientConnection so that each connection attempt takes
    /// the next entry from m_TelephonyServerLogins, and it overrides ProcessCommand so it can act
    /// as the inbound router for every client object created through it.
    /// </summary>
    public class TelephonyServer : ClientObject
    {
        /// <summary>
        /// Assigned by LicenseManager.Validate in every constructor path, and disposed and cleared
        /// only by Dispose(true).
        /// </summary>
        private License license = null;
        /// <summary>
        /// Shared by the static members (Start, the Stop methods, MainCode) and by the command
        /// helpers, which run before or outside any single instance's context.
        /// </summary>
        public static Log StaticLog = new Log("TelephonyServer.Static.log");
        /// <summary>
        /// Counts live instances, adjusted with Interlocked so concurrent constructors and
        /// disposals see consistent values. The step from 0 to 1 starts MainCode and the step from
        /// 1 to 0 calls StopImmediate.
        /// </summary>
        private static int s_ServerCount = 0;
        /// <summary>
        /// Only ever incremented, so every instance gets a distinct log file name even after
        /// earlier instances are disposed. For example, the third instance ever constructed writes
        /// to TelephonyServer.3.log, even if the first two are already gone.
        /// </summary>
        private static int s_ServerLogCount = 0;
        /// <summary>
        /// Guards m_State transitions, the dialer start flag, and the state checks made by MainCode
        /// and MonitorForPrimaryServerAvailability.
        /// </summary>
        private static object s_SyncVar = new object();
        static internal object SyncVar { get { return s_SyncVar; } }
        /// <summary>
        /// Manual-reset, so once Exiting sets it, every later WaitOne on it returns true
        /// immediately and each primary-server monitor thread exits at its next wait.
        /// </summary>
        internal static ManualResetEvent s_ShutdownEvent = new ManualResetEvent(false);
        /// <summary>
        /// m_HighMark and m_LowMark are read and written only under DialerQueue.SyncVar through the
        /// HighMark and LowMark properties.
        /// </summary>
        int m_HighMark;
        int m_LowMark;
        DialerQueue m_DialerQueue;
        Common.DialMode m_DialMode;
        /// <summary>
        /// Creates the queue on first access rather than in a constructor, so an instance that
        /// never uses queued dialing never allocates one. QueueChannelsToUse, HighMark and LowMark
        /// also touch this property, so reading any of them creates the queue.
        /// </summary>
        internal DialerQueue DialerQueue
        {
            get
            {
                if (this.m_DialerQueue == null)
                {
                    this.m_DialerQueue = new DialerQueue();
                }
                return this.m_DialerQueue;
            }
        }
        /// <summary>
        /// QueueCall requires this to be DialMode.Queued, while StartCall refuses to run when it is
        /// Queued, so the value decides which of the two dialing paths is usable.
        /// </summary>
        public Common.DialMode DialMode
        {
            get
            {
                return m_DialMode;
            }
            set
            {
                m_DialMode = value;
            }
        }
        /// <summary>
        /// Set once the queue thread has been launched, under SyncVar in StartDialer. StopDialer
        /// clears it after joining that thread, so the next QueueCall starts a fresh thread.
        /// </summary>
        bool _IsQueueStarted = false;
        Thread _QueueThread = null;
        /// <summary>
        /// Called at the start of every QueueCall overload. The check-and-start runs under SyncVar,
        /// so concurrent first calls start exactly one queue thread.
        /// </summary>
        private void StartDialer()
        {
            lock (SyncVar)
            {
                if (!_IsQueueStarted)
                {
                    // The server and log are attached only when the queue has none yet, so a queue
                    // that already has an owner keeps it.
                    if (DialerQueue.TelephonyServer == null)
                    {
                        DialerQueue.TelephonyServer = this;
                    }
                    if (DialerQueue.Log == null)
                    {
                        DialerQueue.Log = Log;
                    }
                    Log.Write("Received command to start dialer!");
                    // StartQueue runs on its own thread, so QueueCall can return the queued list's
                    // Guid at once instead of blocking in the queue loop.
                    Thread startQueueThread = new Thread(this.DialerQueue.StartQueue);
                    startQueueThread.Name = "StartQueueThread";
                    startQueueThread.Start();
                    _QueueThread = startQueueThread;
                    _IsQueueStarted = true;
                }
            }
        }
        /// <summary>
        /// Asks the queue to stop, then joins the thread StartDialer launched before clearing the
        /// start flag. Once this returns, a new QueueCall will start a new queue thread.
        /// </summary>
        public void StopDialer()
        {
            this.DialerQueue.StopQueue();
            // The queue thread ends before the next QueueCall starts another.
            if (_QueueThread != null)
            {
                _QueueThread.Join();
            }
            _IsQueueStarted = false;
        }
        /// <summary>
        /// Raised by TelephonyServerLink_NewCallThread on a thread-pool thread, after OnNewCall has
        /// already built its reply to the server.
        /// </summary>
        public event VoiceElements.Client.NewCall NewCall;
        /// <summary>
        /// Raised by FireSessionStats. OnSessionStatsData only queues the raw bytes on
        /// _SessionStatsHandler and replies; it does not call FireSessionStats itself.
        /// </summary>
        public event VoiceElements.Client.SessionStatsData SessionStatsData;
        /// <summary>
        /// Raised by FireMessageRequest with the fields that OnMessageRequest queued on
        /// _MessageRequestHandler.
        /// </summary>
        public event VoiceElements.Client.MessageRequest MessageRequest;
        /// <summary>
        /// Raised on a dedicated thread per port event, named "PSC." plus the device name, or just
        /// "PSC" when the device name is null.
        /// </summary>
        public event VoiceElements.Client.PortStateChange PortStateChange;
        /// <summary>
        /// A handler can set Reconnect to false on the event arguments. PerformConnectionLost then
        /// returns false; with no handlers it returns true.
        /// </summary>
        public event VoiceElements.Client.ConnectionLost ConnectionLost;
        /// <summary>
        /// Raised by ConnectionRestoredThread only after it has finished replaying single-client
        /// mode, cache settings and registrations on the new link.
        /// </summary>
        public event VoiceElements.Client.ConnectionRestored ConnectionRestored;

        /// <summary>
        /// Shared by every instance. The shown transitions are Stopped to Starting in Start,
        /// Starting to Running in MainCode, Running to StoppingImmediate or StoppingControlled in
        /// the Stop methods, and back to Stopped when MainCode leaves its loop.
        /// </summary>
        public static State State { get { return m_State; } }
        static VoiceElements.Common.State m_State = State.Stopped;

        /// <summary>
        /// Cleared in MainCode's finally block. Start reads it to join a loop that is still
        /// stopping.
        /// </summary>
        internal static Thread MainCodeThread { get { return m_MainCodeThread; } }
        private static Thread m_MainCodeThread = null;

        /// <summary>
        /// Auto-reset. The Stop methods set it so that MainCode wakes from its 2-second wait at
        /// once and sees the new state, instead of finishing the full wait first.
        /// </summary>
        internal static AutoResetEvent ThreadEvent { get { return m_ThreadEvent; } }
        private static AutoResetEvent m_ThreadEvent = new AutoResetEvent(false);

        /// <summary>
        /// Rebuilt with a fresh Guid by each GetNextServerLogin call. Guid, Url, Username and
        /// TelephonyLinkInfo all read from it, so their values change with every connection
        /// attempt.
        /// </summary>
        VoiceElements.Interface.TelephonyLinkSecureInfo m_TelephonyLinkSecureInfo;
        /// <summary>
        /// Index 0 is treated as the primary login. GetNextServerLogin walks the array in order and
        /// wraps around, and PingPrimary always probes entry 0.
        /// </summary>
        TelephonyServerLogin[] m_TelephonyServerLogins;
        /// <summary>
        /// Index of the login to use on the next connection attempt. It wraps to 0 past the end,
        /// and MonitorForPrimaryServerAvailability sets it to 0 to force a return to the primary.
        /// </summary>
        int m_NextTelephonyServerLoginIndexer;
        int m_Id;

        /// <summary>
        /// Every outgoing packet is stamped with this value, and ProcessCommand compares incoming
        /// packet Guids against it to decide which ones belong to this server object. Because
        /// GetNextServerLogin regenerates it, the value changes on every reconnect.
        /// </summary>
        public System.Guid Guid
        {
            get
            {
                return m_TelephonyLinkSecureInfo.Guid;
            }
        }
        public string Url
        {
            get
            {
                return m_TelephonyLinkSecureInfo.Url;
            }
        }
        public string Username
        {
            get
            {
                return m_TelephonyLinkSecureInfo.Username;
            }
        }
        /// <summary>
        /// Returns the secure info, which also carries the credentials. ProcessCommand matches
        /// packets to client objects through their TelephonyLinkInfo.Guid.
        /// </summary>
        public override VoiceElements.Interface.TelephonyLinkInfo TelephonyLinkInfo
        {
            get
            {
                return m_TelephonyLinkSecureInfo;
            }
        }

        /// <summary>
        /// The login in use, or null while GetNextServerLogin is resetting it.
        /// ActiveTelephonyServerLogin also returns null whenever the client is not connected.
        /// </summary>
        TelephonyServerLogin m_ActiveTelephonyServerLogin;
        /// <summary>
        /// True only when the active login came from index 0. PrimaryServerCheck and the monitor
        /// loop use it to skip probing when already on the primary.
        /// </summary>
        bool m_IsPrimaryLogin;
        /// <summary>
        /// Non-null while a monitor thread exists. The thread clears it in its own finally block,
        /// which lets PrimaryServerCheck start a new one later.
        /// </summary>
        System.Threading.Thread PrimaryServerCheckThread;
        /// <summary>
        /// Guid of the most recent probe connection made by PingPrimary. The probe is identified
        /// separately from the live link.
        /// </summary>
        internal System.Guid PingPrimaryGuid = System.Guid.Empty;

        /// <summary>
        /// Created on the first session-stats packet and then reused. OnSessionStatsData enqueues
        /// into its m_SessionStatsQueue under that queue's lock.
        /// </summary>
        internal SessionStatsHandler _SessionStatsHandler;
        /// <summary>
        /// Created on the first message-request packet and then reused. OnMessageRequest enqueues
        /// into its m_MessageRequestQueue under that queue's lock.
        /// </summary>
        internal MessageRequestHandler _MessageRequestHandler;
        /// <summary>
        /// Set only after the server has accepted SetSingleClientMode. ConnectionRestoredThread
        /// reads it to send the command again on a new link.
        /// </summary>
        bool m_SingleClientMode;
        /// <summary>
        /// While true, the AutoAssignVoiceResources, CacheMode and CacheName setters send their
        /// command even when the value is unchanged. ConnectionRestoredThread sets it for the
        /// length of its replay and clears it in a finally block.
        /// </summary>
        bool m_ForceSendOfUpdateOnlyCommands;

        /// <summary>
        /// Static field initializers, including the creation of _ClientCommandLevels, run before
        /// this body, so the Add calls find the dictionary in place. These levels are what
        /// VersionExchange sends to the server. The thread pool is configured once per process
        /// here, before any instance exists.
        /// </summary>
        static TelephonyServer()
        {
            _ClientCommandLevels.Add("VoiceResource.Properties.Reply", 3);
            _ClientCommandLevels.Add("ChannelResource.Properties.Reply", 2);
            VoiceElements.Common.ThreadPoolConfig.Configure(StaticLog);
        }

        /// <summary>
        /// Validates the license only. It does not increment s_ServerCount, start MainCode, create
        /// a log or connect, and m_TelephonyServerLogins stays null.
        /// </summary>
        public TelephonyServer()
        {
            this.license = LicenseManager.Validate(typeof(VoiceElements.Client.TelephonyServer), this);
        }

        /// <summary>
        /// Wraps the three strings in a single login. That login is then both the primary and the
        /// only failover choice, so every reconnect retries the same URL.
        /// </summary>
        public TelephonyServer(String url, String username, String password)
        {
            TelephonyServerLogin TelephonyServerLogin = new TelephonyServerLogin();
            TelephonyServerLogin.Url = url;
            TelephonyServerLogin.Username = username;
            TelephonyServerLogin.Password = password;

            this.m_TelephonyServerLogins = new TelephonyServerLogin[] { TelephonyServerLogin };

            TelephonyServerStartConnection();
        }

        /// <summary>
        /// A null login is rejected before anything is counted or started, so this failure needs no
        /// cleanup.
        /// </summary>
        public TelephonyServer(TelephonyServerLogin telephonyServerLogin)
        {
            if (telephonyServerLogin == null)
            {
                throw new Exception("TelephonyServer::TelephonyServer() - The telephonyServerLogin parameter cannot be null.");
            }

            this.m_TelephonyServerLogins = new TelephonyServerLogin[] { telephonyServerLogin };

            TelephonyServerStartConnection();
        }

        /// <summary>
        /// Stores the caller's array itself, so index 0 is the primary and later entries are tried
        /// in order on reconnect. GetNextServerLogin locks this same array object while reading
        /// from it.
        /// </summary>
        public TelephonyServer(TelephonyServerLogin[] telephonyServerLogins)
        {
            if ((telephonyServerLogins == null) || (telephonyServerLogins.Length == 0))
            {
                throw new Exception("TelephonyServer::TelephonyServer() - The Array cannot be null, and must have at least one item in the array");
            }

            m_TelephonyServerLogins = telephonyServerLogins;

            TelephonyServerStartConnection();
        }

        /// <summary>
        /// Shared by the three connecting constructors. Any failure after the instance count is
        /// incremented goes through Dispose, which decrements the count again, so a failed
        /// construction leaves the count balanced.
        /// </summary>
        void TelephonyServerStartConnection()
        {
            this.license = LicenseManager.Validate(typeof(VoiceElements.Client.TelephonyServer), this);

            // Only the caller that moves the count from 0 to 1 starts the main loop. For example,
            // if two servers are constructed at once, one gets 1 and calls Start while the other
            // gets 2 and skips it.
            int start = System.Threading.Interlocked.Increment(ref s_ServerCount);
            if (start == 1)
            {
                Start();
            }

            m_Id = System.Threading.Interlocked.Increment(ref s_ServerLogCount);

            // Create a log file
            this.Log = new VoiceElements.Common.Log(String.Format("TelephonyServer.{0}.log", m_Id));

            // Declared outside the try block so the catch can remove it from the shared list even
            // when the failure happens after construction.
            DisconnectedTelephonyLink disconnectedTelephonyLink = null;

            // Add an entry to the list of XTelephonyClients
            try
            {
                // The catch below removes this object from
                // DisconnectedTelephonyLink.DisconnectedTelephonyLinks, the list MainCode walks
                // every two seconds, calling Connect on entries whose state is Disconnected.
                disconnectedTelephonyLink = new DisconnectedTelephonyLink(this);

                this.Log.Write("TelephonyServer Constructed.");
                // Send it on its way
                try
                {
                    WaitForConnection();
                }
                catch (System.Exception exp)
                {
                    // Prefers the stored LastConnectionException, which carries the reason the
                    // link could not be made, over the exception thrown by the wait itself.
                    if (this.LastConnectionException != null)
                    {
                        throw this.LastConnectionException;
                    }
                    else
                    {
                        throw exp;
                    }
                }

                this.Log.Write("TelephonyServer Connected.");
            }
            catch (Exception exp)
            {
                // Takes the same lock MainCode holds while walking the list, so the removal cannot
                // overlap a reconnect pass. Removal errors are ignored so that the original
                // exception is the one rethrown.
                lock (DisconnectedTelephonyLink.DisconnectedTelephonyLinks)
                {
                    try
                    {
                        DisconnectedTelephonyLink.DisconnectedTelephonyLinks.Remove(disconnectedTelephonyLink);
                    }
                    catch (Exception)
                    {
                        // do nothing
                    }
                }
                // Dispose decrements s_ServerCount. If this was the only instance, that also asks
                // the main loop to stop immediately.
                Dispose();
                this.Log.Write("TelephonyServer Constructor Failed: " + exp.Message);
                throw exp;
            }
        }

        /// <summary>
        /// Returns null while the client is disconnected, even though m_ActiveTelephonyServerLogin
        /// may still hold the last login used.
        /// </summary>
        public TelephonyServerLogin ActiveTelephonyServerLogin()
        {
            if (!IsClientConnected())
            {
                return null;
            }
            return m_ActiveTelephonyServerLogin;
        }

        /// <summary>
        /// Does nothing when already on the primary or when a monitor thread is already running.
        /// Otherwise it starts MonitorForPrimaryServerAvailability on a thread named "PSCk".
        /// </summary>
        internal void PrimaryServerCheck()
        {
            if(m_IsPrimaryLogin == true)
            {
                // This is the primary server, do not waste resources checking if it's online.
                return;
            }

            lock(this)
            {
                if (PrimaryServerCheckThread != null)
                {
                    return;
                }
            }

            // Start a thread to check if the primary server is back online if one is not already running
            System.Threading.ThreadStart threadStart = new System.Threading.ThreadStart(this.MonitorForPrimaryServerAvailability);
            PrimaryServerCheckThread = new System.Threading.Thread(threadStart);
            PrimaryServerCheckThread.Name = "PSCk";
            PrimaryServerCheckThread.Start();
        }

        /// <summary>
        /// Probes login 0 with a new Guid and returns true when the primary answers as expected, or
        /// false after logging any failure. It never changes the active link.
        /// </summary>
        private bool PingPrimary()
        {
            TelephonyServerLogin telephonyServerLogin = m_TelephonyServerLogins[0];

            try
            {
                // The IPC probe sends the same construct packet a real connection uses, but its
                // link info names the "PingPrimaryProtocol" type, so a reachable primary answers
                // with an exception instead of a session.
                if (ClientObject.UseIpcElements)
                {
                    // Get the TelephonyLinkSecureInfo
                    TelephonyLinkSecureInfo telephonyLinkSecureInfo = new TelephonyLinkSecureInfo("PingPrimaryProtocol", telephonyServerLogin.Url, System.Guid.NewGuid(), telephonyServerLogin.Username, telephonyServerLogin.Password);

                    // Recorded before connecting, so PingPrimaryGuid already identifies this probe
                    // while Connect is in progress.
                    PingPrimaryGuid = telephonyLinkSecureInfo.Guid;
                    Log.Write("Ping Primary Guid: {0}", telephonyLinkSecureInfo.Guid);

                    VPacket vPacket = new VPacket(telephonyLinkSecureInfo.Guid, 1024, "TelephonyServer.ConstructClientConnection.Invoke", 1);
                    vPacket.Serialize(telephonyLinkSecureInfo);
                    vPacket.DoneWriting();
                    IpcElements.ClientConnection clientConnection = new IpcElements.ClientConnection("VoiceElements", telephonyLinkSecureInfo.Url, false);
                    try
                    {
                        // A returned connection means the server treated the probe as a real
                        // client, which counts as a failed probe.
                        clientConnection.Connect(vPacket.Buffer);

                        // We weren't supposed to get here!
                        return false;
                    }
                    catch (Exception exp)
                    {
                        // Only an exception whose inner exception's inner message is exactly
                        // "PingPrimaryProtocolOk" counts as success. Any other shape is rethrown
                        // to the outer catch, which logs it and returns false.
                        if (exp.InnerException == null)
                        {
                            throw exp;
                        }
                        if (exp.InnerException.InnerException == null)
                        {
                            throw exp;
                        }
                        if (exp.InnerException.InnerException.Message != "PingPrimaryProtocolOk")
                        {
                            throw exp;
                        }
                    }
                    finally
                    {
                        // Dispose errors are swallowed so they cannot turn a successful probe into
                        // a failure.
                        try
                        {
                            clientConnection.Dispose();
                        }
                        catch
                        {
                        }
                    }
                    // Reached only when the expected inner message was found.
                    return true;
                }
                else
                {
                    // Without IPC, success means that constructing a TelephonyServerLink to login
                    // 0 did not throw. The link is disposed right away and never used.
                    VoiceElements.Interface.TelephonyLinkSecureInfo telephonyLinkSecureInfo = new VoiceElements.Interface.TelephonyLinkSecureInfo("VoiceElements.Interface.TelephonyServerProxy", telephonyServerLogin.Url, System.Guid.NewGuid(), telephonyServerLogin.Username, telephonyServerLogin.Password);

                    PingPrimaryGuid = telephonyLinkSecureInfo.Guid;

                    Log.Write("Ping Primary Guid: {0}", telephonyLinkSecureInfo.Guid);
                    VoiceElements.Interface.TelephonyServerLink telephonyServerLink = new VoiceElements.Interface.TelephonyServerLink(telephonyLinkSecureInfo);
                    telephonyServerLink.Dispose();

                    return true;
                }
            }
            catch (Exception exp)
            {
                this.Log.WriteException(exp, "PingPrimary()");
            }
            return false;
        }

        /// <summary>
        /// Loops once a minute. Until one probe succeeds it keeps pinging the primary; after that
        /// it checks whether this server still holds client objects, and once it holds none it
        /// points the indexer at the primary and drops the link. It exits when already on the
        /// primary, on shutdown, or when MainCode is no longer running.
        /// </summary>
        private void MonitorForPrimaryServerAvailability()
        {
            Log.Write("TelephonyServer::MonitorForPrimaryServerAvailability() - Primary Server Check Thread Starting...");

            int pingPrimaryCount = 0;

            try
            {
                while (true)
                {
                    // Once a probe has succeeded the count stays at 1, so from then on each pass
                    // only checks for idleness and never pings again.
                    if (pingPrimaryCount < 1)
                    {
                        // Another reconnect may already have landed on the primary while this
                        // thread slept, in which case there is nothing left to do.
                        if (m_IsPrimaryLogin == true)
                        {
                            Log.Write("TelephonyServer::MonitorForPrimaryServerAvailability() - m_IsPrimaryLogin=true, thread exiting.");
                            return;
                        }
                        if (PingPrimary() == true)
                        {
                            pingPrimaryCount++;
                        }
                        else
                        {
                            pingPrimaryCount = 0;
                        }
                    }
                    else
                    {
                        // The idle test counts the client objects still held for this server. For
                        // example, an active call keeps the count above zero and the loop sleeps
                        // another minute.
                        int objectCount = VoiceElements.Client.WeakClientObject.GetObjectCount(this);
                        Log.Write("Objects Held: {0}", objectCount);
                        if (objectCount == 0)
                        {
                            Log.Write("TelephonyServer::MonitorForPrimaryServerAvailability() - Server is Idle and Ready to return to primary server.  Attempting connection.");
                            StaticLog.Write("TelephonyServer::MonitorForPrimaryServerAvailability() - Server is Idle and Ready to return to primary server.  Attempting connection.");

                            // Start from the primary login server
                            m_NextTelephonyServerLoginIndexer = 0;

                            // Kick off the try over again.
                            LinkDown();
                            return;
                        }
                        else
                        {
                            Log.Write("TelephonyServer::MonitorForPrimaryServerAvailability() - Ready to return to primary server, but system  is not idle. Sleeping...");

                        }
                    }

                    // The 60-second wait doubles as the sleep between passes and the shutdown
                    // check. It returns true as soon as Exiting has set the event.
                    if (s_ShutdownEvent.WaitOne(60000, false))
                    {
                        // We are shutting down, get out now.
                        return;
                    }

                    // Make sure we are still running...
                    lock (SyncVar)
                    {
                        // Stops monitoring once the process-wide loop has left Running, for
                        // example after the last instance was disposed.
                        if (State != VoiceElements.Common.State.Running)
                        {
                            return;
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                Log.WriteException(exp, "TelephonyServer::MonitorForPrimaryServerAvailability()");
            }
            finally
            {
                Log.Write("TelephonyServer::MonitorForPrimaryServerAvailability() - Primary Server Check Thread Exiting...");
                // Clearing the reference lets PrimaryServerCheck start a new monitor after a later
                // failover.
                PrimaryServerCheckThread = null;
            }
        }

        /// <summary>
        /// Round-robin selection. With three logins the attempts use index 0 (marked primary), then
        /// 1, then 2, then wrap back to 0. A new secure info with a fresh Guid is built for
        /// whichever login is chosen.
        /// </summary>
        private void GetNextServerLogin()
        {
            m_ActiveTelephonyServerLogin = null;
            m_IsPrimaryLogin = false;

            // Don't let the TelephonyServerLogin's array change!
            lock (m_TelephonyServerLogins)
            {
                // Find a login in our array!
                m_ActiveTelephonyServerLogin = m_TelephonyServerLogins[m_NextTelephonyServerLoginIndexer];
                if (m_NextTelephonyServerLoginIndexer == 0)
                {
                    m_IsPrimaryLogin = true;
                }

                m_NextTelephonyServerLoginIndexer++;
                if (m_NextTelephonyServerLoginIndexer >= m_TelephonyServerLogins.Length)
                {
                    m_NextTelephonyServerLoginIndexer = 0;
                }
            }

            // A new Guid on every attempt means this object's Guid, which stamps every packet,
            // differs from the previous connection's.
            m_TelephonyLinkSecureInfo = new VoiceElements.Interface.TelephonyLinkSecureInfo("VoiceElements.Interface.TelephonyServerProxy", m_ActiveTelephonyServerLogin.Url, System.Guid.NewGuid(), m_ActiveTelephonyServerLogin.Username, m_ActiveTelephonyServerLogin.Password);

            Log.Write("TelephonyServer::GetNextServerLogin() - Attempting Connection To: {0} - {1}", m_ActiveTelephonyServerLogin.Url, m_TelephonyLinkSecureInfo.Guid);
        }

        /// <summary>
        /// Sets the process-wide shutdown event. Every primary-server monitor thread, current or
        /// future, returns at its next wait.
        /// </summary>
        public static void Exiting()
        {
            // Allow the monitor thread to shutdown
            s_ShutdownEvent.Set();
        }

        /// <summary>
        /// Called only when the instance count moves from 0 to 1. If the previous loop is still
        /// stopping, it is joined first, so two MainCode threads never run at once.
        /// </summary>
        static private void Start()
        {
            // A main loop still stopping (the last TelephonyServer was just disposed) must end before a new one starts.
            Thread stopping = m_MainCodeThread;
            // The Join is skipped when the caller is the stopping thread itself, which would
            // otherwise wait on its own end.
            if ((stopping != null) && (stopping != Thread.CurrentThread) && ((State == State.StoppingImmediate) || (State == State.StoppingControlled)))
            {
                stopping.Join();
            }
            lock (SyncVar)
            {
                // A new loop starts only from Stopped. In any other state the call only logs, and
                // an already Running loop keeps serving the new instance.
                if (State == State.Stopped)
                {
                    m_State = State.Starting;
                    ThreadStart threadStart = new ThreadStart(MainCode);
                    m_MainCodeThread = new Thread(threadStart);
                    m_MainCodeThread.Name = "TelephonyServer";
                    m_MainCodeThread.Start();
                    StaticLog.Write("TelephonyServer Starting...");
                }
                else
                {
                    StaticLog.Write("TelephonyServer is in the " + State.ToString() + " state.  Cannot start TelephonyServer at this time.");
                }
            }
        }
        /// <summary>
        /// Moves a Running or controlled-stopping loop to StoppingImmediate and signals ThreadEvent
        /// so MainCode notices within its current wait instead of after two seconds.
        /// </summary>
        private static void StopImmediate()
        {
            lock (SyncVar)
            {
                if ((State == State.Running) || (State == State.StoppingControlled))
                {
                    m_State = State.StoppingImmediate;
                    ThreadEvent.Set();

                    StaticLog.Write("TelephonyServer StoppingImmediate.");
                }
                else
                {
                    StaticLog.Write("TelephonyServer is in the " + State.ToString() + " state.  Cannot stop TelephonyServer at this time.");
                }
            }
        }
        /// <summary>
        /// Accepts only Running, so it cannot downgrade a loop that is already stopping
        /// immediately.
        /// </summary>
        private static void StopControlled()
        {
            lock (SyncVar)
            {
                if (State == State.Running)
                {
                    m_State = State.StoppingControlled;
                    ThreadEvent.Set();

                    StaticLog.Write("TelephonyServer StoppingControlled.");
                }
                else
                {
                    StaticLog.Write("TelephonyServer is in the " + State.ToString() + " state.  Cannot stop TelephonyServer at this time.");
                }
            }
        }

        /// <summary>
        /// Casts the base link to the concrete server link. The non-IPC command paths use it to
        /// call ExecuteServerCommand.
        /// </summary>
        private VoiceElements.Interface.TelephonyServerLink TelephonyServerLink { get { return (VoiceElements.Interface.TelephonyServerLink)TelephonyLink; } }

        /// <summary>
        /// The process-wide maintenance loop. About every two seconds it reconnects disconnected
        /// links, cleans dead weak handles, pings servers every 15 seconds or so and forces a GC
        /// every minute, until a Stop method changes the state.
        /// </summary>
        internal static void MainCode()
        {
            try
            {
                StaticLog.Write("TelephonyServer::MainCode() Starting...");
                lock (SyncVar)
                {
                    m_State = State.Running;
                }

                StaticLog.Write("TelephonyServer::MainCode() Running...");

                // Both timestamps start at loop entry, so the first ping and the first forced GC
                // happen only after their full intervals have passed.
                DateTime periodicGCTimestamp = System.DateTime.Now;
                DateTime periodicPingTimestamp = System.DateTime.Now;

                while (true)
                {
                    // The state is read under SyncVar at the top of every pass. Any stop state
                    // ends the loop after the current pass.
                    lock (SyncVar)
                    {
                        if (State != State.Running)
                        {
                            break;
                        }
                    }

                    try
                    {

                        // The lock is held for the whole pass, including the Connect calls, so a
                        // failing constructor waiting to remove its entry blocks until the pass
                        // ends. ToArray gives the foreach its own copy of the list.
                        lock (DisconnectedTelephonyLink.DisconnectedTelephonyLinks)
                        {
                            DisconnectedTelephonyLink[] disconnectedTelephonyLinks = DisconnectedTelephonyLink.DisconnectedTelephonyLinks.ToArray();

                            foreach (DisconnectedTelephonyLink disconnectedTelephonyLink in disconnectedTelephonyLinks)
                            {
                                // Logs only changes of state, so a link that stays disconnected
                                // does not log on every pass.
                                if (disconnectedTelephonyLink.LastState != disconnectedTelephonyLink.RemoteObjectState)
                                {
                                    // State changed
                                    StaticLog.Write("Remote Object State:" + disconnectedTelephonyLink.RemoteObjectState.ToString());
                                    disconnectedTelephonyLink.LastState = disconnectedTelephonyLink.RemoteObjectState;
                                }

                                if (disconnectedTelephonyLink.RemoteObjectState == RemoteObjectState.Disconnected)
                                {
                                    DateTime now = System.DateTime.Now;

                                    // Limits retries to one per link per second. A failed attempt
                                    // at time t makes the link eligible again only after t+1, and
                                    // with the 2-second wait that usually means the next pass.
                                    if (now > disconnectedTelephonyLink.LastConnectionAttempt.AddSeconds(1))
                                    {
                                        // A successful Connect marks the link Connected here. A
                                        // failure bumps the attempt count and restarts the
                                        // one-second spacing from now.
                                        if (disconnectedTelephonyLink.ClientObject.Connect())
                                        {
                                            disconnectedTelephonyLink.RemoteObjectState = RemoteObjectState.Connected;
                                        }
                                        else
                                        {
                                            disconnectedTelephonyLink.ConnectionAttemptCount++;
                                            disconnectedTelephonyLink.LastConnectionAttempt = DateTime.Now;


                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception exp)
                    {
                        // Errors in one pass are logged and the loop continues, so a bad link
                        // cannot stop reconnection for the others.
                        StaticLog.Write("TelephonyServer::MainCode() Exception" + exp.Message + "\r\n" + exp.StackTrace);

                    }

                    // Remove all weak handles whose objects no longer exist.
                    VoiceElements.Client.WeakClientObject.Clean();


                    // Ping TelephonyServers
                    if ((System.DateTime.Now - periodicPingTimestamp).TotalSeconds > 15)
                    {
                        // The test needs more than 15 elapsed seconds and the loop wakes about
                        // every 2 seconds, so pings go out roughly every 16 seconds.
                        VoiceElements.Client.WeakClientObject.PingTelephonyServers();

                        periodicPingTimestamp = System.DateTime.Now;
                    }

                    // Force garbage collection every minute...
                    if ((System.DateTime.Now - periodicGCTimestamp).TotalMinutes > 1)
                    {
                        StaticLog.Write("TelephonyServer::MainCode() Periodic GC");

                        // Runs after more than one minute has elapsed, checked once per pass.
                        GC.Collect();
                        periodicGCTimestamp = System.DateTime.Now;
                    }

                    // Wakes early when a Stop method sets ThreadEvent, otherwise after two
                    // seconds.
                    ThreadEvent.WaitOne(2000, false);
                }

                if (State == State.StoppingControlled)
                {
                    StaticLog.Write("TelephonyServer::MainCode() StoppingControlled...");
                }
                if (State == State.StoppingImmediate)
                {
                    StaticLog.Write("TelephonyServer::MainCode() StoppingImmediate...");
                }
                // Setting Stopped under SyncVar is what lets a later Start launch a new loop.
                lock (SyncVar)
                {
                    m_State = State.Stopped;
                    StaticLog.Write("TelephonyServer::MainCode() Stopped.");
                }

            }
            catch (Exception exp)
            {
                StaticLog.Write("TelephonyServer::MainCode() Exception" + exp.Message + "\r\n" + exp.StackTrace);
                // After an unexpected error the state still returns to Stopped, so the next Start
                // can relaunch the loop.
                m_State = State.Stopped;
            }
            finally
            {
                // Always cleared, so Start never joins a thread that has already ended.
                m_MainCodeThread = null;
            }
        }

        /// <summary>
        /// Used on the non-IPC path. Each call advances to the next login, so repeated reconnects
        /// cycle through all configured servers.
        /// </summary>
        internal override VoiceElements.Interface.TelephonyLink ConstructLink()
        {
            GetNextServerLogin();
            return new VoiceElements.Interface.TelephonyServerLink(m_TelephonyLinkSecureInfo);
        }

        /// <summary>
        /// Used on the IPC path. It picks the next login, sends its secure info as the connect
        /// payload, and keeps the session that results.
        /// </summary>
        internal override IpcElements.ClientConnection ConstructClientConnection()
        {
            GetNextServerLogin();

            // Get the TelephonyLinkSecureInfo
            VoiceElements.Interface.VPacket vPacket = new VoiceElements.Interface.VPacket(this.Guid, 1024, "TelephonyServer.ConstructClientConnection.Invoke", 1);
            vPacket.Serialize(m_TelephonyLinkSecureInfo);
            vPacket.DoneWriting();
            IpcElements.ClientConnection clientConnection = new IpcElements.ClientConnection("VoiceElements", m_TelephonyLinkSecureInfo.Url, false);
            clientConnection.Connect(vPacket.Buffer);

            this.m_Session = clientConnection.Session;
            // Without a session the connection's threads are told to stop before throwing, so a
            // failed attempt does not leave them running.
            if (this.m_Session == null)
            {
                // oops - need to kill the thread
                clientConnection.KillThreadsEvent.Set();
                throw new System.ApplicationException("Session did not get established.");
            }
            // The session's UserData holds the weak handle rather than this object, so the session
            // does not keep the server object alive by itself.
            this.m_Session.UserData = this.WeakClientObject;
            return clientConnection;
        }

        internal override void WireEvents()
        {
            base.WireEvents();
        }

        internal override void UnwireEvents()
        {
            base.UnwireEvents();
        }

        /// <summary>
        /// Disposes every live client object whose TelephonyServer is this one and skips other
        /// servers and itself, swallowing each failure. It then decrements the instance count,
        /// stopping the main loop at zero, releases the license when disposing, and finishes with
        /// the base Dispose.
        /// </summary>
        protected internal override void Dispose(bool disposing)
        {
            try
            {
                // First Dispose all inner clientObjects before disposing of the telephonyServer

                lock (VoiceElements.Client.WeakClientObject.WeakClientObjects)
                {
                    // The enumeration runs under the weak list's lock, so ProcessCommand cannot
                    // scan the list while children are being disposed.
                    foreach (VoiceElements.Client.WeakClientObject wco in VoiceElements.Client.WeakClientObject.WeakClientObjects)
                    {
                        try
                        {
                            if (wco.Target is VoiceElements.Client.ClientObject)
                            {
                                // Don't dispose of ourselves
                                if (wco.Target is VoiceElements.Client.TelephonyServer)
                                {
                                    continue;
                                }

                                // Make sure the clientObject belongs to us
                                if (((VoiceElements.Client.ClientObject)wco.Target).TelephonyServer != this)
                                {
                                    continue;
                                }

                                this.Log.Write("Disposing: " + wco.Target.GetType().ToString());
                                ((VoiceElements.Client.ClientObject)wco.Target).Dispose();
                            }
                        }
                        catch
                        {
                            // do nothing
                        }
                    }
                }
            }
            catch
            {
                // Don't care
            }

            int stop = System.Threading.Interlocked.Decrement(ref s_ServerCount);
            // The last instance to go asks the loop to stop immediately rather than letting it
            // finish a controlled stop.
            if (stop == 0)
            {
                StopImmediate();
            }

            if (disposing)
            {
                if (this.license != null)
                {
                    this.license.Dispose();
                    this.license = null;
                }
            }
            // The base class is disposed last, after the children and the license.
            base.Dispose(disposing);

        }



        // *** NEW CALL ***

        internal VoiceElements.Interface.VPacket OnNewCall(VoiceElements.Interface.VPacket vp)
        {
            if (vp.Version != 1)
            {
                throw new VoiceElements.Common.ElementsException("TelephonyServer::OnNewCall() Wrong Packet Version Received!");
            }

            VoiceElements.Interface.NewCallEventArgs newCallEventArgs = (VoiceElements.Interface.NewCallEventArgs)vp.Deserialize();
            // The length prefix is always read. A value of 0 or less means no property bytes
            // follow and serializedProperties stays null.
            int propertyLength = vp.BinaryReader.ReadInt32();
            byte[] serializedProperties = null;
            if (propertyLength > 0)
            {
                serializedProperties = vp.BinaryReader.ReadBytes(propertyLength);
            }
            vp.DoneReading();

            newCallEventArgs.OK = true;
            // Cancel starts true and becomes false only after a channel object has been built, so
            // the reply tells the server to cancel whenever channel creation fails, including for
            // an unknown TypeName.
            newCallEventArgs.Cancel = true;
            try
            {
                VoiceElements.Interface.TelephonyLinkInfo telephonyLinkInfo = newCallEventArgs.TelephonyLinkInfo;
                Log.Write("Inbound Call!");
                Log.Write("Received TLI: " + telephonyLinkInfo.Guid.ToString());
                Log.Write("Received TLI: " + telephonyLinkInfo.TypeName);
                Log.Write("Received TLI: " + telephonyLinkInfo.Url);

                try
                {
                    VoiceElements.Client.ChannelResource channelResource = null;
                    // Maps the remote proxy type name to the matching client channel class. An
                    // unknown name throws, the inner catch logs it, and Cancel stays true.
                    switch (telephonyLinkInfo.TypeName)
                    {
                        case "VoiceElements.Interface.SipChannelProxy":
                            channelResource = new VoiceElements.Client.SipChannel(this, telephonyLinkInfo);
                            break;
                        case "VoiceElements.Interface.WebRtcChannelProxy":
                            channelResource = new VoiceElements.Client.WebRtcChannel(this, telephonyLinkInfo);
                            break;
                        case "VoiceElements.Interface.AnalogChannelProxy":
                            channelResource = new VoiceElements.Client.AnalogChannel(this, telephonyLinkInfo);
                            break;
                        case "VoiceElements.Interface.T1ChannelProxy":
                            channelResource = new VoiceElements.Client.T1Channel(this, telephonyLinkInfo);
                            break;
                        case "VoiceElements.Interface.DigitalChannelProxy":
                            channelResource = new VoiceElements.Client.DigitalChannel(this, telephonyLinkInfo);
                            break;
                        case "VoiceElements.Interface.MsiChannelProxy":
                            channelResource = new VoiceElements.Client.MsiChannel(this, telephonyLinkInfo);
                            break;
                        default:
                            throw new Common.ElementsException("Error: TypeName was invalid!");
                    }

                    if (serializedProperties != null)
                    {
                        // Applies the properties sent with the call to the new channel before any
                        // handler sees it.
                        channelResource.DeSerializePropertiesFromReply(VoiceElements.Interface.VPacket.FromByteArray(serializedProperties));
                    }
                    newCallEventArgs.Cancel = false;
                    if (channelResource.VoiceResource == null)
                    {
                        Log.Write("No associated voice resource.");
                    }
                    else
                    {
                        Log.Write("Channel came with an associated voice resource.");
                    }

                    /* Dispatch event to another thread */
                    WaitCallback callBack = new WaitCallback(TelephonyServerLink_NewCallThread);
                    // Handlers run on a thread-pool thread, so the reply below goes back to the
                    // server without waiting for application code.
                    ThreadPool.QueueUserWorkItem(callBack, channelResource);
                }
                catch (Exception exp)
                {
                    Log.WriteException(exp, "TelephonyServer::TelephonyServerLink_NewCall");
                }
            }
            finally
            {
                // Built in the finally block, so the reply is sent with the final Cancel value
                // even after a logged failure.
                vp = new VoiceElements.Interface.VPacket(this.Guid, 1024, "TelephonyServer.NewCall.Reply", 1);
                vp.Serialize(newCallEventArgs);
                vp.DoneWriting();
            }
            return vp;
        }

        /// <summary>
        /// Reads the port number, a nullable device name and the state as an Int32, then starts a
        /// separate thread per event and replies with an empty PortStateChange.Reply.
        /// </summary>
        internal VoiceElements.Interface.VPacket OnPortStateChange(VoiceElements.Interface.VPacket vp)
        {
            if (vp.Version != 1)
            {
                throw new VoiceElements.Common.ElementsException("TelephonyServer::OnPortStateChange() Wrong Packet Version Received!");
            }

            try
            {
                int port = vp.BinaryReader.ReadInt32();
                string deviceName = vp.ReadNullableString();
                VoiceElements.Interface.PortState portState = (VoiceElements.Interface.PortState)vp.BinaryReader.ReadInt32();
                vp.DoneReading();
                // Logging happens before any handler runs, so every event is recorded even if a
                // handler later fails.
                Log.Write("Port State Change Received {0} - {1} - {2}", port, deviceName, portState);

                ParameterizedThreadStart startDelegate = new ParameterizedThreadStart(TelephonyServerLink_PortStateChangeThread);
                Thread thread = new Thread(startDelegate);
                if (deviceName != null)
                {
                    thread.Name = "PSC." + deviceName;
                }
                else
                {
                    thread.Name = "PSC";
                }
                PortStateChangeEventArgs portStateChangeEventArgs = new PortStateChangeEventArgs(port, deviceName, portState);
                // Each event gets its own thread, so a slow handler never delays the reply to the
                // server.
                thread.Start(portStateChangeEventArgs);
            }
            catch (Exception exp)
            {
                Log.WriteException(exp, "TelephonyServer::OnPortState");
            }
            finally
            {
                // The reply carries no data and is built in the finally block, so a parse failure
                // still gets an answer.
                vp = new VoiceElements.Interface.VPacket(this.Guid, 1024, "TelephonyServer.PortStateChange.Reply", 1);
                vp.DoneWriting();
            }
            return vp;
        }

        /// <summary>
        /// Queues the raw stats bytes on _SessionStatsHandler under the queue's lock and replies at
        /// once, so the server never waits for FireSessionStats.
        /// </summary>
        internal VoiceElements.Interface.VPacket OnSessionStatsData(VoiceElements.Interface.VPacket vp)
        {
            if (vp.Version != 1)
            {
                throw new VoiceElements.Common.ElementsException("TelephonyServer::OnSessionStatsData() Wrong Packet Version Received!");
            }

            try
            {
                if (_SessionStatsHandler == null)
                {
                    _SessionStatsHandler = new SessionStatsHandler(this);
                }

                byte[] data = (byte[])vp.Deserialize();
                vp.DoneReading();

                lock (_SessionStatsHandler.m_SessionStatsQueue)
                {
                    _SessionStatsHandler.m_SessionStatsQueue.Enqueue(data);
                }
            }
            catch (Exception exp)
            {
                Log.WriteException(exp, "TelephonyServer::OnSessionStatsData");
            }
            finally
            {
                vp = new VoiceElements.Interface.VPacket(this.Guid, 1024, "TelephonyServer.SessionStatsData.Reply", 1);
                vp.DoneWriting();
            }
            return vp;
        }

        /// <summary>
        /// Copies the event delegate into a local first, so an unsubscribe between the null check
        /// and the call cannot make the call fail.
        /// </summary>
        internal void FireSessionStats(byte[] data)
        {
            SessionStatsData s = this.SessionStatsData;
            if (s != null)
            {
                SessionStatsEventArgs e = new SessionStatsEventArgs(data);
                s(this, e);
            }
        }

        /// <summary>
        /// Copies the delegate before the null check, then builds the arguments from the queued
        /// request's fields.
        /// </summary>
        internal void FireMessageRequest(MessageRequestData mrd)
        {
            MessageRequest s = this.MessageRequest;
            if (s != null)
            {
                MessageRequestEventArgs e = new MessageRequestEventArgs(mrd.RequestId, mrd.SessionId, mrd.DialogId, mrd.SipMethod, mrd.RequestLine, mrd.Headers, mrd.Sdp);
                s(this, e);
            }
        }

        /// <summary>
        /// The reads must follow the sender's order: five nullable strings (request, session,
        /// dialog, SIP method, request line) and then two serialized string arrays for headers and
        /// SDP.
        /// </summary>
        internal VoiceElements.Interface.VPacket OnMessageRequest(VoiceElements.Interface.VPacket vp)
        {
            if (vp.Version != 1)
            {
                throw new VoiceElements.Common.ElementsException("TelephonyServer::OnMessageRequestData() Wrong Packet Version Received!");
            }

            try
            {
                if (_MessageRequestHandler == null)
                {
                    _MessageRequestHandler = new MessageRequestHandler(this);
                }

                MessageRequestData messageRequestData = new MessageRequestData();
                messageRequestData.RequestId = vp.ReadNullableString();
                messageRequestData.SessionId = vp.ReadNullableString();
                messageRequestData.DialogId = vp.ReadNullableString();
                messageRequestData.SipMethod = vp.ReadNullableString();
                messageRequestData.RequestLine = vp.ReadNullableString();
                messageRequestData.Headers = (string[])vp.Deserialize();
                messageRequestData.Sdp = (string[])vp.Deserialize();
                vp.DoneReading();

                // Enqueues under the queue's own lock, the same lock any reader of that queue has
                // to take.
                lock (_MessageRequestHandler.m_MessageRequestQueue)
                {
                    _MessageRequestHandler.m_MessageRequestQueue.Enqueue(messageRequestData);
                }
            }
            catch (Exception exp)
            {
                Log.WriteException(exp, "TelephonyServer::OnMessageRequestData");
            }
            finally
            {
                vp = new VoiceElements.Interface.VPacket(this.Guid, 1024, "TelephonyServer.MessageRequestData.Reply", 1);
                vp.DoneWriting();
            }
            return vp;
        }

        /// <summary>
        /// Wraps the new channel in the client-side event arguments. Exceptions thrown by
        /// application handlers are logged here, because this thread-pool thread has no caller to
        /// pass them to.
        /// </summary>
        private void TelephonyServerLink_NewCallThread(object obj)
        {

            VoiceElements.Client.NewCallEventArgs newCallEventArgs = new VoiceElements.Client.NewCallEventArgs((VoiceElements.Client.ChannelResource)obj);
            try
            {
                Log.Write("TelephonyServer Passing NewCall On To Subscribers...");
                if (NewCall != null)
                {
                    NewCall(this, newCallEventArgs);
                }
                else
                {
                    Log.Write("No Subscribers Found!");
                }
            }
            catch (Exception exp)
            {
                Log.WriteException(exp, "TelephonyServer::TelephonyServerLink_NewCall");
            }
        }

        /// <summary>
        /// Runs on the dedicated thread that OnPortStateChange started. Handler exceptions are
        /// logged and then the thread ends.
        /// </summary>
        private void TelephonyServerLink_PortStateChangeThread(object obj)
        {
            try
            {
                PortStateChangeEventArgs PortStateChangeEventArgs = (PortStateChangeEventArgs)obj;
                if (PortStateChange != null)
                {
                    PortStateChange(this, PortStateChangeEventArgs);
                }
            }
            catch (Exception exp)
            {
                Log.WriteException(exp, "TelephonyServer::TelephonyServerLink_PortStateChangeThread");
            }
        }

        /// <summary>
        /// Reads the id, an exception and the reply bytes, then hands them to AsyncWait.PostReply.
        /// That completes the ExecuteCommandHelperAsync call waiting with the same UniqueId.
        /// </summary>
        internal VoiceElements.Interface.VPacket OnAsyncComplete(VoiceElements.Interface.VPacket vp)
        {
            if (vp.Version != 1)
            {
                throw new VoiceElements.Common.ElementsException("TelephonyServer::OnAsyncComplete() Wrong Packet Version Received!");
            }

            try
            {
                int uniqueId = vp.BinaryReader.ReadInt32();
                System.Exception systemException = (System.Exception)vp.Deserialize();
                byte[] reply = (byte[])vp.Deserialize();
                vp.DoneReading();

                AsyncWait.PostReply(uniqueId, reply, systemException);
            }
            catch (Exception exp)
            {
                Log.WriteException(exp, "TelephonyServer::OnAsyncComplete");
            }
            finally
            {
                vp = new VoiceElements.Interface.VPacket(this.Guid, 1024, "TelephonyServer.AsyncComplete.Reply", 1);
                vp.DoneWriting();
            }
            return vp;
        }



        // ** SOME LOCAL STREAMING SERVER COMMANDS ** //

        internal VoiceElements.Interface.VPacket OnStream(VoiceElements.Interface.VPacket vp)
        {
            if (vp.Version != 1)
            {
                throw new VoiceElements.Common.ElementsException("TelephonyServer::OnNewCall() Wrong Packet Version Received!");
            }

            Log.Write("Stream Handler Started.");
            VoiceElements.Interface.StreamEventArgs se = (VoiceElements.Interface.StreamEventArgs)vp.Deserialize();
            vp.DoneReading();

            try
            {
                byte[] buffer = se.Buffer;
                // Clearing se.Buffer before the reply is built keeps an upload reply from echoing
                // the received chunk, and leaves Buffer null on a download when the offset is at
                // or past the end.
                se.Buffer = null;
                try
                {
                    se.OK = true;
                    if (se.StreamDirection == VoiceElements.Interface.StreamDirection.ServerToHost)
                    {
                        Log.Write("Received buffer offset {0} length {1}", se.Offset, buffer.Length);
                        try
                        {
                            // The missing directory is created first. If that fails it is only
                            // logged, and the FileStream open below then raises the error that
                            // matters.
                            string path = Path.GetDirectoryName(se.FileName);
                            if ((path != null) && (path.Length != 0) && (!Directory.Exists(path)))
                            {
                                Directory.CreateDirectory(path);
                            }
                        }
                        catch (System.Exception exp)
                        {
                            Log.WriteException(exp, "TelephonyServer::TelephonyServerLink_Stream");
                        }

                        FileStream targetStream;

                        // ReplaceTarget truncates the file. Otherwise OpenOrCreate keeps the
                        // existing bytes, so each chunk overwrites or extends the file at its
                        // offset; for example, a second chunk at offset 65536 is written right
                        // after the first 64 KB.
                        if (se.ReplaceTarget)
                        {
                            targetStream = new FileStream(se.FileName, FileMode.Create, FileAccess.Write, FileShare.Read);
                        }
                        else
                        {
                            targetStream = new FileStream(se.FileName, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
                        }
                        using (targetStream)
                        {
                            targetStream.Position = se.Offset;
                            targetStream.Write(buffer, 0, buffer.Length);
                            targetStream.Flush();
                        }

                        System.IO.FileInfo fi = new System.IO.FileInfo(se.FileName);
                        // Reports the file's last write time in UTC after the chunk is written.
                        se.ClientModifiedDate = fi.LastWriteTime.ToUniversalTime();
                    }
                    else
                    {
                        FileStream sourceStream = new FileStream(se.FileName, FileMode.Open, FileAccess.Read, FileShare.Read);
                        using (sourceStream)
                        {
                            // An offset at or beyond the end sends back no buffer, which is how
                            // the end of the file is shown.
                            if (se.Offset < sourceStream.Length)
                            {
                                sourceStream.Seek(se.Offset, System.IO.SeekOrigin.Begin);

                                // Reads the smaller of MaximumBufferSize and the bytes left. For
                                // example, a 100000-byte file at offset 65536 with a maximum of
                                // 65536 returns 34464 bytes.
                                long length = se.MaximumBufferSize;

                                if ((sourceStream.Length - sourceStream.Position) < length)
                                {
                                    length = (sourceStream.Length - sourceStream.Position);
                                }

                                byte[] data = new byte[length];
                                sourceStream.Read(data, 0, (int)length);

                                se.Buffer = data;
                            }
                        }
                    }
                }
                finally
                {
                    // Reply capacity is 1024 bytes, plus the buffer length, plus two bytes per
                    // file-name character.
                    int size = 1024;

                    if (se.Buffer != null)
                    {
                        size += se.Buffer.Length;
                    }
                    if (se.FileName != null)
                    {
                        size += (se.FileName.Length * 2);
                    }

                    vp = new VoiceElements.Interface.VPacket(this.Guid, size, "TelephonyServer.Stream.Reply", 1);
                    vp.Serialize(se);
                    vp.DoneWriting();
                }
            }
            catch (Exception exp)
            {
                // File errors reach this catch after the finally block has already replaced vp
                // with the reply, so the method still returns a Stream.Reply packet.
                Log.WriteException(exp, "TelephonyServer::TelephonyServerLink_Stream");
            }

            Log.Write("Stream Handler Ended.");
            return vp;
        }


        /// <summary>
        ///  Override process command to allow incoming events to be arranged properly
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        protected internal override VoiceElements.Interface.VPacket ProcessCommand(VoiceElements.Interface.VPacket command)
        {
            // Packets carrying this server's Guid are handled by the event methods here, or by the
            // base class for other packet types. Any other Guid is routed to the live client
            // object whose link Guid matches.
            if (command.Guid == this.Guid)
            {
                // This is one of ours
                switch (command.PacketType)
                {
                    case "TelephonyClient.NewCall.Event":
                        return OnNewCall(command);

                    case "TelephonyClient.Stream.Event":
                        return OnStream(command);
                    case "TelephonyClient.AsyncComplete.Event":
                        return OnAsyncComplete(command);
                    case "TelephonyClient.PortStateChange.Event":
                        return OnPortStateChange(command);
                    case "TelephonyClient.SessionStatsData.Event":
                        return OnSessionStatsData(command);
                    case "TelephonyClient.MessageRequestData.Event":
                        return OnMessageRequest(command);
                    default:
                        return base.ProcessCommand(command);
                }
            }

            VoiceElements.Client.ClientObject co = null;
            // A linear scan under the weak list's lock. Collected targets are skipped, and the
            // first object whose TelephonyLinkInfo.Guid matches the packet wins.
            lock (VoiceElements.Client.WeakClientObject.WeakClientObjects)
            {
                foreach (VoiceElements.Client.WeakClientObject wco in VoiceElements.Client.WeakClientObject.WeakClientObjects)
                {
                    try
                    {
                        VoiceElements.Client.ClientObject localClientObject = (VoiceElements.Client.ClientObject)wco.Target;
                        if (localClientObject == null)
                        {
                            continue;
                        }

                        // is this TelephonyClient your CO?
                        if (localClientObject.TelephonyLinkInfo.Guid != command.Guid)
                        {
                            continue;
                        }

                        co = localClientObject;
                        break;
                    }
                    catch (Exception exp)
                    {
                        Log.WriteException(exp, "TelephonyServer.ProcessCommand()");
                    }
                }
            }

            // No match means the object has been released on this side. The exception names the
            // packet type and Guid so the server side can tell which object it was.
            if (co == null)
            {
                // We didn't find the object.  It shouldn't be held by the server
                throw new VoiceElements.Common.ElementsException(string.Format("Object not found on client.  It has likely been released. Command: {0}  Object Id: {1}", command.PacketType, command.Guid));
            }

            return co.ProcessCommand(command);
        }

        /// <summary>
        /// The flag is set only after a version-1 reply, so ConnectionRestoredThread sends the
        /// command again only when the server accepted it once.
        /// </summary>
        public void SetSingleClientMode()
        {
            VoiceElements.Interface.VPacket vp = new VoiceElements.Interface.VPacket(this.Guid, 1024, "TelephonyServer.SetSingleClientMode.Invoke", 1);
            vp.DoneWriting();
            byte[] data = ExecuteCommandHelper(vp.Buffer, "TelephonyServer::SetSingleClientMode()");
            vp = VoiceElements.Interface.VPacket.FromByteArray(data, "TelephonyClient.SetSingleClientMode.Reply");
            int packetVersion = vp.Version;
            if (packetVersion == 1)
            {
                vp.DoneReading();

                m_SingleClientMode = true;
            }
            else { vp.DoneReading(); throw new System.Exception("TelephonyServer::SetSingleClientMode() Wrong Packet Version Received From Invocation."); }
        }

        /// <summary>
        /// Both lists record what was registered, so ConnectionRestoredThread can send it again
        /// after a reconnect. "*" stands for the parameterless register-all call, and Contains
        /// checks keep each entry unique.
        /// </summary>
        List<string> m_RegisteredDnis = new List<string>();
        List<string> m_RegisteredWebRtcUrl = new List<string>();

        /// <summary>
        /// Registers the TelephonyServer object with all connected 8 Channel Server(s) so calls with the specified DNIS will be routed to the ChannelResource object that answered (i.e., RingOutChannel, AnalogInChannel, DigitalInChannel, MsiInChannel) the ChannelResource object.
        /// </summary>
        public void RegisterDNIS()
        {
            VoiceElements.Interface.VPacket vp = new VoiceElements.Interface.VPacket(this.Guid, 1024, "TelephonyServer.RegisterDNIS.Invoke", 1);
            vp.DoneWriting();
            byte[] data = ExecuteCommandHelper(vp.Buffer, "TelephonyServer::RegisterDNIS()");
            vp = VoiceElements.Interface.VPacket.FromByteArray(data, "TelephonyClient.RegisterDNIS.Reply");
            int packetVersion = vp.Version;
            if (packetVersion == 1)
            {
                vp.DoneReading();

                lock (m_RegisteredDnis)
                {
                    if (!m_RegisteredDnis.Contains("*"))
                    {
                        m_RegisteredDnis.Add("*");
                    }
                }
            }
            else { vp.DoneReading(); throw new System.Exception("TelephonyServer::RegisterDNIS() Wrong Packet Version Received From Invocation."); }
        }

        /// <summary>
        /// Sends the command with no data and returns the server's Int32 result.
        /// </summary>
        public int SessionStatsCommand(string command)
        {
            return SessionStatsCommand(command, null);
        }

        /// <summary>
        /// The packet holds the command as a nullable string followed by the serialized data. The
        /// reply holds a single Int32, which is returned.
        /// </summary>
        public int SessionStatsCommand(string command, byte[] data)
        {
            VoiceElements.Interface.VPacket vp = new VoiceElements.Interface.VPacket(this.Guid, 1024, "TelephonyServer.SessionStatsCommand.Invoke", 1);
            vp.WriteNullableString(command);
            vp.Serialize(data);
            vp.DoneWriting();
            byte[] retVal = ExecuteCommandHelper(vp.Buffer, "TelephonyServer::SessionStatsCommand()");
            vp = VoiceElements.Interface.VPacket.FromByteArray(retVal, "TelephonyClient.SessionStatsCommand.Reply");
            int packetVersion = vp.Version;
            if (packetVersion == 1)
            {
                int returnValue = vp.BinaryReader.ReadInt32();
                vp.DoneReading();
                return returnValue;
            }
            else { vp.DoneReading(); throw new System.Exception("TelephonyServer::SessionStatsCommand() Wrong Packet Version Received From Invocation."); }
        }

        /// <summary>
        /// Sends the request id as a nullable string, then the response code as an Int32, then the
        /// headers and SDP as serialized string arrays, and returns the Int32 from the reply.
        /// </summary>
        public int MessageResponse(string requestId, int sipResponseCode, string[] headers, string[] sdp)
        {
            VoiceElements.Interface.VPacket vp = new VoiceElements.Interface.VPacket(this.Guid, 1024, "TelephonyServer.MessageResponse.Invoke", 1);
            vp.WriteNullableString(requestId);
            vp.BinaryWriter.Write(sipResponseCode);
            vp.Serialize(headers);
            vp.Serialize(sdp);
            vp.DoneWriting();
            byte[] retVal = ExecuteCommandHelper(vp.Buffer, "TelephonyServer::SessionStatsCommand()");
            vp = VoiceElements.Interface.VPacket.FromByteArray(retVal, "TelephonyClient.MessageResponse.Reply");
            int packetVersion = vp.Version;
            if (packetVersion == 1)
            {
                int returnValue = vp.BinaryReader.ReadInt32();
                vp.DoneReading();
                return returnValue;
            }
            else { vp.DoneReading(); throw new System.Exception("TelephonyServer::SessionStatsCommand() Wrong Packet Version Received From Invocation."); }
        }

        /// <summary>
        /// The packet is sized at 1024 bytes plus two per character; a 10-character DNIS gives
        /// 1044. The value is recorded only after the server confirms, and a null DNIS adds nothing
        /// to the size.
        /// </summary>
        public void RegisterDNIS(string dnis)
        {
            int size = 1024;
            if (dnis != null)
            {
                size += (dnis.Length * 2);
            }
            VoiceElements.Interface.VPacket vp = new VoiceElements.Interface.VPacket(this.Guid, size, "TelephonyServer.RegisterDNIS.string.Invoke", 1);
            vp.WriteNullableString(dnis);
            vp.DoneWriting();
            byte[] data = ExecuteCommandHelper(vp.Buffer, "TelephonyServer::RegisterDNIS(string)");
            vp = VoiceElements.Interface.VPacket.FromByteArray(data, "TelephonyClient.RegisterDNIS.string.Reply");
            int packetVersion = vp.Version;
            if (packetVersion == 1)
            {
                vp.DoneReading();
                lock (m_RegisteredDnis)
                {
                    // The Contains check keeps duplicates out, so a replay sends each DNIS only
                    // once.
                    if (!m_RegisteredDnis.Contains(dnis))
                    {
                        m_RegisteredDnis.Add(dnis);
                    }
                }
            }
            else { vp.DoneReading(); throw new System.Exception("TelephonyServer::RegisterDNIS(string) Wrong Packet Version Received From Invocation."); }
        }

        /// <summary>
        /// Null elements add nothing to the size estimate, but the whole array, nulls included, is
        /// serialized and then recorded after a version-1 reply.
        /// </summary>
        public void RegisterDNIS(string[] dnisArray)
        {
            int size = 1024;
            if (dnisArray != null)
            {
                foreach (string dnis in dnisArray)
                {
                    if (dnis != null)
                    {
                        size += (dnis.Length * 2);
                    }
                }
            }
            VoiceElements.Interface.VPacket vp = new VoiceElements.Interface.VPacket(this.Guid, size, "TelephonyServer.RegisterDNIS.string[].Invoke", 1);
            vp.Serialize(dnisArray);
            vp.DoneWriting();
            byte[] data = ExecuteCommandHelper(vp.Buffer, "TelephonyServer::RegisterDNIS(string[])");
            vp = VoiceElements.Interface.VPacket.FromByteArray(data, "TelephonyClient.RegisterDNIS.string[].Reply");
            int packetVersion = vp.Version;
            if (packetVersion == 1)
            {
                vp.DoneReading();
                lock (m_RegisteredDnis)
                {
                    foreach (string dnis in dnisArray)
                    {
                        if (!m_RegisteredDnis.Contains(dnis))
                        {
                            m_RegisteredDnis.Add(dnis);
                        }
                    }
                }
            }
            else { vp.DoneReading(); throw new System.Exception("TelephonyServer::RegisterDNIS(string[]) Wrong Packet Version Received From Invocation."); }
        }

        /// <summary>
        ///  Unregisters all DNIS on all containers
        /// </summary>
        public void UnregisterDNIS()
        {
            VoiceElements.Interface.VPacket vp = new VoiceElements.Interface.VPacket(this.Guid, 1024, "TelephonyServer.UnregisterDNIS.Invoke", 1);
            vp.DoneWriting();
            byte[] data = ExecuteCommandHelper(vp.Buffer, "TelephonyServer::UnregisterDNIS()");
            vp = VoiceElements.Interface.VPacket.FromByteArray(data, "TelephonyClient.UnregisterDNIS.Reply");
            int packetVersion = vp.Version;
            if (packetVersion == 1)
            {
                vp.DoneReading();
                lock (m_RegisteredDnis)
                {
                    if (m_RegisteredDnis.Contains("*"))
                    {
                        m_RegisteredDnis.Remove("*");
                    }
                }
            }
            else { vp.DoneReading(); throw new System.Exception("TelephonyServer::UnregisterDNIS() Wrong Packet Version Received From Invocation."); }
        }

        /// <summary>
        /// Unregisters a single DNIS on all containers
        /// </summary>
        /// <param name="dnis"></param>
        public void UnregisterDNIS(string dnis)
        {
            int size = 1024;
            if (dnis != null)
            {
                size += (dnis.Length * 2);
            }
            VoiceElements.Interface.VPacket vp = new VoiceElements.Interface.VPacket(this.Guid, size, "TelephonyServer.UnregisterDNIS.string.Invoke", 1);
            vp.WriteNullableString(dnis);
            vp.DoneWriting();
            byte[] data = ExecuteCommandHelper(vp.Buffer, "TelephonyServer::UnregisterDNIS(string)");
            vp = VoiceElements.Interface.VPacket.FromByteArray(data, "TelephonyClient.UnregisterDNIS.string.Reply");
            int packetVersion = vp.Version;
            if (packetVersion == 1)
            {
                vp.DoneReading();
                lock (m_RegisteredDnis)
                {
                    if (m_RegisteredDnis.Contains(dnis))
                    {
                        m_RegisteredDnis.Remove(dnis);
                    }
                }
            }
            else { vp.DoneReading(); throw new System.Exception("TelephonyServer::UnregisterDNIS(string) Wrong Packet Version Received From Invocation."); }
        }

        /// <summary>
        /// Unregisters a set of DNIS on all containers
        /// </summary>
        /// <param name="dnisArray"></param>
        public void UnregisterDNIS(string[] dnisArray)
        {
            int size = 1024;
            if (dnisArray != null)
            {
                foreach (string dnis in dnisArray)
                {
                    if (dnis != null)
                    {
                        size += (dnis.Length * 2);
                    }
                }
            }
            VoiceElements.Interface.VPacket vp = new VoiceElements.Interface.VPacket(this.Guid, size, "TelephonyServer.UnregisterDNIS.string[].Invoke", 1);
            vp.Serialize(dnisArray);
            vp.DoneWriting();
            byte[] data = ExecuteCommandHelper(vp.Buffer, "TelephonyServer::UnregisterDNIS(string[])");
            vp = VoiceElements.Interface.VPacket.FromByteArray(data, "TelephonyClient.UnregisterDNIS.string[].Reply");
            int packetVersion = vp.Version;
            if (packetVersion == 1)
            {
                vp.DoneReading();
                lock (m_RegisteredDnis)
                {
                    foreach (string dnis in dnisArray)
                    {
                        if (m_RegisteredDnis.Contains(dnis))
                        {
                            m_RegisteredDnis.Remove(dnis);
                        }
                    }
                }
            }
            else { vp.DoneReading(); throw new System.Exception("TelephonyServer::RegisterDNIS(string[]) Wrong Packet Version Received From Invocation."); }
        }

        /// <summary>
        /// Registers the TelephonyServer object with all connected 8 Channel Server(s) so calls with the specified WebRtc URL will be routed to the WebRtcInChannel object that answered.
        /// </summary>
        public void RegisterWebRtcUrl()
        {
            VoiceElements.Interface.VPacket vp = new VoiceElements.Interface.VPacket(this.Guid, 1024, "TelephonyServer.RegisterWebRtcUrl.Invoke", 1);
            vp.DoneWriting();
            byte[] data = ExecuteCommandHelper(vp.Buffer, "TelephonyServer::RegisterWebRtcUrl()");
            vp = VoiceElements.Interface.VPacket.FromByteArray(data, "TelephonyClient.RegisterWebRtcUrl.Reply");
            int packetVersion = vp.Version;
            if (packetVersion == 1)
            {
                vp.DoneReading();

                lock (m_RegisteredWebRtcUrl)
                {
                    if (!m_RegisteredWebRtcUrl.Contains("*"))
                    {
                        m_RegisteredWebRtcUrl.Add("*");
                    }
                }
            }
            else { vp.DoneReading(); throw new System.Exception("TelephonyServer::RegisterWebRtcUrl() Wrong Packet Version Received From Invocation."); }
        }

        /// <summary>
        /// Registers the TelephonyServer object with all connected 8 Channel Server(s) so calls with the specified WebRtc URL will be routed to the WebRtcInChannel object that answered.
        /// </summary>
        /// <param name="webRtcUrl"></param>
        public void RegisterWebRtcUrl(string webRtcUrl)
        {
            int size = 1024;
            if (webRtcUrl != null)
            {
                size += (webRtcUrl.Length * 2);
            }
            VoiceElements.Interface.VPacket vp = new VoiceElements.Interface.VPacket(this.Guid, size, "TelephonyServer.RegisterWebRtcUrl.string.Invoke", 1);
            vp.WriteNullableString(webRtcUrl);
            vp.DoneWriting();
            byte[] data = ExecuteCommandHelper(vp.Buffer, "TelephonyServer::RegisterWebRtcUrl(string)");
            vp = VoiceElements.Interface.VPacket.FromByteArray(data, "TelephonyClient.RegisterWebRtcUrl.string.Reply");
            int packetVersion = vp.Version;
            if (packetVersion == 1)
            {
                vp.DoneReading();

                lock (m_RegisteredWebRtcUrl)
                {
                    if (!m_RegisteredWebRtcUrl.Contains(webRtcUrl))
                    {
                        m_RegisteredWebRtcUrl.Add(webRtcUrl);
                    }
                }
            }
            else { vp.DoneReading(); throw new System.Exception("TelephonyServer::RegisterWebRtcUrl(string) Wrong Packet Version Received From Invocation."); }
        }

        /// <summary>
        /// Registers the TelephonyServer object with all connected 8 Channel Server(s) so calls with the specified WebRtc URLs will be routed to the WebRtcInChannel object that answered.
        /// </summary>
        /// <param name="webRtcUrlArray"></param>
        public void RegisterWebRtcUrl(string[] webRtcUrlArray)
        {
            int size = 1024;
            if (webRtcUrlArray != null)
            {
                foreach (string webRtcUrl in webRtcUrlArray)
                {
                    if (webRtcUrl != null)
                    {
                        size += (webRtcUrl.Length * 2);
                    }
                }
            }
            VoiceElements.Interface.VPacket vp = new VoiceElements.Interface.VPacket(this.Guid, size, "TelephonyServer.RegisterWebRtcUrl.string[].Invoke", 1);
            vp.Serialize(webRtcUrlArray);
            vp.DoneWriting();
            byte[] data = ExecuteCommandHelper(vp.Buffer, "TelephonyServer::RegisterWebRtcUrl(string[])");
            vp = VoiceElements.Interface.VPacket.FromByteArray(data, "TelephonyClient.RegisterWebRtcUrl.string[].Reply");
            int packetVersion = vp.Version;
            if (packetVersion == 1)
            {
                vp.DoneReading();
                lock (m_RegisteredWebRtcUrl)
                {
                    foreach (string webRtcUrl in webRtcUrlArray)
                    {
                        if (!m_RegisteredWebRtcUrl.Contains(webRtcUrl))
                        {
                            m_RegisteredWebRtcUrl.Add(webRtcUrl);
                        }
                    }
                }
            }
            else { vp.DoneReading(); throw new System.Exception("TelephonyServer::RegisterWebRtcUrl(string[]) Wrong Packet Version Received From Invocation."); }
        }

        /// <summary>
        ///  Unregisters all WebRtc URLs on all containers
        /// </summary>
        public void UnregisterWebRtcUrl()
        {
            VoiceElements.Interface.VPacket vp = new VoiceElements.Interface.VPacket(this.Guid, 1024, "TelephonyServer.UnregisterWebRtcUrl.Invoke", 1);
            vp.DoneWriting();
            byte[] data = ExecuteCommandHelper(vp.Buffer, "TelephonyServer::UnregisterWebRtcUrl()");
            vp = VoiceElements.Interface.VPacket.FromByteArray(data, "TelephonyClient.UnregisterWebRtcUrl.Reply");
            int packetVersion = vp.Version;
            if (packetVersion == 1)
            {
                vp.DoneReading();
                lock (m_RegisteredWebRtcUrl)
                {
                    if (m_RegisteredWebRtcUrl.Contains("*"))
                    {
                        m_RegisteredWebRtcUrl.Remove("*");
                    }
                }
            }
            else { vp.DoneReading(); throw new System.Exception("TelephonyServer::UnregisterWebRtcUrl() Wrong Packet Version Received From Invocation."); }
        }

        /// <summary>
        /// Unregisters a single WebRtc URL on all containers
        /// </summary>
        /// <param name="webRtcUrl"></param>
        public void UnregisterWebRtcUrl(string webRtcUrl)
        {
            int size = 1024;
            if (webRtcUrl != null)
            {
                size += (webRtcUrl.Length * 2);
            }
            VoiceElements.Interface.VPacket vp = new VoiceElements.Interface.VPacket(this.Guid, size, "TelephonyServer.UnregisterWebRtcUrl.string.Invoke", 1);
            vp.WriteNullableString(webRtcUrl);
            vp.DoneWriting();
            byte[] data = ExecuteCommandHelper(vp.Buffer, "TelephonyServer::UnregisterWebRtcUrl(string)");
            vp = VoiceElements.Interface.VPacket.FromByteArray(data, "TelephonyClient.UnregisterWebRtcUrl.string.Reply");
            int packetVersion = vp.Version;
            if (packetVersion == 1)
            {
                vp.DoneReading();
                lock (m_RegisteredWebRtcUrl)
                {
                    if (m_RegisteredWebRtcUrl.Contains(webRtcUrl))
                    {
                        m_RegisteredWebRtcUrl.Remove(webRtcUrl);
                    }
                }
            }
            else { vp.DoneReading(); throw new System.Exception("TelephonyServer::UnregisterWebRtcUrl(string) Wrong Packet Version Received From Invocation."); }
        }

        /// <summary>
        /// Unregisters a set of WebRtc URLs on all containers
        /// </summary>
        /// <param name="webRtcUrlArray"></param>
        public void UnregisterWebRtcUrl(string[] webRtcUrlArray)
        {
            int size = 1024;
            if (webRtcUrlArray != null)
            {
                foreach (string webRtcUrl in webRtcUrlArray)
                {
                    if (webRtcUrl != null)
                    {
                        size += (webRtcUrl.Length * 2);
                    }
                }
            }
            VoiceElements.Interface.VPacket vp = new VoiceElements.Interface.VPacket(this.Guid, size, "TelephonyServer.UnregisterWebRtcUrl.string[].Invoke", 1);
            vp.Serialize(webRtcUrlArray);
            vp.DoneWriting();
            byte[] data = ExecuteCommandHelper(vp.Buffer, "TelephonyServer::UnregisterWebRtcUrl(string[])");
            vp = VoiceElements.Interface.VPacket.FromByteArray(data, "TelephonyClient.UnregisterWebRtcUrl.string[].Reply");
            int packetVersion = vp.Version;
            if (packetVersion == 1)
            {
                vp.DoneReading();
                lock (m_RegisteredWebRtcUrl)
                {
                    foreach (string webRtcUrl in webRtcUrlArray)
                    {
                        if (m_RegisteredWebRtcUrl.Contains(webRtcUrl))
                        {
                            m_RegisteredWebRtcUrl.Remove(webRtcUrl);
                        }
                    }
                }
            }
            else { vp.DoneReading(); throw new System.Exception("TelephonyServer::RegisterWebRtcUrl(string[]) Wrong Packet Version Received From Invocation."); }
        }




        /// <summary>
        /// Per-command levels this client supports. The static constructor seeds them and
        /// VersionExchange sends them to the server.
        /// </summary>
        static Dictionary<string, int> _ClientCommandLevels = new Dictionary<string, int>();
        /// <summary>
        /// Null until VersionExchange runs. GetServerCommandLevel treats null as a server that
        /// knows nothing about levels.
        /// </summary>
        Dictionary<string, int> _ServerCommandLevels = null;
        /// <summary>
        /// Returns 1 when no table was received or when the command is missing from it. After the
        /// fallback in VersionExchange, "VoiceResource.Properties.Invoke" yields 2 and any other
        /// command yields 1.
        /// </summary>
        internal int GetServerCommandLevel(string command)
        {
            if (_ServerCommandLevels == null)
            {
                // Server does not support 'levels'
                return 1;
            }
            int level;
            if (_ServerCommandLevels.TryGetValue(command, out level) == false)
            {
                // Server doesn't need us at level.
                return 1;
            }
            return level;
        }

        internal void VersionExchange()
        {
            // Write Client Version
            int size = 1024;
            // Capacity is 1024 plus 1024 plus 100 bytes per client level. With the two seeded
            // levels that is 2248 bytes.
            size += 1024 + (100 * _ClientCommandLevels.Count);
            VoiceElements.Interface.VPacket vp = new VoiceElements.Interface.VPacket(Guid, size, "TelephonyServer.VersionExchange.Invoke", 1);
            System.Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            Log.Write("TelephonyServer::VersionExchange() VoiceElements Client Version: {0}", version);
            vp.Serialize(version);
            vp.Serialize(_ClientCommandLevels);
            vp.DoneWriting();
            // Read Server Version
            try
            {
                // Skips WaitForConnection but allows LinkDown, so a transport failure here still
                // drops the link.
                byte[] data = ExecuteCommandHelper(vp.Buffer, "TelephonyServer::VersionExchange()", true, false);
                vp = VoiceElements.Interface.VPacket.FromByteArray(data, "TelephonyClient.VersionExchange.Reply");
                int packetVersion = vp.Version;
                if (packetVersion == 1)
                {
                    _ServerVersion = (System.Version)vp.Deserialize();
                    _ServerCommandLevels = (Dictionary<string, int>)vp.Deserialize();
                    vp.DoneReading();
                    Log.Write("TelephonyServer::VersionExchange() Connected to VoiceElements Server Version: {0}", _ServerVersion);
                }
                else
                {
                    vp.DoneReading();
                    throw new Exception("TelephonyServer::VersionExchange() Wrong Packet Version Received From Invocation.");
                }
            }
            catch (Exception exp)
            {
                Log.WriteException(exp, "VersionExchange");
                // Exception.. server didn't support invocation.
                // From this we can extrapolate the server version that it declared in the connection protocol. (Basic)
                Log.Write("Unable to accomplish Version Exchange.  Defaulting to Basic (1.0.0.0) Version.");
                _ServerVersion = new System.Version(1, 0, 0, 0);
                _ServerCommandLevels = new Dictionary<string, int>();
                _ServerCommandLevels.Add("VoiceResource.Properties.Invoke", 2);
            }
        }
        private System.Version _ServerVersion = new System.Version(1, 0, 0, 0);

        /// <summary>
        /// Read from the executing assembly on each call, so it is the same value VersionExchange
        /// logs and sends.
        /// </summary>
        public System.Version GetClientVersion()
        {
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        }

        public System.Version GetServerVersion()
        {
            return _ServerVersion;
        }

        /// <summary>
        /// With IPC it behaves like the synchronous helper. Otherwise it wraps the command in an
        /// Async.Invoke packet tagged with an AsyncWait UniqueId, reads the immediate reply, then
        /// blocks until OnAsyncComplete posts the real reply or an exception.
        /// </summary>
        internal byte[] ExecuteCommandHelperAsync(byte[] buffer, string invoker)
        {
            VoiceElements.Common.ElementsException elementsException = null;
            byte[] retVal = null;
            // The session is captured before the call, so LinkDown runs only when the failing
            // session is still the current one and not one a concurrent reconnect has already
            // replaced.
            IpcElements.Session invokeSession = this.m_Session;
            try
            {
                if (ClientObject.UseIpcElements)
                {
                    WaitForConnection();
                    IpcElements.MRaw mrawIn = new IpcElements.MRaw();
                    mrawIn.RawPacket = buffer;
                    IpcElements.MRaw mrawOut = (IpcElements.MRaw)this.m_Session.SendMessage(mrawIn);
                    return mrawOut.RawPacket;
                }
                else
                {
                    // The using block disposes the AsyncWait whether the wait ends with a reply,
                    // an exception or a thrown error.
                    using (AsyncWait asyncWait = new AsyncWait())
                    {
                        WaitForConnection();
                        VoiceElements.Interface.VPacket vpAsync = new VoiceElements.Interface.VPacket(this.Guid, buffer.Length + 1024, "TelephonyServer.Async.Invoke", 1);
                        vpAsync.BinaryWriter.Write(asyncWait.UniqueId);
                        vpAsync.Serialize(buffer);
                        vpAsync.DoneWriting();

                        retVal = TelephonyServerLink.ExecuteServerCommand(vpAsync.Buffer);
                        VoiceElements.Interface.VPacket vp2 = VoiceElements.Interface.VPacket.FromByteArray(retVal, "TelephonyClient.Async.Reply");

                        asyncWait.WaitForReply();
                        if (asyncWait.Exception != null)
                        {
                            // An exception posted by the server through OnAsyncComplete is
                            // rethrown here as it was received.
                            throw asyncWait.Exception;
                        }
                        if (asyncWait.Reply == null)
                        {
                            throw new ElementsException("Async Reply was Null!");
                        }
                        return asyncWait.Reply;
                    }
                }
            }
            catch (VoiceElements.Common.ElementsException exp)
            {
                // ElementsException is stored and rethrown unchanged without calling LinkDown, so
                // errors reported by the server do not tear down a working link.
                elementsException = exp;
            }
            catch (Exception exp)
            {
                // Any other failure is logged, drops the link so reconnection can begin, and is
                // rethrown wrapped with the invoker's name.
                StaticLog.WriteException(exp, "TelephonyServer::ExecuteCommandHelperAsync on behalf of {0} Error Invoking Command.", invoker);
                if (ClientObject.UseIpcElements)
                {
                    IpcElements.Session curSession = this.m_Session;
                    if (invokeSession != null && curSession != null && invokeSession.Equals(curSession))
                    {
                        LinkDown();
                    }
                }
                else
                {
                    LinkDown();
                }
                throw new Exception(String.Format("TelephonyServer::ExecuteCommandHelperAsync on behalf of {0} Error Invoking Command.  {1}", invoker, exp.Message), exp);
            }
            if (elementsException != null)
            {
                throw elementsException;
            }
            return retVal;
        }

        /// <summary>
        /// Returns false only when a handler clears Reconnect on the shared arguments. With several
        /// handlers the value left after the last one decides.
        /// </summary>
        internal bool PerformConnectionLost()
        {
            ConnectionLost connectionLost = this.ConnectionLost;
            if (connectionLost != null)
            {

                ConnectionLostEventArgs connectionLostEventArgs = new ConnectionLostEventArgs(this);
                connectionLost(this, connectionLostEventArgs);
                if (!connectionLostEventArgs.Reconnect)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Runs the restore work on a thread named "ConnectionRestored", so the caller is not
        /// blocked while the commands are replayed.
        /// </summary>
        internal void PerformConnectionRestored()
        {
            System.Threading.ThreadStart threadStart = new System.Threading.ThreadStart(this.ConnectionRestoredThread);
            System.Threading.Thread connectionRestoredThread = new System.Threading.Thread(threadStart);
            connectionRestoredThread.Name = "ConnectionRestored";
            connectionRestoredThread.Start();
        }

        /// <summary>
        /// Replays state in a fixed order: single-client mode, AutoAssignVoiceResources, CacheMode,
        /// CacheName, DNIS registrations, WebRTC URLs. Each step's failure is logged and the next
        /// step still runs, and the ConnectionRestored event fires last.
        /// </summary>
        internal void ConnectionRestoredThread()
        {
            // Forces the setters below to send their current values even though the fields already
            // hold them.
            m_ForceSendOfUpdateOnlyCommands = true;

            try
            {
                if (m_SingleClientMode == true)
                {
                    try
                    {
                        SetSingleClientMode();
                        Log.Write("Restored state SingleClientMode.");
                    }
                    catch (Exception exp)
                    {
                        Log.WriteException(exp, "Restoring state SingleClientMode failed.");
                    }
                }

                // assign to local variable, property may change via events during loop
                bool autoAssignVoiceResources = m_AutoAssignVoiceResources;
                try
                {
                    // Assigning the unchanged value still sends the command, because
                    // m_ForceSendOfUpdateOnlyCommands is true.
                    this.AutoAssignVoiceResources = autoAssignVoiceResources;
                    Log.Write("Restored state AutoAssignVoiceResources={0}.", autoAssignVoiceResources);
                }
                catch (System.Exception exp)
                {
                    Log.WriteException(exp, "Restoring state AutoAssignVoiceResources={0} failed.", autoAssignVoiceResources);
                }

                // assign to local variable, property may change via events during loop
                VoiceElements.Interface.CacheMode cacheMode = m_CacheMode;
                try
                {
                    this.CacheMode = cacheMode;
                    Log.Write("Restored state CacheMode={0}.", cacheMode);
                }
                catch (System.Exception exp)
                {
                    Log.WriteException(exp, "Restoring state CacheMode={0} failed.", cacheMode);
                }

                // assign to local variable, property may change via events during loop
                string cacheName = m_CacheName;
                try
                {
                    this.CacheName = cacheName;
                    Log.Write("Restored state CacheName={0}.", cacheName);
                }
                catch (System.Exception exp)
                {
                    Log.WriteException(exp, "Restoring state CacheName={0} failed.", cacheName);
                }

                // RegisterDNIS locks this same list again, which a monitor allows on the same
                // thread. Because every value is already present, nothing is added and the
                // foreach's enumerator stays valid.
                lock (m_RegisteredDnis)
                {
                    foreach (string dnis in m_RegisteredDnis)
                    {
                        if (dnis == "*")
                        {
                            try
                            {
                                RegisterDNIS();
                                Log.Write("Restored state RegisterDNIS()");
                            }
                            catch (System.Exception exp)
                            {
                                Log.WriteException(exp, "Restoring state RegisterDNIS() failed.");
                            }
                        }
                        else
                        {
                            try
                            {
                                RegisterDNIS(dnis);
                                Log.Write("Restored state RegisterDNIS({0})", dnis);
                            }
                            catch (System.Exception exp)
                            {
                                Log.WriteException(exp, "Restoring state RegisterDNIS({0}) failed.", dnis);
                            }
                        }
                    }
                }
                // Same replay pattern as the DNIS loop. "*" maps back to the parameterless
                // RegisterWebRtcUrl.
                lock (m_RegisteredWebRtcUrl)
                {
                    foreach (string webRtcUrl in m_RegisteredWebRtcUrl)
                    {
                        if (webRtcUrl == "*")
                        {
                            try
                            {
                                RegisterWebRtcUrl();
                                Log.Write("Restored state RegisterWebRtcUrl()");
                            }
                            catch (System.Exception exp)
                            {
                                Log.WriteException(exp, "Restoring state RegisterWebRtcUrl() failed.");
                            }
                        }
                        else
                        {
                            try
                            {
                                RegisterWebRtcUrl(webRtcUrl);
                                Log.Write("Restored state RegisterWebRtcUrl({0})", webRtcUrl);
                            }
                            catch (System.Exception exp)
                            {
                                Log.WriteException(exp, "Restoring state RegisterWebRtcUrl({0}) failed.", webRtcUrl);
                            }
                        }
                    }
                }
            }
            finally
            {
                // The flag is cleared even if a replay step throws, so later setters go back to
                // skipping unchanged values.
                m_ForceSendOfUpdateOnlyCommands = false;
            }
            try
            {
                // Copied to a local before the null check, and exceptions from handlers are logged
                // rather than ending the thread unhandled.
                ConnectionRestored connectionRestored = this.ConnectionRestored;
                if (connectionRestored != null)
                {
                    ConnectionRestoredEventArgs connectionRestoredEventArgs = new ConnectionRestoredEventArgs(this);
                    connectionRestored(this, connectionRestoredEventArgs);
                }
            }
            catch (Exception exp)
            {
                Log.WriteException(exp, "ConnectionRestoredThread");
            }
        }

        /// <summary>
        /// The ordinary path: wait for the connection first, and call LinkDown on a transport
        /// failure.
        /// </summary>
        internal byte[] ExecuteCommandHelper(byte[] buffer, string invoker)
        {
            return ExecuteCommandHelper(buffer, invoker, false, false);
        }

        /// <summary>
        /// skipWaitForConnection lets a caller send while the connection is still being set up, as
        /// VersionExchange does. skipLinkDown keeps a failure from tearing down the link.
        /// </summary>
        internal byte[] ExecuteCommandHelper(byte[] buffer, string invoker, bool skipWaitForConnection, bool skipLinkDown)
        {
            if (!skipWaitForConnection)
            {
                WaitForConnection();
            }
            // Captured after the wait, so the LinkDown check compares against the session this
            // command was actually sent on.
            IpcElements.Session invokeSession = this.m_Session;
            VoiceElements.Common.ElementsException elementsException = null;
            byte[] retVal = null;
            try
            {
                if (ClientObject.UseIpcElements)
                {
                    IpcElements.MRaw mrawIn = new IpcElements.MRaw();
                    mrawIn.RawPacket = buffer;
                    IpcElements.MRaw mrawOut = (IpcElements.MRaw)this.m_Session.SendMessage(mrawIn);
                    return mrawOut.RawPacket;
                }
                else
                {
                    retVal = TelephonyServerLink.ExecuteServerCommand(buffer);
                }
            }
            catch (VoiceElements.Common.ElementsException exp)
            {
                // Server-side ElementsException errors pass through unwrapped and leave the link
                // up.
                elementsException = exp;
            }
            catch (Exception exp)
            {
                StaticLog.WriteException(exp, "TelephonyServer::ExecuteCommandHelper on behalf of {0} Error Invoking Command.", invoker);
                // Only transport failures reach this branch. With IPC, LinkDown runs only if the
                // session has not already changed.
                if (!skipLinkDown)
                {
                    if (ClientObject.UseIpcElements)
                    {
                        IpcElements.Session curSession = this.m_Session;
                        if (invokeSession != null && curSession != null && invokeSession.Equals(curSession))
                        {
                            LinkDown();
                        }
                    }
                    else
                    {
                        LinkDown();
                    }
                }
                throw new Exception(String.Format("TelephonyServer::ExecuteCommandHelper on behalf of {0} Error Invoking Command.  {1}", invoker, exp.Message), exp);
            }
            if (elementsException != null)
            {
                throw elementsException;
            }
            return retVal;
        }

        /// <summary>
        /// The reply holds the conference's link info followed by a nullable name. The client
        /// Conference object is built only after a version-1 reply.
        /// </summary>
        public Conference GetConference()
        {
            VoiceElements.Interface.TelephonyLinkInfo telephonyLinkInfo = null;
            String name = null;

            VoiceElements.Interface.VPacket vp = new VoiceElements.Interface.VPacket(this.Guid, 1024, "TelephonyServer.GetConference.Invoke", 1);
            vp.DoneWriting();
            byte[] data = ExecuteCommandHelper(vp.Buffer, "TelephonyServer::GetConference()");
            vp = VoiceElements.Interface.VPacket.FromByteArray(data, "TelephonyClient.GetConference.Reply");
            int packetVersion = vp.Version;
            if (packetVersion == 1)
            {
                telephonyLinkInfo = (VoiceElements.Interface.TelephonyLinkInfo)vp.Deserialize();
                name = vp.ReadNullableString();
                vp.DoneReading();
            }
            else { vp.DoneReading(); throw new System.Exception("TelephonyServer::GetConference() Wrong Packet Version Received From Invocation."); }

            Conference conference = new Conference(this, telephonyLinkInfo, name);
            return conference;
        }

        /// <summary>
        /// Uses the async helper, so in non-IPC mode the call blocks until OnAsyncComplete delivers
        /// the allocated channel's link info.
        /// </summary>
        public ChannelResource GetChannel()
        {
            VoiceElements.Interface.TelephonyLinkInfo telephonyLinkInfo = null;
            VoiceElements.Interface.VPacket vp = new VoiceElements.Interface.VPacket(this.Guid, 1024, "TelephonyServer.GetChannel.Invoke", 1);
            vp.DoneWriting();
            byte[] data = ExecuteCommandHelperAsync(vp.Buffer, "TelephonyServer::GetChannel()");
            vp = VoiceElements.Interface.VPacket.FromByteArray(data, "TelephonyClient.GetChannel.Reply");
            int packetVersion = vp.Version;
            if (packetVersion == 1)
            {
                telephonyLinkInfo = (VoiceElements.Interface.TelephonyLinkInfo)vp.Deserialize();
                vp.DoneReading();
            }
            else { vp.DoneReading(); throw new System.Exception("TelephonyServer::GetChannel() Wrong Packet Version Received From Invocation."); }

            return GetChannelHelper(telephonyLinkInfo);
        }

        public ChannelResource GetChannel(System.Type type)
        {
            // Only these five classes are accepted; WebRtcChannel is not in the set even though
            // GetChannelHelper can build one.
            if ((type != typeof(SipChannel)) && (type != typeof(DigitalChannel)) && (type != typeof(MsiChannel)) && (type != typeof(T1Channel)) && (type != typeof(AnalogChannel)))
            {
                throw new VoiceElements.Common.ElementsException("TelephonyServer::GetChannel(Type) -- You can only specify SipChannel, DigitalChannel, MsiChannel, T1Channel or AnalogChannel for the type!");
            }

            VoiceElements.Interface.TelephonyLinkInfo telephonyLinkInfo = null;
            VoiceElements.Interface.VPacket vp = new VoiceElements.Interface.VPacket(this.Guid, 1024, "TelephonyServer.GetChannel.Type.Invoke", 1);
            // The type's full name is what is sent to the server.
            vp.WriteNullableString(type.ToString());
            vp.DoneWriting();
            byte[] data = ExecuteCommandHelperAsync(vp.Buffer, "TelephonyServer::GetChannel(Type)");
            vp = VoiceElements.Interface.VPacket.FromByteArray(data, "TelephonyClient.GetChannel.Type.Reply");
            int packetVersion = vp.Version;
            if (packetVersion == 1)
            {
                telephonyLinkInfo = (VoiceElements.Interface.TelephonyLinkInfo)vp.Deserialize();
                vp.DoneReading();
            }
            else { vp.DoneReading(); throw new System.Exception("TelephonyServer::GetChannel(Type) Wrong Packet Version Received From Invocation."); }

            return GetChannelHelper(telephonyLinkInfo);
        }

        public ChannelResource GetChannel(string deviceName)
        {
            VoiceElements.Interface.TelephonyLinkInfo telephonyLinkInfo = null;
            VoiceElements.Interface.VPacket vp = new VoiceElements.Interface.VPacket(this.Guid, 1024, "TelephonyServer.GetChannel.string.Invoke", 1);
            // The device name is sent as a nullable string.
            vp.WriteNullableString(deviceName);
            vp.DoneWriting();
            byte[] data = ExecuteCommandHelperAsync(vp.Buffer, "TelephonyServer::GetChannel(string)");
            vp = VoiceElements.Interface.VPacket.FromByteArray(data, "TelephonyClient.GetChannel.string.Reply");
            int packetVersion = vp.Version;
            if (packetVersion == 1)
            {
                telephonyLinkInfo = (VoiceElements.Interface.TelephonyLinkInfo)vp.Deserialize();
                vp.DoneReading();
            }
            else { vp.DoneReading(); throw new System.Exception("TelephonyServer::GetChannel(string) Wrong Packet Version Received From Invocation."); }

            return GetChannelHelper(telephonyLinkInfo);
        }

        public ChannelResource GetChannel(int port)
        {
            VoiceElements.Interface.TelephonyLinkInfo telephonyLinkInfo = null;
            VoiceElements.Interface.VPacket vp = new VoiceElements.Interface.VPacket(this.Guid, 1024, "TelephonyServer.GetChannel.int.Invoke", 1);
            // The port number is sent as its decimal string, not as an Int32.
            vp.WriteNullableString(port.ToString());
            vp.DoneWriting();
            byte[] data = ExecuteCommandHelperAsync(vp.Buffer, "TelephonyServer::GetChannel(int)");
            vp = VoiceElements.Interface.VPacket.FromByteArray(data, "TelephonyClient.GetChannel.int.Reply");
            int packetVersion = vp.Version;
            if (packetVersion == 1)
            {
                telephonyLinkInfo = (VoiceElements.Interface.TelephonyLinkInfo)vp.Deserialize();
                vp.DoneReading();
            }
            else { vp.DoneReading(); throw new System.Exception("TelephonyServer::GetChannel(int) Wrong Packet Version Received From Invocation."); }

            return GetChannelHelper(telephonyLinkInfo);
        }

        /// <summary>
        /// Shared by the GetChannel overloads and GetAllChannels. It maps the proxy TypeName to a
        /// client channel class and throws ElementsException for any other name.
        /// </summary>
        internal ChannelResource GetChannelHelper(VoiceElements.Interface.TelephonyLinkInfo telephonyLinkInfo)
        {
            VoiceElements.Client.ChannelResource channelResource = null;

            switch (telephonyLinkInfo.TypeName)
            {
                case "VoiceElements.Interface.SipChannelProxy":
                    channelResource = new VoiceElements.Client.SipChannel(this, telephonyLinkInfo);
                    break;
                case "VoiceElements.Interface.WebRtcChannelProxy":
                    channelResource = new VoiceElements.Client.WebRtcChannel(this, telephonyLinkInfo);
                    break;
                case "VoiceElements.Interface.AnalogChannelProxy":
                    channelResource = new VoiceElements.Client.AnalogChannel(this, telephonyLinkInfo);
                    break;
                case "VoiceElements.Interface.T1ChannelProxy":
                    channelResource = new VoiceElements.Client.T1Channel(this, telephonyLinkInfo);
                    break;
                case "VoiceElements.Interface.DigitalChannelProxy":
                    channelResource = new VoiceElements.Client.DigitalChannel(this, telephonyLinkInfo);
                    break;
                case "VoiceElements.Interface.MsiChannelProxy":
                    channelResource = new VoiceElements.Client.MsiChannel(this, telephonyLinkInfo);
                    break;
                default:
                    throw new VoiceElements.Common.ElementsException("Error: TypeName was invalid!");
            }

            if (channelResource.VoiceResource == null)
            {
                Log.Write("No associated voice resource.");
            }
            else
            {
                Log.Write("Channel came with an associated voice resource.");
            }

            return channelResource;
        }

        /// <summary>
        /// Uses the async helper and logs the received Guid, TypeName and Url before wrapping them
        /// in a VoiceResource.
        /// </summary>
        public VoiceResource GetVoiceResource()
        {
            VoiceElements.Interface.TelephonyLinkInfo telephonyLinkInfo = null;
            VoiceElements.Interface.VPacket vp = new VoiceElements.Interface.VPacket(this.Guid, 1024, "TelephonyServer.GetVoiceResource.Invoke", 1);
            vp.DoneWriting();
            byte[] data = ExecuteCommandHelperAsync(vp.Buffer, "TelephonyServer::GetVoiceResource()");
            vp = VoiceElements.Interface.VPacket.FromByteArray(data, "TelephonyClient.GetVoiceResource.Reply");
            int packetVersion = vp.Version;
            if (packetVersion == 1)
            {
                telephonyLinkInfo = (VoiceElements.Interface.TelephonyLinkInfo)vp.Deserialize();
                vp.DoneReading();
            }
            else { vp.DoneReading(); throw new System.Exception("TelephonyServer::GetVoiceResource() Wrong Packet Version Received From Invocation."); }

            Log.Write("Received TLI: " + telephonyLinkInfo.Guid.ToString());
            Log.Write("Received TLI: " + telephonyLinkInfo.TypeName);
            Log.Write("Received TLI: " + telephonyLinkInfo.Url);
            VoiceResource voiceResource = new VoiceResource(this, telephonyLinkInfo);

            return voiceResource;
        }

        /// <summary>
        /// A null list from the server gives null, not an empty list. An unknown TypeName in any
        /// entry makes GetChannelHelper throw partway through.
        /// </summary>
        public List<ChannelResource> GetAllChannels()
        {
            List<VoiceElements.Interface.TelephonyLinkInfo> telephonyLinkInfos = null;
            VoiceElements.Interface.VPacket vp = new VoiceElements.Interface.VPacket(this.Guid, 1024, "TelephonyServer.GetAllChannels.Invoke", 1);
            vp.DoneWriting();
            byte[] data = ExecuteCommandHelper(vp.Buffer, "TelephonyServer::GetAllChannels()");
            vp = VoiceElements.Interface.VPacket.FromByteArray(data, "TelephonyClient.GetAllChannels.Reply");
            int packetVersion = vp.Version;
            if (packetVersion == 1)
            {
                telephonyLinkInfos = (List<VoiceElements.Interface.TelephonyLinkInfo>)vp.Deserialize();
                vp.DoneReading();
            }
            else { vp.DoneReading(); throw new System.Exception("TelephonyServer::GetAllChannels() Wrong Packet Version Received From Invocation."); }

            if (telephonyLinkInfos == null)
            {
                return null;
            }
            List<ChannelResource> channelResources = new List<ChannelResource>();
            foreach (VoiceElements.Interface.TelephonyLinkInfo telephonyLinkInfo in telephonyLinkInfos)
            {
                ChannelResource channelResource = GetChannelHelper(telephonyLinkInfo);
                channelResources.Add(channelResource);
            }
            return channelResources;
        }

        /// <summary>
        /// A null reply list gives null. Otherwise every link info becomes a VoiceResource, with no
        /// check on its type.
        /// </summary>
        public List<VoiceResource> GetAllVoiceResources()
        {
            List<VoiceElements.Interface.TelephonyLinkInfo> telephonyLinkInfos = null;
            VoiceElements.Interface.VPacket vp = new VoiceElements.Interface.VPacket(this.Guid, 1024, "TelephonyServer.GetAllVoiceResources.Invoke", 1);
            vp.DoneWriting();
            byte[] data = ExecuteCommandHelper(vp.Buffer, "TelephonyServer::GetAllVoiceResources()");
            vp = VoiceElements.Interface.VPacket.FromByteArray(data, "TelephonyClient.GetAllVoiceResources.Reply");
            int packetVersion = vp.Version;
            if (packetVersion == 1)
            {
                telephonyLinkInfos = (List<VoiceElements.Interface.TelephonyLinkInfo>)vp.Deserialize();
                vp.DoneReading();
            }
            else { vp.DoneReading(); throw new System.Exception("TelephonyServer::GetAllVoiceResources() Wrong Packet Version Received From Invocation."); }

            if (telephonyLinkInfos == null)
            {
                return null;
            }
            List<VoiceResource> voiceResources = new List<VoiceResource>();
            foreach (VoiceElements.Interface.TelephonyLinkInfo telephonyLinkInfo in telephonyLinkInfos)
            {
                VoiceResource voiceResource = new VoiceResource(this, telephonyLinkInfo);
                voiceResources.Add(voiceResource);
            }
            return voiceResources;
        }

        /// <summary>
        /// In NameOnly mode only the path is sent, with size 0 and DateTime.MinValue. In other
        /// modes the local file's length and UTC write time are sent too, so a missing file becomes
        /// an ElementsException before anything goes out. Throws outright when CacheMode is None.
        /// </summary>
        public bool IsFileCached(string path)
        {
            bool returnValue = false;

            if (path == null)
            {
                throw new ElementsException("TelephonyServer::IsFileCached() Path Cannot be null.");
            }
            if (this.CacheMode == CacheMode.None)
            {
                throw new ElementsException("TelephonyServer::IsFileCached() Cannot Execute if CacheMode Is NONE.");
            }

            FileInformation fileInformation = new FileInformation();

            try
            {
                if (this.CacheMode == CacheMode.NameOnly)
                {
                    fileInformation.FileName = path;
                    fileInformation.FileSize = 0;
                    fileInformation.ModifiedDate = System.DateTime.MinValue;
                }
                else
                {
                    System.IO.FileInfo fileInfo = new System.IO.FileInfo(path);
                    fileInformation.FileName = path;
                    fileInformation.FileSize = fileInfo.Length;
                    fileInformation.ModifiedDate = fileInfo.LastWriteTime.ToUniversalTime();
                }
            }
            catch 
            {
                throw new ElementsException("Can't Get File Info for file: " + path);
            }

            int size = 1024;
            if (path != null)
            {
                size += (path.Length * 2);
            }
            VPacket vp = new VPacket(this.Guid, 1024, "TelephonyServer.IsFileCached.FileInformation.Invoke", 1);
            vp.Serialize(fileInformation);
            vp.DoneWriting();
            byte[] data = ExecuteCommandHelper(vp.Buffer, "TelephonyServer::IsFileCached()");
            vp = VPacket.FromByteArray(data, "TelephonyClient.IsFileCached.FileInformation.Reply");
            int packetVersion = vp.Version;
            if (packetVersion == 1)
            {
                // The server's answer is a single Boolean.
                returnValue = vp.BinaryReader.ReadBoolean();
                vp.DoneReading();
            }
            else { vp.DoneReading(); throw new System.Exception("TelephonyServer::GetAllVoiceResources() Wrong Packet Version Received From Invocation."); }
            return returnValue;
        }

        /// <summary>
        /// Defaults to true. The setter sends only when the value changes, unless a replay is
        /// forcing it, and updates the field only after the command returns, so a failed send keeps
        /// the old value.
        /// </summary>
        bool m_AutoAssignVoiceResources = true;
        public bool AutoAssignVoiceResources
        {
            get
            {
                return m_AutoAssignVoiceResources;
            }
            set
            {
                if ((this.m_AutoAssignVoiceResources == value) && !m_ForceSendOfUpdateOnlyCommands)
                {
                    return;
                }
                VPacket vp = new VPacket(this.Guid, 1024, "TelephonyServer.AutoAssignVoiceResources.Set", 1);
                vp.BinaryWriter.Write(value);
                vp.DoneWriting();
                byte[] data = ExecuteCommandHelper(vp.Buffer, "TelephonyServer::AutoAssignVoiceResources()");
                vp = VPacket.FromByteArray(data, "TelephonyClient.AutoAssignVoiceResources.Reply");
                m_AutoAssignVoiceResources = value;
            }
        }

        /// <summary>
        /// Defaults to DataOnly. Only NameOnly makes the wave, TIF and PDF helpers below send work
        /// to the server; in any other mode they run locally.
        /// </summary>
        CacheMode m_CacheMode = CacheMode.DataOnly;
        public CacheMode CacheMode
        {
            get
            {
                return m_CacheMode;
            }
            set
            {
                if ((this.m_CacheMode == value) && !m_ForceSendOfUpdateOnlyCommands)
                {
                    return;
                }
                VPacket vp = new VPacket(this.Guid, 1024, "TelephonyServer.CacheMode.Set", 1);
                vp.BinaryWriter.Write((int)value);
                vp.DoneWriting();
                byte[] data = ExecuteCommandHelper(vp.Buffer, "TelephonyServer::CacheMode()");
                vp = VPacket.FromByteArray(data, "TelephonyClient.CacheMode.Reply");
                this.m_CacheMode = value;
            }
        }

        /// <summary>
        /// Starts null. The setter compares with ==, so assigning null again sends nothing unless a
        /// replay is forcing it.
        /// </summary>
        string m_CacheName;
        public string CacheName
        {
            get
            {
                return m_CacheName;
            }
            set
            {
                if ((this.m_CacheName == value) && !m_ForceSendOfUpdateOnlyCommands)
                {
                    return;
                }
                VPacket vp = new VPacket(this.Guid, 1024, "TelephonyServer.CacheName.Set", 1);
                vp.WriteNullableString(value);
                vp.DoneWriting();
                byte[] data = ExecuteCommandHelper(vp.Buffer, "TelephonyServer::CacheName()");
                vp = VPacket.FromByteArray(data, "TelephonyClient.CacheName.Reply");
                this.m_CacheName = value;
            }
        }

        public string[] Voices
        {
            get
            {
                // m_Voices is assigned only here, so the first answer is cached for the life of
                // the object and later reads never ask the server again.
                if (m_Voices == null)
                {
                    VPacket vp = new VPacket(this.Guid, 1024, "TelephonyServer.Voices.Get", 1);
                    vp.DoneWriting();
                    byte[] data = ExecuteCommandHelper(vp.Buffer, "TelephonyServer::Voices()");
                    vp = VPacket.FromByteArray(data, "TelephonyClient.Voices.Reply");
                    m_Voices = (string[])vp.Deserialize();
                    vp.DoneReading();
                }
                return m_Voices;
            }
        }
        string[] m_Voices;

        /// <summary>
        /// The reply body is decoded by ServerInfo.DeSerialize straight from the packet's reader.
        /// </summary>
        public ServerInfo GetServerInfo()
        {
            VoiceElements.Common.ServerInfo serverInfo = null;

            VPacket vp = new VPacket(this.Guid, 1024, "TelephonyServer.GetServerInfo.Invoke", 1);
            vp.DoneWriting();
            byte[] data = ExecuteCommandHelper(vp.Buffer, "TelephonyServer::GetServerInfo()");
            vp = VPacket.FromByteArray(data, "TelephonyClient.GetServerInfo.Reply");
            int packetVersion = vp.Version;
            if (packetVersion == 1)
            {
                serverInfo = VoiceElements.Common.ServerInfo.DeSerialize(vp.BinaryReader);
                vp.DoneReading();
            }
            else { vp.DoneReading(); throw new System.Exception("TelephonyServer::GetServerInfo() Wrong Packet Version Received From Invocation."); }

            return serverInfo;
        }

        /// <summary>
        /// DEPRECATED.  Use other overload.
        /// </summary>
        /// <param name="baseFile"></param>
        /// <param name="appendedFile"></param>
        public void WaveAppend(string baseFile, string appendedFile)
        {
            if (baseFile == null)
            {
                throw new ElementsException("baseFile cannot be null.");
            }
            if (appendedFile == null)
            {
                throw new ElementsException("appendedFile cannot be null.");
            }
            if (this.m_CacheMode != CacheMode.NameOnly)
            {
                VoiceElements.Common.WaveUtility.Append(baseFile, appendedFile);
                return;
            }
            int size = 1024;
            size += (baseFile.Length * 2) + 16;
            size += (appendedFile.Length * 2) + 16;
            FileInformation baseFileInformation = new FileInformation(baseFile, this.m_CacheMode);
            FileInformation appendedFileInformation = new FileInformation(appendedFile, this.m_CacheMode);
            VPacket vp = new VPacket(this.Guid, size, "TelephonyServer.WaveAppend.FileInformation.FileInformation.Invoke", 1);
            vp.Serialize(baseFileInformation);
            vp.Serialize(appendedFileInformation);
            vp.DoneWriting();
            byte[] data = ExecuteCommandHelper(vp.Buffer, "TelephonyServer::WaveAppend()");
            vp = VPacket.FromByteArray(data, "TelephonyClient.WaveAppend.FileInformation.FileInformation.Reply");
            int packetVersion = vp.Version;
            if (packetVersion == 1)
            {
                vp.DoneReading();
                return;
            }
            vp.DoneReading(); throw new System.Exception("TelephonyServer::WaveAppend() Wrong Packet Version Received From Invocation.");
        }

        /// <summary>
        /// Copies the specified samples from the specified <paramref name="vapFile"/> and appends them to the specified wave file.
        /// </summary>
        /// <param name="baseFile">The name (including path) of the base wave file.</param>
        /// <param name="vapFile">The name (including path) of the source VAP file.</param>
        /// <param name="vapIndicies">An array of VAP file indices to be copied from the source VAP file and appended to the wave file.</param>
        public void WaveAppendFromVap(string baseFile, string vapFile, int[] vapIndicies)
        {
            if (vapFile == null)
            {
                throw new ElementsException("You must specify a vap file!");
            }
            if (baseFile == null)
            {
                throw new ElementsException("You must specify an output file!");
            }
            if ((vapIndicies == null) || (vapIndicies.Length == 0))
            {
                throw new ElementsException("You must specify at least one vap index!");
            }
            if (this.m_CacheMode != CacheMode.NameOnly)
            {
                VoiceElements.Common.WaveUtility.AppendFromVap(baseFile, vapFile, vapIndicies);
                return;
            }
            int size = 1024;
            size += (baseFile.Length * 2) + 16;
            size += (vapFile.Length * 2) + 16;
            size += vapIndicies.Length * 4;
            FileInformation baseFileInformation = new FileInformation(baseFile, this.m_CacheMode);
            FileInformation appendedFileInformation = new FileInformation(vapFile, this.m_CacheMode);
            VPacket vp = new VPacket(this.Guid, size, "TelephonyServer.WaveAppendFromVap.FileInformation.FileInformation.Invoke", 1);
            vp.Serialize(baseFileInformation);
            vp.Serialize(appendedFileInformation);
            vp.Serialize(vapIndicies);
            vp.DoneWriting();
            byte[] data = ExecuteCommandHelper(vp.Buffer, "TelephonyServer::WaveAppendFromVap()");
            vp = VPacket.FromByteArray(data, "TelephonyClient.WaveAppendFromVap.FileInformation.FileInformation.Reply");
            int packetVersion = vp.Version;
            if (packetVersion == 1)
            {
                vp.DoneReading();
                return;
            }
            vp.DoneReading(); throw new System.Exception("TelephonyServer::WaveAppendFromVap() Wrong Packet Version Received From Invocation.");
        }

        /// <summary>
        /// Copies the specified samples from the specified <paramref name="vapFile"/> and appends them to the specified wave file.
        /// </summary>
        /// <param name="baseFile">The name (including path) of the base wave file.</param>
        /// <param name="vapFile">The name (including path) of the source VAP file.</param>
        /// <param name="commaSeparatedIndices">A string containing a comma separated list of VAP indices to be copied from the source VAP file and appended to the wave file.</param>
        public void WaveAppendFromVap(string baseFile, string vapFile, string commaSeparatedIndices)
        {
            string[] indexStrings = commaSeparatedIndices.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (indexStrings.Length > 0)
            {
                int[] vapIndexes = new int[indexStrings.Length];
                for (int i = 0; i < indexStrings.Length; i++)
                {
                    vapIndexes[i] = Convert.ToInt32(indexStrings[i]);
                }
                this.WaveAppendFromVap(baseFile, vapFile, vapIndexes);
            }
        }

        /// <summary>
        /// Concatonates the wave data in the specified <paramref name="inputFiles"/> and writes the concatonated data to the specified <paramref name="outputFile"/>.
        /// </summary>
        /// <param name="inputFiles">An array of full path names of wave files to be concatonated.</param>
        /// <param name="outputFile">A string that contains the absolute path and name of the concatonated wave file using the .wav extension. If TelephonyServer or any other application has this file open, use a new output file name.</param>
        public void WaveConcat(string[] inputFiles, string outputFile)
        {
            if (inputFiles == null)
            {
                throw new ElementsException("inputfiles cannot be null.");
            }
            if (outputFile == null)
            {
                throw new ElementsException("outputFile cannot be null.");
            }
            foreach (string inputFile in inputFiles)
            {
                if (inputFile == null)
                {
                    throw new ElementsException("inputfiles cannot have a null element.");
                }
            }
            if (this.m_CacheMode != CacheMode.NameOnly)
            {
                VoiceElements.Common.WaveUtility.Concat(inputFiles, outputFile);
                return;
            }
            int size = 1024;
            FileInformation[] fileInformationArray = new FileInformation[inputFiles.Length];
            for (int i = 0; i < inputFiles.Length; i++)
            {
                size += (inputFiles[i].Length * 2) + 16;
                fileInformationArray[i] = new FileInformation(inputFiles[i], this.m_CacheMode);
            }
            size += (outputFile.Length * 2) + 16;
            FileInformation outFileInformation = new FileInformation(outputFile, this.m_CacheMode);
            VPacket vp = new VPacket(this.Guid, size, "TelephonyServer.WaveConcat.FileInformation[].FileInformation.Invoke", 1);
            vp.Serialize(fileInformationArray);
            vp.Serialize(outFileInformation);
            vp.DoneWriting();
            byte[] data = ExecuteCommandHelper(vp.Buffer, "TelephonyServer::WaveConcat()");
            vp = VPacket.FromByteArray(data, "TelephonyClient.WaveConcat.FileInformation[].FileInformation.Reply");
            int packetVersion = vp.Version;
            if (packetVersion == 1)
            {
                vp.DoneReading();
                return;
            }
            vp.DoneReading(); throw new System.Exception("TelephonyServer::WaveConcat() Wrong Packet Version Received From Invocation.");
        }

        /// <summary>
        /// Returns the comment from the specified file.
        /// </summary>
        /// <param name="filename">The name of the wave file.</param>
        /// <returns>The comment string.</returns>
        public string WaveGetComment(string filename)
        {
            string returnValue = null;
            if (string.IsNullOrEmpty(filename))
            {
                throw new ElementsException("Filename cannot be null.");
            }
            if (this.m_CacheMode != CacheMode.NameOnly)
            {
                return VoiceElements.Common.WaveUtility.WaveGetComment(filename);
            }
            int size = 1024;
            FileInformation fileInformation = new FileInformation(filename, this.m_CacheMode);
            size = (filename.Length * 2) + 16;
            VPacket vp = new VPacket(this.Guid, size, "TelephonyServer.WaveGetComment.FileInformation.Invoke", 1);
            vp.Serialize(fileInformation);
            vp.DoneWriting();
            byte[] data = ExecuteCommandHelper(vp.Buffer, "TelephonyClient.WaveGetComment.FileInformation.Reply");
            vp = VPacket.FromByteArray(data, "TelephonyClient.WaveGetComment.FileInformation.Reply");
            int packetVersion = vp.Version;
            if (packetVersion == 1)
            {
                returnValue = vp.ReadNullableString();
                vp.DoneReading();
            }
            else { vp.DoneReading(); throw new System.Exception("TelephonyServer::WaveGetComment() Wrong Packet Version Received From Invocation."); }
            return returnValue;
        }

        /// <summary>
        /// Writes a comment to the specified wave file.
        /// </summary>
        /// <param name="filename">The name of the wave file.</param>
        /// <param name="comment">The string to write to the comment area. </param>
        public void WaveWriteComment(string filename, string comment)
        {
            if (string.IsNullOrEmpty(filename))
            {
                throw new ElementsException("Filename cannot be null.");
            }
            if (this.m_CacheMode != CacheMode.NameOnly)
            {
                VoiceElements.Common.WaveUtility.WaveWriteComment(filename, comment);
                return;
            }
            int size = 1024;
            FileInformation fileInformation = new FileInformation(filename, this.m_CacheMode);
            size = filename.Length * 2 + 16;
            VPacket vp = new VPacket(this.Guid, size, "TelephonyServer.WaveWriteComment.FileInformation.string.Invoke", 1);
            vp.Serialize(fileInformation);
            vp.Serialize(comment);
            vp.DoneWriting();
            vp = VPacket.FromByteArray(ExecuteCommandHelper(vp.Buffer, "TelephonyClient.WaveWriteComment.FileInformation.string.Reply"), "TelephonyClient.WaveWriteComment.FileInformation.string.Reply");
            int packetVersion = vp.Version; if (packetVersion == 1) { vp.DoneReading(); return; }
            vp.DoneReading(); throw new System.Exception("TelephonyServer::WaveWriteComment() Wrong Packet Version Received From Invocation.");
        }

        /// <summary>
        /// Converts one compressed TIF file (G3, G4 or JPEG compression) to another.
        /// </summary>
        /// <param name="inputFile">The name of file to read.  Must be a TIF file.</param>
        /// <param name="outputFile">The name of the file to write out.</param>
        public void TifToTif(string inputFile, string outputFile)
        {
            if (inputFile == null)
            {
                throw new ElementsException("inputfile cannot be null.");
            }
            if (outputFile == null)
            {
                throw new ElementsException("outputFile cannot be null.");
            }
            if (this.m_CacheMode != CacheMode.NameOnly)
            {
                VoiceElements.Common.TifConverter.TifToTif(inputFile, outputFile);
                return;
            }
            int size = 1024;
            size = size + inputFile.Length * 2 + 16;
            size = size + outputFile.Length * 2 + 16;
            FileInformation inFileInformation = new FileInformation(inputFile, this.m_CacheMode);
            FileInformation outFileInformation = new FileInformation(outputFile, this.m_CacheMode);
            VPacket vp = new VPacket(this.Guid, size, "TelephonyServer.TifToTif.FileInformation.FileInformation.Invoke", 1);
            vp.Serialize(inFileInformation);
            vp.Serialize(outFileInformation);
            vp.DoneWriting();
            byte[] data = ExecuteCommandHelper(vp.Buffer, "TelephonyServer::TifToTif()");
            vp = VPacket.FromByteArray(data, "TelephonyClient.TifToTif.FileInformation.FileInformation.Reply");
            int packetVersion = vp.Version;
            if (packetVersion == 1) { vp.DoneReading(); return; }
            else
            {
                vp.DoneReading(); throw new System.Exception("TelephonyServer::TifToTif() Wrong Packet Version Received From Invocation.");
            }
        }

        /// <summary>
        /// Converts a JPEG image file to an uncompressed TIF file.
        /// </summary>
        /// <param name="inputFile">The name of file to read. Must be a JPEG file.</param>
        /// <param name="outputFile"> The name of the file to write out.</param>
        public void JpgToTif(string inputFile, string outputFile)
        {
            if (inputFile == null)
            {
                throw new ElementsException("inputfile cannot be null.");
            }
            if (outputFile == null)
            {
                throw new ElementsException("outputFile cannot be null.");
            }
            if (this.m_CacheMode != CacheMode.NameOnly)
            {
                VoiceElements.Common.TifConverter.JpgToTif(inputFile, outputFile);
                return;
            }
            int size = 1024;
            size = size + inputFile.Length * 2 + 16;
            size = size + outputFile.Length * 2 + 16;
            FileInformation inFileInformation = new FileInformation(inputFile, this.m_CacheMode);
            FileInformation outFileInformation = new FileInformation(outputFile, this.m_CacheMode);
            VPacket vp = new VPacket(this.Guid, size, "TelephonyServer.JpgToTif.FileInformation.FileInformation.Invoke", 1);
            vp.Serialize(inFileInformation);
            vp.Serialize(outFileInformation);
            vp.DoneWriting();
            byte[] data = ExecuteCommandHelper(vp.Buffer, "TelephonyServer::JpgToTif()");
            vp = VPacket.FromByteArray(data, "TelephonyClient.JpgToTif.FileInformation.FileInformation.Reply");
            int packetVersion = vp.Version;
            if (packetVersion == 1) { vp.DoneReading(); return; }
            vp.DoneReading(); throw new System.Exception("TelephonyServer::JpgToTif() Wrong Packet Version Received From Invocation.");
        }

        /// <summary>
        /// Converts a PDF file to a compressed TIF file.
        /// </summary>
        /// <param name="inputFile">A string that contains the valid absolute path and name of the PDF format file to convert.</param>
        /// <param name="outputFile">A string that contains the absolute path and name of the file to write the compressed TIF data.  Only MS-Windows format file names are supported.</param> 
        public void PdfToTif(string inputFile, string outputFile)
        {
            if (inputFile == null)
            {
                throw new ElementsException("inputFile cannot be null.");
            }
            if (outputFile == null)
            {
                throw new ElementsException("outputFile cannot be null.");
            }
            int size = 1024;
            size = size + inputFile.Length * 2 + 16;
            size = size + outputFile.Length * 2 + 16;
            FileInformation inFileInformation = new FileInformation(inputFile, this.m_CacheMode);
            FileInformation outFileInformation = new FileInformation();
            outFileInformation.FileName = outputFile;
            VPacket vp = new VPacket(this.Guid, size, "TelephonyServer.PdfToTif.FileInformation.FileInformation.Invoke", 1);
            vp.Serialize(inFileInformation);
            vp.Serialize(outFileInformation);
            vp.DoneWriting();
            byte[] data = ExecuteCommandHelperAsync(vp.Buffer, "TelephonyServer::PdfToTif()");
            vp = VPacket.FromByteArray(data, "TelephonyClient.PdfToTif.FileInformation.FileInformation.Reply");
            int packetVersion = vp.Version;
            if (packetVersion == 1) { vp.DoneReading(); return; }
            vp.DoneReading(); throw new System.Exception("TelephonyServer::TifToPdf() Wrong Packet Version Received From Invocation.");
        }

        /// <summary>
        /// Converts a compressed TIF file to a PDF file.  This method only supports G3 and G4 style compression.
        /// </summary>
        /// <param name="inputFile">A string that contains the valid absolute path and name of the TIF format file to convert.  You cannot use a multi-page TIF as input.</param>
        /// <param name="outputFile">A string that contains the absolute path and name of the file to write the PDF format TIF data.  Only MS-Windows format file names are supported.</param>
        public void TifToPdf(string inputFile, string outputFile)
        {
            if (inputFile == null)
            {
                throw new ElementsException("inputfile cannot be null.");
            }
            if (outputFile == null)
            {
                throw new ElementsException("outputFile cannot be null.");
            }
            if (this.m_CacheMode != CacheMode.NameOnly)
            {
                VoiceElements.Common.TifConverter.TifToPdf(inputFile, outputFile);
                return;
            }
            int size = 1024;
            size = size + inputFile.Length * 2 + 16;
            size = size + outputFile.Length * 2 + 16;
            FileInformation inFileInformation = new FileInformation(inputFile, this.m_CacheMode);
            FileInformation outFileInformation = new FileInformation(outputFile, this.m_CacheMode);
            VPacket vp = new VPacket(this.Guid, size, "TelephonyServer.TifToPdf.FileInformation.FileInformation.Invoke", 1);
            vp.Serialize(inFileInformation);
            vp.Serialize(outFileInformation);
            vp.DoneWriting();
            byte[] data = ExecuteCommandHelper(vp.Buffer, "TelephonyServer::TifToPdf()");
            vp = VPacket.FromByteArray(data, "TelephonyClient.TifToPdf.FileInformation.FileInformation.Reply");
            int packetVersion = vp.Version;
            if (packetVersion == 1) { vp.DoneReading(); return; }
            vp.DoneReading(); throw new System.Exception("TelephonyServer::TifToPdf() Wrong Packet Version Received From Invocation.");
        }

        /// <summary>
        /// Creates a wav file containing the text-to-speech conversion of the text specified in <paramref name="ttsText"/>.
        /// </summary>
        /// <param name="ttsText">A string containing the text to convert to speech.</param>
        /// <param name="outputFile">The wav file to be created.</param>
        public void TtsToFile(string ttsText, string outputFile)
        {
            // Passes a null voice, which the three-argument overload sends as is.
            this.TtsToFile(ttsText, outputFile, null);
        }

        /// <summary>
        /// Creates a wav file containing the text-to-speech conversion of the text specified in <paramref name="ttsText"/>.
        /// </summary>
        /// <param name="ttsText">A string containing the text to convert to speech.</param>
        /// <param name="outputFile">The wav file to be created.</param>
        /// <param name="voice">The name of the voice to use.</param>
        public void TtsToFile(string ttsText, string outputFile, string voice)
        {
            if (ttsText == null)
            {
                throw new ElementsException("ttsText cannot be null.");
            }
            if (outputFile == null)
            {
                throw new ElementsException("outputFile cannot be null.");
            }
            int size = 1024;
            size += ttsText.Length * 2;
            size += outputFile.Length * 2;
            if ((voice != null) && (voice.Length > 0))
            {
                size += voice.Length * 2;
            }
            FileInformation outFileInformation = new FileInformation();
            outFileInformation.FileName = outputFile;
            VPacket vp = new VPacket(this.Guid, size, "TelephonyServer.TtsToFile.string.FileInformation.string.Invoke", 1);
            vp.WriteNullableString(ttsText);
            vp.Serialize(outFileInformation);
            vp.WriteNullableString(voice);
            vp.DoneWriting();
            byte[] data = ExecuteCommandHelper(vp.Buffer, "TelephonyServer::TtsToFile()");
            vp = VPacket.FromByteArray(data, "TelephonyClient.TtsToFile.string.FileInformation.string.Reply");
            int packetVersion = vp.Version;
            if (packetVersion == 1) { vp.DoneReading(); return; }
            vp.DoneReading(); throw new System.Exception("TelephonyServer::TtsToFile() Wrong Packet Version Received From Invocation.");
        }

        /// <summary>
        /// The drop time is sent through DateTime.ToBinary, which keeps its Kind along with the
        /// ticks.
        /// </summary>
        public void RequestPortState(int port, PortState portState, System.DateTime dropTime)
        {
            VPacket vp = new VPacket(this.Guid, 1024, "TelephonyServer.RequestPortState.int.int.long.Invoke", 1);
            vp.BinaryWriter.Write(port);
            vp.BinaryWriter.Write((int)portState);
            vp.BinaryWriter.Write(dropTime.ToBinary());
            vp.DoneWriting();

            byte[] data = ExecuteCommandHelper(vp.Buffer, "TelephonyServer::RequestPortState(int, PortState, DateTime)");
            vp = VPacket.FromByteArray(data, "TelephonyClient.RequestPortState.int.int.long.Reply");
            int packetVersion = vp.Version;
            if (packetVersion == 1)
            {
                vp.DoneReading();
                return;
            }
            else { vp.DoneReading(); throw new System.Exception("TelephonyServer::RequestPortState(int, PortState, DateTime) Wrong Packet Version Received From Invocation."); }
        }

        /// <summary>
        /// Same as the port overload, but the port is named by its device name sent as a nullable
        /// string.
        /// </summary>
        public void RequestPortState(string deviceName, PortState portState, System.DateTime dropTime)
        {
            VPacket vp = new VPacket(this.Guid, 1024, "TelephonyServer.RequestPortState.string.int.long.Invoke", 1);
            vp.WriteNullableString(deviceName);
            vp.BinaryWriter.Write((int)portState);
            vp.BinaryWriter.Write(dropTime.ToBinary());
            vp.DoneWriting();

            byte[] data = ExecuteCommandHelper(vp.Buffer, "TelephonyServer::RequestPortState(string, PortState, DateTime)");
            vp = VPacket.FromByteArray(data, "TelephonyClient.RequestPortState.string.int.long.Reply");
            int packetVersion = vp.Version;
            if (packetVersion == 1)
            {
                vp.DoneReading();
                return;
            }
            else { vp.DoneReading(); throw new System.Exception("TelephonyServer::RequestPortState(string, PortState, DateTime) Wrong Packet Version Received From Invocation."); }
        }

        /// <summary>
        /// The range is inclusive: 5000 and 180000 are accepted, while 4999 or 180001 throw before
        /// anything is sent.
        /// </summary>
        public void SetPingTimeoutInterval(int pingTimeoutInterval)
        {
            if (pingTimeoutInterval < 5000 || pingTimeoutInterval > 180000)
            {
                throw new ElementsException("The ping timeout interval must be between 5000 and 180000 milliseconds.");
            }
            int size = 1024;
            VPacket vp = new VPacket(this.Guid, size, "TelephonyServer.PingTimeoutInterval.Invoke", 1);
            vp.BinaryWriter.Write(pingTimeoutInterval);
            vp.DoneWriting();
            byte[] data = ExecuteCommandHelper(vp.Buffer, "TelephonyServer::SetPingTimeoutInterval(int)");
            vp = VPacket.FromByteArray(data, "TelephonyClient.PingTimeoutInterval.Reply");
            int packetVersion = vp.Version;
            if (packetVersion == 1) { vp.DoneReading(); return; }
            else
            {
                vp.DoneReading(); throw new System.Exception("TelephonyServer::SetPingTimeoutInterval(int) Wrong Packet Version Received From Invocation.");
            }
        }

        /// <summary>
        /// Sends the two file descriptions (names only), then the trigger level as a float and the
        /// three timing values as Int32s, in that order.
        /// </summary>
        public void TrimAudio(string inputWaveFile, string outputWaveFile, float vadDbTrigger, int vadDebouncerMs, int leadInTimeMs, int trailOutTimeMs)
        {
            if (inputWaveFile == null || outputWaveFile == null)
            {
                throw new ElementsException("inputWaveFile and outputWaveFile cannot be null.");
            }
            int size = 1024;
            size += inputWaveFile.Length * 2;
            size += outputWaveFile.Length * 2;
            FileInformation inFileInformation = new FileInformation();
            inFileInformation.FileName = inputWaveFile;
            FileInformation outFileInformation = new FileInformation();
            outFileInformation.FileName = outputWaveFile;
            VPacket vp = new VPacket(this.Guid, size, "TelephonyServer.TrimAudio.Invoke", 1);
            vp.Serialize(inFileInformation);
            vp.Serialize(outFileInformation);
            vp.BinaryWriter.Write(vadDbTrigger);
            vp.BinaryWriter.Write(vadDebouncerMs);
            vp.BinaryWriter.Write(leadInTimeMs);
            vp.BinaryWriter.Write(trailOutTimeMs);
            vp.DoneWriting();
            byte[] data = ExecuteCommandHelper(vp.Buffer, "TelephonyServer::TrimAudio()");
            vp = VPacket.FromByteArray(data, "TelephonyServer.TrimAudio.Reply");
            int packetVersion = vp.Version;
            if (packetVersion == 1) { vp.DoneReading(); return; }
            else
            {
                vp.DoneReading(); throw new System.Exception("TelephonyServer::TrimAudio() Wrong Packet Version Received From Invocation.");
            }
        }

        /// <summary>
        /// Gives the weak-handle registry a WeakTelephonyServer for this object instead of a
        /// generic handle.
        /// </summary>
        internal override VoiceElements.Client.WeakClientObject ConstructWeakClientObject()
        {
            return new VoiceElements.Client.WeakTelephonyServer(this);
        }

        /// <summary>
        /// Adds a single item to the queue.
        /// </summary>
        /// <param name="dialer">The item you wish to process.</param>
        /// <returns>A Guid of a list object in queue. (Not to be confused with DialerList GUID).</returns>
        public Guid QueueCall<T>(T dialer) where T : Dialer
        {
            if (DialMode == VoiceElements.Common.DialMode.Queued)
            {
                StartDialer();
                if (dialer == null)
                {
                    throw new ElementsException("Queue call must contain items");
                }

                DialerList dialerlist = new DialerList(dialer);
                return DialerQueue.AddToQueue(dialerlist);
            }
            else
            {
                throw new ElementsException("Must be in DialMode Queued to use QueueCall method");
            }
        }

        
        /// <summary>
        /// Passes the Guid returned by QueueCall on to the queue.
        /// </summary>
        public void RemoveFromQueue(Guid guid)
        {
            this.DialerQueue.RemoveFromQueue(guid);
        }

        /// <summary>
        /// Skips the queue. It allocates a channel now, so a failure to get one throws to the
        /// caller, then runs a SequentialCall on its own "SingleCall" thread and returns before the
        /// call finishes.
        /// </summary>
        public void StartCall<T>(T dialer, SuccessCriteria successCriteria) where T : Dialer
        {
            if (DialMode == Common.DialMode.Queued)
            {
                throw new VoiceElements.Common.ElementsException("Cannot use StartCall Method when DialMode is set to Queued.");
            }

            List<Dialer> dialers = new List<Dialer>();
            dialers.Add(dialer);

            DialerList dialerList = new DialerList(dialers, DialType.Sequential, CallPriority.Normal, successCriteria);

            // Watch for a client object error here
            ChannelResource singleChannel = null;
            
            try
            {
                singleChannel = GetChannel();
            }
            catch(Exception exp)
            {
                throw exp;
            }
            
            SequentialCall singleCall = new SequentialCall();
            singleCall.m_ChannelResource = singleChannel;
            singleCall.m_QueueStarted = System.DateTime.Now;
            singleCall.m_DialerList = dialerList;
            singleCall.TelephonyServer = this;
            singleCall.Log = this.Log; 

            
            Thread singleCallThread = new Thread(singleCall.RunScript);
            singleCallThread.Name = "SingleCall";

            singleCallThread.Start();
        }

        /// <summary>
        /// List&lt;T&gt; cannot be passed where List&lt;Dialer&gt; is expected, because generic
        /// lists are invariant, so the items are copied into a new List&lt;Dialer&gt; first.
        /// </summary>
        public Guid QueueCall<T>(List<T> dialers, DialType dialType) where T : Dialer
        {
            if (DialMode == Common.DialMode.Queued)
            {
                StartDialer();
                if (dialers == null || dialers.Count == 0)
                {
                    throw new ElementsException("Queue call must contain items");
                }
                Dialer[] dialerArray = dialers.ToArray();
                List<Dialer> dialersIn = new List<Dialer>();
                dialersIn.AddRange(dialerArray);
                DialerList dialerList = new DialerList(dialersIn, dialType);
                return DialerQueue.AddToQueue(dialerList);
            }
            else
            {
                throw new ElementsException("Must be in DialMode Queued to use QueueCall method");
            }
        }

        /// <summary>
        /// Adds a list of items to the queue with set priority.
        /// </summary>
        /// <param name="dialers">List of items you wish to process.</param>
        /// <param name="dialType">The call type. Sequential will start a call with each item in the list one at a time. Parallel will call all the items at once.</param>
        /// <param name="priority">Priority to be placed on calls in queue.</param>
        /// <returns>A Guid of a list object in queue. (Not to be confused with DialerList GUID).</returns>
        public Guid QueueCall<T>(List<T> dialers, DialType dialType, CallPriority priority) where T : Dialer
        {
            // Same as the two-argument overload, with the priority passed into the DialerList.
            if (DialMode == Common.DialMode.Queued)
            {
                StartDialer();
                if (dialers == null || dialers.Count == 0)
                {
                    throw new ElementsException("Queue call must contain items");
                }
                Dialer[] dialerArray = dialers.ToArray();
                List<Dialer> dialersIn = new List<Dialer>();
                dialersIn.AddRange(dialerArray);
                DialerList dialerList = new DialerList(dialersIn, dialType, priority);
                return DialerQueue.AddToQueue(dialerList);
            }
            else
            {
                throw new ElementsException("Must be in DialMode Queued to use QueueCall method");
            }
        }

        /// <summary>
        /// Adds a list of items to the queue with set priority and success criteria.
        /// </summary>
        /// <param name="dialers">List of items you wish to process.</param>
        /// <param name="dialType">The call type. Sequential will start a call with each item in the list one at a time. Parallel will call all the items at once.</param>
        /// <param name="priority">Priority to be placed on calls in queue.</param>
        /// <param name="successCriteria">The criteria that marks a call as successful.</param>
        /// <returns>A Guid of a list object in queue. (Not to be confused with DialerList GUID).</returns>
        public Guid QueueCall<T>(List<T> dialers, DialType dialType, CallPriority priority, SuccessCriteria successCriteria) where T : Dialer
        {
            // Same as the priority overload, with the success criteria passed into the DialerList
            // as well.
            if (DialMode == Common.DialMode.Queued)
            {
                StartDialer();
                if (dialers == null || dialers.Count == 0)
                {
                    throw new ElementsException("Queue call must contain items");
                }
                Dialer[] dialerArray = dialers.ToArray();
                List<Dialer> dialersIn = new List<Dialer>();
                dialersIn.AddRange(dialerArray);

                DialerList dialerList = new DialerList(dialersIn, dialType, priority, successCriteria);
                return DialerQueue.AddToQueue(dialerList);
            }
            else
            {
                throw new ElementsException("Must be in DialMode Queued to use QueueCall method");
            }
        }

        /// <summary>
        /// Adds a list of items to the queue with set priority, success criteria and a file to play.
        /// </summary>
        /// <param name="dialers">List of items you wish to process.</param>
        /// <param name="dialType">The call type. Sequential will start a call with each item in the list one at a time. Parallel will call all the items at once.</param>
        /// <param name="priority">Priority to be placed on calls in queue.</param>
        /// <param name="successCriteria">The criteria that marks a call as successful.</param>
        /// <param name="filename">The name of the wav to be played.</param>
        /// <param name="acceptableDtmf">The acceptable Dtmfs you wish to have end the call, in the form of a string. Example "0123456789#*"</param>
        /// <returns>A Guid of a list object in queue. (Not to be confused with DialerList GUID).</returns>
        public Guid QueueCall<T>(List<T> dialers, DialType dialType, CallPriority priority, SuccessCriteria successCriteria, string filename, string acceptableDtmf) where T : Dialer
        {
            // Adds the prompt file and the acceptable DTMF string to the DialerList. Neither value
            // is checked here.
            if (DialMode == Common.DialMode.Queued)
            {
                StartDialer();
                if (dialers == null || dialers.Count == 0)
                {
                    throw new ElementsException("Queue call must contain items");
                }
                Dialer[] dialerArray = dialers.ToArray();
                List<Dialer> dialersIn = new List<Dialer>();
                dialersIn.AddRange(dialerArray);

                DialerList dialerList = new DialerList(dialersIn, dialType, priority, successCriteria, filename, acceptableDtmf);
                return DialerQueue.AddToQueue(dialerList);
            }
            else
            {
                throw new ElementsException("Must be in DialMode Queued to use QueueCall method");
            }
        }

        /// <summary>
        /// How many of the total ports are reserved for the queued calls
        /// For example, if five ports are reserved, the queued calls will always be able
        /// to make at least five calls, no matter how many direct calls are being made on the remaining ports
        /// </summary>
        public int QueueChannelsToUse
        {
            get
            {
                lock (DialerQueue.SyncVar)
                {
                    return DialerQueue.portsReserved;
                }

            }
            set
            {
                lock (DialerQueue.SyncVar)
                {
                    DialerQueue.portsReserved = value;
                }
            }
        }

        /// <summary>
        /// Held here but locked on DialerQueue.SyncVar, the lock the queue itself takes, so a read
        /// or write never overlaps the queue's own use of that lock.
        /// </summary>
        internal int HighMark
        {
            get
            {
                lock (DialerQueue.SyncVar)
                {
                    return m_HighMark;
                }
            }
            set
            {
                lock (DialerQueue.SyncVar)
                {
                    m_HighMark = value;
                }
            }
        }

        internal int LowMark
        {
            get
            {
                lock (DialerQueue.SyncVar)
                {
                    return m_LowMark;
                }
            }
            set
            {
                lock (DialerQueue.SyncVar)
                {
                    m_LowMark = value;
                }
            }
        }

        internal event VoiceElements.Client.QueueHigh OnQueueHigh;
        internal event VoiceElements.Client.QueueLow OnQueueLow;

        /// <summary>
        /// Fires only when there are subscribers, and passes this server and the current queue
        /// count.
        /// </summary>
        internal void FireOnQueueHigh(int queueCount)
        {
            if (this.OnQueueHigh != null)
            {
                Log.Write("Firing OnQueueHigh Event");
                VoiceElements.Client.QueueHighEventArgs args = new VoiceElements.Client.QueueHighEventArgs();
                args.TelephonyServer = this;
                args.QueueCount = queueCount;
                this.OnQueueHigh(this, args);
            }
        }

        /// <summary>
        /// Mirrors FireOnQueueHigh for the low-water event.
        /// </summary>
        internal void FireOnQueueLow(int queueCount)
        {
            if (this.OnQueueLow != null)
            {
                Log.Write("Firing OnQueueLow Event");
                VoiceElements.Client.QueueLowEventArgs args = new VoiceElements.Client.QueueLowEventArgs();
                args.TelephonyServer = this;
                args.QueueCount = queueCount;
                this.OnQueueLow(this, args);
            }
        }

        /// <summary>
        /// Send SIP (OPTIONS) Request.
        /// </summary>
        /// <param name="destinationUri">The destination URI.  The OPTIONS request will be directed here.</param>
        /// <param name="sourceUri">The source URI. The OPTIONS request will originate from this URI.</param>
        /// <param name="acceptHeaderValue">The HTTP style Accept: header value the of SIP OPTIONS message.</param>
        /// <param name="headers">Out parameter.  Any headers returned in the Response will be placed in this parameter.</param>
        /// <param name="sdp">Out parameter.  The body of the Response will be placed into this parameter.</param>
        public VoiceElements.Interface.SipStatusCode SendSipOptionsRequest(VoiceElements.Interface.HmpUri destinationUri, VoiceElements.Interface.HmpUri sourceUri, string acceptHeaderValue, out string[] headers, out string[] sdp)
        {
            headers = null;
            sdp = null;
            VoiceElements.Interface.SipStatusCode statusCode = VoiceElements.Interface.SipStatusCode.UnknownSipStatusCode;
            VoiceElements.Interface.VPacket vp = new VoiceElements.Interface.VPacket(this.Guid, 1024, "TelephonyServer.SendSipOptionsRequest.Invoke", 1);
            vp.Serialize(destinationUri);
            vp.Serialize(sourceUri);
            vp.WriteNullableString(acceptHeaderValue);
            vp.DoneWriting();
            byte[] data = ExecuteCommandHelperAsync(vp.Buffer, "TelephonyServer::SendSipOptionsRequest()");
            vp = VoiceElements.Interface.VPacket.FromByteArray(data, "TelephonyClient.SendSipOptionsRequest.Reply");
            int packetVersion = vp.Version;
            if (packetVersion == 1)
            {
                statusCode = (VoiceElements.Interface.SipStatusCode) vp.BinaryReader.ReadInt32();
                headers = (string[])vp.Deserialize();
                sdp = (string[])vp.Deserialize();

                vp.DoneReading();
            }
            else { vp.DoneReading(); throw new System.Exception("TelephonyServer::SendSipOptionsRequest() Wrong Packet Version Received From Invocation."); }
            return statusCode;
        }

        /// <summary>
        /// Send SIP (SUBSCRIBE) Request.
        /// </summary>
        /// <param name="sessionId">In parameter (can be NULL).  If you intend to send subsequent SUBSCRIBEs within the same session, you can specify null and set this parameter equal to the sessionId returned in this method, otherwise, supply the valid sessionId.  All messages within a session are sent to/from the same remote container.</param>
        /// <param name="dialogId">In parameter (can be NULL).  If you intend to send subsequent SUBSCRIBEs within the same dialog, you can specify null and set this parameter equal to the dialogId returned in this method, otherwise, supply the valid dialogId.  All messages within a session are sent in the context of a dialog.</param>
        /// <param name="destinationUri">If you specified a sessionId and/or dialogId, specify a null for this parameter.  When sessionId and/or dialogId are null, the SUBSCRIBE will be directed to this destinationURI.</param>
        /// <param name="sourceUri">Specify the origincating address of the SUBSCRIBE.</param>
        /// <param name="inputHeaders">The headers within the request.</param>
        /// <param name="inputSdp">The sdp body of the request.</param>
        /// <param name="outputHeaders">Out parameter.  Any headers returned in the Response will be placed in this parameter.</param>
        /// <param name="outputSdp">Out parameter.  The body of the Response will be placed into this parameter.</param>
        public VoiceElements.Interface.SipStatusCode SendSipSubscribeRequest(ref string sessionId, ref string dialogId, VoiceElements.Interface.HmpUri destinationUri, VoiceElements.Interface.HmpUri sourceUri, string[] inputHeaders, string[] inputSdp, out string[] outputHeaders, out string[] outputSdp)
        {
            if (sessionId == null || dialogId == null)
            {
                if (destinationUri == null)
                {
                    throw new VoiceElements.Common.ElementsException("The destination Uri cannot be null if the sessionId and dialogId are not specified.");
                }
            }

            outputHeaders = null;
            outputSdp = null;
            VoiceElements.Interface.SipStatusCode statusCode = VoiceElements.Interface.SipStatusCode.UnknownSipStatusCode;
            VoiceElements.Interface.VPacket vp = new VoiceElements.Interface.VPacket(this.Guid, 1024, "TelephonyServer.SendMessageRequest.Invoke", 1);
            vp.WriteNullableString(sessionId);
            vp.WriteNullableString(dialogId);
            vp.WriteNullableString("subscribe");
            vp.Serialize(destinationUri);
            vp.Serialize(sourceUri);
            vp.Serialize(inputHeaders);
            vp.Serialize(inputSdp);
            vp.DoneWriting();
            byte[] data = ExecuteCommandHelperAsync(vp.Buffer, "TelephonyServer::SendSipSubscribeRequest()");
            vp = VoiceElements.Interface.VPacket.FromByteArray(data, "TelephonyClient.SendMessageRequest.Reply");
            int packetVersion = vp.Version;
            if (packetVersion == 1)
            {
                statusCode = (VoiceElements.Interface.SipStatusCode)vp.BinaryReader.ReadInt32();
                sessionId = vp.ReadNullableString();
                dialogId = vp.ReadNullableString();
                outputHeaders = (string[])vp.Deserialize();
                outputSdp = (string[])vp.Deserialize();

                vp.DoneReading();
            }
            else { vp.DoneReading(); throw new System.Exception("TelephonyServer::SendSipSubscribeRequest() Wrong Packet Version Received From Invocation."); }
            return statusCode;
        }

        /// <summary>
        /// Send SIP (NOTIFY) Request.
        /// </summary>
        /// <param name="sessionId">In parameter (can be NULL).  If you intend to send subsequent NOTIFYs within the same session, you can specify null and set this parameter equal to the sessionId returned in this method, otherwise, supply the valid sessionId.  All messages within a session are sent to/from the same remote container.</param>
        /// <param name="dialogId">In parameter (can be NULL).  If you intend to send subsequent NOTIFYs within the same dialog, you can specify null and set this parameter equal to the dialogId returned in this method, otherwise, supply the valid dialogId.  All messages within a session are sent in the context of a dialog.</param>
        /// <param name="destinationUri">If you specified a sessionId and/or dialogId, specify a null for this parameter.  When sessionId and/or dialogId are null, the NOTIFY will be directed to this destinationURI.</param>
        /// <param name="sourceUri">Specify the origincating address of the NOTIFY.</param>
        /// <param name="inputHeaders">The headers within the request.</param>
        /// <param name="inputSdp">The sdp body of the request.</param>
        /// <param name="outputHeaders">Out parameter.  Any headers returned in the Response will be placed in this parameter.</param>
        /// <param name="outputSdp">Out parameter.  The body of the Response will be placed into this parameter.</param>
        public VoiceElements.Interface.SipStatusCode SendSipNotifyRequest(ref string sessionId, ref string dialogId, VoiceElements.Interface.HmpUri destinationUri, VoiceElements.Interface.HmpUri sourceUri, string[] inputHeaders, string[] inputSdp, out string[] outputHeaders, out string[] outputSdp)
        {
            if (sessionId == null || dialogId == null)
            {
                if (destinationUri == null)
                {
                    throw new VoiceElements.Common.ElementsException("The destination Uri cannot be null if the sessionId and dialogId are not specified.");
                }
            }

            outputHeaders = null;
            outputSdp = null;
            VoiceElements.Interface.SipStatusCode statusCode = VoiceElements.Interface.SipStatusCode.UnknownSipStatusCode;
            VoiceElements.Interface.VPacket vp = new VoiceElements.Interface.VPacket(this.Guid, 1024, "TelephonyServer.SendMessageRequest.Invoke", 1);
            vp.WriteNullableString(sessionId);
            vp.WriteNullableString(dialogId);
            vp.WriteNullableString("notify");
            vp.Serialize(destinationUri);
            vp.Serialize(sourceUri);
            vp.Serialize(inputHeaders);
            vp.Serialize(inputSdp);
            vp.DoneWriting();
            byte[] data = ExecuteCommandHelperAsync(vp.Buffer, "TelephonyServer::SendSipNotifyRequest()");
            vp = VoiceElements.Interface.VPacket.FromByteArray(data, "TelephonyClient.SendMessageRequest.Reply");
            int packetVersion = vp.Version;
            if (packetVersion == 1)
            {
                statusCode = (VoiceElements.Interface.SipStatusCode)vp.BinaryReader.ReadInt32();
                sessionId = vp.ReadNullableString();
                dialogId = vp.ReadNullableString();
                outputHeaders = (string[])vp.Deserialize();
                outputSdp = (string[])vp.Deserialize();

                vp.DoneReading();
            }
            else { vp.DoneReading(); throw new System.Exception("TelephonyServer::SendSipNotifyequest() Wrong Packet Version Received From Invocation."); }
            return statusCode;
        }
    }
}
