using System;
using System.Threading;

using VoiceElements.Common;
using VoiceElements.Interface;

namespace VoiceElements.Client
{
    /// <summary>
    /// SipChannel is used to modify the internal representation of a SIP channel and the 
    /// actual SIP call itself.
    /// </summary>
    public class SipChannel : ChannelResource
    {
        /// <summary>
        /// Constructs a SipChannel object.
        /// </summary>
        /// <param name="telephonyServer">The TelephonyServer object reponsible for creating
        /// this TelephonyResource object.</param>
        /// <param name="telephonyLinkInfo">Data sent from the server that describes
        /// the remote link.</param>
        internal SipChannel( TelephonyServer telephonyServer, TelephonyLinkInfo telephonyLinkInfo )
            : base( telephonyServer, telephonyLinkInfo )
        {
            try
            {
                Log.Write( "SipChannel Constructed." );

                // The constructor blocks here until the link connects. A SipChannel object is
                // therefore only handed out once its link is up.
                this.WaitForConnection();

                Log.Write( "SipChannel Connected." );
            }
            catch( Exception e )
            {
                // A failed connection is logged and then rethrown, so construction fails instead
                // of returning an unconnected channel.
                Log.Write( "SipChannel Constructor Failed: " + e.Message );

                throw e;
            }
        }

        /// <summary>
        /// Obtains a reference to the cast-ed TelephonyLink object in the base class.
        /// </summary>
        private SipChannelLink SipChannelLink
        {
            get
            {
                // The cast holds only while the base link is the SipChannelLink built by
                // ConstructLink. Any other link type throws InvalidCastException here.
                return (SipChannelLink)this.TelephonyLink;
            }
        }

        /// <summary>
        /// Constructs the specific type of link object for this resource.
        /// </summary>
        /// <remarks>
        /// Normally this should not be overridden, unless you have very special circumstances.
        /// </remarks>
        /// <returns>The link object for this resource.</returns>
        internal override TelephonyLink ConstructLink()
        {
            // The link is built from the same TelephonyLinkInfo the base constructor received.
            return new SipChannelLink( TelephonyLinkInfo );
        }

        /// <summary>
        /// Wires the internal .NET events to internal handlers.
        /// </summary>
        internal override void WireEvents()
        {
            //dont forget to call base, or your events wont fire...
            base.WireEvents();
        }

        /// <summary>
        /// Unwires the internal .NET events.
        /// </summary>
        internal override void UnwireEvents()
        {
            // There are no SIP-specific events to detach, but the base call must stay so the base
            // class handlers are unwired.
            base.UnwireEvents();
        }

        /// <summary>
        /// Handler called when a command packet is received from the server-side resource's link.
        /// </summary>
        /// <param name="command">The packet received.</param>
        /// <returns>VoiceElements.Interface.VPacket</returns>
        protected internal override VPacket ProcessCommand( VPacket command )
        {
            // The packet type strings must match the server's names exactly. Any unmatched type
            // falls through to the base class.
            switch( command.PacketType )
            {
                case "SipChannel.QosEvent.Event":
                    return this.OnQosEvent( command );
                case "SipChannel.CallProgress.Event":
                    return this.OnCallProgressEvent( command );
                default:
                    return base.ProcessCommand( command );
            }
        }

        /// <summary>
        /// Handler to process the QosEvent event.
        /// </summary>
        /// <param name="vp">The packet received. You must call DoneReading() when done
        /// reading from the packet.</param>
        /// <returns>VoiceElements.Interface.VPacket</returns>
        internal VPacket OnQosEvent( VoiceElements.Interface.VPacket vp )
        {
            //check version
            if( vp.Version != 1 )
                throw new ElementsException( "SipChannel::OnQosEvent() Wrong Packet Version Received!" );

            //deserialize the packet
            QosEventType type = (QosEventType)vp.BinaryReader.ReadInt32();
            // The QoS payload is an int32 event type followed by a boolean. Both must be read in
            // that order before DoneReading.
            bool local = vp.BinaryReader.ReadBoolean();
            // Reading must be finished here, before vp is reused for the reply packet in the
            // finally block.
            vp.DoneReading();

            //create the event args
            QosEventArgs newArgs = new QosEventArgs( type, local );
            
            //do whatever you need to right here, preferably in another thread..
            try
            {
                // A dedicated thread, not the pool, raises QosEvent. The reply below is built
                // without waiting for subscribers, so a slow handler never holds up the reply to
                // the server.
                ParameterizedThreadStart p = new ParameterizedThreadStart( SipChannel_QosEventThread );
                Thread t = new Thread( p );
                // The thread name appears in debuggers and thread dumps and has no effect on
                // behaviour.
                t.Name = "QosEvent";
                // The args object is handed to the thread as its state. SipChannel_QosEventThread
                // casts it back, so it must stay a QosEventArgs.
                t.Start( newArgs );
            }
            finally
            {
                //send the reply packet
                vp = new VPacket( this.TelephonyLinkInfo.Guid, 1024, "SipChannel.QosEvent.Reply", 1 );
                // The QoS reply carries no payload, only its type and version 1. This differs from
                // the CallProgress reply, which writes an int32.
                vp.DoneWriting();
            }

            //return the reply
            return vp;
        }
        
        /// <summary>
        /// Handler to spin of our .net event from a separate thread.
        /// </summary>
        /// <param name="stateObject">User state set at the call to this thread.</param>
        private void SipChannel_QosEventThread( Object stateObject )
        {
            try
            {
                // Only OnQosEvent starts this method, always with a QosEventArgs, so the cast
                // holds.
                QosEventArgs args = (QosEventArgs)stateObject;

                // An exception escaping a thread's start method ends the process in .NET.
                // Subscriber exceptions are caught and logged below instead.
                if( QosEvent != null )
                    QosEvent( this, args );
            }
            catch( Exception e )
            {
                Log.WriteException( e, "SipChannel::SipChannel_QosEventThread" );
            }
        }

        /// <summary>
        /// .NET even that is called in response to a QosEvent from the server.
        /// </summary>
        public event QosEvent QosEvent;

        /// <summary>
        /// Handler to spin of our .net event from a separate thread.
        /// </summary>
        /// <param name="stateObject">User state set at the call to this thread.</param>
        private void SipChannel_CallProgressEventThread( Object stateObject )
        {
            try
            {
                // Only OnCallProgressEvent queues this method, always with a
                // CallProgressEventArgs, so the cast holds.
                CallProgressEventArgs args = (CallProgressEventArgs)stateObject;

                // An unhandled exception in a thread-pool work item ends the process in .NET.
                // Subscriber exceptions are caught and logged below.
                if( CallProgressEvent != null )
                    CallProgressEvent( this, args );
            }
            catch( Exception e )
            {
                Log.WriteException( e, "SipChannel::SipChannel_CallProgressEventThread" );
            }
        }

