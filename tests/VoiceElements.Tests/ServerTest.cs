using System;
using System.Threading;
using VoiceElements.Client;
using VoiceElements.StandIn;
using Xunit;

// The client library keeps static state (its main loop); its tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VoiceElements.Tests
{
    /// <summary>Each test gets the stand-in telephony server on a free loopback port and a TelephonyServer connected to it.</summary>
    public abstract class ServerTest : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port. The credentials are the ones the client passes
        /// below.
        /// </summary>
        protected readonly StandInServer Server = new StandInServer(0, "U", "P");
        protected readonly TelephonyServer Client;

        protected ServerTest()
        {
            Client = new TelephonyServer(Server.Url, "U", "P");
        }

        public virtual void Dispose()
        {
            // The client goes first, while the server it is connected to is still running.
            Client.Dispose();
            Server.Dispose();
        }

        /// <summary>Waits for an event the test set up to signal.</summary>
        protected static void Await(ManualResetEventSlim signal)
        {
            // The wait is bounded, so a lost event fails the test instead of hanging it.
            Assert.True(signal.Wait(TimeSpan.FromSeconds(15)), "the event did not arrive");
        }
    }
}
