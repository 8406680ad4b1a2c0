/*
 * Represents an analog telephony channel as a ChannelResource whose link is an AnalogChannelLink
 * built from the link info. The constructor blocks in WaitForConnection, logs before and after,
 * and on failure logs the message and rethrows, so construction fails outright. Event wiring is
 * left entirely to the base class.
 */
using System;
using VoiceElements.Common;
using VoiceElements.Interface;

namespace VoiceElements.Client
{
	/// <summary>
	/// Summary description for AnalogChannel.
	/// </summary>
	public class AnalogChannel : ChannelResource 
	{
		internal AnalogChannel(TelephonyServer telephonyServer,
			VoiceElements.Interface.TelephonyLinkInfo telephonyLinkInfo) :
			base (telephonyServer, telephonyLinkInfo)
		{
			try
			{
				Log.Write("AnalogChannel Constructed.");
				this.WaitForConnection();
				Log.Write("AnalogChannel Connected.");				
			}
			catch (Exception e)
			{
				Log.Write("AnalogChannel Constructor Failed: " + e.Message);
				throw e;
			}
		}

		private VoiceElements.Interface.AnalogChannelLink AnalogChannelLink
		{
			get 
			{
				// The cast assumes TelephonyLink was created by ConstructLink below; any other
				// link type would throw InvalidCastException.
				return (VoiceElements.Interface.AnalogChannelLink) this.TelephonyLink;
			}
		}

		internal override TelephonyLink ConstructLink() 
		{
			return new VoiceElements.Interface.AnalogChannelLink(TelephonyLinkInfo);
		}

		internal override void WireEvents()
		{
			base.WireEvents();
		}

		internal override void UnwireEvents()
		{
			base.UnwireEvents();
		}		

	}

	internal class WeakAnalogChannel : WeakChannelResource
	{
		public WeakAnalogChannel (AnalogChannel target) : base (target)
		{
		}
	}
}
