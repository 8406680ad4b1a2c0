/*
 * Checks that a Conference keeps its participants, monitors and active talkers in step between the
 * client objects and the server's ConferenceRoom, and that a far-end hang-up takes a member out on
 * both sides.
 */
using System.Linq;
using System.Threading;
using VoiceElements.Client;
using VoiceElements.Common;
using VoiceElements.StandIn;
using Xunit;

namespace VoiceElements.Tests
{
    public class ConferenceTests : ServerTest
    {
        [Fact]
        public void KeepsMembersMonitorsAndTalkersOnBothSides()
        {
            Conference conference = Client.GetConference();
            ChannelResource a = Client.GetChannel(), b = Client.GetChannel(), c = Client.GetChannel();
            int changes = 0;
            // Interlocked keeps the count exact whichever thread raises ConferenceChanged. The
            // steps below are expected to raise four changes in all.
            conference.ConferenceChanged += e => Interlocked.Increment(ref changes);

            conference.Add(a);
            conference.Add(b);
            conference.Monitor(c);
            conference.ConferenceNotifyMode = ConferenceNotifyMode.NewTalkersOnly;
            // ActiveTalkers stays null until the server reports talkers. Assert.Same then checks
            // that the reported device name maps back to the client's own channel object b.
            Assert.Null(conference.ActiveTalkers);
            Server.SetTalkers(conference.ConferenceName, b.DeviceName);
            Assert.Same(b, conference.ActiveTalkers.Single());
            conference.Remove(a);

            ConferenceRoom room = Server.Conference(conference.ConferenceName);
            Assert.Equal(new[] { b }, conference.Participants);
            Assert.Equal(new[] { c }, conference.Monitors);
            Assert.Equal(new[] { b.DeviceName }, room.Members.Select(r => r.DeviceName));
            Assert.Equal(new[] { c.DeviceName }, room.Monitors.Select(r => r.DeviceName));
            Assert.Equal(ConferenceNotifyMode.NewTalkersOnly, room.NotifyMode);
            Assert.Same(conference, b.Conference);
            Assert.Null(a.Conference);
            Assert.Equal(4, changes);
        }

        [Fact]
        public void ARemoteHangUpRemovesTheChannelFromTheConference()
        {
            Conference conference = Client.GetConference();
            ChannelResource channel = Client.GetChannel();
            channel.Dial("5551234");
            conference.Add(channel);
            ManualResetEventSlim changed = new ManualResetEventSlim();
            conference.ConferenceChanged += e => changed.Set();

            // The hang-up starts on the server side, so the client learns of it only through
            // ConferenceChanged, which is awaited before the checks.
            Server.Hangup(channel.DeviceName, 16);

            Await(changed);
            Assert.Empty(conference.Participants);
            Assert.Null(channel.Conference);
            Assert.Empty(Server.Conference(conference.ConferenceName).Members);
        }
    }
}
