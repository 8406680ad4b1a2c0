/*
 * Keeps the connection state that every client-side telephony object shares. Connect builds either
 * an IpcElements session or a per-object TelephonyLink, wires the events, marks the object
 * connected and sets m_ConnectionEvent, which WaitForConnection blocks on. When the session or
 * link closes, LinkDown clears that state, cancels pending waits and hands the object to a new
 * DisconnectedTelephonyLink. Packets from the server reach the virtual ProcessCommand through the
 * session's static handler or through the link's WeakClientObject. Dispose asks the server to
 * release a resource before closing its own connection.
 */
using System;
using System.Threading;

using VoiceElements.Common;
using VoiceElements.Interface;

namespace VoiceElements.Client
{
    /// <summary>
    /// The base of every object that stands for something on the telephony server: the TelephonyServer itself
    /// (which owns the connection) and the resources it hands out (which share it).
    /// </summary>
    public abstract class ClientObject
    {
        /// <summary>
        /// True: one IpcElements session per TelephonyServer carries everything.  False: each object has a TelephonyLink of its own.
        /// </summary>
        internal static bool UseIpcElements = true;

        /// <summary>
        /// How long WaitForConnection waits for a server that cannot be reached.
        /// </summary>
        internal static TimeSpan ConnectionTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Session_Closed compares the closing session with this one, so a Closed event from a
        /// replaced session is ignored.
        /// </summary>
        internal IpcElements.Session m_Session;
        private IpcElements.ClientConnection m_ClientConnection;
        private TelephonyServer m_TelephonyServer;
        private TelephonyLinkInfo m_TelephonyLinkInfo;
        private TelephonyLink m_TelephonyLink;
        /// <summary>
        /// The static session handlers reach this object only through this wrapper's Target, and
        /// they treat a null Target as released.
        /// </summary>
        private WeakClientObject m_WeakClientObject;
        private Log m_Log;
        private bool m_IsDisposed;
        private bool m_IsConnected;
        /// <summary>
        /// This flag tells a first connect from a reconnect, so PerformConnectionRestored runs only
        /// on reconnects.
        /// </summary>
        private bool m_WasConnected;
        private Exception m_LastConnectionException;
        /// <summary>
        /// The event is set on a successful connect or on a refusal, and reset by LinkDown.
        /// LinkDown also uses it as its lock.
        /// </summary>
        private ManualResetEvent m_ConnectionEvent = new ManualResetEvent(false);

        protected ClientObject()
        {
            // On a TelephonyServer this field points to the object itself. This constructor leaves
            // Log and TelephonyLinkInfo unset.
            m_TelephonyServer = this as TelephonyServer;
            m_WeakClientObject = ConstructWeakClientObject();
        }

        protected ClientObject(TelephonyServer telephonyServer, TelephonyLinkInfo telephonyLinkInfo)
        {
            m_TelephonyServer = telephonyServer;
            m_TelephonyLinkInfo = telephonyLinkInfo;
            m_Log = telephonyServer.Log;
            // ConstructWeakClientObject is abstract and runs from the base constructor, before the
            // derived constructor's body, so an override cannot rely on derived fields.
            m_WeakClientObject = ConstructWeakClientObject();
            if (UseIpcElements)
            {
                // Resources share the session of their TelephonyServer.
                m_IsConnected = true;
                m_ConnectionEvent.Set();
            }
            else
            {
                // Without IpcElements the resource starts unconnected, in the same state that
                // LinkDown leaves a lost link in.
                new DisconnectedTelephonyLink(this);
            }
        }

        public virtual TelephonyLinkInfo TelephonyLinkInfo { get { return m_TelephonyLinkInfo; } }
        protected TelephonyLink TelephonyLink { get { return m_TelephonyLink; } }
        internal TelephonyServer TelephonyServer { get { return m_TelephonyServer; } }
        protected Log Log { get { return m_Log; } set { m_Log = value; } }
        internal bool IsDisposed { get { return m_IsDisposed; } }
        protected Exception LastConnectionException { get { return m_LastConnectionException; } }
        internal WeakClientObject WeakClientObject { get { return m_WeakClientObject; } }

        internal abstract TelephonyLink ConstructLink();

        internal virtual IpcElements.ClientConnection ConstructClientConnection()
        {
            return null;
        }

        internal abstract WeakClientObject ConstructWeakClientObject();

