// A plain stand-in for the Voice Elements telephony server, the host program that drives telephony boards and
// SIP and that these machines lack.  It does no telephony: it keeps real bookkeeping of its channels, resources
// and clients, answers every command packet that the client library sends with a reply computed from the request
// and its own state, and raises the events that the far end would cause through public methods (which its
// console also accepts as typed commands).  It speaks the library's own VPacket over the IpcElements framing.
using System;
using System.Collections.Generic;
using System.Threading;

using IpcElements;
using VoiceElements.Common;
using VoiceElements.Interface;

namespace VoiceElements.StandIn
{
    /// <summary>A client connected to the stand-in: its session, its TelephonyServer's id and the state it set.</summary>
    public class Client
    {
        public Session Session;
        public Guid Guid;
        public string Username;
        public CacheMode CacheMode = CacheMode.DataOnly;
        public string CacheName;
        public bool AutoAssignVoiceResources = true;
        public bool SingleClientMode;
        public int PingTimeoutInterval = 30000;
        public Dictionary<string, int> CommandLevels = new Dictionary<string, int>();
        public List<string> Dnis = new List<string>();
        public List<string> WebRtcUrls = new List<string>();
    }

    /// <summary>Anything the stand-in hands out: channels, voice and fax resources, conferences.</summary>
    public class Resource
    {
        public TelephonyLinkInfo Info;
        public string Kind;
        public string DeviceName;
        public int Port;
        public Client Owner;
        public Guid Guid { get { return Info.Guid; } }
    }

    public partial class StandInServer : IDisposable
    {
        public static readonly Version ServerVersion = new Version(8, 5, 2, 0);

        private delegate VPacket Handler(Client client, VPacket request);

        private ServerConnection m_ServerConnection;
        private string m_Username;
        private string m_Password;
        private Dictionary<string, Handler> m_Handlers = new Dictionary<string, Handler>();
        private SortedDictionary<string, KeyValuePair<string, Action<string[]>>> m_Commands = new SortedDictionary<string, KeyValuePair<string, Action<string[]>>>();
        private List<Client> m_Clients = new List<Client>();
        private Dictionary<Guid, Resource> m_Resources = new Dictionary<Guid, Resource>();
        private object m_SyncVar = new object();

        /// <summary>Each line the stand-in logs (also written to the console by the program).</summary>
        public event Action<string> Logged;

        public StandInServer(int port, string username, string password)
        {
            m_Username = username;
            m_Password = password;
            m_ServerConnection = new ServerConnection(port, Session_Connecting);
            RegisterCoreHandlers();
            RegisterCallHandlers();
            RegisterSessionHandlers();
            RegisterFileHandlers();
        }

        /// <summary>Conferences, fax, SIP and WebRTC channel control, SIP messages and session statistics (Sessions.cs).</summary>
        partial void RegisterSessionHandlers();

        /// <summary>Server facts and settings, server-side file work, conversions and speech (Files.cs).</summary>
        partial void RegisterFileHandlers();

        public int Port { get { return m_ServerConnection.Port; } }
        public string Url { get { return "tcp://127.0.0.1:" + Port; } }

        public Client[] Clients
        {
            get
            {
                lock (m_SyncVar)
                {
                    return m_Clients.ToArray();
                }
            }
        }

        /// <summary>Closes every client connection, as a restart of the server would.</summary>
        public void DropConnections()
        {
            Write("Dropping all connections.");
            m_ServerConnection.DropConnections();
        }

        public void Dispose()
        {
            m_ServerConnection.Dispose();
        }

        internal void Write(string format, params object[] args)
        {
            Action<string> logged = Logged;
            if (logged != null)
            {
                logged(args.Length == 0 ? format : String.Format(format, args));
            }
        }

        private void On(string packetType, Handler handler)
        {
            m_Handlers[packetType] = handler;
        }

        /// <summary>A console command for the far end: its name, the arguments it takes and what it does.</summary>
        private void Command(string name, string arguments, Action<string[]> action)
        {
            m_Commands[name] = new KeyValuePair<string, Action<string[]>>(arguments, action);
        }

        /// <summary>Runs a typed console command, such as "call 5551234 5559876" or "drop".</summary>
        public void RunCommand(string line)
        {
            string[] words = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            KeyValuePair<string, Action<string[]>> command;
            if (words.Length == 0 || !m_Commands.TryGetValue(words[0].ToLowerInvariant(), out command))
            {
                foreach (KeyValuePair<string, KeyValuePair<string, Action<string[]>>> known in m_Commands)
                {
                    Write("  {0} {1}", known.Key, known.Value.Key);
                }
                return;
            }
            string[] arguments = new string[words.Length - 1];
            Array.Copy(words, 1, arguments, 0, arguments.Length);
            command.Value(arguments);
        }

        /// <summary>Builds a version 1 reply packet.</summary>
        internal static VPacket Reply(Guid guid, string packetType, Action<VPacket> write)
        {
            VPacket vp = new VPacket(guid, 1024, packetType, 1);
            if (write != null)
            {
                write(vp);
            }
            vp.DoneWriting();
            return vp;
        }

        /// <summary>Sends an event packet to a client and returns its reply.</summary>
        internal VPacket SendEvent(Client client, Guid guid, string packetType, Action<VPacket> write)
        {
            VPacket vp = Reply(guid, packetType, write);
            MRaw mraw = new MRaw();
            mraw.RawPacket = vp.Buffer;
            Write("-> {0} {1}", client.Username, packetType);
            return VPacket.FromByteArray(((MRaw)client.Session.SendMessage(mraw)).RawPacket);
        }

