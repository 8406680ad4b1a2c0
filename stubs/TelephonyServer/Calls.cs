// Stand-in telephony server (see StandInServer.cs): channels, voice resources, inbound and outbound calls,
// digits, routing, port state and file transfer with the client.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using VoiceElements.Common;
using VoiceElements.Interface;

namespace VoiceElements.StandIn
{
    public class Channel : Resource
    {
        public string ClientTypeName;
        public bool InUse;
        public VoiceChannel Voice;
        public bool VoiceAutoAssigned;
        public bool Connected;
        public string Dnis = "";
        public string Ani = "";
        public DialResult DialResult;
        public int CallNumber;
        public int GeneralCause = -1;
        public string GeneralCauseMessage = "";
        public DateTime CallStart = DateTime.MinValue;
        public DateTime CallEnd = DateTime.MinValue;
        public DateTime CallConnected = DateTime.MinValue;
        public bool TransferredCall;
        public string TransferredData;
        public DateTime DropTime = DateTime.MaxValue;
        public string BillingInformation;
        public PortState PortState = PortState.InService;
        public Dictionary<string, string> MonitorData = new Dictionary<string, string>();
        public string Digits = "";
        public List<Resource> ListensTo = new List<Resource>();
        /// <summary>Settable values of the channel's kind (SIP, WebRTC, TDM), by name.</summary>
        public Dictionary<string, object> Values = new Dictionary<string, object>();
    }

    public class VoiceChannel : Resource
    {
        public bool InUse;
        public Channel Channel;
        public string Digits = "";
        public List<Resource> ListensTo = new List<Resource>();
    }

    public partial class StandInServer
    {
        public const int ChunkSize = 16384;

        private List<Channel> m_Channels = new List<Channel>();
        private List<VoiceChannel> m_VoiceChannels = new List<VoiceChannel>();
        private Dictionary<string, DialResult> m_NumberOutcomes = new Dictionary<string, DialResult>();
        private Dictionary<string, byte[]> m_FileCache = new Dictionary<string, byte[]>();
        private Dictionary<string, FileInformation> m_FileCacheInfo = new Dictionary<string, FileInformation>();
        private int m_CallNumber;

        private static readonly string[] s_Kinds = { "Sip", "WebRtc", "Analog", "T1", "Digital", "Msi" };

        /// <summary>Adds channels of a kind (Sip, WebRtc, Analog, T1, Digital, Msi), each with a voice resource.</summary>
        public void AddChannels(string kind, int count)
        {
            for (int i = 0; i < count; i++)
            {
                Channel channel = new Channel();
                channel.Kind = kind;
                channel.ClientTypeName = "VoiceElements.Client." + kind + "Channel";
                channel.Info = NewInfo("VoiceElements.Interface." + kind + "ChannelProxy");
                lock (m_SyncVar)
                {
                    channel.Port = m_Channels.Count + 1;
                    channel.DeviceName = kind + "-" + channel.Port;
                    m_Channels.Add(channel);
                }
                Add(channel);
                AddVoiceResources(1);
            }
        }

        public void AddVoiceResources(int count)
        {
            for (int i = 0; i < count; i++)
            {
                VoiceChannel voice = new VoiceChannel();
                voice.Kind = "Voice";
                voice.Info = NewInfo("VoiceElements.Interface.VoiceResourceProxy");
                lock (m_SyncVar)
                {
                    voice.Port = m_VoiceChannels.Count + 1;
                    voice.DeviceName = "Voice-" + voice.Port;
                    m_VoiceChannels.Add(voice);
                }
                Add(voice);
            }
        }

        public Channel[] Channels
        {
            get
            {
                lock (m_SyncVar)
                {
                    return m_Channels.ToArray();
                }
            }
        }

        public Channel Channel(string deviceName)
        {
            foreach (Channel channel in Channels)
            {
                if (channel.DeviceName == deviceName)
                {
                    return channel;
                }
            }
            throw new ElementsException("No channel " + deviceName + ".");
        }

        /// <summary>What a dialed number does (the far end): HumanDetected (the default), MachineDetected, Busy, NoAnswer, FaxToneDetected...</summary>
        public void SetNumberOutcome(string number, DialResult outcome)
        {
            lock (m_SyncVar)
            {
                m_NumberOutcomes[number] = outcome;
            }
        }

        /// <summary>A call from the network to a DNIS (or, for WebRTC, to a URL): offered to the client that registered it.  Returns the channel's device name.</summary>
        public string InboundCall(string dnis, string ani)
        {
            return Offer(dnis, ani, false);
        }

        public string InboundWebRtcCall(string url, string ani)
        {
            return Offer(url, ani, true);
        }

