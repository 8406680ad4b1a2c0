/*
 * Represents a channel resource backed by a T1ChannelLink. The constructor waits for the
 * connection, logs, and rethrows on failure. WireEvents and UnwireEvents only defer to the base.
 * WeakT1Channel wraps an instance for WeakChannelResource.
 */
using System;

using VoiceElements.Common;
using VoiceElements.Interface;

namespace VoiceElements.Client
{
	public class T1Channel : ChannelResource
	{
		#region Constructors & Destructors
		internal T1Channel(TelephonyServer telephonyServer, TelephonyLinkInfo telephonyLinkInfo)
			: base(telephonyServer, telephonyLinkInfo)
		{
			try
			{
				Log.Write("T1Channel Constructed.");
        WaitForConnection();
        Log.Write("T1Channel Connected.");
			}
			catch (Exception ex)
			{
				Log.Write("T1Channel Constructor Failed: " + ex.Message);
				throw ex;
			}
		}
		#endregion

    #region Properties
    /// <summary>
    /// Valid only because ConstructLink returns a T1ChannelLink, and any other link type would fail
    /// this cast.
    /// </summary>
    private T1ChannelLink T1ChannelLink { get { return (T1ChannelLink)TelephonyLink; } }
    #endregion

    #region Helpers
    internal override TelephonyLink ConstructLink()
    {
      return new T1ChannelLink(TelephonyLinkInfo);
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

	}

  internal class WeakT1Channel : WeakChannelResource
  {
    public WeakT1Channel(T1Channel target)
      : base(target)
    {
    }
  }

}
