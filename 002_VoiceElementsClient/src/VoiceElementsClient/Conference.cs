/*
 * Tracks a conference on the telephony server and mirrors its membership on the client. Each
 * public operation checks for disposal and sends a versioned VPacket keyed by this conference's
 * link Guid through TelephonyServer.ExecuteCommandHelper. Only after a version 1 reply does it
 * update the local participant or monitor list and the resource's back-pointer set through
 * SetConference. Locks are taken on the conference first and then on the resource, both here and
 * in Dispose. ConferenceChanged is raised on the caller's thread after Add, Remove and Monitor,
 * but on a new worker thread from RemoveOnDisconnect.
 */
namespace VoiceElements.Client
{
    using System;
    using System.Threading;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using IpcElements;
    using VoiceElements.Common;
    using VoiceElements.Interface;

    public class Conference : ClientObject
    {
        /// <summary>
        /// Resources joined with Add; ActiveTalkers matches server results against this list only.
        /// </summary>
        private List<RoutableResource> m_Participants = new List<RoutableResource>();
        /// <summary>
        /// Resources joined with Monitor. Remove and RemoveOnDisconnect drop a resource from both
        /// lists, so the caller need not know which list holds it.
        /// </summary>
        private List<RoutableResource> m_Monitors = new List<RoutableResource>();

        /// <summary>
        /// Holds the last value the server accepted; it stays at the enum default until the setter
        /// first succeeds.
        /// </summary>
        private ConferenceNotifyMode m_ConferenceNotifyMode;
        private string m_ConferenceName = "NEW";

        internal Conference(TelephonyServer telephonyServer, TelephonyLinkInfo telephonyLinkInfo, string conferenceName)
            : base(telephonyServer, telephonyLinkInfo)
        {
            m_ConferenceName = conferenceName;
        }

        /// <summary>
        /// Raised after membership changes. From Add, Remove and Monitor the handlers run
        /// synchronously on the calling thread, so a handler exception escapes to that caller after
        /// the local lists were already updated.
        /// </summary>
        public event ConferenceChanged ConferenceChanged;

        public string ConferenceName
        {
            get
            {
                return m_ConferenceName;
            }
        }

        public ConferenceNotifyMode ConferenceNotifyMode
        {
            get
            {
                return m_ConferenceNotifyMode;
            }
            set
            {
                if (IsDisposed)
                {
                    throw new ElementsException("Conference was disposed.");
                }

                // The mode is sent as its int value. The local field is written only after the
                // reply is parsed, so if the command throws, the getter keeps returning the
                // previous mode.
                VPacket p = new VPacket(TelephonyLinkInfo.Guid, 1024, "Conference.ConferenceNotifyMode.Set", 1);
                p.BinaryWriter.Write((int)value);
                p.DoneWriting();
                byte[] reply = TelephonyServer.ExecuteCommandHelper(p.Buffer, "Conference::ConferenceNotifyMode()");
                p = VPacket.FromByteArray(reply, "Conference.ConferenceNotifyMode.Reply");

                m_ConferenceNotifyMode = value;
            }
        }

        /// <summary>
        /// Asks the server for the current talkers and maps each returned link Guid back to the
        /// RoutableResource in m_Participants. For example, if the server reports three talkers and
        /// two of them were joined with Add, the list holds those two; a talker known only as a
        /// monitor is dropped.
        /// </summary>
        public List<RoutableResource> ActiveTalkers
        {
            get
            {
                if (IsDisposed)
                {
                    throw new ElementsException("Conference was disposed.");
                }

                VPacket p = new VPacket(TelephonyLinkInfo.Guid, 1024, "Conference.ActiveTalkers.Get", 1);
                p.DoneWriting();
                byte[] reply = TelephonyServer.ExecuteCommandHelper(p.Buffer, "Conference::ActiveTalkers()");
                p = VPacket.FromByteArray(reply, "Conference.ActiveTalkers.Reply");
                List<TelephonyLinkInfo> result = (List<TelephonyLinkInfo>)p.Deserialize();

                // A null reply and a reply with no matches both yield null rather than an empty
                // list, so callers must check for null.
                if (result == null)
                {
                    return null;
                }

                List<RoutableResource> routableResourceList = new List<RoutableResource>();

                // Locked so the scan does not overlap Add, Remove or Dispose changing
                // m_Participants.
                lock (this)
                {
                    foreach (TelephonyLinkInfo telephonyLinkInfo in result)
                    {
                        foreach (RoutableResource routableResource in m_Participants)
                        {
                            if (routableResource.TelephonyLinkInfo.Guid == telephonyLinkInfo.Guid)
                            {
                                routableResourceList.Add(routableResource);
                                break;
                            }
                        }
                    }
                }

                if (routableResourceList.Count == 0)
                {
                    return null;
                }

                return routableResourceList;
            }
        }