        /// <summary>
        /// Handler to process the CallProgress event.
        /// </summary>
        /// <param name="vp">The packet received. You must call DoneReading() when done
        /// reading from the packet.</param>
        /// <returns>VoiceElements.Interface.VPacket</returns>
        internal VPacket OnCallProgressEvent( VPacket vp )
        {
            //check version
            if( vp.Version != 1 )
                throw new ElementsException( "SipChannel::OnCallProgressEvent() Wrong Packet Version Received!" );

            //deserialize the packet
            VoiceElements.Interface.CallProgressEvent callProgressEvent = (VoiceElements.Interface.CallProgressEvent)vp.BinaryReader.ReadInt32();
            // sipReason may come back null, and it is passed on to the event args as is.
            string sipReason = vp.ReadNullableString();
            // The packet is released before the handler thread is queued, so the handler never
            // touches the incoming buffer.
            vp.DoneReading();

            //create the event args
            CallProgressEventArgs newArgs = new CallProgressEventArgs( callProgressEvent, sipReason );

            //do whatever you need to right here, preferably in another thread..
            try
            {
                // The CallProgress event is queued on the thread pool, not a new thread. The reply
                // is still returned without waiting for subscribers.
                WaitCallback cb = new WaitCallback( SipChannel_CallProgressEventThread );
                ThreadPool.QueueUserWorkItem( cb, newArgs );
            }
            finally
            {
                //send the reply packet
                vp = new VPacket( this.TelephonyLinkInfo.Guid, 1024, "SipChannel.CallProgress.Reply", 1 );
                // The CallProgress reply carries one int32 of 0 as its payload. Removing it
                // changes the reply's layout.
                vp.BinaryWriter.Write( 0 );
                vp.DoneWriting();
            }

            //return the reply
            return vp;
        }
        /// <summary>
        /// .NET even that is called in response to a CallProgress event from the server.
        /// </summary>
        public event CallProgressEvent CallProgressEvent;

        /// <summary>
        /// Gets the codec negotiated for the RTP stream during SDP 
        /// output and negotiation. See RTP Payload Types in help.
        /// </summary>
        /// <example>PCMU/8000</example>
        public String RtpCodec
        {
            get
            {
                // Each get makes a fresh round trip to the server. The value is never cached on
                // this side.
                VPacket vp = new VPacket( this.TelephonyLinkInfo.Guid, 1024, "SipChannel.RtpCodec.Get", 1 );
                vp.DoneWriting();

                //execute the invocation, and return when the return packet has been received
                byte[] replyData = this.TelephonyServer.ExecuteCommandHelper( vp.Buffer, "SipChannel::RtpCodec()" );
                
                //create receive buffer
                vp = VPacket.FromByteArray(replyData, "SipChannel.RtpCodec.Reply");

                // Only the version 1 reply layout is understood. Other versions release the buffer
                // and throw rather than misreading fields.
                switch( vp.Version )
                {
                    case 1:
                        {
                            //get the return data (if applicable)
                            String returnValue = vp.ReadNullableString();
                            vp.DoneReading();

                            return returnValue;
                        }
                    default:
                        // The reply buffer is released before the throw, so a version mismatch
                        // does not leave it held.
                        vp.DoneReading();
                        throw new Exception( "SipChannel::RtpCodec() Wrong Packet Version Received From Invocation." );
                }
            }
        }

        /// <summary>
        /// Gets the IP address of the remote endpoint of the RTP media stream.
        /// </summary>
        public String RtpAddress
        {
            get
            {
                VPacket vp = new VPacket( this.TelephonyLinkInfo.Guid, 1024, "SipChannel.RtpAddress.Get", 1 );
                vp.DoneWriting();

                //execute the invocation, and return when the return packet has been received
                byte[] replyData = this.TelephonyServer.ExecuteCommandHelper( vp.Buffer, "SipChannel::RtpAddress()" );
                
                //create receive buffer
                vp = VPacket.FromByteArray(replyData, "SipChannel.RtpAddress.Reply");

                switch( vp.Version )
                {
                    case 1:
                        {
                            //get the return data (if applicable)
                            String returnValue = vp.ReadNullableString();
                            vp.DoneReading();

                            return returnValue;
                        }
                    default:
                        vp.DoneReading();
                        throw new Exception( "SipChannel::RtpAddress() Wrong Packet Version Received From Invocation." );
                }
            }
        }

        /// <summary>
        /// Gets the port of the remote SIP endpoint's RTP media stream.
        /// </summary>
        public uint RtpPort
        {
            get
            {
                VPacket vp = new VPacket( this.TelephonyLinkInfo.Guid, 1024, "SipChannel.RtpPort.Get", 1 );
                vp.DoneWriting();

                //execute the invocation, and return when the return packet has been received
                byte[] replyData = this.TelephonyServer.ExecuteCommandHelper( vp.Buffer, "SipChannel::RtpPort()" );
                
                //create receive buffer
                vp = VPacket.FromByteArray(replyData, "SipChannel.RtpPort.Reply");

                switch( vp.Version )
                {
                    // The port arrives as a 4-byte unsigned value, matching the uint property
                    // type.
                    case 1:
                        {
                            //get the return data (if applicable)
                            uint returnValue = vp.BinaryReader.ReadUInt32();
                            vp.DoneReading();

                            return returnValue;
                        }
                    default:
                        vp.DoneReading();
                        throw new Exception( "SipChannel::RtpPort() Wrong Packet Version Received From Invocation." );
                }
            }
        }

        /// <summary>
        /// Gets an array of incoming SIP headers from the initial INVITE
        /// message that initiated the call.
        /// </summary>
        public String[] IncomingSipHeaders
        {
            get
            {
                VPacket vp = new VPacket( this.TelephonyLinkInfo.Guid, 1024, "SipChannel.IncomingSipHeaders.Get", 1 );
                vp.DoneWriting();

                //execute the invocation, and return when the return packet has been received
                byte[] replyData = this.TelephonyServer.ExecuteCommandHelper( vp.Buffer, "SipChannel::IncomingSipHeaders()" );
                
                //create receive buffer
                vp = VPacket.FromByteArray(replyData, "SipChannel.IncomingSipHeaders.Reply");

                switch( vp.Version )
                {
                    // The header array is read with the packet's own Deserialize, the same
                    // mechanism OutgoingSipHeaders uses to send one.
                    case 1:
                        {
                            //get the return data (if applicable)
                            String[] returnValue = (String[])vp.Deserialize();
                            vp.DoneReading();

                            return returnValue;
                        }
                    default:
                        vp.DoneReading();
                        throw new Exception( "SipChannel::IncomingSipHeaders() Wrong Packet Version Received From Invocation." );
                }
            }
        }

        /// <summary>
        /// Gets the SIP Request-Line from the initial INVITE message
        /// that initiated the call.
        /// </summary>
        public String IncomingSipRequestLine
        {
            get
            {
                VPacket vp = new VPacket( this.TelephonyLinkInfo.Guid, 1024, "SipChannel.IncomingSipRequestLine.Get", 1 );
                vp.DoneWriting();

                //execute the invocation, and return when the return packet has been received
                byte[] replyData = this.TelephonyServer.ExecuteCommandHelper( vp.Buffer, "SipChannel::IncomingSipRequestLine()" );
                
                //create receive buffer
                vp = VPacket.FromByteArray(replyData, "SipChannel.IncomingSipRequestLine.Reply");

                switch( vp.Version )
                {
                    case 1:
                        {
                            //get the return data (if applicable)
                            String returnValue = vp.ReadNullableString();
                            vp.DoneReading();

                            return returnValue;
                        }
                    default:
                        vp.DoneReading();
                        throw new Exception( "SipChannel::IncomingSipRequestLine() Wrong Packet Version Received From Invocation." );
                }
            }
        }

        /// <summary>
        /// Gets the IP address and port of the sender of the INVITE message.
        /// </summary>
        public String RemoteCallControlAddress
        {
            get
            {
                VPacket vp = new VPacket( this.TelephonyLinkInfo.Guid, 1024, "SipChannel.RemoteCallControlAddress.Get", 1 );
                vp.DoneWriting();

                //execute the invocation, and return when the return packet has been received
                byte[] replyData = this.TelephonyServer.ExecuteCommandHelper( vp.Buffer, "SipChannel::RemoteCallControlAddress()" );
                
                //create receive buffer
                vp = VPacket.FromByteArray(replyData, "SipChannel.RemoteCallControlAddress.Reply");

                switch( vp.Version )
                {
                    case 1:
                        {
                            //get the return data (if applicable)
                            String returnValue = vp.ReadNullableString();
                            vp.DoneReading();

                            return returnValue;
                        }
                    default:
                        vp.DoneReading();
                        throw new Exception( "SipChannel::RemoteCallControlAddress() Wrong Packet Version Received From Invocation." );
                }
            }
        }

