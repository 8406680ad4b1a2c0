/*
 * Base for server-side resources that can be routed to one another and joined to a conference.
 * Each command builds a VPacket addressed by this resource's link Guid, sends it through
 * TelephonyServer.ExecuteCommandHelper, accepts a version 1 reply and throws for any other. The
 * resource holds its ConferenceAttributes and a back-pointer to the Conference, which Conference
 * sets under this object's lock. PropertyChanged uses that pointer to decide whether attribute
 * changes must be pushed to the server. DeviceName is fetched once and then served from a cache.
 */
using System;
using System.Collections.Generic;

namespace VoiceElements.Client
{
    using VoiceElements.Common;
    using VoiceElements.Interface;

    public abstract class RoutableResource : ClientObject, IObjectMonitor
    {
        /// <summary>
        /// Cache for DeviceName; null means either not fetched yet or the server returned null.
        /// </summary>
        private string m_DeviceName;
        private ConferenceAttributes m_ConferenceAttributes;
        /// <summary>
        /// Written only through SetConference, which Conference calls while holding this object's
        /// lock.
        /// </summary>
        private Conference m_Conference;

        internal RoutableResource(TelephonyServer telephonyServer, TelephonyLinkInfo telephonyLinkInfo)
            : base(telephonyServer, telephonyLinkInfo)
        {
            // The attributes object is constructed with a reference to this resource.
            // PropertyChanged acts only when handed this same instance.
            m_ConferenceAttributes = new ConferenceAttributes(this);
        }

        /// <summary>
        /// Casts the base link; the cast throws InvalidCastException if the link is of another
        /// type.
        /// </summary>
        private RoutableResourceLink RoutableResourceLink
        {
            get
            {
                return (RoutableResourceLink)TelephonyLink;
            }
        }

        internal override WeakClientObject ConstructWeakClientObject()
        {
            return new WeakRoutableResource(this);
        }

        public List<RoutableResource> Listeners
        {
            get
            {
                return null;
            }
        }

        public RoutableResource ListentingTo
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Delegates to the overload below with the other resource's link info, so routableResource
        /// must be non-null.
        /// </summary>
        public void RouteFull(RoutableResource routableResource)
        {
            RouteFull(routableResource.TelephonyLinkInfo);
        }

        /// <summary>
        /// Sends the target's link info, with this resource's Guid as the packet address. No client
        /// state changes, so the route exists only on the server.
        /// </summary>
        public void RouteFull(TelephonyLinkInfo telephonyLinkInfo)
        {
            VPacket p = new VPacket(TelephonyLinkInfo.Guid, 1024, "RoutableResource.RouteFull.Invoke", 1);
            p.Serialize(telephonyLinkInfo);
            p.DoneWriting();
            byte[] reply = TelephonyServer.ExecuteCommandHelper(p.Buffer, "RoutableResource::RouteFull()");
            p = VPacket.FromByteArray(reply, "RoutableResource.RouteFull.Reply");

            switch (p.Version)
            {
                case 1:
                    p.DoneReading();
                    break;

                default:
                    p.DoneReading();
                    throw new Exception("RoutableResource::RouteFull() Wrong Packet Version Received From Invocation.");
            }
        }

        /// <summary>
        /// Conference.Remove, RemoveOnDisconnect and Dispose call this when detaching the resource.
        /// The request carries nothing but this resource's Guid.
        /// </summary>
        public void StopListening()
        {
            VPacket p = new VPacket(TelephonyLinkInfo.Guid, 1024, "RoutableResource.StopListening.Invoke", 1);
            p.DoneWriting();
            byte[] reply = TelephonyServer.ExecuteCommandHelper(p.Buffer, "RoutableResource::StopListening()");
            p = VPacket.FromByteArray(reply, "RoutableResource.StopListening.Reply");

            switch (p.Version)
            {
                case 1:
                    p.DoneReading();
                    break;

                default:
                    p.DoneReading();
                    throw new Exception("RoutableResource::StopListening() Wrong Packet Version Received From Invocation.");
            }
        }

        public void RouteHalf(RoutableResource routableResource)
        {
            RouteHalf(routableResource.TelephonyLinkInfo);
        }

        public void RouteHalf(TelephonyLinkInfo telephonyLinkInfo)
        {
            VPacket p = new VPacket(TelephonyLinkInfo.Guid, 1024, "RoutableResource.RouteHalf.Invoke", 1);
            p.Serialize(telephonyLinkInfo);
            p.DoneWriting();
            byte[] reply = TelephonyServer.ExecuteCommandHelper(p.Buffer, "RoutableResource::RouteHalf()");
            p = VPacket.FromByteArray(reply, "RoutableResource.RouteHalf.Reply");

            switch (p.Version)
            {
                case 1:
                    p.DoneReading();
                    break;

                default:
                    p.DoneReading();
                    throw new Exception("RoutableResource::RouteHalf() Wrong Packet Version Received From Invocation.");
            }
        }

        public void StopAllListeners()
        {
        }

        public void StopListener(RoutableResource routableResource)
        {
        }

        public void DumpRoutingInfo()
        {
        }

