/*
 * Gives one telephony object a connection of its own. The constructor opens an IpcElements
 * ClientConnection whose connect payload is a packet holding the link's Guid and its serialized
 * info. Execute then sends a raw packet over that session and returns the raw reply. Incoming
 * messages go to the OnExecuteClientCommand handlers, and whatever Buffer holds after the handler
 * runs becomes the reply. The subclasses only fix the link's type, and TelephonyServerLink is the
 * only one that exposes Execute publicly.
 */
using System;

using IpcElements;

namespace VoiceElements.Interface
{
    /// <summary>
    /// A link of its own to a remote object on the telephony server (the path used when ClientObject.UseIpcElements
    /// is false).  Packets that the server sends on it raise OnExecuteClientCommand, whose handler puts the reply into
    /// the event's Buffer; Closed is raised when the connection goes down.
    /// </summary>
    public abstract class TelephonyLink : IDisposable
    {
        private ClientConnection m_ClientConnection;

        public event BufferedEventHandler OnExecuteClientCommand;
        public event EventHandler Closed;

        protected TelephonyLink(TelephonyLinkInfo telephonyLinkInfo)
        {
            VPacket vp = new VPacket(telephonyLinkInfo.Guid, 1024, "TelephonyLink.Connect.Invoke", 1);
            vp.Serialize(telephonyLinkInfo);
            vp.DoneWriting();
            m_ClientConnection = new ClientConnection("VoiceElements", telephonyLinkInfo.Url, false);
            m_ClientConnection.Connect(vp.Buffer);
            // MessageReceived is assigned as a single handler, while Closed is added with +=, so
            // Dispose has to remove Closed itself.
            m_ClientConnection.Session.MessageReceived = Session_MessageReceived;
            m_ClientConnection.Session.Closed += Session_Closed;
        }

        protected byte[] Execute(byte[] buffer)
        {
            MRaw mraw = new MRaw();
            mraw.RawPacket = buffer;
            // The reply is cast to MRaw, so a reply of any other type throws InvalidCastException
            // to the caller.
            return ((MRaw)m_ClientConnection.Session.SendMessage(mraw)).RawPacket;
        }

        private MRaw Session_MessageReceived(Session session, MRaw message)
        {
            BufferedEventArgs e = new BufferedEventArgs(message.RawPacket);
            // The event is copied to a local so that a handler removed between the null check and
            // the call cannot cause a call through null.
            BufferedEventHandler handler = OnExecuteClientCommand;
            if (handler == null)
            {
                throw new VoiceElements.Common.ElementsException("TelephonyLink: nothing handles the packets of this link.");
            }
            handler(e);
            MRaw reply = new MRaw();
            // If the handler did not replace Buffer, the received packet itself goes back as the
            // reply.
            reply.RawPacket = e.Buffer;
            return reply;
        }

        private void Session_Closed(object sender, EventArgs e)
        {
            EventHandler closed = Closed;
            if (closed != null)
            {
                closed(this, e);
            }
        }

        public void Dispose()
        {
            // Closed is unhooked before the connection is disposed, so closing it here does not
            // reach the Closed handlers.
            m_ClientConnection.Session.Closed -= Session_Closed;
            m_ClientConnection.Dispose();
        }
    }

    public class TelephonyServerLink : TelephonyLink
    {
        public TelephonyServerLink(TelephonyLinkSecureInfo telephonyLinkSecureInfo) : base(telephonyLinkSecureInfo)
        {
        }

        public byte[] ExecuteServerCommand(byte[] buffer)
        {
            return Execute(buffer);
        }
    }

    public class RoutableResourceLink : TelephonyLink
    {
        public RoutableResourceLink(TelephonyLinkInfo telephonyLinkInfo) : base(telephonyLinkInfo)
        {
        }
    }

    public class ChannelResourceLink : RoutableResourceLink
    {
        public ChannelResourceLink(TelephonyLinkInfo telephonyLinkInfo) : base(telephonyLinkInfo)
        {
        }
    }

    public class SipChannelLink : ChannelResourceLink
    {
        public SipChannelLink(TelephonyLinkInfo telephonyLinkInfo) : base(telephonyLinkInfo)
        {
        }
    }

    public class WebRtcChannelLink : ChannelResourceLink
    {
        public WebRtcChannelLink(TelephonyLinkInfo telephonyLinkInfo) : base(telephonyLinkInfo)
        {
        }
    }

    public class AnalogChannelLink : ChannelResourceLink
    {
        public AnalogChannelLink(TelephonyLinkInfo telephonyLinkInfo) : base(telephonyLinkInfo)
        {
        }
    }

    public class T1ChannelLink : ChannelResourceLink
    {
        public T1ChannelLink(TelephonyLinkInfo telephonyLinkInfo) : base(telephonyLinkInfo)
        {
        }
    }

    public class DigitalChannelLink : ChannelResourceLink
    {
        public DigitalChannelLink(TelephonyLinkInfo telephonyLinkInfo) : base(telephonyLinkInfo)
        {
        }
    }
}
