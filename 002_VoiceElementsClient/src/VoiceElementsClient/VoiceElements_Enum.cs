using System;
using System.Net.Sockets;
using System.Threading;
namespace VoiceElements.Client
{
    /*****************************
     * 
     *   Enumerators 
     * 
     *****************************/

    [Flags]
    public enum MediaType
    {
        /// <summary>
        /// Each value is its own bit, so values combine, e.g. Audio | Video = 3. None is 0, so
        /// HasFlag(MediaType.None) is always true; test for None with ==.
        /// </summary>
        None = 0,
        Audio = 1,
        Video = 2,
        Image = 4,
    }
    /// <summary>
    /// Start or stop media.
    /// </summary>
    public enum MediaOption
    {
        /// <summary>
        /// None is 0, so an unset MediaOption field reads as None rather than Start or Stop.
        /// </summary>
        None,
        Start,
        Stop,
    }

    /// <summary> 
    /// Fax encoding schemes.
    /// </summary>
    public enum FaxEncoding
    {
        /// <summary>
        /// MH encoding
        /// </summary>
        ModifiedHuffman,
        /// <summary>
        /// MR encoding
        /// </summary>
        ModifiedRead,
        /// <summary>
        /// MMR encoding
        /// </summary>
        ModifiedModifiedRead
    }

    /// <summary>
    /// Fax page base.
    /// </summary>
    public enum FaxPageBase
    {
        /// <summary>
        /// Page base = 0
        /// </summary>
        TF_BASE0,
        /// <summary>
        /// Page base = 1
        /// </summary>
        TF_BASE1
    }

    /// <summary>
    /// Fax Baud Rate
    /// </summary>
    public enum FaxBaudRate
    {
        MaximumBaud = 65535,
        /// <summary>
        /// The named rates hold their rate as the value, so (int)FaxBaudRate.Baud_9600 is 9600 and
        /// needs no lookup table.
        /// </summary>
        Baud_14400 = 14400,
        Baud_12200 = 12200,
        Baud_9600 = 9600,
        Baud_7200 = 7200,
        Baud_4800 = 4800,
        Baud_2400 = 2400,
    }

    /// <summary>
    /// Fax Resolution
    /// </summary>
    public enum FaxResolution
    {
        /// <summary>
        /// The values are vertical resolutions in lines per inch; High is exactly twice Low (196 =
        /// 2 × 98).
        /// </summary>
        High = 196,
        Low = 98
    }

    /// <summary>
    /// Fax width
    /// </summary>
    public enum FaxWidth : int
    {
        Width1748 = 1728,
        Width2048 = 2048,
        Width2432 = 2432
    }

    /// <summary>
    /// Fax Error Correction Modes ECM/Non-ECM.
    /// </summary>
    public enum FaxEcmMode
    {
        /// <summary>
        /// Numbering starts at 1, so default(FaxEcmMode), which is 0, matches no member.
        /// </summary>
        ECM = 0x01,
        NoECM = 0x02
    }

    /// <summary>
    /// Octet 3 of the DCS frame.
    /// In the procedure interrupt facility, Phase D is interrupted to permit a four-transaction message exchange, 
    /// consisting of commands PRI-EOP, PRI-MPS, and PRI-EOM by calling and called stations. 
    /// The commands use the same codes as the EOP, MPS, and EOM commands, respectively. 
    /// <para>
    /// Flags:
    /// EndOfProcedure
    /// MultiPageSignal
    /// EndOfMessage
    /// Poll
    /// PRI_EndOfProcedure
    /// PRI_MultiPageSignal
    /// PRI_EndOfMessage
    /// </para>
    /// </summary>
    public enum FaxPhaseDCommand
    {
        /// <summary>
        /// Each PRI_ code is its base command plus 16, e.g. PRI_MultiPageSignal 17 =
        /// MultiPageSignal 1 + 16. Poll has no PRI_ form.
        /// </summary>
        EndOfProcedure = 0,
        MultiPageSignal = 1,
        EndOfMessage = 2,
        Poll = 3,
        PRI_EndOfProcedure = 16,
        PRI_MultiPageSignal = 17,
        PRI_EndOfMessage = 18
    }

