/*
 * Runs one outbound call on a channel it is handed. It sets up call-progress analysis from the
 * success criterion, dials, and decides success from the dial result, playing a file and
 * collecting digits when the criterion is DTMF. It then reports the outcome to the Dialer through
 * OnDialComplete. SequentialCall creates and fills in each instance, and an optional
 * SimultaneousCall shares a flag so that only one call of a group counts as successful. On every
 * exit, Disposer releases the channel and voice resource and raises this object's own
 * OnDialComplete event. When a voice resource was attached, it also gives back the port counted in
 * DialerQueue.portsInUse.
 */
using System;
using System.Threading;
using VoiceElements.Common;

namespace VoiceElements.Client
{
    internal class SingleCall
    {
        internal ChannelResource m_ChannelResource = null;
        internal VoiceResource m_VoiceResource = null;
        internal TelephonyServer m_TelephonyServer = null;
        internal string m_PhoneNumber;
        internal DialResult m_DialResult;
        internal Dialer m_Dialer;
        internal SuccessCriteria m_SuccessCriteria;
        internal Log Log;
        internal string m_FileToPlay;
        internal string m_AcceptableDigits;
        /// <summary>
        /// Makes Disposer do nothing on a second call.
        /// </summary>
        bool IsDisposed = false;
        /// <summary>
        /// Set just before each m_Dialer.OnDialComplete call, so the general exception handler does
        /// not report completion a second time.
        /// </summary>
        bool IsDialCompleted = false;
        /// <summary>
        /// When set before dialing, the blocking Dial is skipped and the result is recorded as
        /// AnalysisStopped.
        /// </summary>
        internal bool KillDial = false;
        /// <summary>
        /// When set, RunScript blocks on this event before touching the dialer, which holds the
        /// call until the event is signalled.
        /// </summary>
        internal ManualResetEvent m_SimultaneousMRE = null;
        internal bool IsSuccessful;
        internal bool IsDialing;
        /// <summary>
        /// True only when the call met its criterion, was still connected, and the Dialer's
        /// OnDialComplete returned true. SequentialCall uses it to cancel the rest of its list.
        /// </summary>
        internal bool ReturnValue;
        internal DateTime m_QueueStarted;
        internal event OnDialComplete OnDialComplete;
        internal SimultaneousCall SimultaneousCall;

