using System;
using VoiceElements.Common;
using VoiceElements.Interface;

namespace VoiceElements.Client
{
	/// <summary>
	/// Summary description for MsiChannel.
	/// </summary>
	public class MsiChannel : ChannelResource
	{
		/// <summary>
		/// Blocks until the link to the server reports connected. A failure is logged and rethrown,
		/// so callers never receive a channel whose connection did not complete.
		/// </summary>
		internal MsiChannel(TelephonyServer telephonyServer,
			VoiceElements.Interface.TelephonyLinkInfo telephonyLinkInfo) :
			base (telephonyServer, telephonyLinkInfo)
		{
			try
			{
				Log.Write("MsiChannel Constructed.");
				this.WaitForConnection();
				Log.Write("MsiChannel Connected.");				
			}
			catch (Exception e)
			{
				Log.Write("MsiChannel Constructor Failed: " + e.Message);
				throw e;
			}
		}

		/// <summary>
		/// Returns null. This class builds no TelephonyLink of its own.
		/// </summary>
		internal override TelephonyLink ConstructLink() 
		{
			return null;
		}

		internal override void WireEvents()
		{
			base.WireEvents();
		}

		internal override void UnwireEvents()
		{
			base.UnwireEvents();
		}		

		/// <summary>
		/// Sends one PlayZipTone invoke and returns the termination code from the reply. Hangup is
		/// only the starting value: a version-1 reply always replaces it, and any other version
		/// throws.
		/// </summary>
		public VoiceElements.Common.TerminationCode PlayZipTone()
		{
			VoiceElements.Common.TerminationCode terminationCode =
				VoiceElements.Common.TerminationCode.Hangup;

			// set the size
			int bufferSize = 1024;
			
			// package up the invocation
			VPacket vPacket = new VPacket(TelephonyLinkInfo.Guid,
										  bufferSize,
										  "MsiChannel.PlayZipTone.Invoke",
										  1);
			// Writing is closed before Buffer is handed to ExecuteCommandHelper.
			vPacket.DoneWriting();

			// make the invocation
			byte[] vPacketBuffer = TelephonyServer.ExecuteCommandHelper(
				vPacket.Buffer, "MsiChannel::PlayZipTone()");

			// we got a reply, turn it into a vPacket
			vPacket = VPacket.FromByteArray(vPacketBuffer,
				"MsiChannel.PlayZipTone.Reply");
			
			// check the packet version
			switch (vPacket.Version)
			{
				// Version 1 replies carry exactly one Int32, which is cast straight to
				// TerminationCode.
				case 1:
					// the stuff we're really interested in:
					terminationCode = (VoiceElements.Common.TerminationCode)vPacket.BinaryReader.ReadInt32();
		
					// we're done reading the vPacket now
					vPacket.DoneReading();
					break;
				// DoneReading runs on this path too, so the reply is finished with whether the
				// version matches or not.
				default: // whoa, wrong packet version from reply
					vPacket.DoneReading();
					throw new Exception("MsiChannel::PlayZipTone() " +	"Wrong Packet Version Received From Invocation.");
			}
			return terminationCode;
		}

	}

	internal class WeakMsiChannel : WeakChannelResource
	{
		public WeakMsiChannel (MsiChannel target) : base (target)
		{
		}
	}
}