        /// <summary>
        /// AsReadOnly wraps the live list rather than copying it, so the view reflects later Add
        /// and Remove calls and is read without this conference's lock.
        /// </summary>
        public ReadOnlyCollection<RoutableResource> Participants
        {
            get
            {
                return m_Participants.AsReadOnly();
            }
        }

        public ReadOnlyCollection<RoutableResource> Monitors
        {
            get
            {
                return m_Monitors.AsReadOnly();
            }
        }

        /// <summary>
        /// Returns no link; conference commands travel through
        /// TelephonyServer.ExecuteCommandHelper, addressed by TelephonyLinkInfo.Guid.
        /// </summary>
        internal override TelephonyLink ConstructLink()
        {
            return null;
        }

        /// <summary>
        /// The WeakConference returned here adds itself to WeakClientObject's static list when
        /// constructed.
        /// </summary>
        internal override WeakClientObject ConstructWeakClientObject()
        {
            return new WeakConference(this);
        }

        /// <summary>
        /// Joins the resource as a participant. Its link info and its current ConferenceAttributes
        /// go into the request, so the server sees the attributes as they stand at this call.
        /// routableResource must be non-null, since its members are read before any check.
        /// </summary>
        public void Add(RoutableResource routableResource)
        {
            if (IsDisposed)
            {
                throw new ElementsException("Conference was disposed.");
            }

            VPacket p = new VPacket(TelephonyLinkInfo.Guid, 2048, "Conference.Add.RoutableResource.Invoke", 1);
            p.Serialize(routableResource.TelephonyLinkInfo);
            routableResource.ConferenceAttributes.Serialize(p.BinaryWriter);
            p.DoneWriting();
            byte[] reply = TelephonyServer.ExecuteCommandHelper(p.Buffer, "Conference::Add()");
            p = VPacket.FromByteArray(reply, "Conference.Add.RoutableResource.Reply");

            // Any reply version other than 1 throws, and the local lists are left unchanged.
            switch (p.Version)
            {
                case 1:
                    p.DoneReading();
                    lock (this)
                    {
                        m_Participants.Add(routableResource);
                        // The back-pointer is set under the resource's own lock, the same lock
                        // RoutableResource.PropertyChanged takes to read it; once set, attribute
                        // changes on the resource are pushed to the server.
                        lock (routableResource)
                        {
                            routableResource.SetConference(this);
                        }
                    }


                    if (ConferenceChanged != null)
                    {
                        ConferenceChangedEventArgs e = new ConferenceChangedEventArgs(this);
                        ConferenceChanged(e);
                    }

                    break;

                default:
                    p.DoneReading();
                    throw new Exception("Conference::Add() Wrong Packet Version Received From Invocation.");
            }
        }

        /// <summary>
        /// Removes the resource on the server, then from both local lists. It then clears the
        /// back-pointer and, unless the ConfereeMode is ListenOnly, sends StopListening. A resource
        /// that was never added still gets the server request; List.Remove just returns false for
        /// it.
        /// </summary>
        public void Remove(RoutableResource routableResource)
        {
            if (IsDisposed)
            {
                throw new ElementsException("Conference was disposed.");
            }

            VPacket p = new VPacket(TelephonyLinkInfo.Guid, 1024, "Conference.Remove.RoutableResource.Invoke", 1);
            p.Serialize(routableResource.TelephonyLinkInfo);
            p.DoneWriting();
            byte[] reply = TelephonyServer.ExecuteCommandHelper(p.Buffer, "Conference::Remove()");
            p = VPacket.FromByteArray(reply, "Conference.Remove.RoutableResource.Reply");

            switch (p.Version)
            {
                case 1:
                    p.DoneReading();
                    lock (this)
                    {
                        try
                        {
                            m_Participants.Remove(routableResource);
                        }
                        catch
                        {
                        }

                        try
                        {
                            m_Monitors.Remove(routableResource);
                        }
                        catch
                        {
                        }

                        lock (routableResource)
                        {
                            routableResource.SetConference(null);
                        }

                        // A StopListening failure here is not caught. It escapes from Remove after
                        // the lists and back-pointer were already cleared, and ConferenceChanged
                        // is then not raised.
                        if (routableResource.ConferenceAttributes.ConfereeMode != ConfereeMode.ListenOnly)
                        {
                            routableResource.StopListening();
                        }
                    }

                    if (ConferenceChanged != null)
                    {
                        ConferenceChangedEventArgs e = new ConferenceChangedEventArgs(this);
                        ConferenceChanged(e);
                    }

                    break;

                default:
                    p.DoneReading();
                    throw new Exception("Conference::Remove() Wrong Packet Version Received From Invocation.");
            }
        }