        /// <summary>
        /// Obtains the dialog identifier. A dialog identifier is made up of the following;
        /// <blockquote style="background-color: #dddddd; border: 1px solid #000000; padding: 10px">
        /// <br> * to address-of-record
        /// <br> * from address-of-record
        /// <br> * SIP Call-ID
        /// <br> * from tag
        /// </blockquote>
        /// </summary>
        public String Dialog
        {
            get
            {
                VPacket vp = new VPacket( this.TelephonyLinkInfo.Guid, 1024, "SipChannel.Dialog.Get", 1 );
                vp.DoneWriting();

                //execute the invocation, and return when the return packet has been received
                byte[] replyData = this.TelephonyServer.ExecuteCommandHelper( vp.Buffer, "SipChannel::Dialog()" );
                
                //create receive buffer
                vp = VPacket.FromByteArray(replyData, "SipChannel.Dialog.Reply");

                switch( vp.Version )
                {
                    case 1:
                        {
                            //get the return data (if applicable)
                            String returnValue = vp.ReadNullableString();
                            vp.DoneReading();

                            return returnValue;
                        }
                    default:
                        vp.DoneReading();
                        throw new Exception( "SipChannel::GetDialog() Wrong Packet Version Received From Invocation." );
                }
            }
        }
        
        /// <summary>
        /// Member variable for OriginatingCallerIdName.
        /// </summary>
        private string m_OriginatingCallerIdName;

        /// <summary>
        /// Gets or sets an optional string value for the SIP From header value to override. This property
        /// should be set before calling Call or SendSipRequest.
        /// </summary>
        /// <remarks>
        /// Don't worry about SIP escape characters. VoiceElements will do that for you.
        /// </remarks>
        public string OriginatingCallerIdName
        {
            get
            {
                // The getter returns the last value the server acknowledged and does not query the
                // server. Before any set it is null.
                return m_OriginatingCallerIdName;
            }
            set
            {
                // The base 1024 bytes is extended by 2 bytes per character, the size of a .NET
                // char. For example, a 10-character name gives 1024 + 20 = 1044.
                int capacity = 1024;

                if( value != null )
                {
                    capacity += value.Length * 2;
                }

                VPacket vp = new VPacket( this.TelephonyLinkInfo.Guid, capacity, "SipChannel.OriginatingCallerIdName.Set", 1 );

                vp.WriteNullableString( value );

                vp.DoneWriting();

                //execute the invocation, and return when the return packet has been received
                byte[] replyData = this.TelephonyServer.ExecuteCommandHelper( vp.Buffer, "SipChannel::OriginatingCallerIdName()" );
                
                //create receive buffer
                vp = VPacket.FromByteArray(replyData, "SipChannel.OriginatingCallerIdName.Reply");

                switch( vp.Version )
                {
                    case 1:
                        {
                            //get the return data (if applicable)
                            vp.DoneReading();

                            // The cache is updated only after a version 1 acknowledgement. A
                            // version mismatch throws and keeps the previous value.
                            m_OriginatingCallerIdName = value;

                            return;
                        }
                    default:
                        vp.DoneReading();
                        throw new Exception( "SipChannel::OriginatingCallerIdName() Wrong Packet Version Received From Invocation." );
                }
            }
        }

        /// <summary>
        /// Member variable for TransportProtocol.
        /// </summary>
        private TransportProtocol m_TransportProtocol;

        /// <summary>
        /// Gets or sets the underlying SIP transport protocol.
        /// </summary>
        /// <remarks>
        /// TransportProtocol.Unset allows SIP transport auto-selection as described in the VoiceElements
        /// Administrator's Manual.
        /// </remarks>
        public TransportProtocol TransportProtocol
        {
            get
            {
                // Unlike the other settable properties here, TransportProtocol is read back from
                // the server on every get.
                VPacket vp = new VPacket( this.TelephonyLinkInfo.Guid, 1024, "SipChannel.TransportProtocol.Get", 1 );
                vp.DoneWriting();

                //execute the invocation, and return when the return packet has been received
                byte[] replyData = this.TelephonyServer.ExecuteCommandHelper( vp.Buffer, "SipChannel::TransportProtocol()" );
                
                //create receive buffer
                vp = VPacket.FromByteArray(replyData, "SipChannel.TransportProtocol.GetReply");

                // The get reply type "TransportProtocol.GetReply" differs from the set reply type
                // "TransportProtocol.Reply". Keep the two apart.
                switch( vp.Version )
                {
                    case 1:
                        {
                            //get the return data (if applicable)
                            TransportProtocol returnValue = (TransportProtocol)vp.BinaryReader.ReadInt32();
                            vp.DoneReading();

                            return returnValue;
                        }
                    default:
                        vp.DoneReading();
                        throw new Exception( "SipChannel::TransportProtocol() Wrong Packet Version Received From Invocation." );
                }
            }
            set
            {
                int capacity = 1024;

                VPacket vp = new VPacket( this.TelephonyLinkInfo.Guid, capacity, "SipChannel.TransportProtocol.Set", 1 );

                vp.BinaryWriter.Write( (int)value );

                vp.DoneWriting();

                //execute the invocation, and return when the return packet has been received
                byte[] replyData = this.TelephonyServer.ExecuteCommandHelper( vp.Buffer, "SipChannel::TransportProtocol()" );
                
                //create receive buffer
                vp = VPacket.FromByteArray(replyData, "SipChannel.TransportProtocol.Reply");

                switch( vp.Version )
                {
                    case 1:
                        {
                            //get the return data (if applicable)
                            vp.DoneReading();

                            m_TransportProtocol = value;

                            return;
                        }
                    default:
                        vp.DoneReading();
                        throw new Exception( "SipChannel::TransportProtocol() Wrong Packet Version Received From Invocation." );
                }
            }
        }

        /// <summary>
        /// Member variable for RtpEncryptionMode.
        /// </summary>
        private RtpEncryptionMode m_RtpEncryptionMode;

        /// <summary>
        /// Gets or sets the RTP encryption mode as an enumeration.
        /// </summary>
        /// <remarks>
        /// Set to EncryptionRequired to enable SRTP on a per-channel basis.
        /// </remarks>
        public RtpEncryptionMode RtpEncryptionMode
        {
            get
            {
                // The getter returns the last mode the server acknowledged. Before any set it is
                // the enum's zero value.
                return m_RtpEncryptionMode;
            }
            set
            {
                int capacity = 1024;

                VPacket vp = new VPacket( this.TelephonyLinkInfo.Guid, capacity, "SipChannel.RtpEncryptionMode.Set", 1 );

                vp.BinaryWriter.Write( (int)value );

                vp.DoneWriting();

                //execute the invocation, and return when the return packet has been received
                byte[] replyData = this.TelephonyServer.ExecuteCommandHelper( vp.Buffer, "SipChannel::RtpEncryptionMode()" );
                
                //create receive buffer
                vp = VPacket.FromByteArray(replyData, "SipChannel.RtpEncryptionMode.Reply");

                switch( vp.Version )
                {
                    case 1:
                        {
                            //get the return data (if applicable)
                            vp.DoneReading();

                            // The cache is updated only after the server acknowledges with version
                            // 1.
                            m_RtpEncryptionMode = value;

                            return;
                        }
                    default:
                        vp.DoneReading();
                        throw new Exception( "SipChannel::RtpEncryptionMode() Wrong Packet Version Received From Invocation." );
                }
            }
        }


