using System;
using VoiceElements.Common;
using VoiceElements.Interface;

namespace VoiceElements.Client
{
    /// <summary>
    /// This class represents a single dial
    /// </summary>
    public abstract class Dialer
    {
        #region Protected Member Variables

        private Guid m_UniqueId;
        private string m_PhoneNumber;
        /// <summary>
        /// Keeps this fixed value until the library sets CallStarted through its internal setter;
        /// no constructor touches it.
        /// </summary>
        private DateTime m_CallStarted = new DateTime(2000, 1, 1);
        /// <summary>
        /// Every constructor overwrites this through SetDefaultProperties, which passes the same 1
        /// January 2099 date when no expiry is given.
        /// </summary>
        private DateTime m_CallExpires = new DateTime(2099, 1, 1);
        private object m_UserObject;
        /// <summary>
        /// SetDefaultProperties sets this to 40 again, so changing only this initializer has no
        /// effect; set MaximumTime to change a dial's limit.
        /// </summary>
        private int m_MaximumTime = 40;
        private string m_OriginatingPhoneNumber;
        private DialResult m_DialResult;
        private DialReturnType m_DialReturnType;
        private CallProgress m_CallProgress;
        private bool m_StopDial;
        /// <summary>
        /// Starts empty rather than null, and no constructor takes a caller ID name; only the
        /// property setter changes it.
        /// </summary>
        private string m_SipOriginatingCallerIdName = "";
        private string m_CallProgressTemplate;
        private object m_CallProgressOverrides;
        #endregion

        #region Public Events

        /// <summary>
        /// Raised only through FireDisconnected, which only code in this assembly can call.
        /// </summary>
        public event Disconnected Disconnected;

        #endregion

        #region Public Abstract Methods
        /// <summary>
        /// This independent function gets called when the dial completes
        /// </summary>
        /// <param name="channelResource">The channelResource that was used to place the call</param>
        /// <returns>Defines whether to continue execution of the current dial queue or to break it.</returns>
        public abstract bool OnDialComplete(ChannelResource channelResource);
        #endregion

        #region Public Void Methods

        /// <summary>
        /// This virtual function is set to occur when a specific Dial is taking place.
        /// </summary>
        public virtual void OnDialStart()
        {
        }

        #endregion

        #region Constructors
        /// <summary>
        /// Use this class to dial a single call.  Default properties will be used.
        /// </summary>
        public Dialer()
        {
            // Same defaults as the other short constructors: empty numbers, an expiry of 1 January
            // 2099, the "Default" template and no overrides or user object.
            SetDefaultProperties("", "", new DateTime(2099,1,1), "", null, null);
        }

        /// <summary>
        /// This constructor specifies the phoneNumber.
        /// </summary>
        /// <param name="phoneNumber">Defines the phone number on which to place a call.</param>
        public Dialer(string phoneNumber)
        {
            SetDefaultProperties(phoneNumber, "", new DateTime(2099, 1, 1), "", null, null);
        }

        /// <summary>
        /// This constructor specifies the phoneNumber and the originatingPhoneNumber
        /// </summary>
        /// <param name="phoneNumber">Defines the phone number on which to place a call.</param>
        /// <param name="originatingPhoneNumber">Defines the caller ID on which to place a call.</param>
        public Dialer(string phoneNumber, string originatingPhoneNumber)
        {
            SetDefaultProperties(phoneNumber, originatingPhoneNumber, new DateTime(2099, 1, 1), "", null, null);
        }

        /// <summary>
        /// This constructor specifies the phoneNumber, the originatingPhoneNumber, and the callExpires.
        /// </summary>
        /// <param name="phoneNumber">Defines the phone number on which to place a call.</param>
        /// <param name="originatingPhoneNumber">Defines the caller ID on which to place a call.</param>
        /// <param name="callExpires">Defines the Datetime for when this call expires.</param>
        public Dialer(string phoneNumber, string originatingPhoneNumber, DateTime callExpires)
        {
            SetDefaultProperties(phoneNumber, originatingPhoneNumber, callExpires, "", null, null);
        }

