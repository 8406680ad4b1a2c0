// Stand-in telephony server (see StandInServer.cs): conferences, fax, SIP and WebRTC channel control, SIP messages
// outside a call and session statistics.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using VoiceElements.Common;
using VoiceElements.Interface;

using FaxResult = VoiceElements.Client.FaxResult;
using PhaseEStatus = VoiceElements.Client.PhaseEStatus;
using Tiff = BitMiracle.LibTiff.Classic.Tiff;
using TiffStream = BitMiracle.LibTiff.Classic.TiffStream;

namespace VoiceElements.StandIn
{
    /// <summary>A conference: its members, its monitors and which members are talking.</summary>
    public class ConferenceRoom : Resource
    {
        public ConferenceNotifyMode NotifyMode;
        public List<Resource> Members = new List<Resource>();
        public List<Resource> Monitors = new List<Resource>();
        public List<Resource> Talkers = new List<Resource>();
    }

    /// <summary>A channel's fax resource, its settings and what its last send or receive did.</summary>
    public class FaxDevice : Resource
    {
        public Channel Channel;
        public bool StatusEvents;
        public bool Stopped;
        public string CalledSubscriberId;
        public string TransmittingSubscriberId;
        public string HeaderText;
        public FileInformation CoverPage;
        public FaxMode FaxMode;
        public int PageCount;
        public FaxResult FaxResult;
        public PhaseEStatus PhaseEStatus;
    }

    /// <summary>A SIP request from the network outside a call, and the response the client gave it.</summary>
    public class SipRequest
    {
        public string RequestId;
        public string SessionId;
        public string DialogId;
        public string Method;
        public string RequestLine;
        public string[] Headers;
        public string[] Sdp;
        public int ResponseCode;
        public string[] ResponseHeaders;
        public string[] ResponseSdp;
    }

    public partial class StandInServer
    {
        /// <summary>How long a fax receive waits for the far end to send (T.30 timer T1).</summary>
        public const int FaxWaitSeconds = 35;

        private delegate void ChannelWriter(Channel channel, VPacket reply);
        private delegate object ValueReader(VPacket request);

        private class SipDialog
        {
            public string SessionId;
            public string DialogId;
            public string From;
            public string To;
            public int CSeq;
        }

        private static readonly string[] s_Directions = { "inactive", "sendonly", "recvonly", "sendrecv" };
        private static readonly string[] s_MediaNames = { "RtpCodec", "RtpAddress", "RtpPort", "RtpSdp", "StreamDuplex", "Rfc2833", "PacketTime" };

        private List<ConferenceRoom> m_Conferences = new List<ConferenceRoom>();
        private Dictionary<string, SipDialog> m_Dialogs = new Dictionary<string, SipDialog>();
        private Dictionary<string, SipRequest> m_SipRequests = new Dictionary<string, SipRequest>();
        private List<Client> m_StatsClients = new List<Client>();
        private int m_Number;

        private string NextId(string kind)
        {
            return kind + "-" + Interlocked.Increment(ref m_Number);
        }

        public ConferenceRoom Conference(string name)
        {
            lock (m_Conferences)
            {
                foreach (ConferenceRoom room in m_Conferences)
                {
                    if (room.DeviceName == name)
                    {
                        return room;
                    }
                }
            }
            throw new ElementsException("No conference " + name + ".");
        }

        /// <summary>Who is talking in a conference now (members' device names; none for silence).</summary>
        public void SetTalkers(string conferenceName, params string[] deviceNames)
        {
            ConferenceRoom room = Conference(conferenceName);
            lock (m_Conferences)
            {
                room.Talkers.Clear();
                foreach (string deviceName in deviceNames)
                {
                    Resource talker = room.Members.Find(delegate (Resource r) { return r.DeviceName == deviceName; });
                    if (talker == null)
                    {
                        throw new ElementsException(deviceName + " is not a member of " + conferenceName + ".");
                    }
                    room.Talkers.Add(talker);
                }
            }
        }

        /// <summary>The far end sends a fax (TIFF data) on the call of a channel; the channel's fax resource receives it.</summary>
        public void IncomingFax(string deviceName, byte[] tiff)
        {
            Channel channel = Channel(deviceName);
            lock (channel)
            {
                if (!channel.Connected)
                {
                    throw new ElementsException(deviceName + " has no call.");
                }
                channel.Values["IncomingFax"] = tiff;
                Monitor.PulseAll(channel);
            }
        }

        public void SendQos(string deviceName, QosEventType type, bool state)
        {
            SendChannelEvent(deviceName, false, ".QosEvent.Event", delegate (VPacket vp)
            {
                vp.BinaryWriter.Write((int)type);
                vp.BinaryWriter.Write(state);
            });
        }

        public void SendCallProgress(string deviceName, CallProgressEvent progress, string message)
        {
            SendChannelEvent(deviceName, false, ".CallProgress.Event", delegate (VPacket vp)
            {
                vp.BinaryWriter.Write((int)progress);
                vp.WriteNullableString(message);
            });
        }

        public void SendCustomMessage(string deviceName, string text)
        {
            SendChannelEvent(deviceName, true, ".CustomMessage.Event", delegate (VPacket vp) { vp.WriteNullableString(text); });
        }

        public void SendChallenge(string deviceName, string challenge, string exchangeKeyXml)
        {
            SendChannelEvent(deviceName, true, ".Challenge.Event", delegate (VPacket vp)
            {
                vp.WriteNullableString(challenge);
                vp.WriteNullableString(exchangeKeyXml);
            });
        }

        /// <summary>A SIP request from the network outside a call, offered to every client; the returned record gets the client's response.</summary>
        public SipRequest ReceiveSipRequest(string method, string requestUri, string[] headers, string[] sdp)
        {
            SipRequest request = new SipRequest();
            request.RequestId = NextId("request");
            request.SessionId = NextId("session");
            request.DialogId = NextId("dialog");
            request.Method = method.ToUpperInvariant();
            request.RequestLine = request.Method + " " + requestUri + " SIP/2.0";
            request.Headers = headers;
            request.Sdp = sdp;
            Client[] clients = Clients;
            if (clients.Length == 0)
            {
                throw new ElementsException("No client takes SIP requests.");
            }
            lock (m_SipRequests)
            {
                m_SipRequests[request.RequestId] = request;
            }
            foreach (Client client in clients)
            {
                SendEvent(client, client.Guid, "TelephonyClient.MessageRequestData.Event", delegate (VPacket vp)
                {
                    vp.WriteNullableString(request.RequestId);
                    vp.WriteNullableString(request.SessionId);
                    vp.WriteNullableString(request.DialogId);
                    vp.WriteNullableString(request.Method);
                    vp.WriteNullableString(request.RequestLine);
                    vp.Serialize(request.Headers);
                    vp.Serialize(request.Sdp);
                });
            }
            return request;
        }