    /// <summary>
    /// Octet 3 of the DIS frame.
    /// In the procedure interrupt facility, Phase D is interrupted to permit a four-transaction message exchange, 
    /// consisting of commands PRI-EOP, PRI-MPS, and PRI-EOM by calling and called stations. 
    /// The replies use the same codes as the MCF, RTN, RTP, PIP, and PIN replies to EOP, MPS, and EOM commands, respectively.
    /// <para>
    /// Flags:
    /// MessageConfirmation
    /// RetrainNegative
    /// RetrainPositive
    /// ProcedureInterruptPositive
    /// ProcedureInterruptNegative
    /// </para>
    /// </summary>
    public enum FaxPhaseDReply
    {
        /// <summary>
        /// Despite the "Flags" list in the summary, these are sequential codes, not bits. OR-ing
        /// them produces another member, e.g. 0x01 | 0x02 = 0x03 = RetrainPositive, so compare with
        /// ==.
        /// </summary>
        MessageConfirmation = 0x01,
        RetrainNegative = 0x02,
        RetrainPositive = 0x03,
        ProcedureInterruptPositive = 0x04,
        ProcedureInterruptNegative = 0x05,
    }

    /// <summary>
    /// Fax Termination Mask
    /// </summary>
    [Flags]
    public enum FaxTerminationMask
    {
        /// <summary>
        /// These are powers of two and may be combined. No member is 0, so an empty mask has no
        /// name.
        /// </summary>
        NormalCompletion = 0x01,
        Polled = 0x02,
        VoiceRequest = 0x04
    }

