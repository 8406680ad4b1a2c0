/*
 * Defines event argument types for server connection, new calls, session statistics, SIP requests,
 * port state, disconnects, dialing and queue levels. Most store constructor values and expose them
 * read-only. Two carry a flag the handler can change: ConnectionLostEventArgs.Reconnect, which
 * starts true, and NewCallEventArgs.Cancel, which starts false. The queue argument types start
 * empty, and this assembly fills them through internal setters.
 */
using System;

using VoiceElements.Interface;
using VoiceElements.Common;

namespace VoiceElements.Client
{
  #region EventHandler Definitions
	public class ConnectionRestoredEventArgs : EventArgs
	{
		private TelephonyServer m_TelephonyServer;
		public TelephonyServer TelephonyServer { get { return m_TelephonyServer; } }

		public ConnectionRestoredEventArgs(TelephonyServer telephonyServer)
		{
			m_TelephonyServer = telephonyServer;
		}
	}

	public class ConnectionLostEventArgs : EventArgs
	{
		private TelephonyServer m_TelephonyServer;
		public TelephonyServer TelephonyServer { get { return m_TelephonyServer; } }

		private bool m_Reconnect;
		/// <summary>
		/// Starts true, so if no handler changes it, the argument asks for a reconnect.
		/// </summary>
		public bool Reconnect { get { return m_Reconnect; } set { m_Reconnect = value; } }

		public ConnectionLostEventArgs(TelephonyServer telephonyServer)
		{
			m_TelephonyServer = telephonyServer;
			m_Reconnect = true;
		}
	}

  public class NewCallEventArgs : EventArgs
  {
    private ChannelResource m_ChannelResource;
    public ChannelResource ChannelResource { get { return m_ChannelResource; } }

    private bool m_Cancel;
    /// <summary>
    /// Starts false, and the handler sets it to true to ask for the new call to be cancelled.
    /// </summary>
    public bool Cancel { get { return m_Cancel; } set { m_Cancel = value; } }

    public NewCallEventArgs(ChannelResource channelResource)
    {
      m_ChannelResource = channelResource;
    }
  }
  
	public class SessionStatsEventArgs : EventArgs
	{
    /// <summary>
    /// Holds the array reference passed in, not a copy, so changes to that array show through Data.
    /// </summary>
    private byte[] m_Data;
    public byte[] Data { get { return m_Data; } }

    public SessionStatsEventArgs(byte[] data)
		{
      m_Data = data;
		}
	}

  //---------------------------FOR Sip Events
	public class MessageRequestEventArgs: EventArgs
	{
    /// <summary>
    /// All seven values are public and settable, and the constructor assigns them through the
    /// properties, so null or empty values pass through unchecked.
    /// </summary>
    private string m_RequestId;
    private string m_SessionId;
    private string m_DialogId;
    private string m_SipMethod;
    private string m_RequestLine;
    private string[] m_Headers;
    private string[] m_Sdp;

		public string RequestId { get { return m_RequestId; } set { m_RequestId = value; } }
		public string SessionId { get { return m_SessionId; } set { m_SessionId = value; } }
		public string DialogId { get { return m_DialogId; } set { m_DialogId = value; } }
		public string SipMethod { get { return m_SipMethod; } set { m_SipMethod = value; } }
		public string RequestLine { get { return m_RequestLine; } set { m_RequestLine = value; } }
		public string[] Headers { get { return m_Headers; } set { m_Headers = value; } }
		/// <summary>
		/// Both Headers and Sdp hold the caller's arrays as given, with no copy.
		/// </summary>
		public string[] Sdp { get { return m_Sdp;} set { m_Sdp = value; } }

		public MessageRequestEventArgs(string requestId, string sessionId, string dialogId, string sipMethod, string requestLine, string[] headers, string[] sdp)
		{
			RequestId = requestId;
			SessionId = sessionId;
			DialogId = dialogId;
			SipMethod = sipMethod;
			RequestLine = requestLine;
			Headers = headers;
			Sdp = sdp;
		}
	}

	//---------------------------FOR RESOURCES-------------------------------
	public class PortStateChangeEventArgs : EventArgs
	{
		private int m_PortIndexer;
		public int PortIndexer { get { return m_PortIndexer; } }

		private string m_DeviceName;
		public string DeviceName { get { return m_DeviceName; } }

		private PortState m_PortState;
		public PortState PortState { get { return m_PortState; } }

		/// <summary>
		/// The constructor is internal, so only this assembly creates these, and handlers can only
		/// read the port index, device name and state.
		/// </summary>
		internal PortStateChangeEventArgs(int portIndexer, string deviceName, PortState portState)
		{
			m_PortIndexer = portIndexer;
			m_DeviceName = deviceName;
			m_PortState = portState;
		}
	}

	//---------------------------FOR PORTS-------------------------------
  public class DisconnectedEventArgs : EventArgs
  {
    /// <summary>
    /// Carries no data, and the event itself is the signal.
    /// </summary>
    public DisconnectedEventArgs()
    {
    }
  }

  public class DialCompleteEventArgs : EventArgs
  {
    private DialResult m_DialResult;
    public DialResult DialResult { get { return m_DialResult; } }

    /// <summary>
    /// Leaves DialResult at the default value of its type, so a handler cannot tell that from a
    /// real result of that value.
    /// </summary>
    public DialCompleteEventArgs()
    {
    }

    public DialCompleteEventArgs(DialResult dialResult)
    {
      m_DialResult = dialResult;
    }
  }

	//---------------------------FOR BUFFERING-------------------------------
	public class QueueLowEventArgs : EventArgs
	{
		private TelephonyServer m_TelephonyServer;
		/// <summary>
		/// The setter is internal, so this assembly fills the server and count after the object is
		/// built.
		/// </summary>
		public TelephonyServer TelephonyServer { get { return m_TelephonyServer; } internal set { m_TelephonyServer = value; } }

		private int m_QueueCount;
		public int QueueCount { get { return m_QueueCount; } internal set { m_QueueCount = value; } }

		public QueueLowEventArgs()
		{
		}
	}

	public class QueueHighEventArgs : EventArgs
	{
		private TelephonyServer m_TelephonyServer;
		public TelephonyServer TelephonyServer { get { return m_TelephonyServer; } internal set { m_TelephonyServer = value; } }

		private int m_QueueCount;
		/// <summary>
		/// Like QueueLowEventArgs, the count starts at 0 until this assembly sets it.
		/// </summary>
		public int QueueCount { get { return m_QueueCount; } internal set { m_QueueCount = value; } }

		public QueueHighEventArgs()
		{
		}
	}
  #endregion

}