        internal virtual void WireEvents()
        {
            if (m_TelephonyLink != null)
            {
                // Commands from the link go to the WeakClientObject rather than to this object,
                // while Closed comes straight here and leads to LinkDown.
                m_TelephonyLink.OnExecuteClientCommand += m_WeakClientObject.TelephonyLink_OnExecuteClientCommand;
                m_TelephonyLink.Closed += TelephonyLink_Closed;
            }
        }

        internal virtual void UnwireEvents()
        {
            if (m_TelephonyLink != null)
            {
                m_TelephonyLink.OnExecuteClientCommand -= m_WeakClientObject.TelephonyLink_OnExecuteClientCommand;
                m_TelephonyLink.Closed -= TelephonyLink_Closed;
            }
        }

        public bool IsClientConnected()
        {
            return m_IsConnected && !m_IsDisposed;
        }

        /// <summary>
        /// Called by the main loop until it succeeds: makes the session (or the link), wires the events and,
        /// for a TelephonyServer, exchanges versions and restores its state after a reconnect.
        /// </summary>
        internal bool Connect()
        {
            if (m_IsDisposed)
            {
                // A disposed object reports success so the caller stops retrying.
                return true;
            }
            try
            {
                if (UseIpcElements)
                {
                    m_ClientConnection = ConstructClientConnection();
                    // m_Session must already be set once ConstructClientConnection returns, or
                    // this line throws and the connect fails.
                    m_Session.MessageReceived = Session_MessageReceived;
                    m_Session.Closed += Session_Closed;
                }
                else
                {
                    m_TelephonyLink = ConstructLink();
                }
                WireEvents();
                TelephonyServer telephonyServer = this as TelephonyServer;
                if (telephonyServer != null)
                {
                    // The version exchange runs before m_IsConnected is set, so WaitForConnection
                    // callers wait until it succeeds, and a failure lands in the catch below.
                    telephonyServer.VersionExchange();
                }
                m_LastConnectionException = null;
                m_IsConnected = true;
                m_ConnectionEvent.Set();
                if (telephonyServer != null && m_WasConnected)
                {
                    telephonyServer.PerformConnectionRestored();
                }
                m_WasConnected = true;
                return true;
            }
            catch (Exception exp)
            {
                // The innermost exception is kept. Only an ElementsException sets the event; any
                // other failure leaves waiters blocked until the timeout or a later successful
                // Connect.
                m_LastConnectionException = exp.GetBaseException();
                Log.WriteException(exp, "ClientObject::Connect()");
                CloseConnection();
                if (m_LastConnectionException is ElementsException)
                {
                    // The server refused us: let WaitForConnection report it.
                    m_ConnectionEvent.Set();
                }
                return false;
            }
        }

        protected void WaitForConnection()
        {
            if (m_IsDisposed)
            {
                throw new ElementsException("The object was disposed.");
            }
            // If 30 seconds pass with no signal, the timeout message also carries the last
            // connection error, if there is one.
            if (!m_ConnectionEvent.WaitOne(ConnectionTimeout))
            {
                throw new ElementsException("Timed out waiting for the connection to the telephony server. " + (m_LastConnectionException == null ? "" : m_LastConnectionException.Message));
            }
            // The event was set but the object is not connected, which happens only on a refusal,
            // so the stored refusal is thrown.
            if (!m_IsConnected)
            {
                throw m_LastConnectionException;
            }
        }

        /// <summary>
        /// The connection failed: cancel what waits on it, tell the application and let the main loop reconnect.
        /// </summary>
        internal void LinkDown()
        {
            // The check and the clear happen under one lock, so when the session and link close
            // together only the first caller goes past this point.
            lock (m_ConnectionEvent)
            {
                if (!m_IsConnected || m_IsDisposed)
                {
                    return;
                }
                m_IsConnected = false;
                m_ConnectionEvent.Reset();
            }
            Log.Write("ClientObject::LinkDown()");
            CloseConnection();
            AsyncWait.CancelAll();
            TelephonyServer telephonyServer = this as TelephonyServer;
            // When PerformConnectionLost returns false, no DisconnectedTelephonyLink is created
            // here.
            if (telephonyServer != null && !telephonyServer.PerformConnectionLost())
            {
                return;
            }
            new DisconnectedTelephonyLink(this);
        }