        /// <summary>Sends session statistics to the clients that started them; returns how many got them.</summary>
        public int SendSessionStats(byte[] data)
        {
            int sent = 0;
            foreach (Client client in Clients)
            {
                lock (m_StatsClients)
                {
                    if (!m_StatsClients.Contains(client))
                    {
                        continue;
                    }
                }
                SendEvent(client, client.Guid, "TelephonyClient.SessionStatsData.Event", delegate (VPacket vp) { vp.Serialize(data); });
                sent++;
            }
            return sent;
        }

        partial void CallEnded(Channel channel)
        {
            LeaveConferences(channel);
            if (channel.Voice != null && channel.VoiceAutoAssigned)
            {
                LeaveConferences(channel.Voice);
            }
        }

        partial void Released(Resource resource)
        {
            LeaveConferences(resource);
            lock (m_Conferences)
            {
                m_Conferences.Remove(resource as ConferenceRoom);
            }
            lock (m_SyncVar)
            {
                // Conferences and fax resources are made on request; a channel takes its fax resources with it.
                List<Guid> freed = new List<Guid>();
                foreach (Resource held in m_Resources.Values)
                {
                    FaxDevice fax = held as FaxDevice;
                    if ((held == resource && (held is ConferenceRoom || fax != null)) || (fax != null && fax.Channel == resource))
                    {
                        freed.Add(held.Guid);
                    }
                }
                foreach (Guid guid in freed)
                {
                    m_Resources.Remove(guid);
                }
            }
        }

        partial void RegisterSessionHandlers()
        {
            RegisterConferenceHandlers();
            RegisterFaxHandlers();
            RegisterIpChannelHandlers("SipChannel");
            RegisterIpChannelHandlers("WebRtcChannel");
            RegisterSipChannelHandlers();
            RegisterWebRtcChannelHandlers();
            RegisterSipMessageHandlers();
        }

        private void RegisterConferenceHandlers()
        {
            Command("talking", "CONFERENCE [DEVICE...]", delegate (string[] a) { SetTalkers(a[0], Rest(a, 1)); });
            Command("conferences", "", delegate (string[] a)
            {
                lock (m_Conferences)
                {
                    foreach (ConferenceRoom room in m_Conferences)
                    {
                        Write("  {0}: members {1}; monitors {2}; talking {3}", room.DeviceName, Names(room.Members), Names(room.Monitors), Names(room.Talkers));
                    }
                }
            });

            On("TelephonyServer.GetConference.Invoke", delegate (Client client, VPacket vp)
            {
                ConferenceRoom room = new ConferenceRoom();
                room.Kind = "Conference";
                room.Info = NewInfo("VoiceElements.Interface.ConferenceProxy");
                room.DeviceName = NextId("Conference");
                room.Owner = client;
                Add(room);
                lock (m_Conferences)
                {
                    m_Conferences.Add(room);
                }
                return Reply(client.Guid, "TelephonyClient.GetConference.Reply", delegate (VPacket r)
                {
                    r.Serialize(room.Info);
                    r.WriteNullableString(room.DeviceName);
                });
            });
            On("Conference.Add.RoutableResource.Invoke", delegate (Client client, VPacket vp)
            {
                ConferenceRoom room = Resource<ConferenceRoom>(client, vp);
                Resource member = Resource(((TelephonyLinkInfo)vp.Deserialize()).Guid);
                ConferenceAttributes.DeSerialize(vp.BinaryReader);
                Join(room, room.Members, member);
                return Reply(vp.Guid, "Conference.Add.RoutableResource.Reply", null);
            });
            On("Conference.Monitor.RoutableResource.Invoke", delegate (Client client, VPacket vp)
            {
                ConferenceRoom room = Resource<ConferenceRoom>(client, vp);
                Join(room, room.Monitors, Resource(((TelephonyLinkInfo)vp.Deserialize()).Guid));
                return Reply(vp.Guid, "Conference.Monitor.RoutableResource.Reply", null);
            });
            On("Conference.Remove.RoutableResource.Invoke", delegate (Client client, VPacket vp)
            {
                ConferenceRoom room = Resource<ConferenceRoom>(client, vp);
                Resource member = Resource(((TelephonyLinkInfo)vp.Deserialize()).Guid);
                if (!Leave(room, member))
                {
                    throw new ElementsException(member.DeviceName + " is not in " + room.DeviceName + ".");
                }
                return Reply(vp.Guid, "Conference.Remove.RoutableResource.Reply", null);
            });
            On("Conference.ActiveTalkers.Get", delegate (Client client, VPacket vp)
            {
                ConferenceRoom room = Resource<ConferenceRoom>(client, vp);
                List<TelephonyLinkInfo> talkers = new List<TelephonyLinkInfo>();
                lock (m_Conferences)
                {
                    foreach (Resource talker in room.Talkers)
                    {
                        talkers.Add(talker.Info);
                    }
                }
                return Reply(vp.Guid, "Conference.ActiveTalkers.Reply", delegate (VPacket r) { r.Serialize(talkers); });
            });
            On("Conference.ConferenceNotifyMode.Set", delegate (Client client, VPacket vp)
            {
                Resource<ConferenceRoom>(client, vp).NotifyMode = (ConferenceNotifyMode)vp.BinaryReader.ReadInt32();
                return Reply(vp.Guid, "Conference.ConferenceNotifyMode.Reply", null);
            });
        }

        private void Join(ConferenceRoom room, List<Resource> list, Resource member)
        {
            lock (m_Conferences)
            {
                foreach (ConferenceRoom other in m_Conferences)
                {
                    if (other.Members.Contains(member) || other.Monitors.Contains(member))
                    {
                        throw new ElementsException(member.DeviceName + " is already in " + other.DeviceName + ".");
                    }
                }
                list.Add(member);
            }
            Write("{0} joined {1}.", member.DeviceName, room.DeviceName);
        }

