using System;

namespace VoiceElements.Common
{
	/// <summary>
	/// Codec types.
	/// </summary>
	public enum Codec
	{
		/// <summary>
		/// Automatic selection of coder
		/// </summary>
		Automatic,
		/// <summary>
		/// Dialogic ADPCM 4-bit at 6 kHz. Linear
		/// </summary>
		DXPR_ADPCM_6Khz_4Bit,
		/// <summary>
		/// Dialogic ADPCM 4-bit at 8 kHz. Linear
		/// </summary>
		DXPR_ADPCM_8Khz_4Bit,
		/// <summary>
		/// Dialogic 8-bit, 6 kHz PCM
		/// </summary>
		DXPR_PCM_6Khz_8Bit = 11,
		/// <summary>
		/// Dialogic 8-bit, 8 kHz PCM
		/// </summary>
		DXPR_PCM_8Khz_8Bit,
		/// <summary>
		/// Dialogic 8-bit, 6 kHz A-law
		/// </summary>
		DXPR_PCM_ALAW_6Khz_8Bit = 21,
		/// <summary>
		/// Dialogic 8-bit, 8 kHz A-law
		/// </summary>
		DXPR_PCM_ALAW_8Khz_8Bit,
		/// <summary>
		/// Dialogic 8-bit, 6 kHz a-law
		/// </summary>
		ALAW_6Khz_8Bit = 31,
		/// <summary>
		/// Dialogic 8-bit, 6 kHz a-law
		/// </summary>
		G711_ALAW_6Khz_8Bit = 31,
		/// <summary>
		/// Dialogic 8-bit, 8 kHz a-law
		/// </summary>
		ALAW_8Khz_8Bit = 32,
		/// <summary>
		/// Dialogic 8-bit, 8 kHz a-law
		/// </summary>
		G711_ALAW_8Khz_8Bit = 32,
		/// <summary>
		/// Dialogic 8-bit, 11 kHz a-law
		/// </summary>
		ALAW_11Khz_8Bit = 33,
		/// <summary>
		/// Dialogic 8-bit, 11 kHz a-law
		/// </summary>
		G711_ALAW_11Khz_8Bit = 33,
		/// <summary>
		/// Dialogic 8-bit, 6 kHz µ-law
		/// </summary>
		MULAW_6Khz_8Bit = 41,
		/// <summary>
		/// Dialogic 8-bit, 6 kHz µ-law
		/// </summary>
		G711_MULAW_6Khz_8Bit = 41,
		/// <summary>
		/// Dialogic 8-bit, 8 kHz µ-law
		/// </summary>
		MULAW_8Khz_8Bit = 42,
		/// <summary>
		/// Dialogic 8-bit, 8 kHz µ-law
		/// </summary>
		G711_MULAW_8Khz_8Bit = 42,
		/// <summary>
		/// Dialogic 8-bit, 11 kHz µ-law
		/// </summary>
		MULAW_11Khz_8Bit = 43,
		/// <summary>
		/// Dialogic 8-bit, 11 kHz µ-law
		/// </summary>
		G711_MULAW_11Khz_8Bit = 43,
		/// <summary>
		/// 4-bit, 8 kHz ADPCM
		/// </summary>
		G721_8Khz_4Bit = 51,
		/// <summary>
		/// 8-bit, 6 kHz PCM.
		/// </summary>
		PCM_6Khz_8Bit = 61,
		/// <summary>
		/// 8-bit, 8 kHz PCM
		/// </summary>
		PCM_8Khz_8Bit = 62,
		/// <summary>
		/// 16-bit, 8 kHz PCM
		/// </summary>
		PCM_8Khz_16Bit = 63,
		/// <summary>
		/// 8-bit, 11 kHz PCM
		/// </summary>
		PCM_11Khz_8Bit = 64,
		/// <summary>
		/// 16-bit, 11 kHz PCM
		/// </summary>
		PCM_11Khz_16Bit = 65,
		/// <summary>
		/// 4-bit, 6 kHz ADPCM
		/// </summary>
		DIALOGIC_ADPCM_6Khz_4Bit = 71,
		/// <summary>
		/// 4-bit, 8 kHz ADPCM
		/// </summary>
		DIALOGIC_ADPCM_8Khz_4Bit,
		/// <summary>
		/// 2-bit,8 kHz G726 a-law.
		/// </summary>
		G726_8Khz_2Bit = 81,
		/// <summary>
		/// 3-bit,8 kHz G726 a-law.
		/// </summary>
		G726_8Khz_3Bit,
		/// <summary>
		/// 4-bit,8 kHz G726 a-law.
		/// </summary>
		G726_8Khz_4Bit,
		/// <summary>
		/// 5-bit,8 kHz G726 a-law.
		/// </summary>
		G726_8Khz_5Bit,
		/// <summary>
		/// ETSI GSM 06.10
		/// </summary>
		GSM610_8Khz = 91,
		/// <summary>
		/// Microsoft GSM 06.10
		/// </summary>
		GSM610_MICROSOFT_8Khz = 91,
		/// <summary>
		/// ETSI GSM 06.10
		/// </summary>
		GSM610_ETSI_8Khz = 92,
		/// <summary>
		///  TIPHON GSM 06.10
		/// </summary>
		GSM610_TIPHON_8Khz = 93,
		/// <summary>
		/// DSPGroup TrueSpeech 8Khz
		/// </summary>
		TRUESPEECH_8Khz = 101,
		/// <summary>
		/// DSP LC_CELP 8Khz
		/// </summary>
		LC_CELP_8Khz = 101
	}