        /// <summary>
        /// Member variable for OverrideRequestLine.
        /// </summary>
        private string m_OverrideRequestLine;

        /// <summary>
        /// Gets or sets an optional string value to override the SIP request-line. This value
        /// is used in the transport layer to override the destination. This property
        /// should be set before calling ExecuteObserveSipRequest, Call or SendSipRequest.
        /// </summary>
        /// <remarks>
        /// It is your responsibility to correctly url encode any necessary values.
        /// </remarks>
        public string OverrideRequestLine
        {
            get
            {
                // The getter returns the last value the server acknowledged. Before any set it is
                // null.
                return m_OverrideRequestLine;
            }
            set
            {
                int capacity = 1024;

                VPacket vp = new VPacket( this.TelephonyLinkInfo.Guid, capacity, "SipChannel.OverrideRequestLine.Set", 1 );

                vp.WriteNullableString( value );

                vp.DoneWriting();

                //execute the invocation, and return when the return packet has been received
                byte[] replyData = this.TelephonyServer.ExecuteCommandHelper( vp.Buffer, "SipChannel::OverrideRequestLine()" );
                
                //create receive buffer
                vp = VPacket.FromByteArray(replyData, "SipChannel.OverrideRequestLine.Reply");

                switch( vp.Version )
                {
                    case 1:
                        {
                            //get the return data (if applicable)
                            vp.DoneReading();

                            // The cache is updated only after a version 1 acknowledgement, so a
                            // failed set leaves the old value.
                            m_OverrideRequestLine = value;

                            return;
                        }
                    default:
                        vp.DoneReading();
                        throw new Exception( "SipChannel::OverrideRequestLine() Wrong Packet Version Received From Invocation." );
                }
            }
        }

        /// <summary>
        /// Member variable for OverrideDestination.
        /// </summary>
        private string m_OverrideDestination;

        /// <summary>
        /// Gets or sets an optional string value to override the destination. This property
        /// should be set before calling ExecuteObserveSipRequest, Call or SendSipRequest.
        /// </summary>
        /// <remarks>
        /// Don't worry about SIP escape characters. VoiceElements will do that for you.
        /// </remarks>
        public string OverrideDestination
        {
            get
            {
                // The getter returns the last value the server acknowledged. Before any set it is
                // null.
                return m_OverrideDestination;
            }
            set
            {
                int capacity = 1024;

                VPacket vp = new VPacket( this.TelephonyLinkInfo.Guid, capacity, "SipChannel.OverrideDestination.Set", 1 );

                vp.WriteNullableString( value );

                vp.DoneWriting();

                //execute the invocation, and return when the return packet has been received
                byte[] replyData = this.TelephonyServer.ExecuteCommandHelper( vp.Buffer, "SipChannel::OverrideDestination()" );
                
                //create receive buffer
                vp = VPacket.FromByteArray(replyData, "SipChannel.OverrideDestination.Reply");

                switch( vp.Version )
                {
                    case 1:
                        {
                            //get the return data (if applicable)
                            vp.DoneReading();

                            // The cache is updated only after a version 1 acknowledgement, so a
                            // failed set leaves the old value.
                            m_OverrideDestination = value;

                            return;
                        }
                    default:
                        vp.DoneReading();
                        throw new Exception( "SipChannel::OverrideDestination() Wrong Packet Version Received From Invocation." );
                }
            }

        }

        /// <summary>
        /// Sets optional SIP headers to add to the outgoing INVITE message. Each header
        /// should be a complete line, including \r\n (carriage return/linefeed) idiom at
        /// the end.
        /// </summary>
        /// <remarks>
        /// Don't worry about SIP escape characters. VoiceElements will do that for you.
        /// </remarks>
        public String[] OutgoingSipHeaders
        {
            // This property is write-only and keeps no copy on this side, so the headers cannot be
            // read back here.
            set
            {
                int capacity = 1024;

                // A null array is allowed and is passed to Serialize as is, with the base capacity
                // of 1024.
                if( value != null )
                {
                    foreach( String s in value )
                    {
                        // Every entry must be non-null, because its Length is read here. For
                        // example, two 20-character headers give 1024 + 80 = 1104 bytes.
                        capacity += s.Length * 2;
                    }
                }

                VPacket vp = new VPacket( this.TelephonyLinkInfo.Guid, capacity, "SipChannel.OutgoingSipHeaders.Set", 1 );

                vp.Serialize( value );

                vp.DoneWriting();

                //execute the invocation, and return when the return packet has been received
                byte[] replyData = this.TelephonyServer.ExecuteCommandHelper( vp.Buffer, "SipChannel::OutgoingSipHeaders()" );
                
                //create receive buffer
                vp = VPacket.FromByteArray(replyData, "SipChannel.OutgoingSipHeaders.Reply");

                switch( vp.Version )
                {
                    case 1:
                        {
                            //get the return data (if applicable)
                            vp.DoneReading();
                            return;
                        }
                    default:
                        vp.DoneReading();
                        throw new Exception( "SipChannel::OutgoingSipHeaders() Wrong Packet Version Received From Invocation." );
                }
            }
        }

        /// <summary>
        /// Obtains the SDP for this side of the SIP call.
        /// </summary>
        /// <remarks>
        /// SDP that can be viewed here is only relevant for SIP-direct channels! SDP for SS7 channels
        /// can not be obtained using this method!
        /// </remarks>
        public String RtpSdp
        {
            get
            {
                VPacket vp = new VPacket( this.TelephonyLinkInfo.Guid, 1024, "SipChannel.RtpSdp.Get", 1 );
                vp.DoneWriting();

                //execute the invocation, and return when the return packet has been received
                byte[] replyData = this.TelephonyServer.ExecuteCommandHelper( vp.Buffer, "SipChannel::RtpSdp()" );
                
                //create receive buffer
                vp = VPacket.FromByteArray(replyData, "SipChannel.RtpSdp.Reply");

                switch( vp.Version )
                {
                    case 1:
                        {
                            //get the return data (if applicable)
                            String returnValue = vp.ReadNullableString();
                            vp.DoneReading();

                            return returnValue;
                        }
                    default:
                        vp.DoneReading();
                        throw new Exception( "SipChannel::RtpSdp() Wrong Packet Version Received From Invocation." );
                }
            }
        }

        /// <summary>
        /// Gets the encryption state of the RTP media stream for this channel.
        /// </summary>
        public RtpEncryptionState RtpEncryptionState
        {
            get
            {
                VPacket vp = new VPacket( this.TelephonyLinkInfo.Guid, 1024, "SipChannel.RtpEncryptionState.Get", 1 );
                vp.DoneWriting();

                //execute the invocation, and return when the return packet has been received
                byte[] replyData = this.TelephonyServer.ExecuteCommandHelper( vp.Buffer, "SipChannel::RtpEncryptionState()" );
                
                //create receive buffer
                vp = VPacket.FromByteArray(replyData, "SipChannel.RtpEncryptionState.Reply");

                switch( vp.Version )
                {
                    case 1:
                        {
                            //get the return data (if applicable)
                            RtpEncryptionState returnValue = (RtpEncryptionState)vp.BinaryReader.ReadInt32();
                            vp.DoneReading();

                            return returnValue;
                        }
                    default:
                        vp.DoneReading();
                        throw new Exception( "SipChannel::RtpEncryptionState() Wrong Packet Version Received From Invocation." );
                }
            }
        }