        private bool Leave(ConferenceRoom room, Resource member)
        {
            lock (m_Conferences)
            {
                room.Talkers.Remove(member);
                return room.Members.Remove(member) | room.Monitors.Remove(member);
            }
        }

        private void LeaveConferences(Resource member)
        {
            lock (m_Conferences)
            {
                foreach (ConferenceRoom room in m_Conferences)
                {
                    if (Leave(room, member))
                    {
                        Write("{0} left {1}.", member.DeviceName, room.DeviceName);
                    }
                }
            }
        }

        private static string Names(List<Resource> resources)
        {
            return String.Join(",", resources.ConvertAll(delegate (Resource r) { return r.DeviceName; }));
        }

        private static string[] Rest(string[] words, int first)
        {
            string[] rest = new string[Math.Max(0, words.Length - first)];
            Array.Copy(words, first, rest, 0, rest.Length);
            return rest;
        }

        private void RegisterFaxHandlers()
        {
            Command("fax", "DEVICE TIFF-FILE", delegate (string[] a) { IncomingFax(a[0], File.ReadAllBytes(a[1])); });

            On("ChannelResource.GetFaxResource.Invoke", delegate (Client client, VPacket vp)
            {
                Channel channel = Resource<Channel>(client, vp);
                FaxDevice fax = new FaxDevice();
                fax.Kind = "Fax";
                fax.Channel = channel;
                fax.Owner = client;
                fax.Port = channel.Port;
                fax.DeviceName = "Fax-" + channel.Port;
                fax.Info = NewInfo("VoiceElements.Interface.FaxResourceProxy");
                Add(fax);
                return Reply(vp.Guid, "ChannelResource.GetFaxResource.Reply", delegate (VPacket r) { r.Serialize(fax.Info); });
            });
            On("FaxResource.EnableFaxStatusEvents.Set", delegate (Client client, VPacket vp)
            {
                Resource<FaxDevice>(client, vp).StatusEvents = vp.BinaryReader.ReadBoolean();
                return Reply(vp.Guid, "FaxResource.EnableFaxStatusEvents.Reply", null);
            });
            On("FaxResource.Send.FileInformation[].Invoke", delegate (Client client, VPacket vp)
            {
                FaxDevice fax = Resource<FaxDevice>(client, vp);
                FileInformation[] files = (FileInformation[])vp.Deserialize();
                ReadFaxProperties(fax, (byte[])vp.Deserialize());
                List<FileInformation> documents = new List<FileInformation>(files);
                if (fax.CoverPage != null && fax.CoverPage.FileName != null)
                {
                    documents.Insert(0, fax.CoverPage);
                }
                fax.CalledSubscriberId = fax.Channel.Dnis;
                SendFax(client, fax, documents);
                return FaxReply(vp, "FaxResource.Send.FileInformation[].Reply", fax);
            });
            On("FaxResource.Receive.FileInformation.Invoke", delegate (Client client, VPacket vp)
            {
                FaxDevice fax = Resource<FaxDevice>(client, vp);
                FileInformation file = (FileInformation)vp.Deserialize();
                ReadFaxProperties(fax, (byte[])vp.Deserialize());
                fax.TransmittingSubscriberId = fax.Channel.Ani;
                byte[] data = AwaitFax(fax);
                if (data != null)
                {
                    if (client.CacheMode == CacheMode.DataOnly)
                    {
                        PushClientFile(client, file.FileName, data);
                    }
                    else
                    {
                        File.WriteAllBytes(file.FileName, data);
                    }
                    FaxPages(client, fax, data, VoiceElements.Client.FaxState.Receiving);
                    Finish(fax, fax.FaxResult, fax.FaxResult == FaxResult.Normal ? PhaseEStatus.EFX_RXCOMP : PhaseEStatus.NotSpecified);
                }
                return FaxReply(vp, "FaxResource.Receive.FileInformation.Reply", fax);
            });
            On("FaxResource.Stop.Invoke", delegate (Client client, VPacket vp)
            {
                FaxDevice fax = Resource<FaxDevice>(client, vp);
                lock (fax.Channel)
                {
                    fax.Stopped = true;
                    Monitor.PulseAll(fax.Channel);
                }
                return Reply(vp.Guid, "FaxResource.Stop.Reply", null);
            });
        }

        private static void ReadFaxProperties(FaxDevice fax, byte[] packet)
        {
            VPacket properties = VPacket.FromByteArray(packet, "FaxResource.Properties.Invoke");
            fax.CalledSubscriberId = properties.ReadNullableString();
            fax.TransmittingSubscriberId = properties.ReadNullableString();
            fax.CoverPage = (FileInformation)properties.Deserialize();
            fax.HeaderText = properties.ReadNullableString();
            fax.FaxMode = properties.Version >= 2 ? (FaxMode)properties.BinaryReader.ReadInt32() : FaxMode.Default;
            properties.DoneReading();
        }

        private static VPacket FaxReply(VPacket request, string replyType, FaxDevice fax)
        {
            byte[] properties = Reply(fax.Guid, "FaxResource.Properties.Reply", delegate (VPacket p)
            {
                p.WriteNullableString(fax.CalledSubscriberId);
                p.WriteNullableString(fax.TransmittingSubscriberId);
                p.BinaryWriter.Write(fax.PageCount);
                p.BinaryWriter.Write((int)fax.FaxResult);
                p.BinaryWriter.Write((int)fax.PhaseEStatus);
            }).Buffer;
            return Reply(request.Guid, replyType, delegate (VPacket r) { r.Serialize(properties); });
        }

        private static void Finish(FaxDevice fax, FaxResult result, PhaseEStatus status)
        {
            fax.FaxResult = result;
            fax.PhaseEStatus = status;
        }

