using System;

using VoiceElements.Common;
using VoiceElements.Interface;

namespace VoiceElements.Client
{
    /// <summary>
    /// A voice resource on the telephony server: plays files and collects digits on the channel it belongs to.
    /// </summary>
    public class VoiceResource : RoutableResource
    {
        private string m_DigitBuffer = "";

        internal VoiceResource(TelephonyServer telephonyServer, TelephonyLinkInfo telephonyLinkInfo)
            : base(telephonyServer, telephonyLinkInfo)
        {
            WaitForConnection();
        }

        internal override TelephonyLink ConstructLink()
        {
            return null;
        }

        /// <summary>
        /// The digits collected by the last GetDigits.
        /// </summary>
        public string DigitBuffer
        {
            get
            {
                return m_DigitBuffer;
            }
        }

        /// <summary>
        /// Plays a wave file.  With CacheMode.DataOnly the server pulls the file's data from this client.
        /// </summary>
        public TerminationCode Play(string filename)
        {
            if (filename == null)
            {
                throw new ElementsException("filename cannot be null.");
            }
            VPacket vp = new VPacket(TelephonyLinkInfo.Guid, 1024 + (filename.Length * 2), "VoiceResource.Play.FileInformation.Invoke", 1);
            vp.Serialize(new FileInformation(filename, TelephonyServer.CacheMode));
            vp.DoneWriting();
            byte[] reply = TelephonyServer.ExecuteCommandHelperAsync(vp.Buffer, "VoiceResource::Play()");
            vp = VPacket.FromByteArray(reply, "VoiceResource.Play.FileInformation.Reply");
            if (vp.Version != 1)
            {
                vp.DoneReading();
                throw new Exception("VoiceResource::Play() Wrong Packet Version Received From Invocation.");
            }
            TerminationCode terminationCode = (TerminationCode)vp.BinaryReader.ReadInt32();
            vp.DoneReading();
            return terminationCode;
        }

        /// <summary>
        /// Collects digits until one of the termination digits, the maximum number of digits, the maximum time
        /// or the maximum time between digits is reached (times in seconds).  The digits land in DigitBuffer.
        /// </summary>
        public TerminationCode GetDigits(int maximumDigits, int maximumTime, string terminationDigits, int interDigitTime, bool clearDigitBuffer)
        {
            VPacket vp = new VPacket(TelephonyLinkInfo.Guid, 1024, "VoiceResource.GetDigits.Invoke", 1);
            vp.BinaryWriter.Write(maximumDigits);
            vp.BinaryWriter.Write(maximumTime);
            vp.WriteNullableString(terminationDigits);
            vp.BinaryWriter.Write(interDigitTime);
            vp.BinaryWriter.Write(clearDigitBuffer);
            vp.DoneWriting();
            byte[] reply = TelephonyServer.ExecuteCommandHelperAsync(vp.Buffer, "VoiceResource::GetDigits()");
            vp = VPacket.FromByteArray(reply, "VoiceResource.GetDigits.Reply");
            if (vp.Version != 1)
            {
                vp.DoneReading();
                throw new Exception("VoiceResource::GetDigits() Wrong Packet Version Received From Invocation.");
            }
            TerminationCode terminationCode = (TerminationCode)vp.BinaryReader.ReadInt32();
            m_DigitBuffer = vp.ReadNullableString();
            vp.DoneReading();
            return terminationCode;
        }
    }
}