        /// <summary>
        /// Sends a SIP INVITE to the remote endpoint that modifies the stream characteristics, 
        /// including codec, address, port, and the complete SDP.
        /// </summary>
        /// <param name="rtpCodec">
        /// The codec to use in SDP.
        /// </param>
        /// <param name="rtpAddress">
        /// The remote address of the RTP stream.
        /// </param>
        /// <param name="rtpPort">
        /// The remote port of the RTP stream.
        /// </param>
        /// <param name="rtpSdp">
        /// SDP for the RTP stream.
        /// </param>
        /// <returns>
        /// true if the remote endpoint accepted the changes.
        /// </returns>
        public bool Reinvite( String rtpCodec, string rtpAddress, uint rtpPort, String rtpSdp )
        {
            //calculate capacity
            int capacity = 1024;
            if( rtpCodec != null )
            {
                capacity += rtpCodec.Length * 2;
            }

            if( rtpAddress != null )
            {
                capacity += rtpAddress.Length * 2;
            }

            if( rtpSdp != null )
            {
                capacity += rtpSdp.Length * 2;
            }

            //create send buffer
            VPacket vp = new VPacket( this.TelephonyLinkInfo.Guid, capacity, "SipChannel.Reinvite.string.string.uint.string.Invoke", 1 );
            // The fields go out in this order: codec, address, 4-byte uint port, SDP. Any of the
            // strings may be null.
            vp.WriteNullableString( rtpCodec );
            vp.WriteNullableString( rtpAddress );
            // The port is written as a uint, 4 bytes, so the receiver must read an unsigned 32-bit
            // value at this position.
            vp.BinaryWriter.Write( rtpPort );
            vp.WriteNullableString( rtpSdp );
            vp.DoneWriting();

            //execute the invocation, and return when the return packet has been received
            byte[] replyData = this.TelephonyServer.ExecuteCommandHelper( vp.Buffer, "SipChannel::Reinvite()" );
            
            //create receive buffer
            vp = VPacket.FromByteArray(replyData, "SipChannel.Reinvite.string.string.uint.string.Reply");

            switch( vp.Version )
            {
                case 1:
                    {
                        //get the return data (if applicable)
                        bool returnValue = vp.BinaryReader.ReadBoolean();
                        vp.DoneReading();

                        return returnValue;
                    }
                default:
                    vp.DoneReading();
                    throw new Exception( "SipChannel::Reinvite() Wrong Packet Version Received From Invocation." );
            }
        }

        /// <summary>
        /// Sends a SIP Refer request to the remote party, who will then attempt to resolve
        /// the call to another remote endpoint.
        /// </summary>
        /// <remarks>
        /// Make sure that the remote endpoint supports SIP referrals. If no response is
        /// received, this method never "times-out". You can use the OnRemoteHardup event
        /// of the 'TelephonyServer' object to determine if the remote endpoint really
        /// hung up, or if the referral was successful.
        /// </remarks>
        /// <param name="ipAddress">IP address of remote endpoint</param>
        /// <param name="phoneNumber">Phone number to dial at this remote endpoint</param>
        public void Refer( String ipAddress, String phoneNumber )
        {
            //calculate send buffer size
#region CunstructCapacity
            int capacity = 1024;
            // Each non-null string adds 2 bytes per character to the base 1024. For example, a
            // 12-character address and a 10-digit number give 1024 + 24 + 20 = 1068.
            if( ipAddress != null )
            {
                capacity += 2 * ipAddress.Length;
            }

            if( phoneNumber != null )
            {
                capacity += 2 * phoneNumber.Length;
            }

#endregion //CunstructCapacity

            //create send buffer
            VPacket vp = new VPacket( this.TelephonyLinkInfo.Guid, capacity, "SipChannel.Refer.string.string.Invoke", 1 );
            // The address is written before the phone number. Either may be null.
            vp.WriteNullableString( ipAddress );
            vp.WriteNullableString( phoneNumber );
            vp.DoneWriting();

            //execute the invocation, and return when the return packet has been received
            byte[] replyData = this.TelephonyServer.ExecuteCommandHelper( vp.Buffer, "SipChannel::Refer()" );
            
            //create receive buffer
            vp = VPacket.FromByteArray(replyData, "SipChannel.Refer.string.string.Reply");

            switch( vp.Version )
            {
                // The version 1 reply has no payload. Receiving it only confirms the request was
                // handled.
                case 1:
                    {
                        //release receive buffer
                        vp.DoneReading();
                    }
                    break;
                default:
                    vp.DoneReading();
                    throw new Exception( "SipChannel::Refer() Wrong Packet Version Received From Invocation." );
            }
        }

        /// <summary>
        /// Sends a SIP Refer request to the remote party, who will then attempt to resolve
        /// the call to another remote endpoint.
        /// </summary>
        /// <remarks>
        /// Make sure that the remote endpoint supports SIP referrals. If the SIP Status
        /// code that denotes the operation was successful is received, <c>SipStatusCode.Accepted</c>
        /// will be returned. Depending of the remote endpoint, You may need to call 
        /// <c>Hangup</c>.
        /// </remarks>
        /// <param name="sipChannel">The channel to refer the remote
        /// endpoint to.</param>
        /// <returns>The SIP call progress.</returns>
        public SipStatusCode Refer( SipChannel sipChannel )
        {
            //default to an extreme failure
            SipStatusCode returnValue = SipStatusCode.UnknownSipStatusCode;

            //create buffer
            VPacket vp = new VPacket( this.TelephonyLinkInfo.Guid, 1024, "SipChannel.Refer.SipChannel.Invoke", 1 );
            // sipChannel must not be null, because its TelephonyLinkInfo is read here. Only that
            // link info is sent, not any cached property of the other channel.
            vp.Serialize( sipChannel.TelephonyLinkInfo );
            vp.DoneWriting();

            //execute the invocation, and return when the return packet has been received
            byte[] replyData = this.TelephonyServer.ExecuteCommandHelper( vp.Buffer, "SipChannel::Refer()" );

            //create receive buffer
            vp = VPacket.FromByteArray(replyData, "SipChannel.Refer.SipChannel.Reply");

            switch( vp.Version )
            {
                case 1:
                    {
                        //get the return data (if applicable)
                        returnValue = (SipStatusCode)vp.BinaryReader.ReadInt32();
                        vp.DoneReading();
                    }
                    break;
                default:
                    vp.DoneReading();
                    throw new Exception( "SipChannel::Refer() Wrong Packet Version Received From Invocation." );
            }

            // This line is reached only through the version 1 branch, so it always returns the
            // status read from the reply.
            return returnValue;
        }

        /// <summary>
        /// Sends a SIP 302 Moved Temporarily to the remote end, while the SIP transaction
        /// is still active.
        /// </summary>
        /// <param name="address">The address to redirect to.</param>
        public void Redirect( String address )
        {
            // The null check is repeated here so the error names the single address rather than
            // the array.
            if( null == address )
                throw new ElementsException( "Address cannot be null!" );

            // The array overload's permission result is dropped, so this overload cannot report a
            // denial.
            Redirect( new String[] { address } );
        }

