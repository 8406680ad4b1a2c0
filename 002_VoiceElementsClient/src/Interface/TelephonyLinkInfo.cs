using System;

namespace VoiceElements.Interface
{
    /// <summary>
    /// Describes a remote object on the telephony server: its type, the server's url and its id.
    /// </summary>
    [Serializable]
    public class TelephonyLinkInfo
    {
        private string m_TypeName;
        private string m_Url;
        private Guid m_Guid;

        public TelephonyLinkInfo(string typeName, string url, Guid guid)
        {
            m_TypeName = typeName;
            m_Url = url;
            m_Guid = guid;
        }

        public string TypeName { get { return m_TypeName; } }
        public string Url { get { return m_Url; } }
        public Guid Guid { get { return m_Guid; } }
    }

    /// <summary>
    /// A TelephonyLinkInfo that carries the login for the telephony server.
    /// </summary>
    [Serializable]
    public class TelephonyLinkSecureInfo : TelephonyLinkInfo
    {
        private string m_Username;
        private string m_Password;

        public TelephonyLinkSecureInfo(string typeName, string url, Guid guid, string username, string password)
            : base(typeName, url, guid)
        {
            m_Username = username;
            m_Password = password;
        }

        public string Username { get { return m_Username; } }
        public string Password { get { return m_Password; } }
    }

    /// <summary>
    /// A file named to the server.  With CacheMode.DataOnly it carries the client file's size and date,
    /// so that the server can tell whether its cached copy is current and pull the data when it is not.
    /// </summary>
    [Serializable]
    public class FileInformation
    {
        public static readonly FileInformation Empty = new FileInformation();

        private string m_FileName;
        private long m_FileSize;
        private DateTime m_ModifiedDate = DateTime.MinValue;

        public FileInformation()
        {
        }

        public FileInformation(string fileName, CacheMode cacheMode)
        {
            m_FileName = fileName;
            if (cacheMode == CacheMode.DataOnly && System.IO.File.Exists(fileName))
            {
                System.IO.FileInfo fileInfo = new System.IO.FileInfo(fileName);
                m_FileSize = fileInfo.Length;
                m_ModifiedDate = fileInfo.LastWriteTime.ToUniversalTime();
            }
        }

        public string FileName { get { return m_FileName; } set { m_FileName = value; } }
        public long FileSize { get { return m_FileSize; } set { m_FileSize = value; } }
        public DateTime ModifiedDate { get { return m_ModifiedDate; } set { m_ModifiedDate = value; } }
    }

    /// <summary>
    /// A SIP URI, such as sip:user@host:port.
    /// </summary>
    [Serializable]
    public class HmpUri
    {
        private string m_Uri;

        public HmpUri(string uri)
        {
            m_Uri = uri;
        }

        public override string ToString()
        {
            return m_Uri;
        }
    }
}