        private string Offer(string dnis, string ani, bool webRtc)
        {
            Client target = null;
            foreach (Client client in Clients)
            {
                List<string> registered = webRtc ? client.WebRtcUrls : client.Dnis;
                lock (registered)
                {
                    if (registered.Contains(dnis) || registered.Contains("*"))
                    {
                        target = client;
                        break;
                    }
                }
            }
            if (target == null)
            {
                throw new ElementsException("No client registered " + dnis + ".");
            }
            Channel channel = Allocate(target, delegate (Channel c) { return (c.Kind == "WebRtc") == webRtc; });
            channel.Connected = true;
            channel.Dnis = dnis;
            channel.Ani = ani;
            channel.CallNumber = Interlocked.Increment(ref m_CallNumber);
            channel.CallStart = channel.CallConnected = DateTime.UtcNow;
            channel.CallEnd = DateTime.MinValue;
            byte[] properties = Properties(target, channel).Buffer;
            VPacket reply = SendEvent(target, target.Guid, "TelephonyClient.NewCall.Event", delegate (VPacket vp)
            {
                vp.Serialize(new NewCallEventArgs(channel.Info));
                vp.BinaryWriter.Write(properties.Length);
                vp.BinaryWriter.Write(properties);
            });
            NewCallEventArgs answer = (NewCallEventArgs)reply.Deserialize();
            if (answer.Cancel)
            {
                Release(channel);
                throw new ElementsException("The client did not take the call.");
            }
            Write("Call from {0} to {1} on {2}.", ani, dnis, channel.DeviceName);
            return channel.DeviceName;
        }

        /// <summary>Digits pressed by the caller on a channel.</summary>
        public void PressDigits(string deviceName, string digits)
        {
            Channel channel = Channel(deviceName);
            lock (channel)
            {
                channel.Digits += digits;
                Monitor.PulseAll(channel);
            }
        }

        /// <summary>The remote party hangs up with a cause.</summary>
        public void Hangup(string deviceName, int cause)
        {
            Channel channel = Channel(deviceName);
            EndCall(channel, cause);
            Client owner = channel.Owner;
            if (owner != null && channel.InUse)
            {
                SendEvent(owner, channel.Guid, "ChannelResource.Disconnected.Event", delegate (VPacket vp)
                {
                    vp.Serialize(new DisconnectedEventArgs());
                    vp.BinaryWriter.Write(cause);
                    vp.WriteNullableString(channel.GeneralCauseMessage);
                    vp.BinaryWriter.Write(cause);
                    vp.WriteNullableString(channel.GeneralCauseMessage);
                    vp.BinaryWriter.Write(0);
                });
            }
        }

        /// <summary>A port goes in or out of service; every client is told.</summary>
        public void ChangePortState(string deviceName, PortState portState)
        {
            Channel channel = Channel(deviceName);
            channel.PortState = portState;
            foreach (Client client in Clients)
            {
                SendEvent(client, client.Guid, "TelephonyClient.PortStateChange.Event", delegate (VPacket vp)
                {
                    vp.BinaryWriter.Write(channel.Port);
                    vp.WriteNullableString(channel.DeviceName);
                    vp.BinaryWriter.Write((int)portState);
                });
            }
        }

        /// <summary>Which resources the resource of this device listens to.</summary>
        public string[] ListeningTo(string deviceName)
        {
            List<string> names = new List<string>();
            foreach (Resource resource in ListenList(FindByDevice(deviceName)))
            {
                names.Add(resource.DeviceName);
            }
            return names.ToArray();
        }

        private Resource FindByDevice(string deviceName)
        {
            lock (m_SyncVar)
            {
                foreach (Resource resource in m_Resources.Values)
                {
                    if (resource.DeviceName == deviceName)
                    {
                        return resource;
                    }
                }
            }
            throw new ElementsException("No resource " + deviceName + ".");
        }

        private static List<Resource> ListenList(Resource resource)
        {
            Channel channel = resource as Channel;
            if (channel != null)
            {
                return channel.ListensTo;
            }
            VoiceChannel voice = resource as VoiceChannel;
            if (voice != null)
            {
                return voice.ListensTo;
            }
            throw new ElementsException(resource.DeviceName + " cannot be routed.");
        }

        private Channel Allocate(Client client, Predicate<Channel> match)
        {
            lock (m_SyncVar)
            {
                foreach (Channel channel in m_Channels)
                {
                    if (!channel.InUse && channel.PortState == PortState.InService && match(channel))
                    {
                        channel.InUse = true;
                        channel.Owner = client;
                        if (client.AutoAssignVoiceResources)
                        {
                            channel.Voice = AllocateVoice(client);
                            channel.Voice.Channel = channel;
                            channel.VoiceAutoAssigned = true;
                        }
                        return channel;
                    }
                }
            }
            throw new ElementsException("All channels are busy.");
        }

        private VoiceChannel AllocateVoice(Client client)
        {
            lock (m_SyncVar)
            {
                foreach (VoiceChannel voice in m_VoiceChannels)
                {
                    if (!voice.InUse)
                    {
                        voice.InUse = true;
                        voice.Owner = client;
                        voice.Digits = "";
                        return voice;
                    }
                }
            }
            throw new ElementsException("All voice resources are busy.");
        }