        /// <summary>
        /// Sends a SIP 302 Moved Temporarily to the remote end, while the SIP transaction
        /// is still active.
        /// </summary>
        /// <param name="addresses">An array of addresses to redirect to.</param>
        /// <returns>Returns true if security permits, false if permission is denied.</returns>
        public bool Redirect( String[] addresses )
        {
            //calculate send buffer size
            int capacity = 1024;
            // The array is checked before any packet is built. An empty array passes and is sent
            // with the base capacity of 1024.
            if( null == addresses )
                throw new ElementsException( "Addresses cannot be null!" );

            foreach( String address in addresses )
            {
                // Null entries are rejected before anything is sent, so a packet is never built
                // from a partly invalid list.
                if( null == address )
                    throw new ElementsException( "None of the supplied addresses can be null!" );

                // Each address adds 2 bytes per character. For example, three 30-character
                // addresses give 1024 + 180 = 1204.
                capacity += address.Length * 2;
            }

            //create send buffer
            VPacket vp = new VPacket( this.TelephonyLinkInfo.Guid, capacity, "SipChannel.Redirect.string[].Invoke", 1 );
            vp.Serialize( addresses );
            vp.DoneWriting();

            //execute the invocation, and return when the return packet has been received
            byte[] replyData = this.TelephonyServer.ExecuteCommandHelper( vp.Buffer, "SipChannel::Redirect()" );
            
            //create receive buffer
            vp = VPacket.FromByteArray(replyData, "SipChannel.Redirect.string[].Reply");

            switch( vp.Version )
            {
                case 1:
                    {
                        //get the return data (if applicable)
                        bool returnValue = vp.BinaryReader.ReadBoolean();

                        vp.DoneReading();
                        
                        // true means the server permitted the redirect, and false means permission
                        // was denied.
                        return returnValue;
                    }
                default:
                    vp.DoneReading();
                    throw new Exception( "SipChannel::Redirect() Wrong Packet Version Received From Invocation." );
            }
        }

        /// <summary>
        /// Sends a SIP INVITE request to create a new call to replace the current call. 
        /// This method will use the media attributes, including rtp address, port, and session
        /// description, of the SipChannel specified by the 'sipChannel' argument. This
        /// method will block until a complete request is received, so you need to call
        /// this method from a worker thread. 
        /// </summary>
        /// <remarks>
        /// The SIP status code is returned upon remote acceptance or rejection.
        /// </remarks>
        /// <param name="sipChannel">The channel to reinvite the remote
        /// endpoint to.</param>
        /// <returns>The SIP call progress.</returns>
        public SipStatusCode Reinvite( SipChannel sipChannel )
        {
            //default to an extreme failure
            SipStatusCode returnValue = SipStatusCode.UnknownSipStatusCode;
            
            VPacket vp = new VPacket( this.TelephonyLinkInfo.Guid, 1024, "SipChannel.Reinvite.SipChannel.Invoke", 1 );
            // sipChannel must not be null. Only its TelephonyLinkInfo goes into the packet.
            vp.Serialize( sipChannel.TelephonyLinkInfo );
            vp.DoneWriting();

            //execute the invocation, and return when the return packet has been received
            byte[] replyData = TelephonyServer.ExecuteCommandHelper( vp.Buffer, "TelephonyServer::Reinvite()" );
            
            //create receive buffer
            vp = VPacket.FromByteArray( replyData, "SipChannel.Reinvite.SipChannel.Reply" );

            switch( vp.Version )
            {
                case 1:
                    {
                        //get the return data (if applicable)
                        returnValue = (SipStatusCode)vp.BinaryReader.ReadInt32();
                        vp.DoneReading();
                    }
                    break;
                default:
                    vp.DoneReading();
                    throw new Exception( "SipChannel::Reinvite() Wrong Packet Version Received From Invocation." );
            }

            // This line is reached only after a version 1 reply, so the initial
            // UnknownSipStatusCode is never returned.
            return returnValue;
        }

        /// <summary>
        /// Sends a SIP INVITE message to the parent SCP to request that the media
        /// stream is brought back to the SCP. This method really only works with a
        /// SIP reinvite architecture in which the SCP is used for media resources.
        /// </summary>
        /// <remarks>
        /// This functionality was added for resource optimization in the architecture
        /// described above. It's very handy when the caller is passed from a SCP to
        /// another SCP (via calls to SqlChannel.Xfer from within DialogScript).
        /// </remarks>
        /// <returns>The SIP response code.</returns>
        public SipStatusCode ReinviteHome()
        {
            //default to an extreme failure
            SipStatusCode returnValue = SipStatusCode.UnknownSipStatusCode;

            // The request has no payload. The channel is identified only by the link Guid in the
            // packet header.
            VPacket vp = new VPacket( this.TelephonyLinkInfo.Guid, 1024, "SipChannel.ReinviteHome.Invoke", 1 );
            vp.DoneWriting();

            //execute the invocation, and return when the return packet has been received
            byte[] replyData = TelephonyServer.ExecuteCommandHelper( vp.Buffer, "TelephonyServer::ReinviteHome()" );

            //create receive buffer
            vp = VPacket.FromByteArray( replyData, "SipChannel.ReinviteHome.Reply" );

            switch( vp.Version )
            {
                case 1:
                    {
                        //get the return data (if applicable)
                        returnValue = (SipStatusCode)vp.BinaryReader.ReadInt32();
                        vp.DoneReading();
                    }
                    break;
                default:
                    vp.DoneReading();
                    throw new Exception( "SipChannel::ReinviteHome() Wrong Packet Version Received From Invocation." );
            }

            // This line is reached only after a version 1 reply, so it returns the status code
            // read from the reply.
            return returnValue;
        }

        /// <summary>
        /// Sends a SIP INVITE message to re-establish the call if timers expire. 
        /// </summary>
        /// <returns>The SIP response code.</returns>
        public SipStatusCode ReinviteRefresh()
        {
            //default to an extreme failure
            SipStatusCode returnValue = SipStatusCode.UnknownSipStatusCode;

            // The request has no payload beyond the link Guid, type and version.
            VPacket vp = new VPacket( this.TelephonyLinkInfo.Guid, 1024, "SipChannel.ReinviteRefresh.Invoke", 1 );
            vp.DoneWriting();

            //execute the invocation, and return when the return packet has been received
            byte[] replyData = TelephonyServer.ExecuteCommandHelper( vp.Buffer, "TelephonyServer::ReinviteRefresh()" );

            //create receive buffer
            vp = VPacket.FromByteArray( replyData, "SipChannel.ReinviteRefresh.Reply" );

            switch( vp.Version )
            {
                case 1:
                    {
                        //get the return data (if applicable)
                        returnValue = (SipStatusCode)vp.BinaryReader.ReadInt32();
                        vp.DoneReading();
                    }
                    break;
                default:
                    vp.DoneReading();
                    throw new Exception( "SipChannel::ReinviteRefresh() Wrong Packet Version Received From Invocation." );
            }

            // This line is reached only after a version 1 reply, so it returns the status code
            // read from the reply.
            return returnValue;
        }

        /// <summary>
        /// Re-invites the call using optional parameters.
        /// </summary>
        /// <remarks>
        /// This is a convenience function, and calls the same code as 'Reinvite', with
        /// the default parameters of PCMU and the current address.
        /// </remarks>
        /// <param name="streamDuplex">Optional. StreamDuplex setting of the combined streams on this channel.
        /// See help for StreamDuplex for a detailed description. If StreamDuplex is not
        /// specified, the current value is used.</param>
        /// <returns>The SIP code associated with the audio change.</returns>
        public SipStatusCode ChangeAudio( StreamDuplex streamDuplex )
        {
            // -1 in any int field, and a null host, mean "keep the current value". This call
            // changes only the duplex setting.
            return ChangeAudio( null, -1, -1, (int)streamDuplex, -1, -1 );
        }
                
