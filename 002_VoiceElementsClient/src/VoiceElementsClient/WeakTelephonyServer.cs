/*
 * Wraps a TelephonyServer as a WeakClientObject and writes a trace line when the wrapper is
 * finalized.
 */
namespace VoiceElements.Client
{
	internal class WeakTelephonyServer : WeakClientObject
	{
		public WeakTelephonyServer(TelephonyServer target)
			: base(target)
		{
		}

		~WeakTelephonyServer()
		{
			System.Diagnostics.Trace.WriteLine("WeakTelephonyServer cleaned up");
		}

	}
}