        /// <summary>
        /// This constructor specifies the phoneNumber, the originatingPhoneNumber, the callExpires, the CallProgressTemplate Name, and any CallProgressOverrides
        /// </summary>
        /// <param name="phoneNumber">Defines the phone number on which to place a call.</param>
        /// <param name="originatingPhoneNumber">Defines the caller ID on which to place a call.</param>
        /// <param name="callExpires">Defines the Datetime for when this call expires.</param> 
        /// <param name="callProgressTemplate">Defines the CallProgress property.</param>
        /// <param name="callProgressOverrides">Defines the CallProgressOverrides property.</param>
        public Dialer(string phoneNumber, string originatingPhoneNumber, DateTime callExpires, string callProgressTemplate, Object callProgressOverrides)
        {
            SetDefaultProperties(phoneNumber, originatingPhoneNumber, callExpires, callProgressTemplate, callProgressOverrides, null);
        }

        /// <summary>
        /// This constructor specifies the phoneNumber, the originatingPhoneNumber, the callExpires, the CallProgressTemplate Name, any CallProgressOverrides, and any other objects that need to be passed to the class
        /// </summary>
        /// <param name="phoneNumber">Defines the phone number on which to place a call.</param>
        /// <param name="originatingPhoneNumber">Defines the caller ID on which to place a call.</param>
        /// <param name="callExpires">Defines the Datetime for when this call expires.</param> 
        /// <param name="callProgressTemplate">Defines the CallProgress property.</param>
        /// <param name="callProgressOverrides">Defines the CallProgressOverrides property.</param>
        /// <param name="userObject">Use this object to pass an additional objects to your class.</param>
        public Dialer(string phoneNumber, string originatingPhoneNumber, DateTime callExpires, string callProgressTemplate, Object callProgressOverrides, Object userObject)
        {
            SetDefaultProperties(phoneNumber, originatingPhoneNumber, callExpires, callProgressTemplate, callProgressOverrides, userObject);
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Every constructor goes through here. Each call makes a new UniqueId, so two Dialers
        /// built with identical arguments still have different ids. Null arguments other than the
        /// template are stored as they are.
        /// </summary>
        private void SetDefaultProperties(string phoneNumber, string originatingPhoneNumber, DateTime callExpires, string callProgressTemplate, Object callProgressOverrides, Object userObject)
        {
            m_PhoneNumber = phoneNumber;
            m_OriginatingPhoneNumber = originatingPhoneNumber;
            m_CallExpires = callExpires;
            // Only the constructor path applies this; the CallProgressTemplate setter stores a
            // null or empty value as given.
            if (String.IsNullOrEmpty(callProgressTemplate))
            {
                callProgressTemplate = "Default";
            }
            m_CallProgressTemplate = callProgressTemplate;
            m_CallProgressOverrides = callProgressOverrides;
            m_UserObject = userObject;
            m_UniqueId = System.Guid.NewGuid();
            m_MaximumTime = 40;
        }

        /// <summary>
        /// Fires the Disconnected Event
        /// </summary>
        /// <param name="sender">Sender Object</param>
        /// <param name="e">Disconnected EventArgs</param>
        internal void FireDisconnected(object sender, DisconnectedEventArgs e)
        {
            // With no subscribers nothing is raised and the call returns quietly.
            if (Disconnected != null)
            {
                Disconnected(sender, e);
            }
        }  
        #endregion

        #region Public Properties
        /// <summary>
        /// This gets a reference to the ChannelResource that was used to place a call
        /// </summary>
        public ChannelResource ChannelResource { get; set; }

        /// <summary>
        /// Use this property to set any billing information for this specific call.  Can be used for reporting purposes.
        /// </summary>
        public string BillingInformation { get; set; }

        /// <summary>
        /// Use this property to set a CallProgressTemplate name
        /// </summary>
        public string CallProgressTemplate
        {
            get
            {
                return m_CallProgressTemplate;
            }

            set
            {
                // Unlike the constructors, this setter does not replace a null or empty name with
                // "Default".
                m_CallProgressTemplate = value;
            }
        }

        /// <summary>
        /// Use this property to set the CallProgressOverrides that will be applied to the specified CallProgressTemplate
        /// </summary>
        public object CallProgressOverrides
        {
            get
            {
                return m_CallProgressOverrides;
            }

            set
            {
                m_CallProgressOverrides = value;
            }
        }

        /// <summary>
        /// Use this property to read the device name used to dial your call.
        /// </summary>
        public string DeviceName { get; internal set; }

        /// <summary>
        /// Indicates the drop error that occured if the call is disconnected unexpectedly.
        /// </summary>
        public int DropError { get; internal set; }

        /// <summary>
        /// Indicates the time that the call was dropped if the call is disconncted unexpectedly.
        /// </summary>
        public DateTime DropTime { get; internal set; }

        /// <summary>
        /// Indicates the gc cause that the call was dropped if the call disconnects unexpectedly.
        /// </summary>
        public int GcCause { get; internal set; }

        public string GcCauseMessage { get; internal set; }

        public int GeneralCause { get; internal set; }

        public string GeneralCauseMessage { get; internal set; }

        public int PortIndexer { get; internal set; }

        /// <summary>
        /// The getter is internal, so code outside this assembly can set the headers but not read
        /// them back.
        /// </summary>
        public string[] OutgoingSipHeaders { internal get; set; }

        public string Dialog { get; internal set; }

        public DateTime QueueStarted { get; internal set; }

        /// <summary>
        /// This is the Guid that uniquely identifies this Dialer
        /// </summary>
        public Guid UniqueId
        {
            // No setter: the id is fixed when the Dialer is constructed.
            get
            {
                return m_UniqueId;
            }
        }

        /// <summary>
        /// SimultaneousCall sets this to the owning DialerList's UniqueId before the dial thread
        /// starts.
        /// </summary>
        public Guid QueueId { get; internal set; }
        /// <summary>
        /// No range check is applied; the default is 40.
        /// </summary>
        public int MaximumTime
        {
            get
            {
                return m_MaximumTime;
            }

            set
            {
                m_MaximumTime = value;
            }
        }

        /// <summary>
        /// Defines the phone number on which to place a call.
        /// </summary>
        public string PhoneNumber
        {
            get
            {
                return m_PhoneNumber;
            }

            set
            {
                m_PhoneNumber = value;
            }

        }

        /// <summary>
        /// Defines the time at which this call expires.
        /// </summary>
        public DateTime CallExpires
        {
            get
            {
                return m_CallExpires;
            }

            // SimultaneousCall compares this with DateTime.Now; a value at or before the current
            // time marks the dial DialReturnType.Expired.
            set
            {
                m_CallExpires = value;
            }

        }

     
        /// <summary>
        /// This property is used to pass an object to the inherited class.
        /// </summary>
        public Object UserObject
        {
            get
            {
                return m_UserObject;
            }

            set
            {
                m_UserObject = value;
            }

        }

        /// <summary>
        /// Defines the originating caller ID.
        /// </summary>
        public string OriginatingPhoneNumber
        {
            get
            {
                return m_OriginatingPhoneNumber;
            }

            set
            {
                m_OriginatingPhoneNumber = value;
            }

        }

        /// <summary>
        /// Defines the time at which the call was started.
        /// </summary>
        public DateTime CallStarted
        {
            get
            {
                return m_CallStarted;
            }

            internal set
            {
                m_CallStarted = value;
            }

        }

        /// <summary>
        /// Defines the success or failure of a specific call depending upon the cascade dialer logic.
        /// </summary>
        public DialResult DialResult
        {
            get
            {
                return m_DialResult; 
            }

            internal set
            {
                m_DialResult = value;
            }

        }

        /// <summary>
        /// Defines the dial return type associated with this dialer list.
        /// </summary>
        public DialReturnType DialReturnType
        {
            get
            {
                return m_DialReturnType;
            }

            // SimultaneousCall sets this to Expired for an expired call and to Cancelled when the
            // queue stops during setup.
            internal set
            {
                m_DialReturnType = value;
            }

        }

        /// <summary>
        /// Defines the originating caller ID name.
        /// </summary>
        public string SipOriginatingCallerIdName
        {
            get
            {
                return m_SipOriginatingCallerIdName;
            }

            set
            {
                m_SipOriginatingCallerIdName = value;
            }

        }

        /// <summary>
        /// Defines the current call progres of a specified dial.
        /// </summary>
        public CallProgress CallProgress
        {
            get
            {
                return m_CallProgress;
            }

            internal set
            {
                m_CallProgress = value;
            }

        }

        /// <summary>
        /// Force the dialer to stop dialing.
        /// </summary>
        public bool StopDial
        {
            get
            {
                return m_StopDial;
            }

            set
            {
                m_StopDial = value;
            }

        }
        #endregion
    }
}