        /// <summary>
        /// Re-invites the call using optional parameters.
        /// </summary>
        /// <remarks>
        /// This is a convenience function, and calls the same code as 'Reinvite', with
        /// the default parameters of PCMU and the current address.
        /// </remarks>
        /// <param name="rtpType">RtpType of the stream on this channel. See help file for
        /// a complete list. If RtpType is not specified, the current value is used.</param>
        /// <returns>The SIP code associated with the audio change.</returns>
        public SipStatusCode ChangeAudio( RtpType rtpType )
        {
            // Only rtpType is supplied. The host, port, duplex, RFC 2833 and packet time fields
            // are sent as null or -1.
            return ChangeAudio( null, -1, (int)rtpType, -1, -1, -1 );
        }
        
        /// <summary>
        /// Re-invites the call using optional parameters.
        /// </summary>
        /// <remarks>
        /// This is a convenience function, and calls the same code as 'Reinvite', with
        /// the default parameters of PCMU.
        /// </remarks>
        /// <param name="host">Optional. If no host is specified, the current value is used.</param>
        /// <param name="port">Optional. If no port is specified, the current value is used.</param>
        /// <returns>The SIP code associated with the audio change.</returns>
        public SipStatusCode ChangeAudio( String host, int port )
        {
            // Here only host and port change. The other four fields are sent as -1.
            return ChangeAudio( host, port, -1, -1, -1, -1 );
        }

        /// <summary>
        /// Re-invites the call using optional parameters.
        /// </summary>
        /// <remarks>
        /// This is a convenience function, and calls the same code as 'Reinvite', with
        /// the default parameters of PCMU.
        /// </remarks>
        /// <param name="host">Optional. If no host is specified, the current value is used.</param>
        /// <param name="port">Optional. If no port is specified, the current value is used.</param>
        /// <param name="rtpType">RtpType of the stream on this channel. See help file for
        /// a complete list. If RtpType is not specified, the current value is used.</param>
        /// <returns>The SIP code associated with the audio change.</returns>
        public SipStatusCode ChangeAudio( String host, int port, RtpType rtpType )
        {
            return ChangeAudio( host, port, (int)rtpType, -1, -1, -1 );
        }
        
        /// <summary>
        /// Re-invites the call using optional parameters.
        /// </summary>
        /// <remarks>
        /// This is a convenience function, and calls the same code as 'Reinvite', with
        /// the default parameters of PCMU.
        /// </remarks>
        /// <param name="host">Optional. If no host is specified, the current value is used.</param>
        /// <param name="port">Optional. If no port is specified, the current value is used.</param>
        /// <param name="rtpType">RtpType of the stream on this channel. See help file for
        /// a complete list. If RtpType is not specified, the current value is used.</param>
        /// <param name="streamDuplex">Optional. StreamDuplex setting of the combined streams on this channel.
        /// See help for StreamDuplex for a detailed description. If StreamDuplex is not
        /// specified, the current value is used.</param>
        /// <returns>The SIP code associated with the audio change.</returns>
        public SipStatusCode ChangeAudio( String host, int port, RtpType rtpType, StreamDuplex streamDuplex )
        {
            return ChangeAudio( host, port, (int)rtpType, (int)streamDuplex, -1, -1 );
        }
        
        /// <summary>
        /// Re-invites the call using optional parameters.
        /// </summary>
        /// <remarks>
        /// This is a convenience function, and calls the same code as 'Reinvite', with
        /// the default parameters of PCMU.
        /// </remarks>
        /// <param name="host">Optional. If no host is specified, the current value is used.</param>
        /// <param name="port">Optional. If no port is specified, the current value is used.</param>
        /// <param name="rtpType">RtpType of the stream on this channel. See help file for
        /// a complete list. If RtpType is not specified, the current value is used.</param>
        /// <param name="streamDuplex">Optional. StreamDuplex setting of the combined streams on this channel.
        /// See help for StreamDuplex for a detailed description. If StreamDuplex is not
        /// specified, the current value is used.</param>
        /// <param name="rfc2833">true to request RFC 2833 support, false to have no RFC 2833 support.</param>
        /// <returns>The SIP code associated with the audio change.</returns>
        public SipStatusCode ChangeAudio( String host, int port, RtpType rtpType, StreamDuplex streamDuplex, bool rfc2833 )
        {
            // Convert.ToInt32 turns the bool into 1 or 0. The RFC 2833 field is therefore always
            // set explicitly here, never left at -1.
            return ChangeAudio( host, port, (int)rtpType, (int)streamDuplex, Convert.ToInt32( rfc2833 ), -1 );
        }

        /// <summary>
        /// Re-invites the call using optional parameters.
        /// </summary>
        /// <remarks>
        /// This is a convenience function, and calls the same code as 'Reinvite', with
        /// the default parameters of PCMU.
        /// </remarks>
        /// <param name="host">Optional. If no host is specified, the current value is used.</param>
        /// <param name="port">Optional. If no port is specified, the current value is used.</param>
        /// <param name="rtpType">RtpType of the stream on this channel. See help file for
        /// a complete list. If RtpType is not specified, the current value is used.</param>
        /// <param name="streamDuplex">Optional. StreamDuplex setting of the combined streams on this channel.
        /// See help for StreamDuplex for a detailed description. If StreamDuplex is not
        /// specified, the current value is used.</param>
        /// <param name="rfc2833">true to request RFC 2833 support, false to have no RFC 2833 support.</param>
        /// <param name="packetTime">Optionally specifies the RTP packet time in milliseconds.</param>
        /// <returns>The SIP code associated with the audio change.</returns>
        public SipStatusCode ChangeAudio( String host, int port, RtpType rtpType, StreamDuplex streamDuplex, bool rfc2833, int packetTime )
        {
            // The packet time is passed as given, so -1 still means the current value is kept.
            return ChangeAudio( host, port, (int)rtpType, (int)streamDuplex, Convert.ToInt32( rfc2833 ), packetTime );
        }
        
        /// <summary>
        /// All public ChangeAudio overloads end here. Enum and bool arguments arrive as ints so
        /// that -1 can stand for "unchanged" in every field.
        /// </summary>
        private SipStatusCode ChangeAudio( String host, int port, int rtpType, int streamDuplex, int rfc2833, int packetTime )
        {
            //default to an extreme failure
            SipStatusCode returnValue = SipStatusCode.UnknownSipStatusCode;

            VPacket vp = new VPacket( this.TelephonyLinkInfo.Guid, 1024, "SipChannel.ChangeAudio.Invoke", 1 );
            // The layout is a nullable host string, then five int32 values: port, rtpType,
            // streamDuplex, rfc2833, packetTime. Their order defines the packet.
            vp.WriteNullableString( host );
            vp.BinaryWriter.Write( port );
            vp.BinaryWriter.Write( rtpType );
            vp.BinaryWriter.Write( streamDuplex );
            vp.BinaryWriter.Write( rfc2833 );
            vp.BinaryWriter.Write( packetTime );
            vp.DoneWriting();

            //execute the invocation, and return when the return packet has been received
            byte[] replyData = this.TelephonyServer.ExecuteCommandHelper( vp.Buffer, "TelephonyServer::ChangeAudio()" );
            
            //create receive buffer
            vp = VPacket.FromByteArray(replyData, "SipChannel.ChangeAudio.Reply");

            switch( vp.Version )
            {
                case 1:
                    {
                        //get the return data (if applicable)
                        returnValue = (SipStatusCode)vp.BinaryReader.ReadInt32();
                        vp.DoneReading();
                    }
                    break;
                default:
                    vp.DoneReading();
                    throw new Exception( "SipChannel::ChangeAudio() Wrong Packet Version Received From Invocation." );
            }

            return returnValue;
        }


