/*
 * Exposes a WebRTC call channel whose work is done by the telephony server through request and
 * reply packets. Incoming server packets reach ProcessCommand, which sends four WebRtcChannel
 * event types to handlers. Each handler reads a version-1 payload, starts the matching public
 * event on another thread, and returns a reply at once. Outgoing properties and methods build a
 * packet tagged with this channel's link Guid and send it through
 * TelephonyServer.ExecuteCommandHelper. They read the typed reply and throw if its version is not
 * 1. The only state kept locally is the last caller ID name the server accepted.
 */
using System;
using System.Threading;
using VoiceElements.Common;
using VoiceElements.Interface;

namespace VoiceElements.Client
{
    /// <summary>
    /// Channel type that can only be created from inside the library, because its constructor is
    /// internal; the TelephonyServer and TelephonyLinkInfo it takes go straight to ChannelResource.
    /// </summary>
    public class WebRtcChannel : ChannelResource
    {
        /// <summary>
        /// Local copy of the caller ID name from the last successful set; the getter returns it
        /// without asking the server, so it is null until a set succeeds and shows only values set
        /// through this object.
        /// </summary>
        string m_OriginatingCallerIdName;

        /// <summary>
        /// The four events are raised on worker threads, not on the thread that received the server
        /// packet, so subscribers must be thread-safe; an exception thrown by a subscriber is
        /// logged and does not reach the server.
        /// </summary>
        public event QosEvent QosEvent;
        public event CallProgressEvent CallProgressEvent;
        public event CustomMessageEvent CustomMessageEvent;
        public event ChallengeEvent ChallengeEvent;