    /// <summary>
    /// Phase E status values reported when a fax transmission or reception ends.
    /// </summary>
    public enum PhaseEStatus
    {
        /// <summary>
        /// Not Specified
        /// </summary>
        NotSpecified = 0,
        /// <summary>
        /// EFX_T1EXPTX       100	PhD Timeout expired
        /// </summary>
        EFX_T1EXPTX = 100,
        /// <summary>
        /// EFX_NODISTX       101	Receiver went off hook and DIS detect but no DCS
        /// </summary>
        EFX_NODISTX = 101,
        /// <summary>
        /// EFX_GOTDCNTX      102	Receiver went on-hook with no DCS
        /// </summary>
        EFX_GOTDCNTX = 102,
        /// <summary>
        /// EFX_BADDCSTX      103	Command to receiver deemed invalid
        /// </summary>
        EFX_BADDCSTX = 103,
        /// <summary>
        /// EFX_PHBDEADTX     104	No good 1750 Hz tone from receiver
        /// </summary>
        EFX_PHBDEADTX = 104,
        /// <summary>
        /// EFX_NOISETX       105	Noisy channel
        /// </summary>
        EFX_NOISETX = 105,
        /// <summary>
        /// EFX_BADPGTX       106	Received page is invalid
        /// </summary>
        EFX_BADPGTX = 106,
        /// <summary>
        /// EFX_PHDDEADTX     107	Receiver fax not responding to Phase D
        /// </summary>
        EFX_PHDDEADTX = 107,
        /// <summary>
        /// EFX_TXCOMP        108	Transmission completed normally
        /// </summary>
        EFX_TXCOMP = 108,
        /// <summary>
        /// EFX_RXCOMP        109	Error in Phase D, receive complete phase E occured.
        /// </summary>
        EFX_RXCOMP = 109,
        /// <summary>
        /// EFX_INVALRSPTX    110	Received Phase D response was invalid.
        /// </summary>
        EFX_INVALRSPTX = 110,
        /// <summary>
        /// EFX_NOFINERECTX   111	Timeout or DCN received before Phase B.
        /// </summary>
        EFX_NOFINERECTX = 111,
        /// <summary>
        /// EFX_T2EXPRX       112	Phase D Timeout expired
        /// </summary>
        EFX_T2EXPRX = 112,
        /// <summary>
        /// EFX_T2EXPMPSRX    113	Timeout waiting before sending a response to a MPS.
        /// </summary>
        EFX_T2EXPMPSRX = 113,
        /// <summary>
        /// EFX_T2EXPDCNRX    114	Timeout waiting for a DCN after sending a response to EOP.
        /// </summary>
        EFX_T2EXPDCNRX = 114,
        /// <summary>
        /// EFX_T2EXPDRX      115	Timeout waiting for a Phase D command
        /// </summary>
        EFX_T2EXPDRX = 115,
        /// <summary>
        /// EFX_INVALCMDRX    116	Received an invalid command.
        /// </summary>
        EFX_INVALCMDRX = 116,
        /// <summary>
        /// EFX_T2EXPFAXRX    117	Timeout waiting for a Phase D command during fax receive.
        /// </summary>
        EFX_T2EXPFAXRX = 117,
        /// <summary>
        /// EFX_T2EXPRRRX     118	Timeout waiting for a retrain response
        /// </summary>
        EFX_T2EXPRRRX = 118,
        /// <summary>
        /// EFX_T1EXPRX       120 Timeout waiting for phase B signal
        /// </summary>
        EFX_T1EXPRX = 120,
        /// <summary>
        /// EFX_GOTDCSRX      121	We got a good dcs.
        /// </summary>
        EFX_GOTDCSRX = 121,
        /// <summary>
        /// EFX_WHYDCNRX      127	Remote station needs to adjust operating parameters. No image transfer has taken place.
        /// </summary>
        EFX_WHYDCNRX = 127,
        /// <summary>
        /// EFX_DCNDATARX     128	Remote refused to receive a 8.x Kbs or 14.4 Kbs data signal.
        /// </summary>
        EFX_DCNDATARX = 128,
        /// <summary>
        /// EFX_DCNFAXRX      129	Remote has too many bad lines to continue.
        /// </summary>
        EFX_DCNFAXRX = 129,
        /// <summary>
        /// EFX_DCNPHDRX      130	Unable to decode last line of the image.
        /// </summary>
        EFX_DCNPHDRX = 130,
        /// <summary>
        /// EFX_DCNNORTNRX    131	Remote cannot receive image.
        /// </summary>
        EFX_DCNNORTNRX = 131,
        /// <summary>
        /// EFX_DCNRRDRX      132	Remote cannot receive image because of poor resolution.
        /// </summary>
        EFX_DCNRRDRX = 132,
        /// <summary>
        /// EFX_BUSYCHN       140	The requested channel is busy.
        /// </summary>
        EFX_BUSYCHN = 140,
        /// <summary>
        /// EFX_COMMERRTX     190	A communication error occurred in transmitted data.
        /// </summary>
        EFX_COMMERRTX = 190,
        /// <summary>
        /// EFX_COMMERRRX     191	A communication error occurred in received data.
        /// </summary>
        EFX_COMMERRRX = 191,
        /// <summary>
        /// EFX_NOFAXRX       193	A fax connection was not established.
        /// </summary>
        EFX_NOFAXRX = 193,
        /// <summary>
        /// EFX_NOEOLRX       194	Could not find the end of line in the received image.
        /// </summary>
        EFX_NOEOLRX = 194,
        /// <summary>
        /// EFX_NOCARRIERRX   195	Lost carrier.
        /// </summary>
        EFX_NOCARRIERRX = 195,
        /// <summary>
        /// EFX_NXTCMDTX      197	Next command already received.
        /// </summary>
        EFX_NXTCMDTX = 197,
        /// <summary>
        /// EFX_NXTCMDRX      198	No next command
        /// </summary>
        EFX_NXTCMDRX = 198,
        /// <summary>
        /// EFX_ABORTCMD      199	Operation aborted by SC_term.
        /// </summary>
        EFX_ABORTCMD = 199,
        /// <summary>
        /// EFX_CHIPNORESP    200	Fax chip did not respond to a command.
        /// </summary>
        EFX_CHIPNORESP = 200,
        /// <summary>
        /// EFX_CEDTONE       201	Accidentaly received a CED tone.
        /// </summary>
        EFX_CEDTONE = 201,
        /// <summary>
        /// EFX_NOWIDTHTX     202	Image width does not match the remote's width.
        /// </summary>
        EFX_NOWIDTHTX = 202,
        /// <summary>
        /// EFX_OPINTFAIL     203	Operator interface failed.
        /// </summary>
        EFX_OPINTFAIL = 203,
        /// <summary>
        /// EFX_HDLCCARR      204	HDLC carrier lost, cable disconnected
        /// </summary>
        EFX_HDLCCARR = 204,
        /// <summary>
        /// EFX_PNSUCRX       205	Received PIN signal
        /// </summary>
        EFX_PNSUCRX = 205,