        /// <summary>
        /// If available, a SipChannel object will provide an authenticated
        /// SIP principal value. For incoming SIP calls, the principal is
        /// the SIP From header (or TLS certificate value). This method will
        /// block until an answer is provided via CxClient. You should be
        /// using multiple threads if using this method.
        /// </summary>
        /// <returns>Returns an ID that can be used with CxClient.ReturnRequestState
        /// to return request state.</returns>
        public int AcceptCall()
        {
            //default to an extreme failure
            int returnValue = -1;

            //create buffer
            VPacket vp = new VPacket( this.TelephonyLinkInfo.Guid, 1024, "SipChannel.AcceptCall.Invoke", 1 );
            // The request has no payload. The call blocks until the reply arrives.
            vp.DoneWriting();

            //execute the invocation, and return when the return packet has been received
            byte[] replyData = this.TelephonyServer.ExecuteCommandHelper( vp.Buffer, "TelephonyServer::AcceptCall()" );

            //create receive buffer
            vp = VPacket.FromByteArray(replyData, "SipChannel.AcceptCall.Reply");

            switch( vp.Version )
            {
                case 1:
                    {
                        // The returned int is the request-state ID described in the summary. The
                        // initial -1 is always replaced on this path.
                        returnValue = vp.BinaryReader.ReadInt32();
                        vp.DoneReading();
                    }
                    break;
                default:
                    vp.DoneReading();
                    throw new Exception( "SipChannel::AcceptCall() Wrong Packet Version Received From Invocation." );
            }

            // This line is reached only after a version 1 reply, because any other version throws.
            return returnValue;
        }

        /// <summary>
        /// Sends an outgoing SUBSCRIBE SIP request. This method blocks until a complete SIP response
        /// is received from the remote endpoint or a timeout occurs. This 
        /// method will block until a complete response, or an implementation-defined
        /// timeout, is received from the remote endpoint. You should execute this method in a 
        /// thread workspace.
        /// </summary>
        /// <remarks>
        /// Don't worry about SIP escape characters. VoiceElements will do that for you.
        /// Be sure to look at the automatic addition of SIP headers! It's outlined
        /// in VoiceElements help.
        /// </remarks>
        /// <param name="inputHeaders">The input headers.</param>
        /// <param name="inputSdp">Input SDP to send in the request. The 'byte' values are
        /// strings in UTF8. Each value in the array represents a line of some lines.</param>
        /// <param name="outputHeaders">The output headers received in the response.</param>
        /// <param name="outputSdp">The output SDP received in the response. The 'byte' values are
        /// strings in UTF8. Each value in the array represents a line of some lines.</param>
        /// <returns>Returns the SIP response received.</returns>
        public SipStatusCode SendSipSubscribeRequest(
            String[] inputHeaders,
            String[] inputSdp,
            out String[] outputHeaders,
            out String[] outputSdp )
        {
            // The out arrays are null until a version 1 reply is read. Any other version throws
            // before they are set.
            outputHeaders = null;
            outputSdp = null;

            //default to an extreme failure
            SipStatusCode returnValue = SipStatusCode.UnknownSipStatusCode;

            //create buffer
            VPacket vp = new VPacket( this.TelephonyLinkInfo.Guid, 1024, "SipChannel.SendMessageRequest.Invoke", 1 );
            // Subscribe and Notify both send the packet type
            // "SipChannel.SendMessageRequest.Invoke". This leading string is the only field that
            // tells the two requests apart, so it must stay first and keep this exact text.
            vp.WriteNullableString( "subscribe" );
            // The layout is the method string, then the header array, then the SDP array. Swapping
            // the two Serialize calls would send the headers as SDP without any error.
            vp.Serialize( inputHeaders );
            vp.Serialize( inputSdp );
            vp.DoneWriting();

            //execute the invocation, and return when the return packet has been received
            byte[] replyData = this.TelephonyServer.ExecuteCommandHelper( vp.Buffer, "SipChannel::SendSipSubscribeRequest()" );

            //create receive buffer
            vp = VPacket.FromByteArray(replyData, "SipChannel.SendMessageRequest.Reply");

            switch( vp.Version )
            {
                case 1:
                    {
                        //get the return data (if applicable)
                        returnValue = (SipStatusCode)vp.BinaryReader.ReadInt32();
                        // The reply layout is the int32 status code, then the header array, then
                        // the SDP array. These reads must stay in this order.
                        outputHeaders = (String[])vp.Deserialize();
                        outputSdp = (String[])vp.Deserialize();
                        vp.DoneReading();
                    }
                    break;
                default:
                    vp.DoneReading();
                    throw new Exception( "SipChannel::SendSipSubscribeRequest() Wrong Packet Version Received From Invocation." );
            }

            return returnValue;
        }

        /// <summary>
        /// Sends an outgoing NOTIFY SIP request. This method blocks until a complete SIP response
        /// is received from the remote endpoint or a timeout occurs. This 
        /// method will block until a complete response, or an implementation-defined
        /// timeout, is received from the remote endpoint. You should execute this method in a 
        /// thread workspace.
        /// </summary>
        /// <remarks>
        /// Don't worry about SIP escape characters. VoiceElements will do that for you.
        /// Be sure to look at the automatic addition of SIP headers! It's outlined
        /// in VoiceElements help.
        /// </remarks>
        /// <param name="inputHeaders">The input headers.</param>
        /// <param name="inputSdp">Input SDP to send in the request. The 'byte' values are
        /// strings in UTF8. Each value in the array represents a line of some lines.</param>
        /// <param name="outputHeaders">The output headers received in the response.</param>
        /// <param name="outputSdp">The output SDP received in the response. The 'byte' values are
        /// strings in UTF8. Each value in the array represents a line of some lines.</param>
        /// <returns>Returns the SIP response received.</returns>
        public SipStatusCode SendSipNotifyRequest(
            String[] inputHeaders,
            String[] inputSdp,
            out String[] outputHeaders,
            out String[] outputSdp )
        {
            // The out arrays are null until a version 1 reply is read. Any other version throws
            // before they are set.
            outputHeaders = null;
            outputSdp = null;

            //default to an extreme failure
            SipStatusCode returnValue = SipStatusCode.UnknownSipStatusCode;

            //create buffer
            VPacket vp = new VPacket( this.TelephonyLinkInfo.Guid, 1024, "SipChannel.SendMessageRequest.Invoke", 1 );
            // This string is the only thing that separates this request from
            // SendSipSubscribeRequest, which sends the same packet type and layout.
            vp.WriteNullableString( "notify" );
            vp.Serialize( inputHeaders );
            vp.Serialize( inputSdp );
            vp.DoneWriting();

            //execute the invocation, and return when the return packet has been received
            byte[] replyData = this.TelephonyServer.ExecuteCommandHelper( vp.Buffer, "SipChannel::SendSipSubscribeRequest()" );

            //create receive buffer
            vp = VPacket.FromByteArray(replyData, "SipChannel.SendMessageRequest.Reply");

            switch( vp.Version )
            {
                case 1:
                    {
                        //get the return data (if applicable)
                        returnValue = (SipStatusCode)vp.BinaryReader.ReadInt32();
                        // The reply is read in the same order as the Subscribe reply: status,
                        // headers, SDP.
                        outputHeaders = (String[])vp.Deserialize();
                        outputSdp = (String[])vp.Deserialize();
                        vp.DoneReading();
                    }
                    break;
                default:
                    vp.DoneReading();
                    throw new Exception( "SipChannel::SendSipSubscribeRequest() Wrong Packet Version Received From Invocation." );
            }

            return returnValue;
        }
    }
}