        private void EndCall(Channel channel, int cause)
        {
            lock (channel)
            {
                if (!channel.Connected)
                {
                    return;
                }
                channel.Connected = false;
                channel.GeneralCause = cause;
                channel.GeneralCauseMessage = cause == 16 ? "Normal Clearing" : "Cause " + cause;
                channel.CallEnd = DateTime.UtcNow;
                Monitor.PulseAll(channel);
            }
            CallEnded(channel);
        }

        partial void CallEnded(Channel channel);

        internal void Release(Resource resource)
        {
            Channel channel = resource as Channel;
            if (channel != null)
            {
                EndCall(channel, 16);
                lock (m_SyncVar)
                {
                    if (channel.Voice != null && channel.VoiceAutoAssigned)
                    {
                        channel.Voice.InUse = false;
                        channel.Voice.Channel = null;
                        channel.Voice.Owner = null;
                    }
                    channel.Voice = null;
                    channel.VoiceAutoAssigned = false;
                    channel.ListensTo.Clear();
                    channel.Values.Clear();
                    channel.Digits = "";
                    channel.Dnis = channel.Ani = "";
                    channel.InUse = false;
                    channel.Owner = null;
                }
            }
            VoiceChannel voice = resource as VoiceChannel;
            if (voice != null)
            {
                lock (m_SyncVar)
                {
                    voice.InUse = false;
                    voice.Channel = null;
                    voice.ListensTo.Clear();
                    voice.Owner = null;
                }
            }
            Released(resource);
            Write("Released {0}.", resource.DeviceName);
        }

        partial void Released(Resource resource);

        /// <summary>The ChannelResource.Properties.Reply packet that describes a channel's call.</summary>
        private VPacket Properties(Client client, Channel channel)
        {
            int level;
            if (!client.CommandLevels.TryGetValue("ChannelResource.Properties.Reply", out level) || level > 2)
            {
                level = 1;
            }
            VPacket vp = new VPacket(channel.Guid, 1024, "ChannelResource.Properties.Reply", level);
            vp.BinaryWriter.Write((int)channel.DialResult);
            vp.WriteNullableString(channel.Dnis);
            vp.WriteNullableString(channel.Ani);
            vp.WriteNullableString("");
            vp.BinaryWriter.Write(channel.CallNumber);
            vp.BinaryWriter.Write(channel.GeneralCause);
            vp.WriteNullableString(channel.GeneralCauseMessage);
            vp.BinaryWriter.Write(channel.GeneralCause);
            vp.WriteNullableString(channel.GeneralCauseMessage);
            vp.BinaryWriter.Write(0);
            if (level >= 2)
            {
                vp.BinaryWriter.Write(channel.TransferredCall);
                vp.WriteNullableString(channel.TransferredData);
                vp.BinaryWriter.Write(channel.CallStart.ToBinary());
                vp.BinaryWriter.Write(channel.CallEnd.ToBinary());
                vp.BinaryWriter.Write(channel.CallConnected.ToBinary());
            }
            vp.DoneWriting();
            return vp;
        }

        /// <summary>The data of a file the client names: pulled from the client (and cached) with CacheMode.DataOnly, else read from the server's own disk.</summary>
        internal byte[] ReadClientFile(Client client, FileInformation fileInformation)
        {
            if (client.CacheMode != CacheMode.DataOnly)
            {
                if (!File.Exists(fileInformation.FileName))
                {
                    throw new ElementsException("The telephony server has no file " + fileInformation.FileName + ".");
                }
                return File.ReadAllBytes(fileInformation.FileName);
            }
            lock (m_FileCache)
            {
                if (IsCached(fileInformation))
                {
                    return m_FileCache[fileInformation.FileName];
                }
            }
            MemoryStream data = new MemoryStream();
            while (true)
            {
                StreamEventArgs se = new StreamEventArgs(StreamDirection.HostToServer, fileInformation.FileName, data.Length, ChunkSize, false, null);
                VPacket reply = SendEvent(client, client.Guid, "TelephonyClient.Stream.Event", delegate (VPacket vp) { vp.Serialize(se); });
                se = (StreamEventArgs)reply.Deserialize();
                if (se == null || se.Buffer == null || se.Buffer.Length == 0)
                {
                    break;
                }
                data.Write(se.Buffer, 0, se.Buffer.Length);
            }
            lock (m_FileCache)
            {
                m_FileCache[fileInformation.FileName] = data.ToArray();
                m_FileCacheInfo[fileInformation.FileName] = fileInformation;
            }
            Write("Pulled {0} ({1} bytes) from {2}.", fileInformation.FileName, data.Length, client.Username);
            return data.ToArray();
        }

        internal bool IsCached(FileInformation fileInformation)
        {
            lock (m_FileCache)
            {
                FileInformation cached;
                return m_FileCacheInfo.TryGetValue(fileInformation.FileName, out cached)
                    && cached.FileSize == fileInformation.FileSize && cached.ModifiedDate == fileInformation.ModifiedDate;
            }
        }