        public void RunScript()
        {
            Log.Write("Started single call");
            ReturnValue = false;
            try
            {
                if (m_SimultaneousMRE != null)
                    m_SimultaneousMRE.WaitOne();
                m_Dialer.QueueStarted = m_QueueStarted;
                if (m_Dialer.DialReturnType != DialReturnType.Cancelled && m_Dialer.DialReturnType != DialReturnType.Expired)
                {
                    // Connected and DTMF only need the call to be answered, so progress analysis
                    // just waits for connect. The other criteria need human or machine detection,
                    // which uses the dialer's template and overrides.
                    if (m_SuccessCriteria == SuccessCriteria.Connected || m_SuccessCriteria == SuccessCriteria.DTMF)
                    {
                        m_ChannelResource.CallProgress = CallProgress.WaitForConnect;
                    }
                    else
                    {
                        m_ChannelResource.CallProgress = CallProgress.AnalyzeCall;
                        m_ChannelResource.CallProgressTemplate = m_Dialer.CallProgressTemplate;
                        m_ChannelResource.CallProgressOverrides = m_Dialer.CallProgressOverrides;
                    }
                    m_Dialer.ChannelResource = m_ChannelResource;
                    m_ChannelResource.MaximumTime = m_Dialer.MaximumTime;
                    // The caller ID name and outgoing headers are applied only on SIP channels,
                    // and only when a caller ID name is given.
                    if (!String.IsNullOrEmpty(m_Dialer.SipOriginatingCallerIdName))
                    {
                        if (m_ChannelResource as SipChannel != null)
                        {
                            ((SipChannel)m_ChannelResource).OriginatingCallerIdName = m_Dialer.SipOriginatingCallerIdName;
                            ((SipChannel)m_ChannelResource).OutgoingSipHeaders = m_Dialer.OutgoingSipHeaders;
                        }
                    }
                    Log.WriteWithId(m_Dialer.UniqueId.ToString(),"PhoneNumber: {0} - Set CPA to: {1}", m_Dialer.PhoneNumber, m_ChannelResource.CallProgress);
                    m_Dialer.CallProgress = m_ChannelResource.CallProgress;
                    m_ChannelResource.OriginatingPhoneNumber = m_Dialer.OriginatingPhoneNumber;
                    // Billing, device and port details are copied from the channel to the dialer
                    // before dialing, so the handlers can read them.
                    m_Dialer.BillingInformation = m_ChannelResource.BillingInformation;
                    m_Dialer.DeviceName = m_ChannelResource.DeviceName;
                    m_Dialer.PortIndexer = m_ChannelResource.PortIndexer;
                    Log.WriteWithId(m_Dialer.UniqueId.ToString(),"PhoneNumber: {0} - Set OriginatingPhoneNumber to: {1}", m_Dialer.PhoneNumber, m_ChannelResource.OriginatingPhoneNumber);

                    // Disconnects during the call are forwarded to the dialer through
                    // FireDisconnected. Disposer removes this handler.
                    m_ChannelResource.Disconnected += new Disconnected(m_ChannelResource_Disconnected);
                    m_Dialer.OnDialStart();
                    m_Dialer.CallStarted = DateTime.Now;
                    Log.WriteWithId(m_Dialer.UniqueId.ToString(),"PhoneNumber: {0} - Start Dial", m_Dialer.PhoneNumber, m_ChannelResource.CallProgress);
                    // Either KillDial or the dialer's StopDial skips the blocking Dial call and
                    // records AnalysisStopped instead.
                    if (!KillDial && !m_Dialer.StopDial)
                    {
                        IsDialing = true;
                        m_Dialer.DialResult = m_ChannelResource.Dial(m_Dialer.PhoneNumber);
                        IsDialing = false;
                    }
                    else
                    {
                        m_Dialer.DialResult = DialResult.AnalysisStopped;
                    }

                    if (m_Dialer.StopDial)
                        m_Dialer.DialReturnType = DialReturnType.Cancelled;

                    m_DialResult = m_Dialer.DialResult;

                    Log.WriteWithId(m_Dialer.UniqueId.ToString(),"PhoneNumber: {0} - End Dial - CPAResult - {1}", m_Dialer.PhoneNumber, m_Dialer.DialResult.ToString());
                    switch (m_SuccessCriteria)
                    {
                        case SuccessCriteria.DTMF:
                            if (m_DialResult == DialResult.HumanDetected || m_DialResult == DialResult.Connected)
                            {
                                m_VoiceResource.Play(m_FileToPlay);
                                // The digit limit is the length of the acceptable string before
                                // "ANY" is replaced. So "ANY" allows up to three digits, and
                                // "1234" allows up to four.
                                int maxDigits = m_AcceptableDigits.Length;
                                if (m_AcceptableDigits.ToUpper().Trim() == "ANY")
                                    m_AcceptableDigits = "@"; //Anything.
                                Log.WriteWithId(m_Dialer.UniqueId.ToString(),"PhoneNumber: {0} Acceptable Digits: {1} Getting Digits", m_Dialer.PhoneNumber, m_AcceptableDigits);
                                TerminationCode tc = m_VoiceResource.GetDigits(maxDigits, 10, m_AcceptableDigits, 10, false);
                                string strDigits = m_VoiceResource.DigitBuffer;
                                Log.WriteWithId(m_Dialer.UniqueId.ToString(),"PhoneNumber: {0} TC: {1} Digits: {2}", m_Dialer.PhoneNumber, tc, strDigits);
                                // At least one digit must arrive, and the collected buffer must
                                // appear inside the acceptable string. For example, "12" against
                                // "123" passes but "13" does not; any input passes when the string
                                // is "@".
                                if (strDigits.Trim().Length > 0)
                                {
                                    if (m_AcceptableDigits.Contains(strDigits) || m_AcceptableDigits == "@")
                                    {
                                        Log.WriteWithId(m_Dialer.UniqueId.ToString(),"PhoneNumber: {0} SuccessCriteriaDTMF - MET!", m_Dialer.PhoneNumber);
                                        IsSuccessful = true;
                                    }
                                }

                            }
                            break;
                        case SuccessCriteria.HumanDetected:
                            if (m_DialResult == DialResult.HumanDetected)
                            {
                                IsSuccessful = true;
                                Log.WriteWithId(m_Dialer.UniqueId.ToString(),"PhoneNumber: {0} SuccessCriteriaHumanDetected - MET!", m_Dialer.PhoneNumber);
                            }
                            break;
                        case SuccessCriteria.HumanOrMachineDetected:
                            if (m_DialResult == DialResult.HumanDetected || m_DialResult == DialResult.MachineDetected)
                            {
                                IsSuccessful = true;
                                Log.WriteWithId(m_Dialer.UniqueId.ToString(),"PhoneNumber: {0} SuccessCriteriaHumanOrMachineDetected - MET!", m_Dialer.PhoneNumber);
                            }
                            break;
                        case SuccessCriteria.Connected:
                            if (m_DialResult == DialResult.HumanDetected || m_DialResult == DialResult.Connected)
                            {
                                IsSuccessful = true;
                                Log.WriteWithId(m_Dialer.UniqueId.ToString(),"PhoneNumber: {0} SuccessCriteraConnected - MET!", m_Dialer.PhoneNumber);
                            }
                            break;
                        case SuccessCriteria.MachineDetected:
                            if (m_DialResult == DialResult.MachineDetected)
                            {
                                IsSuccessful = true;
                                Log.WriteWithId(m_Dialer.UniqueId.ToString(),"PhoneNumber: {0} SuccessCriteriaMachineDetected - MET!", m_Dialer.PhoneNumber);
                            }
                            break;
                    }
                    Log.WriteWithId(m_Dialer.UniqueId.ToString(),"PhoneNumber: {0} About to return to user...", m_Dialer.PhoneNumber);
                    
                    // Within a simultaneous group, the first successful call to reach this lock
                    // sets the shared flag. Any later successful call sees the flag and is
                    // downgraded to unsuccessful.
                    if(SimultaneousCall != null)
                    {
                        lock (SimultaneousCall.SyncVar)
                        {
                            if (SimultaneousCall.IsSuccessful == true)
                            {
                                IsSuccessful = false;
                            }
                            else if(IsSuccessful == true )
                            {
                                SimultaneousCall.IsSuccessful = true;
                            }
                        }
                    }

                    if (!IsSuccessful)
                    {
                        m_Dialer.DialReturnType = DialReturnType.ConditionNotMet;
                    }
                    else
                    {
                        m_Dialer.DialReturnType = DialReturnType.Successful;
                    }
                }

                // Entries still active are handed the live channel only when successful and still
                // connected. Cancelled or expired entries go to the cleanup branch below.
                if (m_Dialer.DialReturnType != DialReturnType.Cancelled && m_Dialer.DialReturnType != DialReturnType.Expired)
                {
                    // A call that is connected but unsuccessful is hung up before the dialer is
                    // told, and null is passed in place of a channel.
                    if (m_ChannelResource.IsConnected())
                    {
                        if (!IsSuccessful)
                        {
                            try
                            {
                                m_ChannelResource.Disconnect();
                            }
                            catch (Exception e)
                            {
                                Log.WriteException(e, m_Dialer.UniqueId.ToString()+"PhoneNumber: {0} Disconnect failed!", m_Dialer.PhoneNumber);
                            }
                            IsDialCompleted = true;
                            m_Dialer.OnDialComplete(null);
                        }
                        else
                        {
                            IsDialCompleted = true;
                            // Only here does the dialer's handler receive the channel, and its
                            // return value becomes ReturnValue. Disposer disconnects and disposes
                            // the channel right after this, so the handler must finish with it
                            // before returning.
                            ReturnValue = m_Dialer.OnDialComplete(m_ChannelResource);
                        }
                    }
                    else
                    {
                        // The call dropped before completion. The drop and cause details are
                        // copied to the dialer so the handler can see why it failed.
                        m_Dialer.DropError = m_ChannelResource.DropError;
                        m_Dialer.DropTime = m_ChannelResource.DropTime;
                        m_Dialer.GcCause = m_ChannelResource.GcCause;
                        m_Dialer.GcCauseMessage = m_ChannelResource.GcCauseMessage;
                        m_Dialer.GeneralCause = m_ChannelResource.GeneralCause;
                        m_Dialer.GeneralCauseMessage = m_ChannelResource.GeneralCauseMessage;

                        if (m_ChannelResource as SipChannel != null)
                        {
                            m_Dialer.Dialog = ((SipChannel)m_ChannelResource).Dialog;
                        }
                        
                        ReturnValue = false;
                        IsDialCompleted = true;
                        m_Dialer.OnDialComplete(null);
                    }
                }
                else
                {

                    // Cancelled or expired entries still report completion with no channel. Any
                    // live connection is dropped first, and a failure to drop is ignored.
                    if (!m_ChannelResource.IsDisposed && m_ChannelResource.IsConnected())
                    {
                        try   
                        {
                            m_ChannelResource.Disconnect();                            
                        }
                        catch { } 
                    }
                    ReturnValue = false;
                    IsDialCompleted = true;
                    m_Dialer.OnDialComplete(null);
                }
                Log.WriteWithId(m_Dialer.UniqueId.ToString(),"PhoneNumber: {0} Returned From User. Success = {1}", m_Dialer.PhoneNumber, ReturnValue);
            }
            catch (HangupException)
            {

            }
            catch (Exception e)
            {
                // Logging is wrapped in its own try so that a failing logger cannot stop the
                // completion report below.
                try
                {
                    Log.WriteException(e, m_Dialer.UniqueId.ToString()+"PhoneNumber: {0} Exception!", m_Dialer.PhoneNumber);
                }
                catch { }
                // The dialer learns the outcome even when dialing failed
                if (!IsDialCompleted)
                {
                    // The dialer never received the channel when an exception reaches here, so a
                    // result already marked Successful is downgraded before reporting.
                    if (m_Dialer.DialReturnType == DialReturnType.Successful)
                    {
                        m_Dialer.DialReturnType = DialReturnType.ConditionNotMet;
                    }
                    try
                    {
                        m_Dialer.OnDialComplete(null);
                    }
                    catch { }
                }
            }
            finally
            {
                // Runs on every exit path. That includes a HangupException, which is caught
                // without reporting to the dialer.
                Disposer();
            }

        }

