// IpcElements: a small working replacement of the IpcElements transport library that the Voice Elements
// client was built on (outside code that no package registry serves).  It is written from what its callers
// use: a ClientConnection that connects with a connect packet, a Session that sends MRaw messages and gets
// their replies, and the listening side (ServerConnection) for the stand-in telephony server.
// TCP, length-prefixed frames; requests go both ways at once and are matched to replies by id; an exception
// thrown by the far handler is rethrown at the caller as the same type with the same message.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace IpcElements
{
    public class MRaw
    {
        public byte[] RawPacket { get; set; }
    }

    /// <summary>Handles a message the far side sent; returns the reply.</summary>
    public delegate MRaw MessageHandler(Session session, MRaw message);

    /// <summary>Called by the listening side with a new session and its connect packet; throws to refuse it.</summary>
    public delegate void ConnectHandler(Session session, byte[] connectPacket);

    public class Session
    {
        internal const byte Connect = 1, Accept = 2, Refuse = 3, Request = 4, Reply = 5, Fault = 6;

        private class Pending
        {
            public ManualResetEvent Done = new ManualResetEvent(false);
            public byte[] Payload;
            public Exception Exception;
        }

        private TcpClient m_TcpClient;
        private Stream m_Stream;
        private object m_WriteLock = new object();
        private Dictionary<int, Pending> m_Pending = new Dictionary<int, Pending>();
        private int m_NextId;
        private bool m_Closed;

        public object UserData { get; set; }
        public MessageHandler MessageReceived { get; set; }
        public event EventHandler Closed;

        internal Session(TcpClient tcpClient)
        {
            m_TcpClient = tcpClient;
            m_TcpClient.NoDelay = true;
            m_Stream = tcpClient.GetStream();
        }

        internal void Start()
        {
            Thread thread = new Thread(ReadLoop);
            thread.Name = "IpcElements.Session";
            thread.IsBackground = true;
            thread.Start();
        }

        public object SendMessage(MRaw message)
        {
            Pending pending = new Pending();
            int id;
            lock (m_Pending)
            {
                if (m_Closed)
                {
                    throw new IOException("IpcElements: the session is closed.");
                }
                id = ++m_NextId;
                m_Pending.Add(id, pending);
            }
            try
            {
                WriteFrame(Request, id, message.RawPacket);
            }
            catch (Exception exp)
            {
                Close();
                throw new IOException("IpcElements: the message could not be sent.", exp);
            }
            pending.Done.WaitOne();
            if (pending.Exception != null)
            {
                throw pending.Exception;
            }
            MRaw reply = new MRaw();
            reply.RawPacket = pending.Payload;
            return reply;
        }

        public void Close()
        {
            List<Pending> failed;
            lock (m_Pending)
            {
                if (m_Closed)
                {
                    return;
                }
                m_Closed = true;
                failed = new List<Pending>(m_Pending.Values);
                m_Pending.Clear();
            }
            try
            {
                m_TcpClient.Close();
            }
            catch
            {
            }
            foreach (Pending pending in failed)
            {
                pending.Exception = new IOException("IpcElements: the session was closed before the reply arrived.");
                pending.Done.Set();
            }
            EventHandler closed = Closed;
            if (closed != null)
            {
                closed(this, EventArgs.Empty);
            }
        }

        private void ReadLoop()
        {
            try
            {
                while (true)
                {
                    byte kind;
                    int id;
                    byte[] payload = ReadFrame(m_Stream, out kind, out id);
                    if (kind == Request)
                    {
                        Thread thread = new Thread(delegate () { Handle(id, payload); });
                        thread.Name = "IpcElements.Request";
                        thread.IsBackground = true;
                        thread.Start();
                        continue;
                    }
                    Pending pending;
                    lock (m_Pending)
                    {
                        if (!m_Pending.TryGetValue(id, out pending))
                        {
                            continue;
                        }
                        m_Pending.Remove(id);
                    }
                    if (kind == Fault)
                    {
                        pending.Exception = ToException(payload);
                    }
                    pending.Payload = payload;
                    pending.Done.Set();
                }
            }
            catch (Exception)
            {
                Close();
            }
        }

        private void Handle(int id, byte[] payload)
        {
            byte kind = Reply;
            byte[] reply;
            try
            {
                MessageHandler handler = MessageReceived;
                if (handler == null)
                {
                    throw new InvalidOperationException("IpcElements: no handler for messages on this session.");
                }
                MRaw message = new MRaw();
                message.RawPacket = payload;
                MRaw answer = handler(this, message);
                reply = (answer == null || answer.RawPacket == null) ? new byte[0] : answer.RawPacket;
            }
            catch (Exception exp)
            {
                kind = Fault;
                reply = FromException(exp);
            }
            try
            {
                WriteFrame(kind, id, reply);
            }
            catch (Exception)
            {
                Close();
            }
        }

        internal void WriteFrame(byte kind, int id, byte[] payload)
        {
            WriteFrame(m_Stream, m_WriteLock, kind, id, payload);
        }

        internal static void WriteFrame(Stream stream, object writeLock, byte kind, int id, byte[] payload)
        {
            byte[] frame = new byte[9 + payload.Length];
            BitConverter.GetBytes(5 + payload.Length).CopyTo(frame, 0);
            frame[4] = kind;
            BitConverter.GetBytes(id).CopyTo(frame, 5);
            payload.CopyTo(frame, 9);
            lock (writeLock)
            {
                stream.Write(frame, 0, frame.Length);
                stream.Flush();
            }
        }

        internal static byte[] ReadFrame(Stream stream, out byte kind, out int id)
        {
            byte[] header = new byte[9];
            stream.ReadExactly(header, 0, 9);
            int length = BitConverter.ToInt32(header, 0);
            kind = header[4];
            id = BitConverter.ToInt32(header, 5);
            byte[] payload = new byte[length - 5];
            stream.ReadExactly(payload, 0, payload.Length);
            return payload;
        }

        internal static byte[] FromException(Exception exp)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms);
            bw.Write(exp.GetType().AssemblyQualifiedName);
            bw.Write(exp.Message);
            bw.Flush();
            return ms.ToArray();
        }

        internal static Exception ToException(byte[] payload)
        {
            BinaryReader br = new BinaryReader(new MemoryStream(payload));
            string typeName = br.ReadString();
            string message = br.ReadString();
            try
            {
                Type type = Type.GetType(typeName);
                if (type != null && typeof(Exception).IsAssignableFrom(type))
                {
                    return (Exception)Activator.CreateInstance(type, message);
                }
            }
            catch
            {
            }
            return new Exception(message);
        }
    }

    /// <summary>
    /// The client side: connects to tcp://HOST:PORT with a connect packet that the server accepts or refuses.
    /// </summary>
    public class ClientConnection : IDisposable
    {
        private string m_Url;
        private Session m_Session;
        private ManualResetEvent m_KillThreadsEvent = new ManualResetEvent(false);

        public ClientConnection(string applicationName, string url, bool flag)
        {
            m_Url = url;
        }

        public Session Session { get { return m_Session; } }
        public ManualResetEvent KillThreadsEvent { get { return m_KillThreadsEvent; } }

        public void Connect(byte[] connectPacket)
        {
            Uri uri = new Uri(m_Url);
            TcpClient tcpClient = new TcpClient();
            byte kind;
            byte[] payload;
            try
            {
                tcpClient.Connect(uri.Host, uri.Port);
                Stream stream = tcpClient.GetStream();
                Session.WriteFrame(stream, stream, Session.Connect, 0, connectPacket);
                int id;
                payload = Session.ReadFrame(stream, out kind, out id);
            }
            catch (Exception exp)
            {
                tcpClient.Close();
                throw new Exception("IpcElements: cannot connect to " + m_Url + ". " + exp.Message, exp);
            }
            if (kind != Session.Accept)
            {
                tcpClient.Close();
                Exception refusal = Session.ToException(payload);
                throw new Exception("IpcElements: the connection to " + m_Url + " was refused.",
                    new Exception("The server refused the connection: " + refusal.Message, refusal));
            }
            m_Session = new Session(tcpClient);
            m_Session.Start();
        }

        public void Dispose()
        {
            m_KillThreadsEvent.Set();
            if (m_Session != null)
            {
                m_Session.Close();
            }
        }
    }

    /// <summary>
    /// The listening side, on the loopback address: each accepted connection becomes a Session.
    /// </summary>
    public class ServerConnection : IDisposable
    {
        private TcpListener m_Listener;
        private List<Session> m_Sessions = new List<Session>();
        private ConnectHandler m_Connecting;

        public ServerConnection(int port, ConnectHandler connecting)
        {
            m_Connecting = connecting;
            m_Listener = new TcpListener(IPAddress.Loopback, port);
            m_Listener.Start();
            Thread thread = new Thread(AcceptLoop);
            thread.Name = "IpcElements.Accept";
            thread.IsBackground = true;
            thread.Start();
        }

        public int Port { get { return ((IPEndPoint)m_Listener.LocalEndpoint).Port; } }

        public Session[] Sessions
        {
            get
            {
                lock (m_Sessions)
                {
                    return m_Sessions.ToArray();
                }
            }
        }

        public void DropConnections()
        {
            foreach (Session session in Sessions)
            {
                session.Close();
            }
        }

        public void Dispose()
        {
            m_Listener.Stop();
            DropConnections();
        }

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    TcpClient tcpClient = m_Listener.AcceptTcpClient();
                    Thread thread = new Thread(delegate () { Open(tcpClient); });
                    thread.IsBackground = true;
                    thread.Start();
                }
            }
            catch (Exception)
            {
                // listener stopped
            }
        }

        private void Open(TcpClient tcpClient)
        {
            Session session = new Session(tcpClient);
            try
            {
                Stream stream = tcpClient.GetStream();
                byte kind;
                int id;
                byte[] connectPacket = Session.ReadFrame(stream, out kind, out id);
                try
                {
                    m_Connecting(session, connectPacket);
                }
                catch (Exception exp)
                {
                    session.WriteFrame(Session.Refuse, 0, Session.FromException(exp));
                    tcpClient.Close();
                    return;
                }
                lock (m_Sessions)
                {
                    m_Sessions.Add(session);
                }
                session.Closed += delegate (object sender, EventArgs e)
                {
                    lock (m_Sessions)
                    {
                        m_Sessions.Remove(session);
                    }
                };
                session.WriteFrame(Session.Accept, 0, new byte[0]);
                session.Start();
            }
            catch (Exception)
            {
                session.Close();
            }
        }
    }
}