        /// <summary>Sends the documents' pages on the call: each must be a TIFF, pulled from the client as Play does.</summary>
        private void SendFax(Client client, FaxDevice fax, List<FileInformation> documents)
        {
            fax.PageCount = 0;
            Finish(fax, FaxResult.Normal, PhaseEStatus.EFX_TXCOMP);
            foreach (FileInformation document in documents)
            {
                if (!fax.Channel.Connected)
                {
                    Finish(fax, FaxResult.RemoteDisconnect, PhaseEStatus.NotSpecified);
                    return;
                }
                FaxPages(client, fax, ReadClientFile(client, document), VoiceElements.Client.FaxState.Sending);
                if (fax.FaxResult != FaxResult.Normal)
                {
                    return;
                }
            }
            Write("{0} sent {1} pages to {2}.", fax.DeviceName, fax.PageCount, fax.Channel.Dnis);
        }

        /// <summary>Counts the pages of TIFF data as they go over the line, with a status event for each when enabled.</summary>
        private void FaxPages(Client client, FaxDevice fax, byte[] data, VoiceElements.Client.FaxState state)
        {
            short pages;
            // No image data goes over the call in this stub: a send or receive only counts the
            // TIFF's directories as pages and marks each page as moved at once. A real fax
            // resource transmits or receives the page images over the line, which takes time per
            // page.
            using (Tiff tiff = Tiff.ClientOpen(fax.DeviceName, "r", new MemoryStream(data), new TiffStream()))
            {
                pages = tiff == null ? (short)0 : tiff.NumberOfDirectories();
            }
            if (pages == 0)
            {
                Finish(fax, FaxResult.BadTiff, PhaseEStatus.NotSpecified);
                return;
            }
            for (int page = 0; page < pages; page++)
            {
                fax.PageCount++;
                if (fax.StatusEvents)
                {
                    FaxStatusEventArgs e = new FaxStatusEventArgs();
                    e.RemoteCSID = state == VoiceElements.Client.FaxState.Sending ? fax.CalledSubscriberId : fax.TransmittingSubscriberId;
                    e.ATFX_STATE = (int)state;
                    e.ATFX_PGXFER = fax.PageCount;
                    SendEvent(client, fax.Guid, "FaxResource.FaxStatus.Event", delegate (VPacket vp) { vp.Serialize(e); });
                }
            }
        }

        /// <summary>Waits for the far end's fax on the call: until it comes, the call ends, Stop or T1 runs out.</summary>
        private static byte[] AwaitFax(FaxDevice fax)
        {
            Channel channel = fax.Channel;
            DateTime end = DateTime.UtcNow.AddSeconds(FaxWaitSeconds);
            fax.PageCount = 0;
            Finish(fax, FaxResult.Normal, PhaseEStatus.NotSpecified);
            lock (channel)
            {
                fax.Stopped = false;
                while (true)
                {
                    object data;
                    if (channel.Values.TryGetValue("IncomingFax", out data))
                    {
                        channel.Values.Remove("IncomingFax");
                        return (byte[])data;
                    }
                    TimeSpan left = end - DateTime.UtcNow;
                    if (fax.Stopped || !channel.Connected || left <= TimeSpan.Zero)
                    {
                        Finish(fax, channel.Connected ? FaxResult.NoPage : FaxResult.RemoteDisconnect,
                            fax.Stopped ? PhaseEStatus.EFX_ABORTCMD : channel.Connected ? PhaseEStatus.EFX_T1EXPRX : PhaseEStatus.NotSpecified);
                        return null;
                    }
                    Monitor.Wait(channel, left);
                }
            }
        }

        private void SendChannelEvent(string deviceName, bool webRtcOnly, string eventName, Action<VPacket> write)
        {
            Channel channel = Channel(deviceName);
            Client owner = channel.Owner;
            if ((channel.Kind != "WebRtc" && (webRtcOnly || channel.Kind != "Sip")) || owner == null || !channel.InUse)
            {
                throw new ElementsException(eventName.Split('.')[1] + " needs a " + (webRtcOnly ? "WebRTC" : "SIP or WebRTC") + " channel that a client holds: " + deviceName + ".");
            }
            SendEvent(owner, channel.Guid, channel.Kind + "Channel" + eventName, write);
        }

        /// <summary>A channel's value of a name, or what the call has when nothing set it (call under lock (channel)).</summary>
        private static object Value(Channel channel, string name)
        {
            object value;
            if (channel.Values.TryGetValue(name, out value))
            {
                return value;
            }
            switch (name)
            {
                case "RtpCodec": return "PCMU/8000";
                case "RtpAddress": return "192.0.2." + channel.Port;
                case "RtpPort": return (uint)(20000 + 2 * channel.Port);
                case "StreamDuplex": return (int)StreamDuplex.SendReceive;
                case "Rfc2833": return 1;
                case "PacketTime": return 20;
                case "TransportProtocol": return (int)TransportProtocol.Udp;
                case "RtpEncryptionMode": return (int)RtpEncryptionMode.EncryptionOff;
                default: return null;
            }
        }

        private static void SetValue(Channel channel, string name, object value)
        {
            if (value != null)
            {
                channel.Values[name] = value;
            }
        }

        /// <summary>The SDP of the call's far end: the one a re-INVITE gave, else made from the media values.</summary>
        private static string Sdp(Channel channel)
        {
            string codec = (string)Value(channel, "RtpCodec");
            RtpType rtpType;
            int payload = Enum.TryParse<RtpType>(codec.Split('/')[0], true, out rtpType) ? (int)rtpType : 96;
            bool rfc2833 = (int)Value(channel, "Rfc2833") != 0;
            return (string)Value(channel, "RtpSdp") ?? String.Format(
                "v=0\r\no=- {0} 1 IN IP4 {1}\r\ns=-\r\nc=IN IP4 {1}\r\nt=0 0\r\nm=audio {2} RTP/AVP {3}{4}\r\na=rtpmap:{3} {5}\r\n{6}a=ptime:{7}\r\na={8}\r\n",
                channel.CallNumber, Value(channel, "RtpAddress"), Value(channel, "RtpPort"), payload, rfc2833 ? " 101" : "", codec,
                rfc2833 ? "a=rtpmap:101 telephone-event/8000\r\n" : "", Value(channel, "PacketTime"), s_Directions[(int)Value(channel, "StreamDuplex")]);
        }

        private static string Dialog(Channel channel)
        {
            return "call-" + channel.CallNumber + "@" + Value(channel, "RtpAddress");
        }