	/// <summary>
	/// Call preemption priority.
	/// </summary>
	public enum CallPriority
	{
		/// <summary>
		/// Low priority call.
		/// </summary>
		Low,
		/// <summary>
		/// Normal priority call.
		/// </summary>
		Normal,
		/// <summary>
		/// High priority call.
		/// </summary>
		High
	}
		
	/// <summary>
	/// Call progress analysis parameters.
	/// </summary>
	public enum CallProgress
	{
		/// <summary>
		/// No call progress analysis done.
		/// </summary>
		DialOnly,
		/// <summary>
		/// Wait for call connect.
		/// </summary>
		WaitForConnect,
		/// <summary>
		/// Analyze the call.
		/// </summary>
		AnalyzeCall
	}

	/// <summary>
	/// Dial type.
	/// </summary>
	public enum DialType
	{
        /// <summary>
        /// Calls are dialed one at a time in the order they were specified to the Dial method.
        /// </summary>
		Sequential,
        /// <summary>
        /// Calls are initiated simultaneously.
        /// </summary>
		Simultaneous,
        /// <summary>
        /// Calls are initiated individually (one call at a time). This type can be used to monitor or update channel information without actually initiating a call.
        /// </summary>
        Single
	}

      /// <summary>
      /// Call dialing mode
      /// </summary>
      public enum DialMode
      {
         /// <summary>
         /// Call initiation is normal.
         /// </summary>
         Queued,
         /// <summary>
         /// Call is initiated directly.
         /// </summary>
         Direct
      }

	/// <summary>
	/// Dial call result type.
	/// </summary>
	public enum DialResult
	{
		/// <summary>
		/// Call place filed.
		/// </summary>
		Failed = -1,
		/// <summary>
		/// Call placed successfully.
		/// </summary>
		Successful = 0,
		/// <summary>
		/// The call timed out waiting for the ringback to stop.
		/// </summary>
		CadenceBreak = 1,
		/// <summary>
		/// The call timed out waiting for a loop current drop.
		/// </summary>
		LoopCurrentDrop = 2,
		/// <summary>
		/// A human was detected.
		/// </summary>
		HumanDetected = 3,
		/// <summary>
		/// The call was routed to an answering machine.
		/// </summary>
		MachineDetected = 4,
		/// <summary>
		/// PBX detected.
		/// </summary>
		PbxDetected = 5,
		/// <summary>
		/// Busy detected.
		/// </summary>
		Busy = 7,
		/// <summary>
		/// No answer
		/// </summary>
		NoAnswer = 8,
        /// <summary>
        /// No ring back detected.
        /// </summary>
		NoRingback = 9,
		/// <summary>
		/// Connected.
		/// </summary>
		Connected = 10,
		/// <summary>
		/// Operator intercept detected.
		/// </summary>
		OperatorIntercept = 11,
		/// <summary>
		/// Analysis was stopped. 
		/// </summary>
		AnalysisStopped = 12,
		/// <summary>
		/// No dial tone detected.
		/// </summary>
		NoDialTone = 17,
		/// <summary>
		/// Fax tone detected.
		/// </summary>
		FaxToneDetected = 18,
		/// <summary>
		/// Error.
		/// </summary>
		Error = 0x100,
		
	}

	/// <summary>
	/// The way <see cref="VoiceElements.Common.VoiceChannel.DialWaitAsync"/> returned.
	/// </summary>
	public enum DialReturnType
	{
		/// <summary>
		/// Success due to someone answered.
		/// </summary>
		Successful,
		/// <summary>
		/// Expired - no one answered in time.
		/// </summary>
		Expired,
		/// <summary>
		/// A condition was set and no member met that condition.
		/// </summary>
		ConditionNotMet,
		/// <summary>
		/// Cancelled by either stopping the dialer, or abandoning the operation.
		/// </summary>
		Cancelled
	}

	/// <summary>
	/// State of the voice channel.
	/// </summary>
	public enum State
	{
		/// <summary>
		/// Background state is stopped.
		/// </summary>
		Stopped,
		/// <summary>
		/// Background state is starting.
		/// </summary>
		Starting,
		/// <summary>
		/// Background state is running.
		/// </summary>
		Running,
		/// <summary>
		/// Background state is stopping in a controlled fashion.
		/// </summary>
		StoppingControlled,
		/// <summary>
		/// Background state is stopping immediately, no 
		/// controlled shutdown is done.
		/// </summary>
		StoppingImmediate
	}