        /// <summary>Writes data into the client's file (TelephonyClient.Stream.Event, ServerToHost).</summary>
        internal void PushClientFile(Client client, string fileName, byte[] data)
        {
            int offset = 0;
            do
            {
                byte[] chunk = new byte[Math.Min(ChunkSize, data.Length - offset)];
                Array.Copy(data, offset, chunk, 0, chunk.Length);
                StreamEventArgs se = new StreamEventArgs(StreamDirection.ServerToHost, fileName, offset, ChunkSize, offset == 0, chunk);
                SendEvent(client, client.Guid, "TelephonyClient.Stream.Event", delegate (VPacket vp) { vp.Serialize(se); });
                offset += chunk.Length;
            } while (offset < data.Length);
        }

        private DialResult Outcome(Channel channel, CallProgress callProgress, string number)
        {
            DialResult outcome;
            lock (m_SyncVar)
            {
                if (!m_NumberOutcomes.TryGetValue(number, out outcome))
                {
                    outcome = DialResult.HumanDetected;
                }
            }
            switch (callProgress)
            {
                case CallProgress.DialOnly:
                    return DialResult.Successful;
                case CallProgress.WaitForConnect:
                    return (outcome == DialResult.HumanDetected || outcome == DialResult.MachineDetected) ? DialResult.Connected : outcome;
                default:
                    return outcome;
            }
        }