        private static SipStatusCode ChangeAudio(Channel channel, string host, int port, int rtpType, int streamDuplex, int rfc2833, int packetTime)
        {
            lock (channel)
            {
                if (!channel.Connected)
                {
                    return SipStatusCode.CallOrTransactionDoesNotExist;
                }
                if ((rtpType >= 0 && !Enum.IsDefined(typeof(RtpType), rtpType)) || streamDuplex >= s_Directions.Length)
                {
                    return SipStatusCode.NotAcceptableHere;
                }
                SetValue(channel, "RtpAddress", host);
                SetValue(channel, "RtpPort", port < 0 ? null : (object)(uint)port);
                SetValue(channel, "RtpCodec", rtpType < 0 ? null : (RtpType)rtpType + "/8000");
                SetValue(channel, "StreamDuplex", streamDuplex < 0 ? null : (object)streamDuplex);
                SetValue(channel, "Rfc2833", rfc2833 < 0 ? null : (object)rfc2833);
                SetValue(channel, "PacketTime", packetTime < 0 ? null : (object)packetTime);
                channel.Values.Remove("RtpSdp");
                return SipStatusCode.Ok;
            }
        }

        /// <summary>Re-INVITEs two calls to send their media to each other.</summary>
        private static SipStatusCode Bridge(Channel channel, Channel other)
        {
            if (other == null || !channel.Connected || !other.Connected)
            {
                return SipStatusCode.CallOrTransactionDoesNotExist;
            }
            object[] mine = Media(channel);
            object[] theirs = Media(other);
            Media(channel, theirs);
            Media(other, mine);
            return SipStatusCode.Ok;
        }

        private static object[] Media(Channel channel)
        {
            lock (channel)
            {
                return new object[] { Value(channel, "RtpCodec"), Value(channel, "RtpAddress"), Value(channel, "RtpPort") };
            }
        }

        private static void Media(Channel channel, object[] media)
        {
            lock (channel)
            {
                channel.Values["RtpCodec"] = media[0];
                channel.Values["RtpAddress"] = media[1];
                channel.Values["RtpPort"] = media[2];
                channel.Values.Remove("RtpSdp");
            }
        }

        /// <summary>Hands the call elsewhere (REFER or 302): the call ends here with normal clearing.</summary>
        private void Transfer(Channel channel, string target)
        {
            if (!channel.Connected)
            {
                throw new ElementsException(channel.DeviceName + " has no call to transfer.");
            }
            lock (channel)
            {
                channel.Values["TransferredTo"] = target;
            }
            Write("{0} transferred to {1}.", channel.DeviceName, target);
            // No REFER or 302 response leaves this stub. The target is only kept in the channel's
            // values, and the call is hung up locally with cause 16. A real SIP stack sends the
            // transfer request to the far end and waits for the network's answer.
            Hangup(channel.DeviceName, 16);
        }

        private Channel OtherChannel(VPacket vp)
        {
            return Resource(((TelephonyLinkInfo)vp.Deserialize()).Guid) as Channel;
        }

        private void Getter(string prefix, string name, ChannelWriter write)
        {
            On(prefix + "." + name + ".Get", delegate (Client client, VPacket vp)
            {
                Channel channel = Resource<Channel>(client, vp);
                return Reply(vp.Guid, prefix + "." + name + ".Reply", delegate (VPacket r)
                {
                    lock (channel)
                    {
                        write(channel, r);
                    }
                });
            });
        }

        private void Setter(string prefix, string name, ValueReader read)
        {
            On(prefix + "." + name + ".Set", delegate (Client client, VPacket vp)
            {
                Channel channel = Resource<Channel>(client, vp);
                object value = read(vp);
                lock (channel)
                {
                    channel.Values[name] = value;
                }
                return Reply(vp.Guid, prefix + "." + name + ".Reply", null);
            });
        }

        private static object ReadString(VPacket vp)
        {
            return vp.ReadNullableString();
        }

        private static object ReadInt(VPacket vp)
        {
            return vp.BinaryReader.ReadInt32();
        }