        /// <summary>
        /// Local-only cleanup for a resource whose call has dropped: no removal request is sent,
        /// each step's failure is ignored, and StopListening is sent whatever the ConfereeMode.
        /// There is no disposal check.
        /// </summary>
        internal void RemoveOnDisconnect(RoutableResource routableResource)
        {
            lock (this)
            {
                try
                {
                    m_Participants.Remove(routableResource);
                }
                catch
                {
                }

                try
                {
                    m_Monitors.Remove(routableResource);
                }
                catch
                {
                }

                lock (routableResource)
                {
                    routableResource.SetConference(null);
                }

                try
                {
                    routableResource.StopListening();
                }
                catch
                {
                }
                // Raised from a new thread, so handlers run neither inside this lock nor on the
                // disconnect caller's thread.
                FireConferenceChanged();
            }
        }

        /// <summary>
        /// Each call starts its own thread, so events from back-to-back disconnects have no
        /// guaranteed order.
        /// </summary>
        private void FireConferenceChanged()
        {
            ThreadStart ts = new ThreadStart(ConferenceChangedThread);
            Thread workerThread = new Thread(ts);
            workerThread.Name = "ConferenceChangedWorker";
            workerThread.Start();
        }

        /// <summary>
        /// Handler exceptions are logged with the conference name instead of escaping, because an
        /// unhandled exception on a worker thread ends the process.
        /// </summary>
        private void ConferenceChangedThread()
        {
            try
            {
                if (ConferenceChanged != null)
                {
                    ConferenceChangedEventArgs e = new ConferenceChangedEventArgs(this);
                    ConferenceChanged(e);
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e, "Conference::ConferenceChangedThread() - {0}", m_ConferenceName);
            }
        }

        /// <summary>
        /// Adds the resource as a monitor. Unlike Add, it sends only the link info, not
        /// ConferenceAttributes. The resource goes into m_Monitors, so ActiveTalkers never reports
        /// it.
        /// </summary>
        public void Monitor(RoutableResource routableResource)
        {
            if (IsDisposed)
            {
                throw new ElementsException("Conference was disposed.");
            }

            VPacket p = new VPacket(TelephonyLinkInfo.Guid, 1024, "Conference.Monitor.RoutableResource.Invoke", 1);
            p.Serialize(routableResource.TelephonyLinkInfo);
            p.DoneWriting();
            byte[] reply = TelephonyServer.ExecuteCommandHelper(p.Buffer, "Conference::Monitor()");
            p = VPacket.FromByteArray(reply, "Conference.Monitor.RoutableResource.Reply");

            switch (p.Version)
            {
                case 1:
                    p.DoneReading();
                    lock (this)
                    {
                        m_Monitors.Add(routableResource);
                        lock (routableResource)
                        {
                            routableResource.SetConference(this);
                        }
                    }

                    if (ConferenceChanged != null)
                    {
                        ConferenceChangedEventArgs e = new ConferenceChangedEventArgs(this);
                        ConferenceChanged(e);
                    }

                    break;

                default:
                    p.DoneReading();
                    throw new Exception("Conference::Monitor() Wrong Packet Version Received From Invocation.");
            }
        }

        /// <summary>
        /// Detaches every participant and monitor locally by clearing each back-pointer and sending
        /// StopListening for each. Failures are ignored so that one bad resource does not stop the
        /// rest. Both lists are emptied before base.Dispose runs.
        /// </summary>
        protected internal override void Dispose(bool disposing)
        {
            lock (this)
            {
                foreach (RoutableResource rr in m_Participants)
                {
                    lock (rr)
                    {
                        try
                        {
                            rr.SetConference(null);
                        }
                        catch
                        {
                        }
                    }
                    try
                    {
                        rr.StopListening();
                    }
                    catch
                    {
                    }
                }

                foreach (RoutableResource rr in m_Monitors)
                {
                    lock (rr)
                    {
                        try
                        {
                            rr.SetConference(null);
                        }
                        catch
                        {
                        }
                    }
                    try
                    {
                        rr.StopListening();
                    }
                    catch
                    {
                    }
                }

                m_Participants.Clear();
                m_Monitors.Clear();
            }
            base.Dispose(disposing);
        }
    }
}