        private void CloseConnection()
        {
            // Errors are logged and swallowed so that LinkDown, Connect's catch and Dispose all
            // carry on.
            try
            {
                UnwireEvents();
                if (m_Session != null)
                {
                    m_Session.Closed -= Session_Closed;
                }
                if (m_ClientConnection != null)
                {
                    m_ClientConnection.Dispose();
                }
                if (m_TelephonyLink != null)
                {
                    m_TelephonyLink.Dispose();
                }
            }
            catch (Exception exp)
            {
                Log.WriteException(exp, "ClientObject::CloseConnection()");
            }
        }

        private static IpcElements.MRaw Session_MessageReceived(IpcElements.Session session, IpcElements.MRaw message)
        {
            // The session keeps only the WeakClientObject as its UserData, and a released target
            // turns into an exception for the sender.
            ClientObject clientObject = (ClientObject)((WeakClientObject)session.UserData).Target;
            if (clientObject == null)
            {
                throw new ElementsException("The TelephonyServer of this session was released.");
            }
            IpcElements.MRaw reply = new IpcElements.MRaw();
            reply.RawPacket = clientObject.ExecuteClientCommand(message.RawPacket);
            return reply;
        }

        private static void Session_Closed(object sender, EventArgs e)
        {
            IpcElements.Session session = (IpcElements.Session)sender;
            TelephonyServer telephonyServer = ((WeakClientObject)session.UserData).Target as TelephonyServer;
            // Only a TelephonyServer's current session leads to LinkDown; the resources that share
            // it are not told here.
            if (telephonyServer != null && session.Equals(telephonyServer.m_Session))
            {
                telephonyServer.LinkDown();
            }
        }

        private void TelephonyLink_Closed(object sender, EventArgs e)
        {
            LinkDown();
        }

        internal bool PerformPing()
        {
            // Any failure, including a reply that does not parse as the expected type, is logged
            // and gives false instead of throwing.
            try
            {
                VPacket vp = new VPacket(TelephonyLinkInfo.Guid, 1024, "TelephonyServer.Ping.Invoke", 1);
                vp.DoneWriting();
                byte[] data = TelephonyServer.ExecuteCommandHelper(vp.Buffer, "ClientObject::PerformPing()", true, true);
                VPacket.FromByteArray(data, "TelephonyClient.Ping.Reply").DoneReading();
                return true;
            }
            catch (Exception exp)
            {
                Log.WriteException(exp, "ClientObject::PerformPing()");
                return false;
            }
        }

        internal byte[] ExecuteClientCommand(byte[] buffer)
        {
            // The base ProcessCommand throws, so a subclass must override it for every command it
            // can receive.
            VPacket reply = ProcessCommand(VPacket.FromByteArray(buffer));
            return reply.Buffer;
        }

        protected internal virtual VPacket ProcessCommand(VPacket command)
        {
            throw new ElementsException(String.Format("{0} does not handle the command {1}.", GetType().Name, command.PacketType));
        }

        public void Dispose()
        {
            if (!m_IsDisposed)
            {
                Dispose(true);
            }
        }

        protected internal virtual void Dispose(bool disposing)
        {
            if (m_IsDisposed)
            {
                return;
            }
            // A resource tells the server only while the server is still connected. A failure
            // there is logged, and disposal goes on.
            if (!(this is TelephonyServer) && m_TelephonyServer != null && m_TelephonyServer.IsClientConnected())
            {
                try
                {
                    // Tell the server to release its side of this object.
                    VPacket vp = new VPacket(m_TelephonyLinkInfo.Guid, 1024, "ClientObject.Dispose.Invoke", 1);
                    vp.DoneWriting();
                    VPacket.FromByteArray(m_TelephonyServer.ExecuteCommandHelper(vp.Buffer, "ClientObject::Dispose()"), "ClientObject.Dispose.Reply").DoneReading();
                }
                catch (Exception exp)
                {
                    Log.WriteException(exp, "ClientObject::Dispose()");
                }
            }
            // Both flags are set before CloseConnection, so a Closed event raised while closing
            // finds LinkDown returning early.
            m_IsDisposed = true;
            m_IsConnected = false;
            CloseConnection();
            // Resources drop their server and link info, while a TelephonyServer keeps its
            // reference to itself.
            if (!(this is TelephonyServer))
            {
                m_TelephonyServer = null;
                m_TelephonyLinkInfo = null;
            }
        }
    }
}