        /// <summary>What SipChannel and WebRtcChannel share.</summary>
        private void RegisterIpChannelHandlers(string prefix)
        {
            Getter(prefix, "RtpCodec", delegate (Channel c, VPacket r) { r.WriteNullableString((string)Value(c, "RtpCodec")); });
            Getter(prefix, "RtpAddress", delegate (Channel c, VPacket r) { r.WriteNullableString((string)Value(c, "RtpAddress")); });
            Getter(prefix, "RtpPort", delegate (Channel c, VPacket r) { r.BinaryWriter.Write((uint)Value(c, "RtpPort")); });
            Getter(prefix, "RtpSdp", delegate (Channel c, VPacket r) { r.WriteNullableString(Sdp(c)); });
            // The call-control address here is the stored or default RTP address with port 5060
            // appended. It is not learned from any signalling.
            Getter(prefix, "RemoteCallControlAddress", delegate (Channel c, VPacket r) { r.WriteNullableString(Value(c, "RtpAddress") + ":5060"); });
            Getter(prefix, "Dialog", delegate (Channel c, VPacket r) { r.WriteNullableString(Dialog(c)); });
            Getter(prefix, "IncomingSipHeaders", delegate (Channel c, VPacket r)
            {
                // These incoming INVITE headers are made up from the channel's ANI, DNIS and media
                // address. In a real call they come from the INVITE that the network sent.
                r.Serialize(new string[] { "From: <sip:" + c.Ani + "@" + Value(c, "RtpAddress") + ">", "To: <sip:" + c.Dnis + "@127.0.0.1>", "Call-ID: " + Dialog(c), "CSeq: 1 INVITE" });
            });
            Setter(prefix, "OriginatingCallerIdName", ReadString);
            Setter(prefix, "OutgoingSipHeaders", delegate (VPacket vp) { return vp.Deserialize(); });

            On(prefix + ".Reinvite.string.string.uint.string.Invoke", delegate (Client client, VPacket vp)
            {
                Channel channel = Resource<Channel>(client, vp);
                string codec = vp.ReadNullableString();
                string address = vp.ReadNullableString();
                uint port = vp.BinaryReader.ReadUInt32();
                string sdp = vp.ReadNullableString();
                bool done;
                lock (channel)
                {
                    done = channel.Connected;
                    if (done)
                    {
                        SetValue(channel, "RtpCodec", codec);
                        SetValue(channel, "RtpAddress", address);
                        SetValue(channel, "RtpPort", port == 0 ? null : (object)port);
                        channel.Values.Remove("RtpSdp");
                        SetValue(channel, "RtpSdp", sdp);
                    }
                }
                return Reply(vp.Guid, prefix + ".Reinvite.string.string.uint.string.Reply", delegate (VPacket r) { r.BinaryWriter.Write(done); });
            });
            On(prefix + ".Reinvite." + prefix + ".Invoke", delegate (Client client, VPacket vp)
            {
                // Bridging here only swaps the two channels' stored codec, address and port
                // values. No re-INVITE is sent to either far end, unlike a real SIP stack, which
                // must signal both calls.
                SipStatusCode status = Bridge(Resource<Channel>(client, vp), OtherChannel(vp));
                return Reply(vp.Guid, prefix + ".Reinvite." + prefix + ".Reply", delegate (VPacket r) { r.BinaryWriter.Write((int)status); });
            });
            On(prefix + ".ReinviteHome.Invoke", delegate (Client client, VPacket vp)
            {
                Channel channel = Resource<Channel>(client, vp);
                lock (channel)
                {
                    foreach (string name in s_MediaNames)
                    {
                        channel.Values.Remove(name);
                    }
                }
                return StatusReply(vp, prefix + ".ReinviteHome.Reply", channel.Connected ? SipStatusCode.Ok : SipStatusCode.CallOrTransactionDoesNotExist);
            });
            On(prefix + ".ReinviteRefresh.Invoke", delegate (Client client, VPacket vp)
            {
                Channel channel = Resource<Channel>(client, vp);
                return StatusReply(vp, prefix + ".ReinviteRefresh.Reply", channel.Connected ? SipStatusCode.Ok : SipStatusCode.CallOrTransactionDoesNotExist);
            });
            On(prefix + ".ChangeAudio.Invoke", delegate (Client client, VPacket vp)
            {
                Channel channel = Resource<Channel>(client, vp);
                string host = vp.ReadNullableString();
                int port = vp.BinaryReader.ReadInt32();
                int rtpType = vp.BinaryReader.ReadInt32();
                int streamDuplex = vp.BinaryReader.ReadInt32();
                int rfc2833 = vp.BinaryReader.ReadInt32();
                int packetTime = vp.BinaryReader.ReadInt32();
                return StatusReply(vp, prefix + ".ChangeAudio.Reply", ChangeAudio(channel, host, port, rtpType, streamDuplex, rfc2833, packetTime));
            });
            On(prefix + ".Refer.string.string.Invoke", delegate (Client client, VPacket vp)
            {
                Channel channel = Resource<Channel>(client, vp);
                string address = vp.ReadNullableString();
                Transfer(channel, "sip:" + vp.ReadNullableString() + "@" + address);
                return Reply(vp.Guid, prefix + ".Refer.string.string.Reply", null);
            });
            On(prefix + ".Refer." + prefix + ".Invoke", delegate (Client client, VPacket vp)
            {
                Channel channel = Resource<Channel>(client, vp);
                Channel other = OtherChannel(vp);
                if (other == null || !channel.Connected || !other.Connected)
                {
                    return StatusReply(vp, prefix + ".Refer." + prefix + ".Reply", SipStatusCode.CallOrTransactionDoesNotExist);
                }
                Transfer(channel, other.DeviceName);
                Hangup(other.DeviceName, 16);
                return StatusReply(vp, prefix + ".Refer." + prefix + ".Reply", SipStatusCode.Accepted);
            });
            On(prefix + ".Redirect.string[].Invoke", delegate (Client client, VPacket vp)
            {
                Channel channel = Resource<Channel>(client, vp);
                string[] addresses = (string[])vp.Deserialize();
                bool redirected = channel.Connected;
                if (redirected)
                {
                    Transfer(channel, String.Join(",", addresses));
                }
                return Reply(vp.Guid, prefix + ".Redirect.string[].Reply", delegate (VPacket r) { r.BinaryWriter.Write(redirected); });
            });
            On(prefix + ".AcceptCall.Invoke", delegate (Client client, VPacket vp)
            {
                Channel channel = Resource<Channel>(client, vp);
                return Reply(vp.Guid, prefix + ".AcceptCall.Reply", delegate (VPacket r) { r.BinaryWriter.Write(channel.CallNumber); });
            });
        }

        private static VPacket StatusReply(VPacket request, string replyType, SipStatusCode status)
        {
            return Reply(request.Guid, replyType, delegate (VPacket r) { r.BinaryWriter.Write((int)status); });
        }

        private void RegisterSipChannelHandlers()
        {
            Command("qos", "DEVICE LostPackets|Jitter|... true|false", delegate (string[] a) { SendQos(a[0], (QosEventType)Enum.Parse(typeof(QosEventType), a[1], true), bool.Parse(a[2])); });
            Command("progress", "DEVICE Trying|Ringing|SessionProgress|... [MESSAGE]", delegate (string[] a)
            {
                SendCallProgress(a[0], (CallProgressEvent)Enum.Parse(typeof(CallProgressEvent), a[1], true), String.Join(" ", Rest(a, 2)));
            });

            Getter("SipChannel", "IncomingSipRequestLine", delegate (Channel c, VPacket r) { r.WriteNullableString("INVITE sip:" + c.Dnis + "@127.0.0.1 SIP/2.0"); });
            Getter("SipChannel", "RtpEncryptionState", delegate (Channel c, VPacket r)
            {
                r.BinaryWriter.Write((int)((int)Value(c, "RtpEncryptionMode") == (int)RtpEncryptionMode.EncryptionOff ? RtpEncryptionState.NotEncrypted : RtpEncryptionState.Encrypted));
            });
            Setter("SipChannel", "TransportProtocol", ReadInt);
            Setter("SipChannel", "RtpEncryptionMode", ReadInt);
            Setter("SipChannel", "OverrideRequestLine", ReadString);
            Setter("SipChannel", "OverrideDestination", ReadString);
            On("SipChannel.TransportProtocol.Get", delegate (Client client, VPacket vp)
            {
                Channel channel = Resource<Channel>(client, vp);
                int transportProtocol;
                lock (channel)
                {
                    transportProtocol = (int)Value(channel, "TransportProtocol");
                }
                return Reply(vp.Guid, "SipChannel.TransportProtocol.GetReply", delegate (VPacket r) { r.BinaryWriter.Write(transportProtocol); });
            });
            On("SipChannel.SendMessageRequest.Invoke", delegate (Client client, VPacket vp)
            {
                Channel channel = Resource<Channel>(client, vp);
                string method = vp.ReadNullableString();
                string[] headers = (string[])vp.Deserialize();
                vp.Deserialize();
                SipStatusCode status = SipStatusCode.CallOrTransactionDoesNotExist;
                string[] responseHeaders = null;
                lock (channel)
                {
                    if (channel.Connected)
                    {
                        int cseq = (int)(Value(channel, "CSeq") ?? 1) + 1;
                        channel.Values["CSeq"] = cseq;
                        // No request goes out on the call in this stub. The status comes from the
                        // method name alone: "subscribe" exactly as written gives Accepted, and
                        // every other name gives OK. A real SIP stack sends the request and
                        // returns the far end's response.
                        status = MessageStatus(method);
                        responseHeaders = ResponseHeaders(method, "<sip:" + channel.Ani + "@" + Value(channel, "RtpAddress") + ">", "<sip:" + channel.Dnis + "@127.0.0.1>", Dialog(channel), cseq, headers).ToArray();
                    }
                }
                return Reply(vp.Guid, "SipChannel.SendMessageRequest.Reply", delegate (VPacket r)
                {
                    r.BinaryWriter.Write((int)status);
                    r.Serialize(responseHeaders);
                    r.Serialize(null);
                });
            });
        }

