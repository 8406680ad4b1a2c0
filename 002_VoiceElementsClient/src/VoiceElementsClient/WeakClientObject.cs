/*
 * Keeps a process-wide list of weak references to client objects so that housekeeping can find
 * live objects without keeping them alive. Each instance adds itself to the static list under that
 * list's lock, and Clean prunes entries whose target was collected. GetObjectCount counts the
 * live, undisposed non-server objects tied to one TelephonyServer. PingTelephonyServers gathers
 * eligible servers under the lock, then pings them outside it and treats a failed ping as a lost
 * link. The instance handler forwards server-initiated commands to the target.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;

namespace VoiceElements.Client
{
    using IpcElements;
    using VoiceElements.Interface;

    class WeakClientObject : WeakReference
    {
        /// <summary>
        /// Also serves as the lock object for everything that walks or changes the list.
        /// </summary>
        private static List<WeakClientObject> s_WeakClientObjects = new List<WeakClientObject>();
        internal static List<WeakClientObject> WeakClientObjects
        {
            get
            {
                return s_WeakClientObjects;
            }
        }

        public WeakClientObject(ClientObject target)
            : base(target)
        {
            lock (s_WeakClientObjects)
            {
                s_WeakClientObjects.Add(this);
            }
        }

        private static bool FindReclaimed(WeakClientObject weakClientObject)
        {
            return !weakClientObject.IsAlive;
        }

        public static void Clean()
        {
            lock (s_WeakClientObjects)
            {
                s_WeakClientObjects.RemoveAll(FindReclaimed);
            }
        }

        /// <summary>
        /// Scratch state for the ForEach callback: the server being counted and the running total.
        /// It is only meaningful while GetObjectCount holds the list lock.
        /// </summary>
        public static TelephonyServer GetObjectCountTelephonyServer = null;
        public static int GetObjectCountCount = 0;

        /// <summary>
        /// Example: if the list holds the server itself, two live objects on it and a disposed
        /// conference on it, the result is 2. Servers and disposed or collected objects are not
        /// counted.
        /// </summary>
        public static int GetObjectCount(TelephonyServer telephonyServer)
        {
            lock (s_WeakClientObjects)
            {
                GetObjectCountCount = 0;
                GetObjectCountTelephonyServer = telephonyServer;
                s_WeakClientObjects.ForEach(CountObjectsHeldByTelephonyServer);
                return GetObjectCountCount;
            }
        }

        public static void CountObjectsHeldByTelephonyServer(WeakClientObject weakClientObject)
        {
            ClientObject clientObject = (ClientObject)weakClientObject.Target;
            if (clientObject == null)
            {
                return;
            }
            TelephonyServer telephonyServer = clientObject as TelephonyServer;
            if (telephonyServer == null)
            {
                if (clientObject.IsDisposed)
                {
                    return;
                }
                if (clientObject.TelephonyServer != null && clientObject.TelephonyServer.Equals(GetObjectCountTelephonyServer))
                {
                    GetObjectCountCount++;
                }
            }
        }

        /// <summary>
        /// Filled by FindTelephonyServers, then pinged after the list lock is released, so the
        /// pings' round trips do not hold the lock.
        /// </summary>
        public static List<TelephonyServer> s_NextPingGroup = new List<TelephonyServer>();

        public static void PingTelephonyServers()
        {
            s_NextPingGroup.Clear();

            lock (s_WeakClientObjects)
            {
                s_WeakClientObjects.ForEach(FindTelephonyServers);
            }

            s_NextPingGroup.ForEach(PingAction);
        }

        /// <summary>
        /// Considers only TelephonyServer targets and skips any that are disposed, not connected,
        /// or report major version 1.
        /// </summary>
        public static void FindTelephonyServers(WeakClientObject weakClientObject)
        {
            ClientObject clientObject = (ClientObject)weakClientObject.Target;
            if (clientObject == null)
            {
                return;
            }
            TelephonyServer telephonyServer = clientObject as TelephonyServer;
            if (telephonyServer != null)
            {
                if (telephonyServer.IsDisposed)
                {
                    Trace.WriteLine("WeakClientObject::PingAction Skipped -- Object Disposed.");
                    return;
                }

                if (!telephonyServer.IsClientConnected())
                {
                    Trace.WriteLine("WeakClientObject::PingAction Skipped -- Object Not Connected.");
                    return;
                }

                Version serverVersion = telephonyServer.GetServerVersion();
                if (serverVersion.Major == 1)
                {
                    Trace.WriteLine("WeakClientObject::PingAction Skipped For Unsupported Server.");
                    return;
                }

                s_NextPingGroup.Add(telephonyServer);
            }
        }

        public static void PingAction(TelephonyServer ts)
        {
            if (ts != null)
            {
                try
                {
                    // The session is captured before the ping, so a session replaced while the
                    // ping ran can be told apart from the one that failed.
                    IpcElements.Session preSession = ts.m_Session;
                    if (!ts.PerformPing())
                    {
                        Trace.WriteLine("WeakClientObject::PingAction -- Ping Failed.");
                        TelephonyServer.StaticLog.Write("WeakClientObject::PingAction -- Ping Failed.");

                        if (ClientObject.UseIpcElements)
                        {
                            IpcElements.Session postSession = ts.m_Session;
                            // LinkDown runs only if the same session is in place before and after
                            // the ping, so a session replaced during the ping is not torn down. If
                            // either session is null, nothing is done.
                            if (preSession != null && postSession != null &&
                                preSession.Equals(postSession))
                            {
                                ts.LinkDown();
                            }
                        }
                        else
                        {
                            ts.LinkDown();
                        }
                    }
                    else
                    {
                        // A good ping leads on to PrimaryServerCheck instead.
                        ts.PrimaryServerCheck();
                    }
                }
                catch (System.Exception exc)
                {
                    // Exceptions are traced and dropped, so one server's failure does not stop
                    // pings to the rest of the group.
                    Trace.WriteLine("WeakClientObject::PingAction failed.");
                    Trace.WriteLine(exc.Message);
                }
            }
        }

        /// <summary>
        /// Replaces the event buffer with the target's reply. If the target was collected, the
        /// buffer is left as it was.
        /// </summary>
        public void TelephonyLink_OnExecuteClientCommand(BufferedEventArgs e)
        {
            Trace.WriteLine("WeakClientObject::TelephonyLink_OnExecuteClientCommand called");
            ClientObject co = (ClientObject)Target;
            if (co != null)
            {
                e.Buffer = co.ExecuteClientCommand(e.Buffer);
            }
        }

        ~WeakClientObject()
        {
            Trace.WriteLine("WeakClientObject cleaned up");
        }
    }
}