        private void RegisterCallHandlers()
        {
            foreach (string kind in s_Kinds)
            {
                AddChannels(kind, kind == "Sip" ? 4 : 2);
            }
            AddVoiceResources(4);

            Command("call", "DNIS ANI", delegate (string[] a) { Write("Call on {0}.", InboundCall(a[0], a[1])); });
            Command("webrtccall", "URL ANI", delegate (string[] a) { Write("Call on {0}.", InboundWebRtcCall(a[0], a[1])); });
            Command("digits", "DEVICE DIGITS", delegate (string[] a) { PressDigits(a[0], a[1]); });
            Command("hangup", "DEVICE [CAUSE]", delegate (string[] a) { Hangup(a[0], a.Length > 1 ? int.Parse(a[1]) : 16); });
            Command("portstate", "DEVICE InService|OutOfService", delegate (string[] a) { ChangePortState(a[0], (PortState)Enum.Parse(typeof(PortState), a[1], true)); });
            Command("outcome", "NUMBER HumanDetected|MachineDetected|Busy|NoAnswer|FaxToneDetected|...", delegate (string[] a) { SetNumberOutcome(a[0], (DialResult)Enum.Parse(typeof(DialResult), a[1], true)); });
            Command("channels", "", delegate (string[] a)
            {
                foreach (Channel channel in Channels)
                {
                    Write("  {0} port {1} {2}{3}{4}", channel.DeviceName, channel.Port, channel.InUse ? "in use" : "free", channel.Connected ? ", call " + channel.Ani + " -> " + channel.Dnis : "", channel.PortState == PortState.OutOfService ? ", out of service" : "");
                }
            });

            On("TelephonyServer.GetChannel.Invoke", delegate (Client client, VPacket vp)
            {
                Channel channel = Allocate(client, delegate (Channel c) { return true; });
                return Reply(client.Guid, "TelephonyClient.GetChannel.Reply", delegate (VPacket r) { r.Serialize(channel.Info); });
            });
            On("TelephonyServer.GetChannel.Type.Invoke", delegate (Client client, VPacket vp)
            {
                string typeName = vp.ReadNullableString();
                Channel channel = Allocate(client, delegate (Channel c) { return c.ClientTypeName == typeName; });
                return Reply(client.Guid, "TelephonyClient.GetChannel.Type.Reply", delegate (VPacket r) { r.Serialize(channel.Info); });
            });
            On("TelephonyServer.GetChannel.string.Invoke", delegate (Client client, VPacket vp)
            {
                string deviceName = vp.ReadNullableString();
                Channel channel = Allocate(client, delegate (Channel c) { return c.DeviceName == deviceName; });
                return Reply(client.Guid, "TelephonyClient.GetChannel.string.Reply", delegate (VPacket r) { r.Serialize(channel.Info); });
            });
            On("TelephonyServer.GetChannel.int.Invoke", delegate (Client client, VPacket vp)
            {
                string port = vp.ReadNullableString();
                Channel channel = Allocate(client, delegate (Channel c) { return c.Port.ToString() == port; });
                return Reply(client.Guid, "TelephonyClient.GetChannel.int.Reply", delegate (VPacket r) { r.Serialize(channel.Info); });
            });
            On("TelephonyServer.GetAllChannels.Invoke", delegate (Client client, VPacket vp)
            {
                List<TelephonyLinkInfo> infos = new List<TelephonyLinkInfo>();
                lock (m_SyncVar)
                {
                    foreach (Channel channel in m_Channels)
                    {
                        if (!channel.InUse && channel.PortState == PortState.InService)
                        {
                            infos.Add(Allocate(client, delegate (Channel c) { return c == channel; }).Info);
                        }
                    }
                }
                return Reply(client.Guid, "TelephonyClient.GetAllChannels.Reply", delegate (VPacket r) { r.Serialize(infos); });
            });
            On("TelephonyServer.GetVoiceResource.Invoke", delegate (Client client, VPacket vp)
            {
                VoiceChannel voice = AllocateVoice(client);
                return Reply(client.Guid, "TelephonyClient.GetVoiceResource.Reply", delegate (VPacket r) { r.Serialize(voice.Info); });
            });
            On("TelephonyServer.GetAllVoiceResources.Invoke", delegate (Client client, VPacket vp)
            {
                List<TelephonyLinkInfo> infos = new List<TelephonyLinkInfo>();
                lock (m_SyncVar)
                {
                    foreach (VoiceChannel voice in m_VoiceChannels)
                    {
                        if (!voice.InUse)
                        {
                            voice.InUse = true;
                            voice.Owner = client;
                            infos.Add(voice.Info);
                        }
                    }
                }
                return Reply(client.Guid, "TelephonyClient.GetAllVoiceResources.Reply", delegate (VPacket r) { r.Serialize(infos); });
            });

            RegisterList("DNIS", delegate (Client client) { return client.Dnis; });
            RegisterList("WebRtcUrl", delegate (Client client) { return client.WebRtcUrls; });

            On("TelephonyServer.RequestPortState.int.int.long.Invoke", delegate (Client client, VPacket vp)
            {
                int port = vp.BinaryReader.ReadInt32();
                PortState portState = (PortState)vp.BinaryReader.ReadInt32();
                vp.BinaryReader.ReadInt64();
                foreach (Channel channel in Channels)
                {
                    if (channel.Port == port)
                    {
                        ChangePortStateLater(channel.DeviceName, portState);
                        return Reply(client.Guid, "TelephonyClient.RequestPortState.int.int.long.Reply", null);
                    }
                }
                throw new ElementsException("No port " + port + ".");
            });
            On("TelephonyServer.RequestPortState.string.int.long.Invoke", delegate (Client client, VPacket vp)
            {
                string deviceName = vp.ReadNullableString();
                PortState portState = (PortState)vp.BinaryReader.ReadInt32();
                vp.BinaryReader.ReadInt64();
                Channel(deviceName);
                ChangePortStateLater(deviceName, portState);
                return Reply(client.Guid, "TelephonyClient.RequestPortState.string.int.long.Reply", null);
            });

            On("RoutableResource.DeviceName.Get", delegate (Client client, VPacket vp)
            {
                Resource resource = Resource<Resource>(client, vp);
                return Reply(vp.Guid, "RoutableResource.DeviceName.Reply", delegate (VPacket r) { r.WriteNullableString(resource.DeviceName); });
            });
            On("RoutableResource.RouteFull.Invoke", delegate (Client client, VPacket vp)
            {
                Resource resource = Resource<Resource>(client, vp);
                Resource other = Resource(((TelephonyLinkInfo)vp.Deserialize()).Guid);
                Listen(resource, other);
                Listen(other, resource);
                return Reply(vp.Guid, "RoutableResource.RouteFull.Reply", null);
            });
            On("RoutableResource.RouteHalf.Invoke", delegate (Client client, VPacket vp)
            {
                Resource resource = Resource<Resource>(client, vp);
                Listen(resource, Resource(((TelephonyLinkInfo)vp.Deserialize()).Guid));
                return Reply(vp.Guid, "RoutableResource.RouteHalf.Reply", null);
            });
            On("RoutableResource.StopListening.Invoke", delegate (Client client, VPacket vp)
            {
                Resource resource = Resource<Resource>(client, vp);
                lock (resource)
                {
                    ListenList(resource).Clear();
                }
                return Reply(vp.Guid, "RoutableResource.StopListening.Reply", null);
            });
            On("RoutableResource.ConferenceAttributes.Set", delegate (Client client, VPacket vp)
            {
                ChannelValues(client, vp)["ConferenceAttributes"] = ConferenceAttributes.DeSerialize(vp.BinaryReader);
                return Reply(vp.Guid, "RoutableResource.ConferenceAttributes.Reply", null);
            });
            On("RoutableResource.SetConferenceAGCLevels.Invoke", delegate (Client client, VPacket vp)
            {
                ChannelValues(client, vp)["AGCLevels"] = new float[] { vp.BinaryReader.ReadSingle(), vp.BinaryReader.ReadSingle(), vp.BinaryReader.ReadSingle() };
                return Reply(vp.Guid, "RoutableResource.SetConferenceAGCLevels.Reply", null);
            });
            On("RoutableResource.SetConferenceFEGLevel.Invoke", delegate (Client client, VPacket vp)
            {
                ChannelValues(client, vp)["FEGLevel"] = vp.BinaryReader.ReadSingle();
                return Reply(vp.Guid, "RoutableResource.SetConferenceFEGLevel.Reply", null);
            });
            On("RoutableResource.SetConferenceECTailDelay.Invoke", delegate (Client client, VPacket vp)
            {
                ChannelValues(client, vp)["ECTailDelay"] = vp.BinaryReader.ReadInt32();
                return Reply(vp.Guid, "RoutableResource.SetConferenceECTailDelay.Reply", null);
            });

            On("ChannelResource.PortIndexer.Get", delegate (Client client, VPacket vp)
            {
                Channel channel = Resource<Channel>(client, vp);
                return Reply(vp.Guid, "ChannelResource.PortIndexer.Reply", delegate (VPacket r) { r.BinaryWriter.Write(channel.Port); });
            });
            On("ChannelResource.VoiceResource.Get", delegate (Client client, VPacket vp)
            {
                Channel channel = Resource<Channel>(client, vp);
                return Reply(vp.Guid, "ChannelResource.VoiceResource.Reply", delegate (VPacket r) { r.Serialize(channel.Voice == null ? null : channel.Voice.Info); });
            });
            On("ChannelResource.VoiceResource.Set", delegate (Client client, VPacket vp)
            {
                Channel channel = Resource<Channel>(client, vp);
                VoiceChannel voice = (VoiceChannel)Resource(((TelephonyLinkInfo)vp.Deserialize()).Guid);
                channel.Voice = voice;
                channel.VoiceAutoAssigned = false;
                voice.Channel = channel;
                return Reply(vp.Guid, "ChannelResource.VoiceResource.Reply", null);
            });
            // No network call is placed here: the result comes from the table filled by
            // SetNumberOutcome, or HumanDetected when the number is not in it, and is set at once.
            // With VoiceElements, dialing places a real call and the result depends on the far
            // end. DialComplete is still raised, from a pool thread, after the result is fixed.
            On("ChannelResource.Dial.string.Invoke", delegate (Client client, VPacket vp)
            {
                Channel channel = Resource<Channel>(client, vp);
                string number = vp.ReadNullableString();
                VPacket properties = VPacket.FromByteArray((byte[])vp.Deserialize(), "ChannelResource.Properties.Invoke");
                CallProgress callProgress = (CallProgress)properties.BinaryReader.ReadInt32();
                properties.BinaryReader.ReadInt32();
                string originatingNumber = properties.ReadNullableString();
                properties.DoneReading();
                channel.DialResult = Outcome(channel, callProgress, number);
                channel.Dnis = number;
                channel.Ani = originatingNumber;
                channel.CallNumber = Interlocked.Increment(ref m_CallNumber);
                channel.CallStart = DateTime.UtcNow;
                channel.CallEnd = DateTime.MinValue;
                channel.Connected = channel.DialResult == DialResult.Successful || channel.DialResult == DialResult.Connected
                    || channel.DialResult == DialResult.HumanDetected || channel.DialResult == DialResult.MachineDetected;
                channel.CallConnected = channel.Connected ? channel.CallStart : DateTime.MinValue;
                channel.GeneralCause = channel.Connected ? 0 : 17;
                channel.GeneralCauseMessage = channel.DialResult.ToString();
                Write("{0} dialed {1}: {2}.", channel.DeviceName, number, channel.DialResult);
                ThreadPool.QueueUserWorkItem(delegate (object state)
                {
                    try
                    {
                        SendEvent(client, channel.Guid, "ChannelResource.DialComplete.Event", delegate (VPacket r) { r.BinaryWriter.Write((int)channel.DialResult); });
                    }
                    catch (Exception exp)
                    {
                        Write("DialComplete could not be delivered: {0}", exp.Message);
                    }
                });
                byte[] reply = Properties(client, channel).Buffer;
                return Reply(vp.Guid, "ChannelResource.Dial.string.Reply", delegate (VPacket r) { r.Serialize(reply); });
            });
            On("ChannelResource.StopDial.Invoke", delegate (Client client, VPacket vp)
            {
                // Only checks that the resource is a channel and replies. Nothing is stopped,
                // because the dial handler above has already finished by the time this can arrive,
                // whereas with VoiceElements StopDial cancels a dial that is still in progress.
                Resource<Channel>(client, vp);
                return Reply(vp.Guid, "ChannelResource.StopDial.Reply", null);
            });
            On("ChannelResource.Answer.Invoke", delegate (Client client, VPacket vp)
            {
                Channel channel = Resource<Channel>(client, vp);
                channel.Connected = true;
                channel.CallConnected = DateTime.UtcNow;
                return Reply(vp.Guid, "ChannelResource.Answer.Reply", null);
            });
            On("ChannelResource.Disconnect.Invoke", delegate (Client client, VPacket vp)
            {
                EndCall(Resource<Channel>(client, vp), 16);
                return Reply(vp.Guid, "ChannelResource.Disconnect.Reply", null);
            });
            On("ChannelResource.Disconnect.int.Invoke", delegate (Client client, VPacket vp)
            {
                EndCall(Resource<Channel>(client, vp), vp.BinaryReader.ReadInt32());
                return Reply(vp.Guid, "ChannelResource.Disconnect.int.Reply", null);
            });
            On("ChannelResource.IsConnected.Invoke", delegate (Client client, VPacket vp)
            {
                Channel channel = Resource<Channel>(client, vp);
                return Reply(vp.Guid, "ChannelResource.IsConnected.Reply", delegate (VPacket r) { r.BinaryWriter.Write(channel.Connected); });
            });
            On("ChannelResource.DropTime.Set", delegate (Client client, VPacket vp)
            {
                Resource<Channel>(client, vp).DropTime = DateTime.FromBinary(vp.BinaryReader.ReadInt64());
                return Reply(vp.Guid, "ChannelResource.DropTime.Reply", null);
            });
            On("ChannelResource.BillingInformation.Set", delegate (Client client, VPacket vp)
            {
                Resource<Channel>(client, vp).BillingInformation = vp.ReadNullableString();
                return Reply(vp.Guid, "ChannelResource.BillingInformation.Reply", null);
            });
            On("ChannelResource.SetMonitorData.Invoke", delegate (Client client, VPacket vp)
            {
                Channel channel = Resource<Channel>(client, vp);
                string key = vp.ReadNullableString();
                string value = vp.ReadNullableString();
                lock (channel.MonitorData)
                {
                    if (vp.BinaryReader.ReadBoolean())
                    {
                        channel.MonitorData.Clear();
                    }
                    channel.MonitorData[key] = value;
                }
                return Reply(vp.Guid, "ChannelResource.SetMonitorData.Reply", null);
            });
            On("ChannelResource.TransferApplication.Invoke", delegate (Client client, VPacket vp)
            {
                Channel channel = Resource<Channel>(client, vp);
                string dnis = vp.ReadNullableString();
                channel.TransferredData = vp.ReadNullableString();
                channel.TransferredCall = true;
                Client target = null;
                foreach (Client other in Clients)
                {
                    if (other != client && (other.Dnis.Contains(dnis) || other.Dnis.Contains("*")))
                    {
                        target = other;
                    }
                }
                if (target == null)
                {
                    throw new ElementsException("No other application registered " + dnis + ".");
                }
                channel.Owner = target;
                channel.Dnis = dnis;
                byte[] properties = Properties(target, channel).Buffer;
                SendEvent(target, target.Guid, "TelephonyClient.NewCall.Event", delegate (VPacket r)
                {
                    r.Serialize(new NewCallEventArgs(channel.Info));
                    r.BinaryWriter.Write(properties.Length);
                    r.BinaryWriter.Write(properties);
                });
                return Reply(vp.Guid, "ChannelResource.TransferApplication.Reply", null);
            });

            // The file's bytes are fetched but no audio reaches the call, and the reply comes back
            // at once with EndOfData (or Hangup if the channel's call has ended). With
            // VoiceElements, Play sends the audio to the call and returns only when playback
            // finishes or is stopped.
            On("VoiceResource.Play.FileInformation.Invoke", delegate (Client client, VPacket vp)
            {
                VoiceChannel voice = Resource<VoiceChannel>(client, vp);
                FileInformation fileInformation = (FileInformation)vp.Deserialize();
                byte[] data = ReadClientFile(client, fileInformation);
                Write("{0} played {1} ({2} bytes).", voice.DeviceName, fileInformation.FileName, data.Length);
                TerminationCode terminationCode = (voice.Channel != null && !voice.Channel.Connected) ? TerminationCode.Hangup : TerminationCode.EndOfData;
                return Reply(vp.Guid, "VoiceResource.Play.FileInformation.Reply", delegate (VPacket r) { r.BinaryWriter.Write((int)terminationCode); });
            });
            On("VoiceResource.GetDigits.Invoke", delegate (Client client, VPacket vp)
            {
                VoiceChannel voice = Resource<VoiceChannel>(client, vp);
                int maximumDigits = vp.BinaryReader.ReadInt32();
                int maximumTime = vp.BinaryReader.ReadInt32();
                string terminationDigits = vp.ReadNullableString() ?? "";
                int interDigitTime = vp.BinaryReader.ReadInt32();
                bool clearDigitBuffer = vp.BinaryReader.ReadBoolean();
                string digits;
                TerminationCode terminationCode = GetDigits(voice, maximumDigits, maximumTime, terminationDigits, interDigitTime, clearDigitBuffer, out digits);
                return Reply(vp.Guid, "VoiceResource.GetDigits.Reply", delegate (VPacket r)
                {
                    r.BinaryWriter.Write((int)terminationCode);
                    r.WriteNullableString(digits);
                });
            });

            On("DigitalChannel.SetupMessage.Get", delegate (Client client, VPacket vp)
            {
                Channel channel = Resource<Channel>(client, vp);
                byte[] message = System.Text.Encoding.ASCII.GetBytes("SETUP " + channel.DeviceName + " calling=" + channel.Ani + " called=" + channel.Dnis);
                return Reply(vp.Guid, "DigitalChannel.SetupMessage.Reply", delegate (VPacket r) { r.Serialize(message); });
            });
            On("DigitalChannel.FacilityMessage.Get", delegate (Client client, VPacket vp)
            {
                Channel channel = Resource<Channel>(client, vp);
                byte[] message = System.Text.Encoding.ASCII.GetBytes("FACILITY " + channel.DeviceName + " call=" + channel.CallNumber);
                return Reply(vp.Guid, "DigitalChannel.FacilityMessage.Reply", delegate (VPacket r) { r.Serialize(message); });
            });
            // No tone is sent: the reply is EndOfData while the call is connected and Hangup
            // otherwise, whereas with VoiceElements the zip tone is played on the line before the
            // call returns.
            On("MsiChannel.PlayZipTone.Invoke", delegate (Client client, VPacket vp)
            {
                Channel channel = Resource<Channel>(client, vp);
                TerminationCode terminationCode = channel.Connected ? TerminationCode.EndOfData : TerminationCode.Hangup;
                return Reply(vp.Guid, "MsiChannel.PlayZipTone.Reply", delegate (VPacket r) { r.BinaryWriter.Write((int)terminationCode); });
            });
        }

