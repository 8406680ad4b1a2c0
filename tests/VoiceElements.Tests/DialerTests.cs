/*
 * Checks the client's outbound dialer against a StandInServer. Calls are queued, or started
 * directly in Direct mode, and the dialer reports to each TestDialer through OnDialStart and
 * OnDialComplete; the tests then check what those callbacks recorded. DialerFixture gives every
 * DialerTests test the same server and TelephonyServer, because the dialer keeps static state, and
 * it stops the dialer once the class is done. Started numbers go into one static list shared by
 * all TestDialers, so each test uses its own numbers. Several tests take channels with
 * HoldChannels so that queued items wait, then dispose those channels to control the order of
 * dialing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using VoiceElements.Client;
using VoiceElements.Common;
using VoiceElements.Interface;
using VoiceElements.StandIn;
using Xunit;
using CallPriority = VoiceElements.Client.CallPriority;
using DialReturnType = VoiceElements.Client.DialReturnType;
using DialType = VoiceElements.Client.DialType;
using SuccessCriteria = VoiceElements.Client.SuccessCriteria;

namespace VoiceElements.Tests
{
    /// <summary>The dialer keeps its TelephonyServer in static state: its tests share one.</summary>
    public sealed class DialerFixture : ServerTest
    {
        /// <summary>
        /// These expose the protected Server and Client of ServerTest, so that DialerTests can
        /// reach the shared pair through the fixture it receives in its constructor.
        /// </summary>
        public StandInServer StandIn { get { return Server; } }
        public TelephonyServer TelephonyServer { get { return Client; } }

        public override void Dispose()
        {
            // StopDialer runs before base.Dispose disposes the client and then the server, so the
            // dialer is stopped while its connection is still up.
            Client.StopDialer();
            base.Dispose();
        }
    }

    /// <summary>The application's Dialer: records what the dialer tells it.</summary>
    public class TestDialer : Dialer
    {
        /// <summary>
        /// This list is static, so it holds numbers from every test in the class, and a test that
        /// checks order filters it by its own prefix. It is locked because OnDialStart and
        /// WasStarted can run on different threads.
        /// </summary>
        public static readonly List<string> Started = new List<string>();
        /// <summary>
        /// OnDialComplete sets this. Await waits on it for up to 20 seconds, and a test that
        /// expects no completion waits on it directly with a short timeout.
        /// </summary>
        public readonly ManualResetEventSlim Completed = new ManualResetEventSlim();
        /// <summary>
        /// This hook lets a test act at dial start, for example to press digits on the device or to
        /// throw and make dialing fail.
        /// </summary>
        public Action<TestDialer> Starting;
        /// <summary>
        /// OnDialComplete returns this value. It is false unless the test sets it, and in a
        /// sequential list only an accepted call ends the list.
        /// </summary>
        public bool Accept;
        public ChannelResource Channel;

        public TestDialer(string phoneNumber) : base(phoneNumber, "5550100")
        {
        }

        public override void OnDialStart()
        {
            lock (Started)
            {
                // The number is recorded before Starting runs, so a dialer whose Starting hook
                // throws still counts as started.
                Started.Add(PhoneNumber);
            }
            if (Starting != null)
            {
                Starting(this);
            }
        }

        public override bool OnDialComplete(ChannelResource channelResource)
        {
            // The channel is null when the success criteria was not met or dialing failed, so
            // tests read "Channel != null" as "criteria met".
            Channel = channelResource;
            Completed.Set();
            return Accept;
        }

        public bool WasStarted
        {
            // This is true if any TestDialer in the class has started this number, which is why
            // every test uses numbers no other test uses.
            get { lock (Started) { return Started.Contains(PhoneNumber); } }
        }
    }

    public class DialerTests : IClassFixture<DialerFixture>
    {
        readonly StandInServer Server;
        readonly TelephonyServer Client;

        public DialerTests(DialerFixture fixture)
        {
            Server = fixture.StandIn;
            Client = fixture.TelephonyServer;
        }

        static void Await(TestDialer dialer)
        {
            // On timeout the assertion message names the number that never reached OnDialComplete.
            Assert.True(dialer.Completed.Wait(TimeSpan.FromSeconds(20)), dialer.PhoneNumber + " did not complete");
        }

        static List<TestDialer> Dialers(params string[] numbers)
        {
            // This builds the list form that the QueueCall overloads with a DialType take.
            return numbers.Select(n => new TestDialer(n)).ToList();
        }

        // Holds every channel but one, so that queued items are dialed one at a time once it is free.
        List<ChannelResource> HoldChannels()
        {
            // The client takes channels here, so the dialer finds fewer free ones until the caller
            // disposes the returned list.
            List<ChannelResource> held = Client.GetAllChannels();
            // This waits up to 5 seconds for the queue to drain. The result is ignored, so the
            // test goes on after a timeout.
            SpinWait.SpinUntil(() => Client.DialerQueue.Count == 0, 5000);
            return held;
        }

        [Fact]
        public void AQueuedCallReachesOnDialCompleteWithItsChannelOnlyWhenItsCriteriaIsMet()
        {
            TestDialer answered = new TestDialer("6001001");
            TestDialer busy = new TestDialer("6001002");
            // Without an outcome set, the server answers a number, which is how "6001001" ends
            // Connected.
            Server.SetNumberOutcome("6001002", DialResult.Busy);

            // The single-dialer QueueCall uses the default criteria. The answered call meets it
            // and gets a channel; the busy call reaches OnDialComplete with a null channel.
            Client.QueueCall(answered);
            Client.QueueCall(busy);

            Await(answered);
            Assert.NotNull(answered.Channel);
            Assert.Equal(DialResult.Connected, answered.DialResult);
            Assert.Equal(DialReturnType.Successful, answered.DialReturnType);
            // The dialer reports the name of the device it dialed on, here a SIP channel.
            Assert.StartsWith("Sip-", answered.DeviceName);
            Await(busy);
            Assert.Null(busy.Channel);
            Assert.Equal(DialResult.Busy, busy.DialResult);

            // dialing that fails still reaches OnDialComplete
            TestDialer failing = new TestDialer("6001003");
            // The exception thrown from OnDialStart does not stop completion: the dialer still
            // calls OnDialComplete, with no channel and ConditionNotMet.
            failing.Starting = d => { throw new InvalidOperationException("the application failed"); };
            Client.QueueCall(failing);
            Await(failing);
            Assert.Null(failing.Channel);
            Assert.Equal(DialReturnType.ConditionNotMet, failing.DialReturnType);
        }

        [Theory]
        [InlineData(SuccessCriteria.HumanDetected, DialResult.HumanDetected, true)]
        [InlineData(SuccessCriteria.HumanDetected, DialResult.MachineDetected, false)]
        [InlineData(SuccessCriteria.MachineDetected, DialResult.MachineDetected, true)]
        [InlineData(SuccessCriteria.HumanOrMachineDetected, DialResult.MachineDetected, true)]
        [InlineData(SuccessCriteria.HumanOrMachineDetected, DialResult.FaxToneDetected, false)]
        public void CallProgressAnalysisDecidesTheSuccessCriteria(SuccessCriteria successCriteria, DialResult outcome, bool met)
        {
            // The number joins the two enum values, so each InlineData row dials its own number
            // and its outcome setting doesn't collide with another row's.
            TestDialer dialer = new TestDialer("6002" + (int)successCriteria + (int)outcome);
            Server.SetNumberOutcome(dialer.PhoneNumber, outcome);

            Client.QueueCall(new List<TestDialer> { dialer }, DialType.Sequential, CallPriority.Normal, successCriteria);

            Await(dialer);
            // A criteria based on human or machine detection makes the dialer run call progress
            // analysis, and the outcome set on the server becomes the DialResult.
            Assert.Equal(CallProgress.AnalyzeCall, dialer.CallProgress);
            Assert.Equal(outcome, dialer.DialResult);
            // A channel is handed over only when the detected outcome satisfies the criteria. For
            // example, a machine fails HumanDetected, and fax tone fails HumanOrMachineDetected.
            Assert.Equal(met, dialer.Channel != null);
        }

        [Fact]
        public void DtmfCriteriaPlaysTheFileAndCollectsTheDigitsPressed()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wav");
            // 3000 zero bytes are enough for a file the server can cache and play.
            File.WriteAllBytes(file, new byte[3000]);
            try
            {
                TestDialer dialer = new TestDialer("6003001");
                Server.SetNumberOutcome(dialer.PhoneNumber, DialResult.MachineDetected);
                // The digit is pressed on the device at dial start, so it is waiting when the DTMF
                // criteria collects digits; "2" is one of the digits "12" passed to QueueCall.
                dialer.Starting = d => Server.PressDigits(d.DeviceName, "2");

                Client.QueueCall(new List<TestDialer> { dialer }, DialType.Sequential, CallPriority.Normal, SuccessCriteria.DTMF, file, "12");

                Await(dialer);
                Assert.NotNull(dialer.Channel);
                // The file is cached on the server under DataOnly, which shows the dialer sent and
                // played it.
                Assert.True(Server.IsCached(new FileInformation(file, CacheMode.DataOnly)));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void HighPriorityIsDialedFirst()
        {
            // With channels held, queued items can't be dialed, so the order they leave the queue
            // is decided when the channels are released.
            List<ChannelResource> held = HoldChannels();
            List<TestDialer> first = Dialers("6004001"), normal = Dialers("6004002"), high = Dialers("6004003");
            Client.QueueCall(first, DialType.Sequential, CallPriority.Normal);
            // "first" is taken off the queue before the others are queued, so it is dialed first
            // whatever the priority of the later items.
            SpinWait.SpinUntil(() => Client.DialerQueue.Count == 0, 5000);
            Client.QueueCall(normal, DialType.Sequential, CallPriority.Normal);
            Client.QueueCall(high, DialType.Sequential, CallPriority.High);

            // Releasing the channels lets the waiting items dial. The expected order is first,
            // then high, then normal, because the high item overtakes the normal one queued before
            // it.
            held.ForEach(c => c.Dispose());

            // "normal" is dialed last, so once it completes all three numbers are in Started.
            Await(normal[0]);
            List<string> order = TestDialer.Started.Where(n => n.StartsWith("6004")).ToList();
            Assert.Equal(new[] { "6004001", "6004003", "6004002" }, order);
        }

        [Fact]
        public void ASequentialListStopsAfterTheAcceptedCall()
        {
            // portsInUse is static and shared by every queue, so the test compares against its
            // value before the call rather than against zero.
            int portsInUse = DialerQueue.portsInUse;
            List<TestDialer> dialers = Dialers("6005001", "6005002", "6005003", "6005004");
            dialers[1].Accept = true;

            Client.QueueCall(dialers, DialType.Sequential);

            Await(dialers[1]);
            // The first call got a channel but declined it, because Accept is false, so the list
            // went on to the second call, which accepted.
            Assert.NotNull(dialers[0].Channel);
            Assert.NotNull(dialers[1].Channel);
            foreach (TestDialer remaining in dialers.Skip(2))
            {
                Await(remaining);
                Assert.Equal(DialReturnType.Cancelled, remaining.DialReturnType);
                // Calls after the accepted one complete as Cancelled without OnDialStart ever
                // running.
                Assert.False(remaining.WasStarted);
            }
            // the cancelled items held no port of their own
            Assert.True(SpinWait.SpinUntil(() => DialerQueue.portsInUse == portsInUse, 5000));
        }

        [Fact]
        public void ASimultaneousListHasOneWinnerAndGivesBackTheChannelsItCounted()
        {
            int portsInUse = DialerQueue.portsInUse;
            List<TestDialer> dialers = Dialers("6006001", "6006002", "6006003");

            Client.QueueCall(dialers, DialType.Simultaneous);

            // All three dialers reach OnDialComplete, but only one is given a channel.
            dialers.ForEach(Await);
            Assert.Single(dialers, d => d.Channel != null);
            // QueueChannelsToUse is held against this count.
            Assert.True(SpinWait.SpinUntil(() => DialerQueue.portsInUse <= portsInUse, 5000));
        }

        [Fact]
        public void AStoppedDialerDialsAgainOnTheNextQueueCall()
        {
            // Stopping the dialer on the shared client does not disable it: the next QueueCall
            // starts it again.
            Client.StopDialer();
            TestDialer dialer = new TestDialer("6009001");

            Client.QueueCall(dialer);

            Await(dialer);
        }

        [Fact]
        public void APausedQueueDialsOnceThePauseIsLifted()
        {
            TestDialer dialer = new TestDialer("6010001");
            // m_Pause is set on the shared client's queue directly, so the queue keeps the item
            // without dialing it.
            Client.DialerQueue.m_Pause = true;
            try
            {
                Client.QueueCall(dialer);
                // A one-second wait with no completion and no start shows the item is held while
                // the pause lasts.
                Assert.False(dialer.Completed.Wait(1000));
                Assert.False(dialer.WasStarted);
            }
            finally
            {
                // The pause is lifted in finally so that the shared queue is never left paused for
                // later tests.
                Client.DialerQueue.m_Pause = false;
            }
            Await(dialer);
        }

        [Fact]
        public void EveryQueueStopsWhenTheConnectionIsLostAndStartsAgainWhenItIsRestored()
        {
            TestDialer before = new TestDialer("6011001"), after = new TestDialer("6011002");
            Client.QueueCall(before);
            Await(before);
            // A second DialerQueue runs on its own thread next to the client's queue. IsAlive
            // shows when its loop is running.
            DialerQueue second = new DialerQueue();
            new Thread(second.StartQueue).Start();
            Assert.True(SpinWait.SpinUntil(() => second.IsAlive, 5000));

            // Dropping every connection should stop both queues; once the client reconnects, they
            // should run again.
            Server.DropConnections();

            Assert.True(SpinWait.SpinUntil(() => !second.IsAlive, 15000), "the second queue did not stop");
            Assert.True(SpinWait.SpinUntil(() => second.IsAlive, 15000), "the second queue did not start again");
            // The second queue is stopped before the test ends, so it doesn't keep running into
            // other tests; the final call checks that the client's own queue still dials.
            second.StopQueue();
            Client.QueueCall(after);
            Await(after);
        }

        [Fact]
        public void RemoveFromQueueTakesAnItemOut()
        {
            List<ChannelResource> held = HoldChannels();
            List<TestDialer> onDeck = Dialers("6007001"), removed = Dialers("6007002"), after = Dialers("6007003");
            Client.QueueCall(onDeck, DialType.Sequential);
            // "onDeck" leaves the queue before the other two are queued, so it is not in the queue
            // when RemoveFromQueue runs.
            SpinWait.SpinUntil(() => Client.DialerQueue.Count == 0, 5000);
            Guid guid = Client.QueueCall(removed, DialType.Sequential);
            Client.QueueCall(after, DialType.Sequential);

            // The Guid returned by QueueCall identifies the item. Removing it before the channels
            // are freed means it never starts, while the item queued after it is still dialed.
            Client.RemoveFromQueue(guid);
            held.ForEach(c => c.Dispose());

            Await(after[0]);
            Assert.True(onDeck[0].Completed.IsSet);
            Assert.False(removed[0].WasStarted);
        }

        [Fact]
        public void DialModeDecidesBetweenQueueCallAndStartCall()
        {
            TestDialer direct = new TestDialer("6008001");
            // The client starts in Queued mode, where StartCall is refused with an
            // ElementsException.
            Assert.Throws<ElementsException>(() => Client.StartCall(direct, SuccessCriteria.Connected));
            Client.DialMode = VoiceElements.Common.DialMode.Direct;
            try
            {
                // In Direct mode the check is reversed: QueueCall is refused and StartCall dials
                // at once.
                Assert.Throws<ElementsException>(() => Client.QueueCall(new TestDialer("6008002")));
                Client.StartCall(direct, SuccessCriteria.Connected);
                Await(direct);
                Assert.NotNull(direct.Channel);
            }
            finally
            {
                // Queued mode is restored in finally because the client is shared with every other
                // test in the class.
                Client.DialMode = VoiceElements.Common.DialMode.Queued;
            }
        }
    }
}