        private void RegisterWebRtcChannelHandlers()
        {
            Command("custommessage", "DEVICE TEXT", delegate (string[] a) { SendCustomMessage(a[0], String.Join(" ", Rest(a, 1))); });
            Command("challenge", "DEVICE CHALLENGE [EXCHANGE-KEY-XML]", delegate (string[] a) { SendChallenge(a[0], a[1], a.Length > 2 ? a[2] : null); });

            On("WebRtcChannel.Answer.MediaType.MediaOption.Invoke", delegate (Client client, VPacket vp)
            {
                Channel channel = Resource<Channel>(client, vp);
                channel.Connected = true;
                channel.CallConnected = DateTime.UtcNow;
                ModifyMedia(channel, vp.BinaryReader.ReadInt32(), vp.BinaryReader.ReadInt32());
                return Reply(vp.Guid, "WebRtcChannel.Answer.MediaType.MediaOption.Reply", null);
            });
            On("WebRtcChannel.SendModifyMedia.Invoke", delegate (Client client, VPacket vp)
            {
                Channel channel = Resource<Channel>(client, vp);
                int mediaType = vp.BinaryReader.ReadInt32();
                int mediaOption = vp.BinaryReader.ReadInt32();
                int media = channel.Connected ? ModifyMedia(channel, mediaType, mediaOption) : -1;
                return Reply(vp.Guid, "WebRtcChannel.SendModifyMedia.Reply", delegate (VPacket r) { r.BinaryWriter.Write(media); });
            });
            foreach (string name in new string[] { "Challenge", "CustomMessage" })
            {
                string list = name + "s";
                On("WebRtcChannel.Send" + name + ".Invoke", delegate (Client client, VPacket vp)
                {
                    // The browser gets it; the stand-in keeps what the call was sent and answers its number.
                    Channel channel = Resource<Channel>(client, vp);
                    string text = vp.ReadNullableString();
                    int number = -1;
                    lock (channel)
                    {
                        if (channel.Connected)
                        {
                            List<string> sent = (List<string>)Value(channel, list) ?? new List<string>();
                            sent.Add(text);
                            channel.Values[list] = sent;
                            number = sent.Count;
                        }
                    }
                    return Reply(vp.Guid, "WebRtcChannel.Send" + name + ".Reply", delegate (VPacket r) { r.BinaryWriter.Write(number); });
                });
            }
        }

        /// <summary>Starts or stops media types (MediaType flags) on a WebRTC call; returns the media now on.</summary>
        private static int ModifyMedia(Channel channel, int mediaType, int mediaOption)
        {
            lock (channel)
            {
                int media = (int)(Value(channel, "Media") ?? (int)VoiceElements.Client.MediaType.Audio);
                if (mediaOption == (int)VoiceElements.Client.MediaOption.Start)
                {
                    media |= mediaType;
                }
                else if (mediaOption == (int)VoiceElements.Client.MediaOption.Stop)
                {
                    media &= ~mediaType;
                }
                channel.Values["Media"] = media;
                return media;
            }
        }

        private static SipStatusCode MessageStatus(string method)
        {
            return method == "subscribe" ? SipStatusCode.Accepted : SipStatusCode.Ok;
        }

        private static SipStatusCode SchemeStatus(HmpUri destination)
        {
            string uri = destination.ToString() ?? "";
            // Only the URI scheme decides the result here: sip or sips gives OK, anything else
            // gives Unsupported URI Scheme. Nothing is sent on the network, so a real
            // destination's reachability plays no part.
            return uri.StartsWith("sip:", StringComparison.OrdinalIgnoreCase) || uri.StartsWith("sips:", StringComparison.OrdinalIgnoreCase) ? SipStatusCode.Ok : SipStatusCode.UnsupportedUriScheme;
        }

        /// <summary>The far end's response headers to a request: its dialog, and the Event and Expires it accepted.</summary>
        private static List<string> ResponseHeaders(string method, string from, string to, string callId, int cseq, string[] request)
        {
            List<string> headers = new List<string> { "From: " + from, "To: " + to + ";tag=" + (callId.GetHashCode() & 0xffff).ToString("x"), "Call-ID: " + callId, "CSeq: " + cseq + " " + method.ToUpperInvariant() };
            foreach (string header in request ?? new string[0])
            {
                if (header.StartsWith("Event:", StringComparison.OrdinalIgnoreCase) || header.StartsWith("Expires:", StringComparison.OrdinalIgnoreCase))
                {
                    headers.Add(header);
                }
            }
            return headers;
        }