        /// <summary>
        /// The constructor does not return until WaitForConnection returns; any exception is logged
        /// with its message and thrown again, so the caller never gets a channel that failed to
        /// connect.
        /// </summary>
        internal WebRtcChannel(TelephonyServer telephonyServer, TelephonyLinkInfo telephonyLinkInfo) : base(telephonyServer, telephonyLinkInfo)
        {
            try
            {
                Log.Write("WebRtcChannel Constructed.");
                WaitForConnection();
                Log.Write("WebRtcChannel Connected.");
            }
            catch (Exception ex)
            {
                Log.Write("WebRtcChannel Constructor Failed: " + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Typed view of the base TelephonyLink; the cast expects the WebRtcChannelLink that
        /// ConstructLink builds, and any other link type would throw InvalidCastException.
        /// </summary>
        WebRtcChannelLink WebRtcChannelLink { get { return (WebRtcChannelLink)TelephonyLink; } }
        
        /// <summary>
        /// Supplies the WebRTC-specific link type, built from this channel's own TelephonyLinkInfo.
        /// </summary>
        internal override TelephonyLink ConstructLink()
        {
            return new WebRtcChannelLink(this.TelephonyLinkInfo);
        }

        /// <summary>
        /// Adds nothing to the base wiring; the four WebRTC events come in as packets through
        /// ProcessCommand, not through wired link events.
        /// </summary>
        internal override void WireEvents()
        {
            base.WireEvents();
        }

        /// <summary>
        /// Mirrors WireEvents and only calls the base.
        /// </summary>
        internal override void UnwireEvents()
        {
            base.UnwireEvents();
        }

        /// <summary>
        /// Dispatches on the exact packet type string. Only the four WebRtcChannel event strings
        /// are handled here; any other string, including one with a spelling change, goes to the
        /// ChannelResource handler.
        /// </summary>
        protected internal override VPacket ProcessCommand(VPacket command)
        {
            switch (command.PacketType)
            {
                case "WebRtcChannel.QosEvent.Event": { return OnQosEvent(command); }
                case "WebRtcChannel.CallProgress.Event": { return OnCallProgressEvent(command); }
                case "WebRtcChannel.CustomMessage.Event": { return OnWebRtcCustomMessageEvent(command); }
                case "WebRtcChannel.Challenge.Event": { return OnWebRtcChallengeEvent(command); }

                default:
                    return base.ProcessCommand(command);
            }
        }

        /// <summary>
        /// Reads a QoS packet whose payload is an int32 QosEventType followed by a boolean, in that
        /// order. A version other than 1 throws before anything is read, and no reply packet is
        /// built in that case.
        /// </summary>
        internal VPacket OnQosEvent(VPacket vp)
        {
            // Check the version, make sure it's 1
            if (vp.Version != 1)
            {
                throw new ElementsException("WebRtcChannel::OnQosEvent() Wrong Packet Version Received!");
            }

            // Get the Qos event type, and value from the packet
            QosEventType quality = (QosEventType)vp.BinaryReader.ReadInt32();
            // Read after the event type, because the binary reader is positional; reading these in
            // the other order would misread both values.
            bool isGood = vp.BinaryReader.ReadBoolean();
            // Finishes the incoming packet before vp is replaced by the reply packet below.
            vp.DoneReading();

            // Fire off the event args
            QosEventArgs qosEventArgs = new QosEventArgs(quality, isGood);
            // The finally block always replaces vp with the reply. If creating or starting the
            // thread throws, that exception still propagates and the return below is not reached.
            try
            {
                // QoS events each get a dedicated thread named "QosEvent" rather than a pool
                // thread, so a slow QoS subscriber does not hold a pool thread. The other three
                // events use the pool.
                ParameterizedThreadStart parameterizedThreadStart = new ParameterizedThreadStart(WebRtcChannel_QosEventThread);
                Thread thread = new Thread(parameterizedThreadStart);
                thread.Name = "QosEvent";
                thread.Start(qosEventArgs);
            }
            finally
            {
                // Set up our return packet
                vp = new VPacket(TelephonyLinkInfo.Guid, 1024, "WebRtcChannel.QosEvent.Reply", 1);

                // Don't write anything.

                vp.DoneWriting();
            }
            // Returned right away, while the subscriber may still be running, so the server's
            // reply never waits on application code.
            return vp;
        }

        /// <summary>
        /// Thread body for QoS delivery. It casts the state back to QosEventArgs and skips the call
        /// when there are no subscribers. It logs any exception, because an unhandled exception on
        /// a raw thread would end the process.
        /// </summary>
        void WebRtcChannel_QosEventThread(object stateObject)
        {
            try
            {
                QosEventArgs qosEventArgs = (QosEventArgs)stateObject;
                if (null != QosEvent)
                {
                    QosEvent(this, qosEventArgs);
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex, "WebRtcChannel::WebRtcChannel_QosEventThread");
            }
        }

        /// <summary>
        /// Pool callback for call progress; it follows the same cast, subscriber check and
        /// log-on-exception pattern as the QoS thread body.
        /// </summary>
        void WebRtcChannel_CallProgressEventThread(object stateObject)
        {
            try
            {
                CallProgressEventArgs callProgressEventArgs = (CallProgressEventArgs)stateObject;
                if (null != CallProgressEvent)
                {
                    this.CallProgressEvent(this, callProgressEventArgs);
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex, "WebRtcChannel::WebRtcChannel_CallProgressEventThread");
            }
        }

        /// <summary>
        /// Reads a call-progress packet with an int32 CallProgressEvent value followed by a
        /// nullable string holding the SIP message. The string is passed into the event args
        /// unchanged, null included.
        /// </summary>
        internal VPacket OnCallProgressEvent(VPacket vp)
        {
            // Check the version, make sure it's 1
            if (vp.Version != 1)
            {
                throw new ElementsException("WebRtcChannel::OnCallProgressEvent() Wrong Packet Version Received!");
            }

            // Get the call progress event and the SIP message from the packet
            VoiceElements.Interface.CallProgressEvent callProgressEvent = (VoiceElements.Interface.CallProgressEvent)(vp.BinaryReader.ReadInt32());

            // Read second, after the int32 event code, matching the order the packet was written.
            string sipMessage = vp.ReadNullableString();

            // Closes reading before the reply packet takes over vp.
            vp.DoneReading();

            // Fire off the event args
            CallProgressEventArgs callProgressEventArgs = new CallProgressEventArgs(callProgressEvent, sipMessage);
            try
            {
                WaitCallback waitCallback = new WaitCallback(WebRtcChannel_CallProgressEventThread);
                // Queued to the ThreadPool, so two call-progress events received close together
                // may reach subscribers in either order or at the same time.
                ThreadPool.QueueUserWorkItem(waitCallback, callProgressEventArgs);
            }
            finally
            {
                // Set up our return packet
                vp = new VPacket(TelephonyLinkInfo.Guid, 1024, "WebRtcChannel.CallProgress.Reply", 1);

                // Write the default
                vp.BinaryWriter.Write(0);

                // The reply carries one int32 zero, written just before, unlike the QoS reply,
                // which has an empty body.
                vp.DoneWriting();
            }
            // The reply goes back before the queued subscriber has necessarily run.
            return vp;
        }



        /// <summary>
        /// Pool callback for custom messages, same pattern as the other event callbacks: cast,
        /// check for subscribers, log any exception.
        /// </summary>
        void WebRtcChannel_WebRtcCustomMessageEventThread(object stateObject)
        {
            try
            {
                CustomMessageEventArgs customMessageEventArgs = (CustomMessageEventArgs)stateObject;
                if (null != CustomMessageEvent)
                {
                    this.CustomMessageEvent(this, customMessageEventArgs);
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex, "WebRtcChannel::WebRtcChannel_WebRtcCustomMessageEventThread");
            }
        }

        /// <summary>
        /// Reads a custom-message packet whose only payload is one nullable string of text, then
        /// queues delivery and replies with an int32 zero.
        /// </summary>
        internal VPacket OnWebRtcCustomMessageEvent(VPacket vp)
        {
            // Check the version, make sure it's 1
            if (vp.Version != 1)
            {
                throw new ElementsException("WebRtcChannel::OnWebRtcCustomMessageEvent() Wrong Packet Version Received!");
            }

            // Get the message text from the packet
            string text = vp.ReadNullableString();

            // Ends reading; the reply below replaces vp.
            vp.DoneReading();

            // Fire off the event args
            CustomMessageEventArgs customMessageEventArgs = new CustomMessageEventArgs(text);
            try
            {
                WaitCallback waitCallback = new WaitCallback(WebRtcChannel_WebRtcCustomMessageEventThread);
                // Pool delivery, so custom messages carry no ordering promise relative to each
                // other or to the other WebRTC events.
                ThreadPool.QueueUserWorkItem(waitCallback, customMessageEventArgs);
            }
            finally
            {
                // Set up our return packet
                vp = new VPacket(TelephonyLinkInfo.Guid, 1024, "WebRtcChannel.CustomMessage.Reply", 1);

                // Write the default
                vp.BinaryWriter.Write(0);

                // Completes the reply holding the default int32 zero.
                vp.DoneWriting();
            }
            return vp;
        }


        /// <summary>
        /// Pool callback for challenge events, same cast, subscriber check and log-on-exception
        /// pattern.
        /// </summary>
        void WebRtcChannel_WebRtcChallengeEventThread(object stateObject)
        {
            try
            {
                ChallengeEventArgs challengeEventArgs = (ChallengeEventArgs)stateObject;
                if (null != ChallengeEvent)
                {
                    this.ChallengeEvent(this, challengeEventArgs);
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex, "WebRtcChannel::WebRtcChannel_WebRtcChallengeEventThread");
            }
        }

        /// <summary>
        /// Reads a challenge packet with two nullable strings in fixed order: the challenge, then
        /// the exchange key XML. Both go into ChallengeEventArgs as read.
        /// </summary>
        internal VPacket OnWebRtcChallengeEvent(VPacket vp)
        {
            // Check the version, make sure it's 1
            if (vp.Version != 1)
            {
                throw new ElementsException("WebRtcChannel::OnWebRtcChallengeEvent() Wrong Packet Version Received!");
            }

            // First string in the payload; swapping this read with the next would swap the two
            // values in the event args.
            string challenge = vp.ReadNullableString();
            string exchangeKeyXml = vp.ReadNullableString();

            // Ends reading before the reply packet is built.
            vp.DoneReading();

            // Fire off the event args
            ChallengeEventArgs challengeEventArgs = new ChallengeEventArgs(challenge, exchangeKeyXml);
            try
            {
                WaitCallback waitCallback = new WaitCallback(WebRtcChannel_WebRtcChallengeEventThread);
                // Delivered on a pool thread, so the reply below does not wait for a subscriber to
                // act on the challenge.
                ThreadPool.QueueUserWorkItem(waitCallback, challengeEventArgs);
            }
            finally
            {
                // Set up our return packet
                vp = new VPacket(TelephonyLinkInfo.Guid, 1024, "WebRtcChannel.Challenge.Reply", 1);

                // Write the default
                vp.BinaryWriter.Write(0);

                // Completes the reply holding the default int32 zero.
                vp.DoneWriting();
            }
            return vp;
        }


        #region Properties

        /// <summary>
        /// Each get makes a synchronous server round trip and nothing is cached. It sends an
        /// empty-payload packet, passes the bytes to ExecuteCommandHelper, and parses the reply
        /// against the expected reply type name. It then reads one nullable string. The other
        /// read-only properties below follow this same pattern.
        /// </summary>
        public string RtpCodec
        {
            get
            {
                VPacket vp = new VPacket(this.TelephonyLinkInfo.Guid, 1024, "WebRtcChannel.RtpCodec.Get", 1);
                vp.DoneWriting();

                // Blocks until the server's reply bytes are returned. The second argument is the
                // caller label handed to the helper.
                byte[] returnData = this.TelephonyServer.ExecuteCommandHelper(vp.Buffer, "WebRtcChannel::RtpCodec()");

                // The reply type name must match the one the server sends for this request.
                vp = VPacket.FromByteArray(returnData, "WebRtcChannel.RtpCodec.Reply");
                int retVersion = vp.Version;
                if (retVersion == 1)
                {
                    string rtpCodec = vp.ReadNullableString();
                    vp.DoneReading();
                    return rtpCodec;
                }

                // Reading is finished even on a version mismatch, before the exception is thrown.
                vp.DoneReading();
                throw new Exception("WebRtcChannel::RtpCodec() Wrong Packet Version Received From Invocation.");
            }
        }

        /// <summary>
        /// Same round trip as RtpCodec; the reply payload is one nullable string.
        /// </summary>
        public string RtpAddress
        {
            get
            {
                VPacket vp = new VPacket(this.TelephonyLinkInfo.Guid, 1024, "WebRtcChannel.RtpAddress.Get", 1);
                vp.DoneWriting();

                // Synchronous server call; each read of RtpAddress repeats it.
                byte[] returnData = this.TelephonyServer.ExecuteCommandHelper(vp.Buffer, "WebRtcChannel::RtpAddress()");

                vp = VPacket.FromByteArray(returnData, "WebRtcChannel.RtpAddress.Reply");
                int retVersion = vp.Version;
                if (retVersion == 1)
                {
                    string rtpAddress = vp.ReadNullableString();
                    vp.DoneReading();
                    return rtpAddress;
                }

                vp.DoneReading();
                throw new Exception("WebRtcChannel::RtpAddress() Wrong Packet Version Received From Invocation.");
            }
        }

        /// <summary>
        /// Same round trip, but the reply payload is a UInt32 read with BinaryReader, not a string.
        /// </summary>
        public uint RtpPort
        {
            get
            {
                VPacket vp = new VPacket(this.TelephonyLinkInfo.Guid, 1024, "WebRtcChannel.RtpPort.Get", 1);
                vp.DoneWriting();

                byte[] returnData = this.TelephonyServer.ExecuteCommandHelper(vp.Buffer, "WebRtcChannel::RtpPort()");

                vp = VPacket.FromByteArray(returnData, "WebRtcChannel.RtpPort.Reply");
                int retVersion = vp.Version;
                if (retVersion == 1)
                {
                    // The port is read as an unsigned 32-bit value to match the reply layout.
                    uint rtpPort = vp.BinaryReader.ReadUInt32();
                    vp.DoneReading();
                    return rtpPort;
                }

                vp.DoneReading();
                throw new Exception("WebRtcChannel::RtpPort() Wrong Packet Version Received From Invocation.");
            }
        }

        /// <summary>
        /// Same round trip; the reply body is one serialized object cast to string[], so a reply
        /// holding any other type would throw InvalidCastException here.
        /// </summary>
        public string[] IncomingSipHeaders
        {
            get
            {
                VPacket vp = new VPacket(this.TelephonyLinkInfo.Guid, 1024, "WebRtcChannel.IncomingSipHeaders.Get", 1);
                vp.DoneWriting();

                byte[] returnData = this.TelephonyServer.ExecuteCommandHelper(vp.Buffer, "WebRtcChannel::IncomingSipHeaders()");

                vp = VPacket.FromByteArray(returnData, "WebRtcChannel.IncomingSipHeaders.Reply");
                int retVersion = vp.Version;
                if (retVersion == 1)
                {
                    // Deserialize reads the whole serialized object, not a length-prefixed string.
                    string[] incomingSipHeaders = (string[])vp.Deserialize();
                    vp.DoneReading();
                    return incomingSipHeaders;
                }

                vp.DoneReading();
                throw new Exception("WebRtcChannel::IncomingSipHeaders() Wrong Packet Version Received From Invocation.");
            }
        }

        /// <summary>
        /// Same round trip; the reply payload is one nullable string.
        /// </summary>
        public string RemoteCallControlAddress
        {
            get
            {
                VPacket vp = new VPacket(this.TelephonyLinkInfo.Guid, 1024, "WebRtcChannel.RemoteCallControlAddress.Get", 1);
                vp.DoneWriting();

                byte[] returnData = this.TelephonyServer.ExecuteCommandHelper(vp.Buffer, "WebRtcChannel::RemoteCallControlAddress()");

                vp = VPacket.FromByteArray(returnData, "WebRtcChannel.RemoteCallControlAddress.Reply");
                int retVersion = vp.Version;
                if (retVersion == 1)
                {
                    string remoteCallControlAddress = vp.ReadNullableString();
                    vp.DoneReading();
                    return remoteCallControlAddress;
                }

                vp.DoneReading();
                throw new Exception("WebRtcChannel::RemoteCallControlAddress() Wrong Packet Version Received From Invocation.");
            }
        }

        /// <summary>
        /// Same round trip; the reply payload is one nullable string.
        /// </summary>
        public string Dialog
        {
            get
            {
                VPacket vp = new VPacket(this.TelephonyLinkInfo.Guid, 1024, "WebRtcChannel.Dialog.Get", 1);
                vp.DoneWriting();

                byte[] returnData = this.TelephonyServer.ExecuteCommandHelper(vp.Buffer, "WebRtcChannel::Dialog()");

                vp = VPacket.FromByteArray(returnData, "WebRtcChannel.Dialog.Reply");
                int retVersion = vp.Version;
                if (retVersion == 1)
                {
                    string dialog = vp.ReadNullableString();
                    vp.DoneReading();
                    return dialog;
                }

                vp.DoneReading();
                // The exception text says GetDialog while the label passed to the helper above
                // says Dialog; the two strings are separate.
                throw new Exception("WebRtcChannel::GetDialog() Wrong Packet Version Received From Invocation.");
            }
        }

        /// <summary>
        /// The getter returns the cached field; only the setter talks to the server.
        /// </summary>
        public string OriginatingCallerIdName
        {
            get
            {
                return m_OriginatingCallerIdName;
            }
            set
            {
                // The packet size starts at 1024 and grows by two per character. For example, a
                // 10-character name gives 1024 + 20 = 1044; null leaves it at 1024.
                int bufferSize = 1024;
                if (null != value)
                {
                    bufferSize += value.Length * 2;
                }

                VPacket vp = new VPacket(this.TelephonyLinkInfo.Guid, bufferSize, "WebRtcChannel.OriginatingCallerIdName.Set", 1);
                // Written with WriteNullableString, so null can be sent as a value.
                vp.WriteNullableString(value);
                vp.DoneWriting();

                byte[] returnData = this.TelephonyServer.ExecuteCommandHelper(vp.Buffer, "WebRtcChannel::OriginatingCallerIdName()");

                vp = VPacket.FromByteArray(returnData, "WebRtcChannel.OriginatingCallerIdName.Reply");
                int retVersion = vp.Version;
                if (retVersion == 1)
                {
                    vp.DoneReading();
                    // The cache is updated only after a version-1 reply. If the call throws, the
                    // getter keeps returning the previous value.
                    m_OriginatingCallerIdName = value;
                    return;
                }

                vp.DoneReading();
                throw new Exception("WebRtcChannel::OriginatingCallerIdName() Wrong Packet Version Received From Invocation.");
            }
        }

        /// <summary>
        /// Write-only property: headers can be sent but not read back through it. The matching
        /// inbound list is IncomingSipHeaders.
        /// </summary>
        public string[] OutgoingSipHeaders
        {
            set
            {
                int bufferSize = 1024;
                if (null != value)
                {
                    // Each element's Length is read, so every element must be non-null; a null
                    // element throws NullReferenceException before any packet is sent.
                    foreach (string s in value)
                    {
                        // Size example: headers of 6 and 7 characters give 1024 + 12 + 14 = 1050.
                        bufferSize += s.Length * 2;
                    }
                }

                VPacket vp = new VPacket(this.TelephonyLinkInfo.Guid, bufferSize, "WebRtcChannel.OutgoingSipHeaders.Set", 1);
                // The whole array, or null, is written as one serialized object; the server
                // receives it as a unit.
                vp.Serialize(value);
                vp.DoneWriting();

                byte[] returnData = this.TelephonyServer.ExecuteCommandHelper(vp.Buffer, "WebRtcChannel::OutgoingSipHeaders()");

                vp = VPacket.FromByteArray(returnData, "WebRtcChannel.OutgoingSipHeaders.Reply");
                int retVersion = vp.Version;
                if (retVersion == 1)
                {
                    // A version-1 reply carries no body, so success is shown only by the absence
                    // of an exception.
                    vp.DoneReading();
                    return;
                }

                vp.DoneReading();
                throw new Exception("WebRtcChannel::OutgoingSipHeaders() Wrong Packet Version Received From Invocation.");
            }
        }

        /// <summary>
        /// Same round trip as the other getters; the reply payload is one nullable string.
        /// </summary>
        public string RtpSdp
        {
            get
            {
                VPacket vp = new VPacket(this.TelephonyLinkInfo.Guid, 1024, "WebRtcChannel.RtpSdp.Get", 1);
                vp.DoneWriting();

                // Synchronous server call; each read of RtpSdp repeats it.
                byte[] returnData = this.TelephonyServer.ExecuteCommandHelper(vp.Buffer, "WebRtcChannel::RtpSdp()");

                vp = VPacket.FromByteArray(returnData, "WebRtcChannel.RtpSdp.Reply");
                int retVersion = vp.Version;
                if (retVersion == 1)
                {
                    string rtpSdp = vp.ReadNullableString();
                    vp.DoneReading();
                    return rtpSdp;
                }

                vp.DoneReading();
                throw new Exception("WebRtcChannel::RtpSdp() Wrong Packet Version Received From Invocation.");
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Sends codec, address, port and SDP in that fixed order and returns the boolean the
        /// server puts in the reply. Null strings are allowed and add nothing to the size.
        /// </summary>
        public bool Reinvite(string rtpCodec, string rtpAddress, UInt32 rtpPort, string rtpSdp)
        {
            int bufferSize = 1024;

            if (rtpCodec != null) bufferSize += rtpCodec.Length * 2;
            if (rtpAddress != null) bufferSize += rtpAddress.Length * 2;
            // Size example: a 4-character codec, an 8-character address and a 200-character SDP
            // give 1024 + 8 + 16 + 400 = 1448.
            if (rtpSdp != null) bufferSize += rtpSdp.Length * 2;
            VPacket vp = new VPacket(this.TelephonyLinkInfo.Guid, bufferSize, "WebRtcChannel.Reinvite.string.string.uint.string.Invoke", 1);
            vp.WriteNullableString(rtpCodec);
            vp.WriteNullableString(rtpAddress);
            // The port goes out as a UInt32 between the address and the SDP, so the server must
            // read it in that spot.
            vp.BinaryWriter.Write(rtpPort);
            vp.WriteNullableString(rtpSdp);
            vp.DoneWriting();

            byte[] returnData = this.TelephonyServer.ExecuteCommandHelper(vp.Buffer, "WebRtcChannel::Reinvite()");

            vp = VPacket.FromByteArray(returnData, "WebRtcChannel.Reinvite.string.string.uint.string.Reply");
            int retVersion = vp.Version;
            if (retVersion == 1)
            {
                // The boolean is passed back to the caller as is.
                bool packetReceived = vp.BinaryReader.ReadBoolean();
                vp.DoneReading();
                return packetReceived;
            }

            vp.DoneReading();
            throw new Exception("WebRtcChannel::Reinvite() Wrong Packet Version Received From Invocation.");
        }
        /// <summary>
        /// Refer to an address and number. Both strings may be null; the version-1 reply has no
        /// body, so the method returns nothing and fails only by throwing.
        /// </summary>
        public void Refer(string ipAddress, string phoneNumber)
        {
            int bufferSize = 1024;

            // Size is 1024 plus two per character of each non-null string.
            if (ipAddress != null) bufferSize += (2 * ipAddress.Length);
            if (phoneNumber != null) bufferSize += (2 * phoneNumber.Length);

            VPacket vp = new VPacket(this.TelephonyLinkInfo.Guid, bufferSize, "WebRtcChannel.Refer.string.string.Invoke", 1);
            vp.WriteNullableString(ipAddress);
            vp.WriteNullableString(phoneNumber);
            vp.DoneWriting();

            byte[] returnData = this.TelephonyServer.ExecuteCommandHelper(vp.Buffer, "WebRtcChannel::Refer()");

            vp = VPacket.FromByteArray(returnData, "WebRtcChannel.Refer.string.string.Reply");
            int retVersion = vp.Version;
            if (retVersion == 1)
            {
                vp.DoneReading();
                return;
            }

            vp.DoneReading();
            throw new Exception("WebRtcChannel::Refer() Wrong Packet Version Received From Invocation.");
        }
        /// <summary>
        /// Refer to another channel. The target is sent as its serialized TelephonyLinkInfo, so a
        /// null argument throws NullReferenceException before any packet is built.
        /// </summary>
        public SipStatusCode Refer(WebRtcChannel WebRtcChannel)
        {
            // The initial UnknownSipStatusCode is never returned, because a non-1 version throws.
            SipStatusCode sipStatusCode = SipStatusCode.UnknownSipStatusCode;
            VPacket vp = new VPacket(this.TelephonyLinkInfo.Guid, 1024, "WebRtcChannel.Refer.WebRtcChannel.Invoke", 1);
            vp.Serialize(WebRtcChannel.TelephonyLinkInfo);
            vp.DoneWriting();

            byte[] returnData = this.TelephonyServer.ExecuteCommandHelper(vp.Buffer, "WebRtcChannel::Refer()");

            vp = VPacket.FromByteArray(returnData, "WebRtcChannel.Refer.WebRtcChannel.Reply");
            int retVersion = vp.Version;
            if (retVersion == 1)
            {
                // The status is read as an int32 and cast to SipStatusCode without a range check.
                sipStatusCode = ((SipStatusCode)(vp.BinaryReader.ReadInt32()));
                vp.DoneReading();
            }
            else
            {
                vp.DoneReading();
                throw new Exception("WebRtcChannel::Refer() Wrong Packet Version Received From Invocation.");
            }
            return sipStatusCode;
        }
        /// <summary>
        /// Rejects null, wraps the address in a one-element array and calls the array overload. The
        /// boolean that overload returns is dropped here.
        /// </summary>
        public void Redirect(string address)
        {
            if (address == null) throw new ElementsException("Address cannot be null!");

            string[] addresses = { address };
            Redirect(addresses);
        }
        /// <summary>
        /// Checks the array and every element for null before building anything, so no packet is
        /// sent on bad input. An empty array is allowed: it sends 1024 bytes and a serialized empty
        /// array.
        /// </summary>
        public bool Redirect(string[] addresses)
        {
            int bufferSize = 1024;

            if (addresses == null) throw new ElementsException("Addresses cannot be null!");

            foreach (string address in addresses)
            {
                if (address == null) throw new ElementsException("None of the supplied addresses can be null!");
                // Size example: addresses of 10 and 14 characters give 1024 + 20 + 28 = 1072.
                bufferSize += (2 * address.Length);
            }

            VPacket vp = new VPacket(this.TelephonyLinkInfo.Guid, bufferSize, "WebRtcChannel.Redirect.string[].Invoke", 1);
            vp.Serialize(addresses);
            vp.DoneWriting();

            byte[] returnData = this.TelephonyServer.ExecuteCommandHelper(vp.Buffer, "WebRtcChannel::Redirect()");

            vp = VPacket.FromByteArray(returnData, "WebRtcChannel.Redirect.string[].Reply");
            int retVersion = vp.Version;
            if (retVersion == 1)
            {
                // The boolean from the reply is returned to the caller as is.
                bool packetReceived = vp.BinaryReader.ReadBoolean();
                vp.DoneReading();
                return packetReceived;
            }

            vp.DoneReading();
            throw new Exception("WebRtcChannel::Redirect() Wrong Packet Version Received From Invocation.");
        }
        /// <summary>
        /// If this channel is acting as a proxy between two channels, use
        /// this method to tell the far end to reinvite to right to the other
        /// channel this channel is connected to.
        /// </summary>
        public SipStatusCode Reinvite(WebRtcChannel WebRtcChannel)
        {
            SipStatusCode sipStatusCode = SipStatusCode.UnknownSipStatusCode;
            VPacket vp = new VPacket(this.TelephonyLinkInfo.Guid, 1024, "WebRtcChannel.Reinvite.WebRtcChannel.Invoke", 1);
            // The other channel is identified to the server by its serialized TelephonyLinkInfo,
            // so the argument must be non-null.
            vp.Serialize(WebRtcChannel.TelephonyLinkInfo);
            vp.DoneWriting();

            byte[] returnData = this.TelephonyServer.ExecuteCommandHelper(vp.Buffer, "TelephonyServer::Reinvite()");

            vp = VPacket.FromByteArray(returnData, "WebRtcChannel.Reinvite.WebRtcChannel.Reply");
            int retVersion = vp.Version;
            if (retVersion == 1)
            {
                // Returns the server's status as read, cast from int32.
                sipStatusCode = ((SipStatusCode)(vp.BinaryReader.ReadInt32()));
                vp.DoneReading();
            }
            else
            {
                vp.DoneReading();
                throw new Exception("WebRtcChannel::Reinvite() Wrong Packet Version Received From Invocation.");
            }
            return sipStatusCode;
        }
        /// <summary>
        /// If this channel is acting as a proxy between two channels, or
        /// visiting from home, and one of the endpoints does not support
        /// reinvite (because it is NAT'ed), use this to reinvite back to
        /// your home endpoint.
        /// </summary>
        public SipStatusCode ReinviteHome()
        {
            // No payload: the server acts on this channel alone, found by the link Guid, and
            // returns a SIP status.
            SipStatusCode sipStatusCode = SipStatusCode.UnknownSipStatusCode;
            VPacket vp = new VPacket(this.TelephonyLinkInfo.Guid, 1024, "WebRtcChannel.ReinviteHome.Invoke", 1);
            vp.DoneWriting();

            byte[] returnData = this.TelephonyServer.ExecuteCommandHelper(vp.Buffer, "TelephonyServer::ReinviteHome()");

            vp = VPacket.FromByteArray(returnData, "WebRtcChannel.ReinviteHome.Reply");
            int retVersion = vp.Version;
            if (retVersion == 1)
            {
                // The int32 status is cast to SipStatusCode; a non-1 version throws instead.
                sipStatusCode = ((SipStatusCode)(vp.BinaryReader.ReadInt32()));
                vp.DoneReading();
            }
            else
            {
                vp.DoneReading();
                throw new Exception("WebRtcChannel::ReinviteHome() Wrong Packet Version Received From Invocation.");
            }
            return sipStatusCode;
        }
        /// <summary>
        /// After using one of the Reinvite methods, use this to refresh the incoming
        /// codecs list. Eg. Transfer call (Reinvite), send num, ReinviteRefresh.
        /// </summary>
        public SipStatusCode ReinviteRefresh()
        {
            // No payload, like ReinviteHome. The summary above gives the order of use after a
            // Reinvite call.
            SipStatusCode sipStatusCode = SipStatusCode.UnknownSipStatusCode;
            VPacket vp = new VPacket(this.TelephonyLinkInfo.Guid, 1024, "WebRtcChannel.ReinviteRefresh.Invoke", 1);
            vp.DoneWriting();

            byte[] returnData = this.TelephonyServer.ExecuteCommandHelper(vp.Buffer, "TelephonyServer::ReinviteRefresh()");

            vp = VPacket.FromByteArray(returnData, "WebRtcChannel.ReinviteRefresh.Reply");
            int retVersion = vp.Version;
            if (retVersion == 1)
            {
                // The int32 status is cast to SipStatusCode; a non-1 version throws instead.
                sipStatusCode = ((SipStatusCode)(vp.BinaryReader.ReadInt32()));
                vp.DoneReading();
            }
            else
            {
                vp.DoneReading();
                throw new Exception("WebRtcChannel::ReinviteRefresh() Wrong Packet Version Received From Invocation.");
            }
            return sipStatusCode;
        }


        /// <summary>
        /// The public overloads below all route to the private six-argument ChangeAudio. Each
        /// parameter an overload does not take is filled with -1, and host with null. Here only
        /// streamDuplex is set; host is null and port, rtpType, rfc2833 and packetTime are -1.
        /// </summary>
        public SipStatusCode ChangeAudio(StreamDuplex streamDuplex)
        {
            return ChangeAudio(null, -1, -1, (int)streamDuplex, -1, -1);
        }
        /// <summary>
        /// Only rtpType is set; the rest are null or -1.
        /// </summary>
        public SipStatusCode ChangeAudio(RtpType rtpType)
        {
            return ChangeAudio(null, -1, (int)rtpType, -1, -1, -1);
        }
        /// <summary>
        /// Only host and port are set; the four codec and timing arguments are -1.
        /// </summary>
        public SipStatusCode ChangeAudio(string host, int port)
        {
            return ChangeAudio(host, port, -1, -1, -1, -1);
        }
        public SipStatusCode ChangeAudio(string host, int port, RtpType rtpType)
        {
            return ChangeAudio(host, port, (int)rtpType, -1, -1, -1);
        }
        public SipStatusCode ChangeAudio(string host, int port, RtpType rtpType, StreamDuplex streamDuplex)
        {
            return ChangeAudio(host, port, (int)rtpType, (int)streamDuplex, -1, -1);
        }
        /// <summary>
        /// rfc2833 becomes 1 for true and 0 for false through Convert.ToInt32, so a supplied flag
        /// is never -1.
        /// </summary>
        public SipStatusCode ChangeAudio(string host, int port, RtpType rtpType, StreamDuplex streamDuplex, bool rfc2833)
        {
            return ChangeAudio(host, port, (int)rtpType, (int)streamDuplex, Convert.ToInt32(rfc2833), -1);
        }
        /// <summary>
        /// The only overload that passes a real packetTime; all the others send -1 for it.
        /// </summary>
        public SipStatusCode ChangeAudio(string host, int port, RtpType rtpType, StreamDuplex streamDuplex, bool rfc2833, int packetTime)
        {
            return ChangeAudio(host, port, (int)rtpType, (int)streamDuplex, Convert.ToInt32(rfc2833), packetTime);
        }
        /// <summary>
        /// Writes the host string and then five int32 values in fixed order: port, rtpType,
        /// streamDuplex, rfc2833, packetTime. It returns the server's SipStatusCode. Enum arguments
        /// arrive here already cast to int.
        /// </summary>
        SipStatusCode ChangeAudio(string host, int port, int rtpType, int streamDuplex, int rfc2833, int packetTime)
        {
            SipStatusCode sipStatusCode = SipStatusCode.UnknownSipStatusCode;
            VPacket vp = new VPacket(this.TelephonyLinkInfo.Guid, 1024, "WebRtcChannel.ChangeAudio.Invoke", 1);
            vp.WriteNullableString(host);
            vp.BinaryWriter.Write(port);
            vp.BinaryWriter.Write(rtpType);
            vp.BinaryWriter.Write(streamDuplex);
            vp.BinaryWriter.Write(rfc2833);
            vp.BinaryWriter.Write(packetTime);
            vp.DoneWriting();

            byte[] returnData = this.TelephonyServer.ExecuteCommandHelper(vp.Buffer, "TelephonyServer::ChangeAudio()");

            vp = VPacket.FromByteArray(returnData, "WebRtcChannel.ChangeAudio.Reply");
            int retVersion = vp.Version;
            if (retVersion == 1)
            {
                // The int32 status is cast to SipStatusCode; a non-1 version throws instead.
                sipStatusCode = ((SipStatusCode)(vp.BinaryReader.ReadInt32()));
                vp.DoneReading();
            }
            else
            {
                vp.DoneReading();
                throw new Exception("WebRtcChannel::ChangeAudio() Wrong Packet Version Received From Invocation.");
            }
            return sipStatusCode;
        }
        /// <summary>
        /// Sends an empty request and returns the int32 the server places in the reply. The initial
        /// -1 is never returned, because a version mismatch throws.
        /// </summary>
        public int AcceptCall()
        {
            int callKey = -1;
            VPacket vp = new VPacket(this.TelephonyLinkInfo.Guid, 1024, "WebRtcChannel.AcceptCall.Invoke", 1);
            vp.DoneWriting();

            byte[] returnData = this.TelephonyServer.ExecuteCommandHelper(vp.Buffer, "TelephonyServer::AcceptCall()");

            vp = VPacket.FromByteArray(returnData, "WebRtcChannel.AcceptCall.Reply");
            int retVersion = vp.Version;
            if (retVersion == 1)
            {
                // Read only on a version-1 reply.
                callKey = vp.BinaryReader.ReadInt32();
                vp.DoneReading();
            }
            else
            {
                vp.DoneReading();
                throw new Exception("WebRtcChannel::AcceptCall() Wrong Packet Version Received From Invocation.");
            }
            return callKey;
        }
        /// <summary>
        /// Sends a challenge to the remote end in the dialogue in order
        /// to initiate a key exchange.
        /// </summary>
        /// <param name="exchangeKeyXml">The XML representation of the exchange key.</param>
        public int SendChallenge(string exchangeKeyXml)
        {
            // Returns the int32 from the reply. The starting -1 is replaced on success and never
            // returned, because a non-1 version throws. A null key XML is allowed through
            // WriteNullableString.
            int callKey = -1;
            VPacket vp = new VPacket(this.TelephonyLinkInfo.Guid, 1024, "WebRtcChannel.SendChallenge.Invoke", 1);
            vp.WriteNullableString(exchangeKeyXml);
            vp.DoneWriting();

            byte[] returnData = this.TelephonyServer.ExecuteCommandHelper(vp.Buffer, "WebRtcChannel::SendChallenge()");

            vp = VPacket.FromByteArray(returnData, "WebRtcChannel.SendChallenge.Reply");
            int retVersion = vp.Version;
            if (retVersion == 1)
            {
                // Read only on a version-1 reply.
                callKey = vp.BinaryReader.ReadInt32();
                vp.DoneReading();
            }
            else
            {
                vp.DoneReading();
                throw new Exception("WebRtcChannel::SendChallenge() Wrong Packet Version Received From Invocation.");
            }
            return callKey;
        }
        /// <summary>
        /// Sends a text message to the remote end.
        /// </summary>
        /// <param name="text">The text to send.</param>
        public int SendCustomMessage(string text)
        {
            // Returns the int32 from the reply. Null text is allowed through WriteNullableString,
            // and the buffer stays 1024 whatever the text length.
            int callKey = -1;
            VPacket vp = new VPacket(this.TelephonyLinkInfo.Guid, 1024, "WebRtcChannel.SendCustomMessage.Invoke", 1);
            vp.WriteNullableString(text);
            vp.DoneWriting();

            byte[] returnData = this.TelephonyServer.ExecuteCommandHelper(vp.Buffer, "WebRtcChannel::SendCustomMessage()");

            vp = VPacket.FromByteArray(returnData, "WebRtcChannel.SendCustomMessage.Reply");
            int retVersion = vp.Version;
            if (retVersion == 1)
            {
                // Read only on a version-1 reply.
                callKey = vp.BinaryReader.ReadInt32();
                vp.DoneReading();
            }
            else
            {
                vp.DoneReading();
                throw new Exception("WebRtcChannel::SendCustomMessage() Wrong Packet Version Received From Invocation.");
            }
            return callKey;
        }
        /// <summary>
        /// Sends a media request message to the remote end to request a change in media.
        /// </summary>
        /// <param name="mediaType">The type of media to request.</param>
        /// <param name="mediaOption">The type of request to make.</param>
        public int SendModifyMedia(MediaType mediaType, MediaOption mediaOption)
        {
            // Sends mediaType then mediaOption as int32 values and returns the int32 from the
            // reply.
            int callKey = -1;
            VPacket vp = new VPacket(this.TelephonyLinkInfo.Guid, 1024, "WebRtcChannel.SendModifyMedia.Invoke", 1);
            vp.BinaryWriter.Write((int)mediaType);
            vp.BinaryWriter.Write((int)mediaOption);
            vp.DoneWriting();

            byte[] returnData = this.TelephonyServer.ExecuteCommandHelper(vp.Buffer, "WebRtcChannel::SendModifyMedia()");

            vp = VPacket.FromByteArray(returnData, "WebRtcChannel.SendModifyMedia.Reply");
            int retVersion = vp.Version;
            if (retVersion == 1)
            {
                // Read only on a version-1 reply.
                callKey = vp.BinaryReader.ReadInt32();
                vp.DoneReading();
            }
            else
            {
                vp.DoneReading();
                throw new Exception("WebRtcChannel::SendModifyMedia() Wrong Packet Version Received From Invocation.");
            }
            return callKey;
        }
        /// <summary>
        /// Answers an incoming call.
        /// </summary>
        /// <param name="mediaType">The type of media that is coming in.</param>
        /// <param name="mediaOption">The type of response to make.</param>
        public void Answer(MediaType mediaType, MediaOption mediaOption)
        {
            // Same two-int32 payload and order as SendModifyMedia, under a different packet type.
            // The version-1 reply has no body, so success is shown only by no exception.
            VPacket vp = new VPacket(this.TelephonyLinkInfo.Guid, 1024, "WebRtcChannel.Answer.MediaType.MediaOption.Invoke", 1);
            vp.BinaryWriter.Write((int)mediaType);
            vp.BinaryWriter.Write((int)mediaOption);
            vp.DoneWriting();

            byte[] returnData = this.TelephonyServer.ExecuteCommandHelper(vp.Buffer, "WebRtcChannel::Answer()");

            vp = VPacket.FromByteArray(returnData, "WebRtcChannel.Answer.MediaType.MediaOption.Reply");
            int retVersion = vp.Version;
            if (retVersion == 1)
            {
                // Nothing is read before closing, because the reply has no body.
                vp.DoneReading();
                return;
            }

            vp.DoneReading();
            throw new Exception("WebRtcChannel::Answer() Wrong Packet Version Received From Invocation.");
        }

        #endregion
    }
}
