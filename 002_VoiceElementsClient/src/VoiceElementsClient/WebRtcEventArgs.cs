/*
 * Event argument types whose values are fixed in the constructor and exposed through getter-only
 * properties, so handlers can read them but never change them.
 */
using System;

namespace VoiceElements.Client
{
    public class CustomMessageEventArgs : EventArgs
    {
        private string m_Message;
        public string Message
        {
            get { return m_Message; }
        }

        /// <summary>
        /// The message is stored exactly as given, with no null or empty check.
        /// </summary>
        public CustomMessageEventArgs(string message)
        {
            m_Message = message;
        }
    }

    public class ChallengeEventArgs : EventArgs
    {

        private string m_Username;
        private string m_Password;

        public string Username
        {
            get { return m_Username; }
        }

        public string Password
        {
            get { return m_Password; }
        }

        /// <summary>
        /// Both credentials are kept as given, so either may be null, and the password stays
        /// readable as a plain string.
        /// </summary>
        public ChallengeEventArgs(string username, string password)
        {
            m_Username = username;
            m_Password = password;
        }
    }
}