        // ECM termination values
        /// <summary>
        /// EFX_ECMRNRTX      210 Received an Receive not ready packet.
        /// </summary>
        EFX_ECMRNRTX = 210,
        /// <summary>
        /// EFX_ECMPHDTX      211	PHD response
        /// </summary>
        EFX_ECMPHDTX = 211,
        /// <summary>
        /// EFX_ECMPHDRX      212	PHD request
        /// </summary>
        EFX_ECMPHDRX = 212,
        /// <summary>
        /// EFX_INVALMMRTX    213	Unable to meet required MMR compression ratio
        /// </summary>
        EFX_INVALMMRTX = 213,
        /// <summary>
        /// EFX_SIGNALTIMEOUT 214	No data coming in for 30 seconds.
        /// </summary>
        EFX_SIGNALTIMEOUT = 214,
        /// <summary>
        /// EFX_DCNTIMEOUT    215	No period after last page was sent.
        /// </summary>
        EFX_DCNTIMEOUT = 215,

        // VoIP termination values
        /// <summary>
        /// EFX_BADIPADDRESS  216	Invalid IP address
        /// </summary>
        EFX_BADIPADDRESS = 216,
        /// <summary>
        /// EFX_CTBUSERROR    217	Cannot communicate with device.	
        /// </summary>
        EFX_CTBUSERROR = 217
    }

    /// <summary>
    /// Result values.
    /// </summary>
    public enum FaxResult : int
    {
        /// <summary>
        /// Values below zero lie outside the 0x100 block used by the other error codes, so a check
        /// for failure must cover both negatives and values from 0x100 up; only Normal is 0.
        /// </summary>
        RemoteDisconnect = -2,
        Error = -1,
        Normal = 0x00,

        /// <summary>
        /// Codes count up from 0x100 (256), e.g. BadTiff 0x104 = 260. 0x117 is skipped, so an
        /// incoming 0x117 cast to FaxResult has no name and prints as its number.
        /// </summary>
        NotImplemented = 0x100,
        Polled = 0x101,
        NoPoll = 0x102,
        NotCompatible = 0x103,
        BadTiff = 0x104,
        BadTag = 0x105,
        NoPage = 0x106,
        Disconnect = 0x107,
        RetryDisconnect = 0x108,
        BadIott = 0x109,
        BadPage = 0x10A,
        NoState = 0x10B,
        BadState = 0x10C,
        MaxChanCapacity = 0x10D,
        NoMemory = 0x10E,
        /// <summary>
        /// 0x010F has the same value as 0x10F (271); the leading zero changes nothing.
        /// </summary>
        InvalidArgument = 0x010F,
        InvalidFunction = 0x110,
        NoFaxCapability = 0x111,
        NotIdle = 0x112,
        BadParameter = 0x113,
        BadTiffHeader = 0x114,
        Unsupported = 0x115,
        FirmwareVersion = 0x116,
        NsfBuffer = 0x118,
        NoData = 0x119,
        NoTimeSlot = 0x11A,
        InvalidFont = 0x11B,

        /// <summary>
        /// This second block sits at the top of the 0x1xx range, 0x1FB to 0x1FF (507 to 511), with
        /// nothing named between 0x11C and 0x1FA.
        /// </summary>
        InvalidCommandData = 0x1FB,
        FirmwareError = 0x1FC,
        BadPhase = 0x1FD,
        DriverError = 0x1FE,
        LibraryError = 0x1FF
    }

    /// <summary>
    /// Status values for phase B.
    /// </summary>
    [Flags]
    public enum PhaseBStatus
    {
        /// <summary>
        /// The bits start at 0x100, so the low byte is never a named flag. Several may be set at
        /// once, e.g. 0x500 = RemoteIdAvailable | DcsOrDis. A status of 0 has no name.
        /// </summary>
        RemoteIdAvailable = 0x100,
        RemoteStationNsfAvailable = 0x200,
        DcsOrDis = 0x400,
        SubaddressRoutingMessageAvailable = 0x800,
    }

    /// <summary>
    /// Current state of fax processing.
    /// <para>
    /// <see cref="VoiceElements.Client.FaxState" />
    /// <see cref="VoiceElements.Client.FaxStatusEventArgs" />
    /// </para>
    /// </summary>
    public enum FaxState
    {
        /// <summary>
        /// The values are not contiguous (1, 8, 9, 10), so states cannot be stepped through by
        /// adding one. default(FaxState), 0, is not a member.
        /// </summary>
        Idle = 1,
        Sending = 8,
        Receiving = 9,
        FaxIo = 10
    }

    /// <summary>
    /// IP Voice session connection state.
    /// </summary>
    public enum RemoteObjectState : int
    {
        /// <summary>
        /// Error is 0, so an unassigned RemoteObjectState field reads as Error, not Disconnected.
        /// </summary>
        Error = 0x00,
        Disconnected = 0x01,
        Connected = 0x02
    }
}