        /// <summary>
        /// Passes the channel's disconnect event on to the dialer with the same sender and
        /// arguments.
        /// </summary>
        void m_ChannelResource_Disconnected(object sender, DisconnectedEventArgs e)
        {
            m_Dialer.FireDisconnected(sender, e);
        }

        /// <summary>
        /// Each release step has its own try, so one failure, such as a null channel, does not stop
        /// the rest. portCounted must be read before m_VoiceResource is set to null further down.
        /// </summary>
        public void Disposer()
        {
            if (IsDisposed)
                return;
            IsDisposed = true;
            // Only a call given a channel of its own counted a port (see SequentialCall)
            bool portCounted = m_VoiceResource != null;
            try
            {
                Log.WriteWithId(m_Dialer.UniqueId.ToString(),"PhoneNumber: {0} Disposing.", m_Dialer.PhoneNumber);
            }
            catch { }
            try
            {
                m_ChannelResource.Disconnect();
            }
            catch { }
            try
            {
                m_ChannelResource.Dispose();
            }
            catch { }
            try
            {
                m_VoiceResource.Dispose();
            }
            catch { }
            try
            {
                m_ChannelResource.Disconnected -= new Disconnected(m_ChannelResource_Disconnected);
            }
            catch { }
            try
            {
                m_ChannelResource = null;
            }
            catch { }
            try
            {
                m_VoiceResource = null;
            }
            catch { }

            // Raised before the port is released, so SequentialCall removes this call from its
            // list first.
            if (OnDialComplete != null)
            {
                OnDialComplete(this);
            }
            
            // portsInUse is read by SequentialCall's port check, so the decrement is made under
            // the same lock.
            lock (DialerQueue.SyncVar)
            {
                if (portCounted)
                    DialerQueue.portsInUse--;
            }
            
        }
    }
}
