using System;
using System.Collections.Generic;
using VoiceElements.Common;

namespace VoiceElements.Client
{
    /// <summary>
    /// The dialer queue contains a DialerList.  The Dialer list contains the list of phone numbers to be dialed.
    /// </summary>
    internal class DialerList
    {
        #region Protected Member Variables
        /// <summary>
        /// The caller's list is kept by reference, not copied, so changes made to it after queuing
        /// are seen by the threads that dial it.
        /// </summary>
        List<Dialer> m_Calls;
        DialType m_DialType;
        CallPriority m_CallPriority = CallPriority.Normal;
        private SuccessCriteria m_SuccessCriteria;
        private string m_Filename = String.Empty;
        private string m_AcceptableDtmf = String.Empty;
        DateTime m_TimeStarted = DateTime.Now;
        /// <summary>
        /// AddToQueue replaces this with the list's queue key when the list is queued.
        /// </summary>
        private Guid m_UniqueId = new Guid();
        #endregion

        #region Constructors
        /// <summary>
        /// This constructor accepts a single call.
        /// </summary>
        /// <param name="call">Call to dial on.</param>
        public DialerList(Dialer call)
        {
            // The single-call constructor wraps the dialer in a fresh one-element list and always
            // uses DialType.Single.
            List<Dialer> calls = new List<Dialer>();
            calls.Add(call);

            // Defaults shared by the shorter constructors: Normal priority, Connected success
            // criteria, no file to play and no acceptable digits.
            SetDefaultProperties(calls, DialType.Single, CallPriority.Normal, SuccessCriteria.Connected, String.Empty, String.Empty);
        }

        /// <summary>
        /// This constructor accepts a list of calls and a priority type, dial type.
        /// </summary>
        /// <param name="calls">List of calls.</param>
        /// <param name="dialType">The type of dial mechanism to use.</param>
        public DialerList(List<Dialer> calls, DialType dialType)
        {
            SetDefaultProperties(calls, dialType, CallPriority.Normal, SuccessCriteria.Connected, String.Empty, String.Empty);
        }

        /// <summary>
        /// This constructor accepts a list of calls, the dial type, and a priority type.
        /// </summary>
        /// <param name="calls">List of calls.</param>
        /// <param name="dialType">The type of dial mechanism to use.</param>
        /// <param name="priority">The type of priority to use.</param>
        public DialerList(List<Dialer> calls, DialType dialType, CallPriority priority)
        {
            SetDefaultProperties(calls, dialType, priority, SuccessCriteria.Connected, String.Empty, String.Empty);
        }

        /// <summary>
        /// This constructor accepts a list of calls, the dial type, a priority type, and a success criteria type.
        /// </summary>
        /// <param name="calls">List of calls.</param>
        /// <param name="dialType">The type of dial mechanism to use.</param>
        /// <param name="priority">The type of priority to use.</param>
        /// <param name="successCriteria">The type of success criteria to use.</param>
        public DialerList(List<Dialer> calls, DialType dialType, CallPriority priority, SuccessCriteria successCriteria)
        {
            SetDefaultProperties(calls, dialType, priority, successCriteria, String.Empty, String.Empty);
        }

        /// <summary>
        /// This constructor accepts a list of calls, the dial type, a priority type, a success criteria type, and a string filename.
        /// </summary>
        /// <param name="calls">List of calls.</param>
        /// <param name="dialType">The type of dial mechanism to use.</param>
        /// <param name="priority">The type of priority to use.</param>
        /// <param name="successCriteria">The type of success criteria to use.</param>
        /// <param name="filename">The file to play during the dial.</param>
        public DialerList(List<Dialer> calls, DialType dialType, CallPriority priority, SuccessCriteria successCriteria, string filename)
        {
            SetDefaultProperties(calls, dialType, priority, successCriteria, filename, String.Empty);
        }

        /// <summary>
        /// This constructor accepts a list of calls, the dial type, a priority type, a success criteria type, a filename, and a string of acceptableDigits.
        /// </summary>
        /// <param name="calls">List of calls.</param>
        /// <param name="dialType">The type of dial mechanism to use.</param>
        /// <param name="priority">The type of priority to use.</param>
        /// <param name="successCriteria">The type of success criteria to use.</param>
        /// <param name="filename">The file to play during the dial.</param>
        /// <param name="acceptableDtmf">A string of digits that are acceptable for finishing a dial</param>
        public DialerList(List<Dialer> calls, DialType dialType, CallPriority priority, SuccessCriteria successCriteria, string filename, string acceptableDtmf)
        {
            SetDefaultProperties(calls, dialType, priority, successCriteria, filename, acceptableDtmf);
        }

        /// <summary>
        /// This private methods sets the default properties.
        /// </summary>
        /// <param name="calls">List of calls</param>
        /// <param name="dialType">The type of dial mechanism to use.</param>
        /// <param name="priority">The type of priority to use.</param>
        /// <param name="successCriteria">The type of success criteria to use.</param>
        /// <param name="filename">The file to play during the dial.</param>
        /// <param name="acceptableDtmf">A string of digits that are acceptable for finishing a dial</param>
        private void SetDefaultProperties(List<Dialer> calls, DialType dialType, CallPriority priority, SuccessCriteria successCriteria, string filename, string acceptableDtmf)
        {
            // No null check; a null list fails later, when PortsRequired or the queue reads
            // Calls.Count.
            m_Calls = calls;
            m_DialType = dialType;
            m_CallPriority = priority;
            m_SuccessCriteria = successCriteria;
            m_Filename = filename;
            m_AcceptableDtmf = acceptableDtmf;
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// This property returns the calls that need to be dialed.
        /// </summary>
        public List<Dialer> Calls
        {
            get
            {
                return m_Calls;
            }
        }

        /// <summary>
        /// This property gets or sets the DialType.
        /// </summary>
        public DialType DialType
        {
            get
            {
                return m_DialType;
            }

            set
            {
                // Changing this after queuing changes which branch the queue loop uses for the
                // list.
                m_DialType = value;
            }
        }

        /// <summary>
        /// This property returns the CallPriority for this dialer.
        /// </summary>
        public CallPriority CallPriority
        {
            get
            {
                return m_CallPriority;
            }

        }

        public string Filename
        {
            get
            {
                return m_Filename;
            }
        }

        /// <summary>
        /// This property returns a string of acceptable DTMFs associated with this dialer list.
        /// </summary>
        public string AcceptableDTMF
        {
            get
            {
                return m_AcceptableDtmf;
            }
        }

        /// <summary>
        /// This property returns the ports required associated with this dialer list.
        /// </summary>
        public int PortsRequired
        {
            get
            {
                // Simultaneous and Sequential lists count one port per call, so three calls need
                // 3; every other type, Single included, needs 1.
                if (
                    (DialType == DialType.Simultaneous) || 
                    (DialType == DialType.Sequential))
                {
                    return m_Calls.Count;
                }
                else
                {
                    return 1;
                }
            }
            
        }

        /// <summary>
        /// This property gets the success criteria.
        /// </summary>
        public SuccessCriteria SuccessCriteria
        {
            get
            {
                return m_SuccessCriteria;
            }
        }

        /// <summary>
        /// This property returns the uniqueId of the dialer list.
        /// </summary>
        public Guid UniqueId
        {
            get
            {
                return m_UniqueId;
            }

            // Set by the queue when the list is added, to the key it was queued under.
            internal set
            {
                m_UniqueId = value;
            }
        }
        
        #endregion
    }
}