        private void RegisterSipMessageHandlers()
        {
            Command("siprequest", "METHOD URI [HEADER...]", delegate (string[] a) { Write("Request {0}.", ReceiveSipRequest(a[0], a[1], Rest(a, 2), null).RequestId); });
            Command("sessionstats", "TEXT", delegate (string[] a) { Write("Sent to {0} clients.", SendSessionStats(System.Text.Encoding.UTF8.GetBytes(String.Join(" ", a)))); });

            On("TelephonyServer.SendSipOptionsRequest.Invoke", delegate (Client client, VPacket vp)
            {
                HmpUri destination = (HmpUri)vp.Deserialize();
                HmpUri source = (HmpUri)vp.Deserialize();
                string accept = vp.ReadNullableString();
                if (destination == null)
                {
                    throw new ElementsException("An OPTIONS request needs a destination.");
                }
                SipStatusCode status = SchemeStatus(destination);
                List<string> headers = null;
                string[] sdp = null;
                if (status == SipStatusCode.Ok)
                {
                    // The OPTIONS answer is built locally with a fixed Allow list and a fixed SDP
                    // offer. A real SIP stack sends OPTIONS to the destination and returns that
                    // endpoint's own response.
                    headers = ResponseHeaders("OPTIONS", From(source), destination.ToString(), NextId("options"), 1, null);
                    headers.Add("Allow: INVITE, ACK, CANCEL, BYE, OPTIONS, REFER, SUBSCRIBE, NOTIFY");
                    headers.Add("Accept: " + (accept ?? "application/sdp"));
                    if (accept == null || accept.Contains("application/sdp"))
                    {
                        sdp = new string[] { "v=0", "o=- 0 0 IN IP4 127.0.0.1", "s=-", "c=IN IP4 127.0.0.1", "t=0 0", "m=audio 0 RTP/AVP 0 8 18 101", "a=rtpmap:101 telephone-event/8000" };
                    }
                }
                return Reply(client.Guid, "TelephonyClient.SendSipOptionsRequest.Reply", delegate (VPacket r)
                {
                    r.BinaryWriter.Write((int)status);
                    r.Serialize(headers == null ? null : headers.ToArray());
                    r.Serialize(sdp);
                });
            });
            On("TelephonyServer.SendMessageRequest.Invoke", delegate (Client client, VPacket vp)
            {
                string sessionId = vp.ReadNullableString();
                string dialogId = vp.ReadNullableString();
                string method = vp.ReadNullableString();
                HmpUri destination = (HmpUri)vp.Deserialize();
                HmpUri source = (HmpUri)vp.Deserialize();
                string[] headers = (string[])vp.Deserialize();
                vp.Deserialize();
                if ((sessionId == null || dialogId == null) && destination == null)
                {
                    throw new ElementsException("A SIP " + method + " needs a destination when it names no session and dialog.");
                }
                SipStatusCode status = SipStatusCode.CallOrTransactionDoesNotExist;
                string[] responseHeaders = null;
                lock (m_Dialogs)
                {
                    SipDialog dialog;
                    if (dialogId == null)
                    {
                        status = SchemeStatus(destination);
                        dialog = new SipDialog();
                        dialog.SessionId = sessionId ?? NextId("session");
                        dialog.DialogId = NextId("dialog");
                        dialog.From = From(source);
                        dialog.To = destination.ToString();
                        if (status == SipStatusCode.Ok)
                        {
                            m_Dialogs.Add(dialog.DialogId, dialog);
                        }
                    }
                    else if (m_Dialogs.TryGetValue(dialogId, out dialog) && (sessionId == null || sessionId == dialog.SessionId))
                    {
                        status = SipStatusCode.Ok;
                    }
                    if (status == SipStatusCode.Ok)
                    {
                        status = MessageStatus(method);
                        dialog.CSeq++;
                        sessionId = dialog.SessionId;
                        dialogId = dialog.DialogId;
                        responseHeaders = ResponseHeaders(method, dialog.From, dialog.To, dialog.DialogId, dialog.CSeq, headers).ToArray();
                    }
                }
                return Reply(client.Guid, "TelephonyClient.SendMessageRequest.Reply", delegate (VPacket r)
                {
                    r.BinaryWriter.Write((int)status);
                    r.WriteNullableString(sessionId);
                    r.WriteNullableString(dialogId);
                    r.Serialize(responseHeaders);
                    r.Serialize(null);
                });
            });
            On("TelephonyServer.MessageResponse.Invoke", delegate (Client client, VPacket vp)
            {
                string requestId = vp.ReadNullableString();
                int code = vp.BinaryReader.ReadInt32();
                string[] headers = (string[])vp.Deserialize();
                string[] sdp = (string[])vp.Deserialize();
                lock (m_SipRequests)
                {
                    SipRequest request;
                    if (requestId == null || !m_SipRequests.TryGetValue(requestId, out request))
                    {
                        throw new ElementsException("No SIP request " + requestId + " waits for a response.");
                    }
                    if (code < 100 || code > 699)
                    {
                        throw new ElementsException(code + " is not a SIP response code.");
                    }
                    request.ResponseCode = code;
                    request.ResponseHeaders = headers;
                    request.ResponseSdp = sdp;
                    if (code >= 200)
                    {
                        // A final response ends the transaction.
                        m_SipRequests.Remove(requestId);
                    }
                }
                Write("{0} answered {1} with {2}.", client.Username, requestId, code);
                return Reply(client.Guid, "TelephonyClient.MessageResponse.Reply", delegate (VPacket r) { r.BinaryWriter.Write(0); });
            });
            On("TelephonyServer.SessionStatsCommand.Invoke", delegate (Client client, VPacket vp)
            {
                string command = (vp.ReadNullableString() ?? "").ToLowerInvariant();
                vp.Deserialize();
                if (command != "start" && command != "stop")
                {
                    throw new ElementsException("Unknown session statistics command " + command + " (start or stop).");
                }
                lock (m_StatsClients)
                {
                    m_StatsClients.Remove(client);
                    if (command == "start")
                    {
                        m_StatsClients.Add(client);
                    }
                }
                // Statistics follow each call in progress: "start" answers how many there are now.
                int result = command == "start" ? Array.FindAll(Channels, delegate (Channel c) { return c.Connected; }).Length : 0;
                return Reply(client.Guid, "TelephonyClient.SessionStatsCommand.Reply", delegate (VPacket r) { r.BinaryWriter.Write(result); });
            });
        }

        private static string From(HmpUri source)
        {
            return source == null ? "sip:standin@127.0.0.1" : source.ToString();
        }
    }
}