        private void Session_Connecting(Session session, byte[] connectPacket)
        {
            VPacket vp = VPacket.FromByteArray(connectPacket);
            TelephonyLinkInfo info = (TelephonyLinkInfo)vp.Deserialize();
            vp.DoneReading();
            TelephonyLinkSecureInfo secureInfo = info as TelephonyLinkSecureInfo;
            if (secureInfo == null)
            {
                // A resource's own link (ClientObject.UseIpcElements false): it must name a resource handed out.
                Resource(info.Guid);
                session.MessageReceived = Session_MessageReceived;
                return;
            }
            if (secureInfo.TypeName == "PingPrimaryProtocol")
            {
                throw new ElementsException("PingPrimaryProtocolOk");
            }
            if (secureInfo.Username != m_Username || secureInfo.Password != m_Password)
            {
                Write("Refused login of {0}.", secureInfo.Username);
                throw new AuthorizationException("Login refused: wrong username or password for " + secureInfo.Username + ".");
            }
            Client client = new Client();
            client.Session = session;
            client.Guid = secureInfo.Guid;
            client.Username = secureInfo.Username;
            session.UserData = client;
            session.MessageReceived = Session_MessageReceived;
            session.Closed += delegate (object sender, EventArgs e)
            {
                lock (m_SyncVar)
                {
                    m_Clients.Remove(client);
                }
                Write("Client {0} disconnected.", client.Username);
            };
            lock (m_SyncVar)
            {
                m_Clients.Add(client);
            }
            Write("Client {0} connected.", client.Username);
        }

        private MRaw Session_MessageReceived(Session session, MRaw message)
        {
            Client client = session.UserData as Client;
            VPacket request = VPacket.FromByteArray(message.RawPacket);
            MRaw reply = new MRaw();
            reply.RawPacket = Execute(client, request).Buffer;
            return reply;
        }

        private VPacket Execute(Client client, VPacket request)
        {
            Handler handler;
            if (!m_Handlers.TryGetValue(request.PacketType, out handler))
            {
                throw new ElementsException("The telephony server does not know the command " + request.PacketType + ".");
            }
            if (client == null)
            {
                throw new ElementsException("Commands go through the TelephonyServer's link, not a resource's: " + request.PacketType + ".");
            }
            return handler(client, request);
        }

        /// <summary>The resource with this id, which the client adopts (after a reconnect its new session owns it).</summary>
        internal Resource Resource(Guid guid)
        {
            lock (m_SyncVar)
            {
                Resource resource;
                if (!m_Resources.TryGetValue(guid, out resource))
                {
                    throw new ElementsException("The telephony server holds no object " + guid + ".");
                }
                return resource;
            }
        }

        internal T Resource<T>(Client client, VPacket request) where T : Resource
        {
            T resource = Resource(request.Guid) as T;
            if (resource == null)
            {
                throw new ElementsException(request.PacketType + " does not apply to this object.");
            }
            resource.Owner = client;
            return resource;
        }

        internal void Add(Resource resource)
        {
            lock (m_SyncVar)
            {
                m_Resources[resource.Guid] = resource;
            }
        }

        internal TelephonyLinkInfo NewInfo(string typeName)
        {
            return new TelephonyLinkInfo(typeName, Url, Guid.NewGuid());
        }

        private void RegisterCoreHandlers()
        {
            Command("drop", "", delegate (string[] a) { DropConnections(); });
            On("TelephonyServer.VersionExchange.Invoke", delegate (Client client, VPacket vp)
            {
                Version clientVersion = (Version)vp.Deserialize();
                client.CommandLevels = (Dictionary<string, int>)vp.Deserialize();
                vp.DoneReading();
                Write("Client {0} has version {1}.", client.Username, clientVersion);
                Dictionary<string, int> serverLevels = new Dictionary<string, int>();
                serverLevels.Add("ChannelResource.Properties.Invoke", 2);
                serverLevels.Add("FaxResource.Properties.Invoke", 2);
                return Reply(client.Guid, "TelephonyClient.VersionExchange.Reply", delegate (VPacket r)
                {
                    r.Serialize(ServerVersion);
                    r.Serialize(serverLevels);
                });
            });
            On("TelephonyServer.Ping.Invoke", delegate (Client client, VPacket vp)
            {
                return Reply(client.Guid, "TelephonyClient.Ping.Reply", null);
            });
            On("ClientObject.Dispose.Invoke", delegate (Client client, VPacket vp)
            {
                Release(Resource(vp.Guid));
                return Reply(vp.Guid, "ClientObject.Dispose.Reply", null);
            });
            On("TelephonyServer.Async.Invoke", delegate (Client client, VPacket vp)
            {
                int uniqueId = vp.BinaryReader.ReadInt32();
                byte[] command = (byte[])vp.Deserialize();
                vp.DoneReading();
                Thread thread = new Thread(delegate ()
                {
                    Exception exception = null;
                    byte[] result = null;
                    try
                    {
                        result = Execute(client, VPacket.FromByteArray(command)).Buffer;
                    }
                    catch (Exception exp)
                    {
                        exception = exp;
                    }
                    try
                    {
                        SendEvent(client, client.Guid, "TelephonyClient.AsyncComplete.Event", delegate (VPacket r)
                        {
                            r.BinaryWriter.Write(uniqueId);
                            r.Serialize(exception);
                            r.Serialize(result);
                        });
                    }
                    catch (Exception exp)
                    {
                        Write("AsyncComplete could not be delivered: {0}", exp.Message);
                    }
                });
                thread.IsBackground = true;
                thread.Start();
                return Reply(client.Guid, "TelephonyClient.Async.Reply", null);
            });
        }
    }
}
