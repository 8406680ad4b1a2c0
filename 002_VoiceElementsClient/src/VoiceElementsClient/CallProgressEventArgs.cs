using System;
using VoiceElements.Interface;

namespace VoiceElements.Client
{
    /// <summary>
    /// Use the CallProgress event to get the progress of each call that is made.
    /// </summary>
    public class CallProgressEventArgs : EventArgs
    {
        #region Protected Member Variables
        /// <summary>
        /// Both values are fixed at construction and exposed read-only, so no handler can change
        /// what later handlers of the same event see.
        /// </summary>
        private VoiceElements.Interface.CallProgressEvent m_CallProgressEvent;
        private string m_SipMessage;
        #endregion

        #region Public Properties
        /// <summary>
        /// The call progress event that got thrown.
        /// </summary>
        public VoiceElements.Interface.CallProgressEvent CallProgressEvent 
        { 
            get
            {
                return m_CallProgressEvent;
            } 
        }

        /// <summary>
        /// Provides the sip message data for the call progress event.
        /// </summary>
        public string SipMessage
        {
            get
            {
                return m_SipMessage;
            }
        }

        #endregion

        #region Constructors
        /// <summary>
        /// The SIP message is stored as passed, with no null check, so handlers should allow for a
        /// null or empty message.
        /// </summary>
        public CallProgressEventArgs(VoiceElements.Interface.CallProgressEvent callProgressEvent, string sipMessage)
        {
            m_CallProgressEvent = callProgressEvent;
            m_SipMessage = sipMessage;
        }
        #endregion
    }
}