        /// <summary>The settable values of the channel (or voice resource's channel) a command names.</summary>
        internal Dictionary<string, object> ChannelValues(Client client, VPacket vp)
        {
            Resource resource = Resource<Resource>(client, vp);
            Channel channel = resource as Channel ?? ((resource is VoiceChannel) ? ((VoiceChannel)resource).Channel : null);
            if (channel == null)
            {
                throw new ElementsException(vp.PacketType + " needs a channel.");
            }
            return channel.Values;
        }

        private void Listen(Resource listener, Resource talker)
        {
            lock (listener)
            {
                List<Resource> list = ListenList(listener);
                if (!list.Contains(talker))
                {
                    list.Add(talker);
                }
            }
        }

        private void ChangePortStateLater(string deviceName, PortState portState)
        {
            ThreadPool.QueueUserWorkItem(delegate (object state)
            {
                try
                {
                    ChangePortState(deviceName, portState);
                }
                catch (Exception exp)
                {
                    Write("PortStateChange could not be delivered: {0}", exp.Message);
                }
            });
        }

        private delegate List<string> ListOf(Client client);

        /// <summary>RegisterX / UnregisterX in their three forms: all ("*"), one, several.</summary>
        private void RegisterList(string name, ListOf listOf)
        {
            foreach (string verb in new string[] { "Register", "Unregister" })
            {
                bool add = verb == "Register";
                foreach (string form in new string[] { "", ".string", ".string[]" })
                {
                    string suffix = name + form;
                    On("TelephonyServer." + verb + suffix + ".Invoke", delegate (Client client, VPacket vp)
                    {
                        string[] values = form == "" ? new string[] { "*" } : form == ".string" ? new string[] { vp.ReadNullableString() } : (string[])vp.Deserialize();
                        List<string> list = listOf(client);
                        lock (list)
                        {
                            foreach (string value in values)
                            {
                                list.Remove(value);
                                if (add)
                                {
                                    list.Add(value);
                                }
                            }
                        }
                        Write("{0} {1}ed {2} {3}.", client.Username, verb.ToLower(), name, String.Join(",", values));
                        return Reply(client.Guid, "TelephonyClient." + verb + suffix + ".Reply", null);
                    });
                }
            }
        }

