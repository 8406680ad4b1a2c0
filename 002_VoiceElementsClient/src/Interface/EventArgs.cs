using System;

namespace VoiceElements.Interface
{
    /// <summary>
    /// A new call offered by the server.  The client sets OK when it took the event and Cancel when it refuses the call.
    /// </summary>
    [Serializable]
    public class NewCallEventArgs : EventArgs
    {
        private TelephonyLinkInfo m_TelephonyLinkInfo;
        private bool m_OK;
        private bool m_Cancel;

        public NewCallEventArgs(TelephonyLinkInfo telephonyLinkInfo)
        {
            m_TelephonyLinkInfo = telephonyLinkInfo;
        }

        public TelephonyLinkInfo TelephonyLinkInfo { get { return m_TelephonyLinkInfo; } }
        public bool OK { get { return m_OK; } set { m_OK = value; } }
        public bool Cancel { get { return m_Cancel; } set { m_Cancel = value; } }
    }

    [Serializable]
    public class DisconnectedEventArgs : EventArgs
    {
        private bool m_OK;

        public bool OK { get { return m_OK; } set { m_OK = value; } }
    }

    /// <summary>
    /// Fax status as reported by the fax device (ATFX_* parameters).
    /// </summary>
    [Serializable]
    public class FaxStatusEventArgs : EventArgs
    {
        public bool OK;
        public int Duration;
        public string RemoteCSID;
        public int ATFX_CODING, ATFX_PHDCMD, ATFX_PHDRPY, ATFX_WIDTH, ATFX_RESLN, ATFX_SCANLINES, ATFX_BADSCANLINES, ATFX_SPEED;
        public int ATFX_STATE, ATFX_TRCOUNT, ATFX_BSTAT, ATFX_RTNPAGES, ATFX_ESTAT, ATFX_PGXFER, ATFX_BADPAGE, ATFX_TERMMSK;
        public int ATFX_TFBADTAG, ATFX_TFPGBASE, ATFX_TFNOTAG, ATFX_ECM;
    }

    /// <summary>
    /// One piece of a file moved between the client and the server.  ServerToHost writes Buffer into the client's
    /// file at Offset; HostToServer reads up to MaximumBufferSize bytes of it from Offset into Buffer.
    /// </summary>
    [Serializable]
    public class StreamEventArgs : EventArgs
    {
        private StreamDirection m_StreamDirection;
        private string m_FileName;
        private long m_Offset;
        private int m_MaximumBufferSize;
        private bool m_ReplaceTarget;
        private byte[] m_Buffer;
        private bool m_OK;
        private DateTime m_ClientModifiedDate;

        public StreamEventArgs(StreamDirection streamDirection, string fileName, long offset, int maximumBufferSize, bool replaceTarget, byte[] buffer)
        {
            m_StreamDirection = streamDirection;
            m_FileName = fileName;
            m_Offset = offset;
            m_MaximumBufferSize = maximumBufferSize;
            m_ReplaceTarget = replaceTarget;
            m_Buffer = buffer;
        }

        public StreamDirection StreamDirection { get { return m_StreamDirection; } }
        public string FileName { get { return m_FileName; } }
        public long Offset { get { return m_Offset; } }
        public int MaximumBufferSize { get { return m_MaximumBufferSize; } }
        public bool ReplaceTarget { get { return m_ReplaceTarget; } }
        public byte[] Buffer { get { return m_Buffer; } set { m_Buffer = value; } }
        public bool OK { get { return m_OK; } set { m_OK = value; } }
        public DateTime ClientModifiedDate { get { return m_ClientModifiedDate; } set { m_ClientModifiedDate = value; } }
    }

    /// <summary>
    /// A packet received on a TelephonyLink; the handler replaces Buffer with the reply.
    /// </summary>
    public class BufferedEventArgs : EventArgs
    {
        private byte[] m_Buffer;

        public BufferedEventArgs(byte[] buffer)
        {
            m_Buffer = buffer;
        }

        public byte[] Buffer { get { return m_Buffer; } set { m_Buffer = value; } }
    }

    public delegate void BufferedEventHandler(BufferedEventArgs e);
}