        /// <summary>
        /// The first non-null answer is cached for the life of the object. If the server answers
        /// with null, nothing is cached and every later get asks the server again.
        /// </summary>
        public string DeviceName
        {
            get
            {
                if (m_DeviceName != null)
                {
                    return m_DeviceName;
                }

                VPacket p = new VPacket(TelephonyLinkInfo.Guid, 1024, "RoutableResource.DeviceName.Get", 1);
                p.DoneWriting();
                byte[] reply = TelephonyServer.ExecuteCommandHelper(p.Buffer, "RoutableResource::DeviceName()");
                p = VPacket.FromByteArray(reply, "RoutableResource.DeviceName.Reply");

                switch (p.Version)
                {
                    case 1:
                        m_DeviceName = p.ReadNullableString();
                        p.DoneReading();
                        return m_DeviceName;

                    default:
                        p.DoneReading();
                        throw new Exception("RoutableResource::DeviceName() Wrong Packet Version Received From Invocation.");
                }
            }
        }

        public ConferenceAttributes ConferenceAttributes
        {
            get
            {
                return m_ConferenceAttributes;
            }
        }

        public Conference Conference
        {
            get
            {
                return m_Conference;
            }
        }

        /// <summary>
        /// Takes no lock itself. Callers in Conference hold this resource's lock around it,
        /// matching the lock PropertyChanged uses to read the field.
        /// </summary>
        internal void SetConference(Conference c)
        {
            m_Conference = c;
        }

        /// <summary>
        /// IObjectMonitor callback. Changes on any object other than this resource's
        /// ConferenceAttributes are ignored. obj must be non-null, since Equals is called on it.
        /// </summary>
        public void PropertyChanged(object obj, string prop)
        {
            if (obj.Equals(m_ConferenceAttributes))
            {
                Conference conference = null;
                // The pointer is copied under the lock, so a concurrent Remove or Dispose clearing
                // it cannot change it between the null check and the request.
                lock (this)
                {
                    conference = m_Conference;
                }

                // Outside a conference, attribute changes stay local. Conference.Add sends the
                // current attributes when the resource joins, so those changes still reach the
                // server then.
                if (conference == null)
                {
                    // Don't bother notifying the server
                    return;
                }

                VPacket p = new VPacket(TelephonyLinkInfo.Guid, 1024, "RoutableResource.ConferenceAttributes.Set", 1);
                // The whole attribute set is sent, not just the property named by prop.
                m_ConferenceAttributes.Serialize(p.BinaryWriter);
                p.DoneWriting();
                byte[] reply = TelephonyServer.ExecuteCommandHelper(p.Buffer, "RoutableResource::PropertyChanged()");
                p = VPacket.FromByteArray(reply, "RoutableResource.ConferenceAttributes.Reply");

                switch (p.Version)
                {
                    case 1:
                        p.DoneReading();
                        break;

                    default:
                        p.DoneReading();
                        throw new Exception("RoutableResource::PropertyChanged() Wrong Packet Version Received From Invocation.");
                }
            }
        }

        /// <summary>
        /// The three floats are written in parameter order, and the server reads them back in that
        /// order. Unlike PropertyChanged, this is sent whether or not the resource is in a
        /// conference.
        /// </summary>
        public void SetConferenceAGCLevels(float automaticGainControlTarget, float automaticGainControlClipLevel, float automaticGainControlMaxGain)
        {
            VPacket p = new VPacket(TelephonyLinkInfo.Guid, 1024, "RoutableResource.SetConferenceAGCLevels.Invoke", 1);
            p.BinaryWriter.Write(automaticGainControlTarget);
            p.BinaryWriter.Write(automaticGainControlClipLevel);
            p.BinaryWriter.Write(automaticGainControlMaxGain);
            p.DoneWriting();
            byte[] reply = TelephonyServer.ExecuteCommandHelper(p.Buffer, "RoutableResource::SetConferenceAGCLevels()");
            p = VPacket.FromByteArray(reply, "RoutableResource.SetConferenceAGCLevels.Reply");

            switch (p.Version)
            {
                case 1:
                    p.DoneReading();
                    break;

                default:
                    p.DoneReading();
                    throw new Exception("RoutableResource::SetConferenceAGCLevels() Wrong Packet Version Received From Invocation.");
            }
        }

        public void SetConferenceFEGLevel(float frontEndGain)
        {
            VPacket p = new VPacket(TelephonyLinkInfo.Guid, 1024, "RoutableResource.SetConferenceFEGLevel.Invoke", 1);
            p.BinaryWriter.Write(frontEndGain);
            p.DoneWriting();
            byte[] reply = TelephonyServer.ExecuteCommandHelper(p.Buffer, "RoutableResource::SetConferenceFEGLevel()");
            p = VPacket.FromByteArray(reply, "RoutableResource.SetConferenceFEGLevel.Reply");

            switch (p.Version)
            {
                case 1:
                    p.DoneReading();
                    break;

                default:
                    p.DoneReading();
                    throw new Exception("RoutableResource::SetConferenceFEGLevel() Wrong Packet Version Received From Invocation.");
            }
        }

        /// <summary>
        /// The delay is written as a 32-bit int, with no range check here.
        /// </summary>
        public void SetConferenceECTailDelay(int echoTailDelay)
        {
            VPacket p = new VPacket(TelephonyLinkInfo.Guid, 1024, "RoutableResource.SetConferenceECTailDelay.Invoke", 1);
            p.BinaryWriter.Write(echoTailDelay);
            p.DoneWriting();
            byte[] reply = TelephonyServer.ExecuteCommandHelper(p.Buffer, "RoutableResource::SetConferenceECTailDelay()");
            p = VPacket.FromByteArray(reply, "RoutableResource.SetConferenceECTailDelay.Reply");

            switch (p.Version)
            {
                case 1:
                    p.DoneReading();
                    break;

                default:
                    p.DoneReading();
                    throw new Exception("RoutableResource::SetConferenceECTailDelay() Wrong Packet Version Received From Invocation.");
            }
        }
    }
}