	/// <summary>
	/// Success criteria for How was it determined that a particular 
	/// call should be selected as the one to return from a dial. You can
	/// not change this value on a DialSync or DialAsync.  It MUST be 
	/// set on the <see cref="VoiceElements.Common.VoiceChannel.DialPrepare"/> method.
	/// </summary>
	public enum SuccessCriteria
	{
		/// <summary>
		/// The call has been determined to be successfully connected.
		/// </summary>
		Connected = 0,
		/// <summary>
		/// The call has been determined to be connected to a human.
		/// </summary>
		HumanDetected = 2,
		/// <summary>
		/// The call has been determined the connection was completed at the last digit
		/// </summary>
		DTMF = 1,
		/// <summary>
		/// The call has been determined to be connected to either a human or a machine.
		/// </summary>
		HumanOrMachineDetected = 3,
		/// <summary>
		/// The call has been determined to be connected to a machine.
		/// </summary>
		MachineDetected = 4

	}

	/// <summary>
	/// Way that a play/record function has terminated.
	/// </summary>
	[Flags]
	public enum TerminationCode
	{
		/// <summary>
		/// Normal termination.
		/// </summary>
		Normal = 0,
		/// <summary>
		/// Maximum number of DTMF digits reached 
		/// </summary>
		MaximumDTMF = 1,
		/// <summary>
		/// Maximum number of silence reached 
		/// </summary>
		MaximumSilence = 2,
		/// <summary>
		/// Maximum number of non-silence reached. 
		/// </summary>
		MaximumNonSilence = 4,
		/// <summary>
		/// Hangup.
		/// </summary>
		Hangup = 8,
		/// <summary>
		/// Maximum inter digit times reached.
		/// </summary>
		MaximumInterDigitTime = 0x0010,
		/// <summary>
		/// Maximum time reached.
		/// </summary>
		MaximumTime = 0x0020,
		/// <summary>
		/// Digit received
		/// </summary>
		Digit = 0x0040,			//First digit received
		/// <summary>
		/// Specified pattern detected
		/// </summary>
		Pattern = 0x0080,
		/// <summary>
		/// Function was stopped.
		/// </summary>
		UserStopped = 0x0100,	//Function was stopped (sending an IO_STOP)
		/// <summary>
		/// EOF was detected (or the end of the prompt).
		/// </summary>
		EndOfData = 0x0200,			
		/// <summary>
		/// A Tone was detected.
		/// </summary>
		Tone = 0x2000,					
		/// <summary>
		/// The caller barged in (for recording). This bit indicates the caller interrupted the prompt by recording over it.
		/// </summary>
		BargeIn = 0x8000,				//Caller interrupted play by speaking
		/// <summary>
		/// Speech detected.
		/// </summary>
		Speech = 0x40000,				//Speech detected
		/// <summary>
		/// Error occurred.
		/// </summary>
		Error = 0x80000,				//An error occured (see error string and error code)
		/// <summary>
		/// The specified maximum data count was exceeded
		/// </summary>
		MaximumData = 0x100000,			
		/// <summary>
		/// Beep detected.
		/// </summary>
		Beep = 0x800000,				//Beep was detected
		/// <summary>
		/// Some other error occurred.
		/// </summary>
		OtherError = -1					//Undetermined termination (error)
	}

	/// <summary>
	/// Format of the returned data.
	/// </summary>
	public enum DataFormat
	{
		/// <summary>
		/// Raw data file.
		/// </summary>
		Raw,
		/// <summary>
		/// Microsoft RIFF format wave file.
		/// </summary>
		Wave,
		/// <summary>
		/// Dialogic VAP proprietary file.
		/// </summary>
		Vap
	}

	///<summary>
	///QOS statistics events.
	///</summary>
	public enum QosEventType
	{
		///<summary>DTMF discarded; wrong DTMF duration.</summary>
		DtmfDiscarded = 1,
		///<summary>Lost packets</summary>
		LostPackets,
		///<summary>Jitter events</summary>
		Jitter,
		///<summary>RTT delay events</summary>
		RoundTripLatency,
		///<summary>RTCP timeout</summary>
		RtcpTimeout,
		///<summary>RTP timeout</summary>
		RtpTimeout
	}

	/// <summary>
	/// Used for Text To Speech.
	/// </summary>
	public enum FormatSpoken
	{
		/// <summary>
		/// Standard format.
		/// </summary>
		Standard,
		/// <summary>
		/// Expand most things intelligently.
		/// </summary>
		Intelligently,
		/// <summary>
		/// Expand any numbers as currency.
		/// </summary>
		Currency
	}

}
