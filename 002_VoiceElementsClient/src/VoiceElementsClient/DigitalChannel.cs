/*
 * Represents a channel resource whose link is a DigitalChannelLink, and reads two byte-array
 * messages from the server. The constructor runs the base setup, then blocks in WaitForConnection.
 * It logs success, or logs and rethrows on failure. Each property read builds a version-1 packet
 * keyed by the link's Guid and sends it through ExecuteCommandHelper. It then parses the reply, so
 * every access is a separate round trip and nothing is cached. WeakDigitalChannel only passes a
 * DigitalChannel to WeakChannelResource.
 */
using System;

using VoiceElements.Interface;
using VoiceElements.Common;

namespace VoiceElements.Client
{
  public class DigitalChannel : ChannelResource
	{
		#region Constructors & Destructors
    internal DigitalChannel(TelephonyServer telephonyServer, TelephonyLinkInfo telephonyLinkInfo)
			: base(telephonyServer, telephonyLinkInfo)
		{
			try
			{
				Log.Write("DigitalChannel Constructed.");
        WaitForConnection();
        Log.Write("DigitalChannel Connected.");
			}
			catch (Exception ex)
			{
				Log.Write("DigitalChannel Constructor Failed: " + ex.Message);
				throw ex;
			}
		}
		#endregion

    #region Properties
    /// <summary>
    /// The cast holds only because ConstructLink creates a DigitalChannelLink. A different link
    /// type would make this throw InvalidCastException.
    /// </summary>
    private DigitalChannelLink DigitalChannelLink { get { return (DigitalChannelLink)TelephonyLink; } }
    #endregion

    #region Helpers
    internal override TelephonyLink ConstructLink()
    {
      return new DigitalChannelLink(TelephonyLinkInfo);
    }

    internal override void WireEvents()
    {
      base.WireEvents();
    }

    internal override void UnwireEvents()
    {
      base.UnwireEvents();
    }
    #endregion

    public byte[] SetupMessage
    {
      get
      {
        // The packet carries the command name, a 1024 buffer size and version 1, and takes no
        // arguments beyond the link Guid.
        VPacket vPkt = new VPacket(TelephonyLinkInfo.Guid, 1024, "DigitalChannel.SetupMessage.Get", 1);
        vPkt.DoneWriting();
        byte[] reply = TelephonyServer.ExecuteCommandHelper(vPkt.Buffer, "DigitalChannel::SetupMessage()");

        vPkt = VPacket.FromByteArray(reply, "DigitalChannel.SetupMessage.Reply");
        int version = vPkt.Version;
        // Only a version-1 reply is accepted. Any other version still finishes reading the packet,
        // then throws.
        if (version == 1)
        {
          byte[] setupRequest = (byte[])vPkt.Deserialize();
          vPkt.DoneReading();
          return setupRequest;
        }
        vPkt.DoneReading();
        throw new Exception("DigitalChannel::SetupMessage() Wrong Packet Version Received From Invocation.");
      }
    }

    public byte[] FacilityMessage
    {
      get
      {
        VPacket vPkt = new VPacket(TelephonyLinkInfo.Guid, 1024, "DigitalChannel.FacilityMessage.Get", 1);
        vPkt.DoneWriting();
        byte[] reply = TelephonyServer.ExecuteCommandHelper(vPkt.Buffer, "DigitalChannel::FacilityMessage()");
        
        vPkt = VPacket.FromByteArray(reply, "DigitalChannel.FacilityMessage.Reply");
        int version = vPkt.Version;
        if (version == 1)
        {
          byte[] facilityMessage = (byte[])vPkt.Deserialize();
          vPkt.DoneReading();
          return facilityMessage;
        }
        vPkt.DoneReading();
        throw new Exception("DigitalChannel::FacilityMessage() Wrong Packet Version Received From Invocation.");
      }
    }
	}

  internal class WeakDigitalChannel : WeakChannelResource
  {
    public WeakDigitalChannel(DigitalChannel target)
      : base(target)
    {
    }
  }
}