        private TerminationCode GetDigits(VoiceChannel voice, int maximumDigits, int maximumTime, string terminationDigits, int interDigitTime, bool clearDigitBuffer, out string digits)
        {
            Channel channel = voice.Channel;
            object source = channel != null ? (object)channel : voice;
            DateTime end = DateTime.UtcNow.AddSeconds(maximumTime);
            DateTime interDigitEnd = DateTime.MaxValue;
            digits = "";
            lock (source)
            {
                if (clearDigitBuffer)
                {
                    SetPending(voice, "");
                }
                while (true)
                {
                    string pending = Pending(voice);
                    while (pending.Length > 0)
                    {
                        char digit = pending[0];
                        pending = pending.Substring(1);
                        SetPending(voice, pending);
                        digits += digit;
                        interDigitEnd = interDigitTime > 0 ? DateTime.UtcNow.AddSeconds(interDigitTime) : DateTime.MaxValue;
                        if (terminationDigits.IndexOf(digit) >= 0 || terminationDigits.Contains("@"))
                        {
                            return TerminationCode.Digit;
                        }
                        if (maximumDigits > 0 && digits.Length >= maximumDigits)
                        {
                            return TerminationCode.MaximumDTMF;
                        }
                    }
                    if (channel != null && !channel.Connected)
                    {
                        return TerminationCode.Hangup;
                    }
                    DateTime now = DateTime.UtcNow;
                    if (now >= end)
                    {
                        return TerminationCode.MaximumTime;
                    }
                    if (now >= interDigitEnd)
                    {
                        return TerminationCode.MaximumInterDigitTime;
                    }
                    DateTime wake = end < interDigitEnd ? end : interDigitEnd;
                    Monitor.Wait(source, wake - now);
                }
            }
        }

        private static string Pending(VoiceChannel voice)
        {
            return voice.Channel != null ? voice.Channel.Digits : voice.Digits;
        }

        private static void SetPending(VoiceChannel voice, string digits)
        {
            if (voice.Channel != null)
            {
                voice.Channel.Digits = digits;
            }
            else
            {
                voice.Digits = digits;
            }
        }
    }
}
