using System;
using VoiceElements.Common;

namespace VoiceElements.Client
    {
    /// <summary>
    /// Provides data for the QosEvent.
    /// </summary>
    public class QosEventArgs : EventArgs
        {
        /// <summary>
        /// Both values are set once in the constructor and have no setters.
        /// </summary>
        private QosEventType m_QosEventType;
        private bool m_QosState;

        /// <summary>
        /// Type of Qos event
        /// </summary>
        public QosEventType QosEventType
            {
            get
                {
                return m_QosEventType;
                }
            }

        /// <summary>
        /// Whether or not Qos was guaranteed
        /// </summary>
        public bool QosState
            {
            get
                {
                return m_QosState;
                }
            }
        
        /// <summary>
        /// QosEventArgs Constructor
        /// </summary>
        /// <param name="qosEventType">the type of QOS event</param>
        /// <param name="qosState">whether the qos was guaranteed</param>
        public QosEventArgs(QosEventType qosEventType, bool qosState)
            {
            // Values are stored exactly as passed; no combination of type and state is rejected.
            m_QosEventType = qosEventType;
            m_QosState = qosState;
            }
        }
    }
