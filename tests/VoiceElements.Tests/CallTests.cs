/*
 * Drives the client library against a StandInServer. Each test takes channels, voice resources and
 * events from the TelephonyServer Client it inherits from ServerTest. It then makes the far end
 * act through Server's methods (inbound calls, hang-ups, key presses, preset dial outcomes) and
 * checks both the client objects and the server's own records. Events the library raises off the
 * test thread set a ManualResetEventSlim, and the test passes it to Await before asserting on what
 * the handler stored.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using VoiceElements.Client;
using VoiceElements.Common;
using VoiceElements.Interface;
using VoiceElements.StandIn;
using Xunit;

namespace VoiceElements.Tests
{
    public class CallTests : ServerTest
    {
        [Fact]
        public void GetsEachChannelKindAsItsClassAndAReleasedChannelAgain()
        {
            Assert.IsType<SipChannel>(Client.GetChannel(typeof(SipChannel)));
            Assert.IsType<WebRtcChannel>(Client.GetChannel("WebRtc-5"));
            Assert.IsType<AnalogChannel>(Client.GetChannel(typeof(AnalogChannel)));
            ChannelResource t1 = Client.GetChannel(9);
            Assert.IsType<T1Channel>(t1);
            Assert.Equal("T1-9", t1.DeviceName);
            Assert.Equal(9, t1.PortIndexer);
            Assert.IsType<DigitalChannel>(Client.GetChannel(typeof(DigitalChannel)));
            ChannelResource msi = Client.GetChannel(typeof(MsiChannel));
            Assert.IsType<MsiChannel>(msi);
            Assert.StartsWith("Voice-", msi.VoiceResource.DeviceName);
            // A voice resource type is not a channel kind, so asking for it as a channel is
            // expected to fail.
            Assert.Throws<ElementsException>(() => Client.GetChannel(typeof(VoiceResource)));

            // GetAllChannels takes every channel still free, so the expected list is the fourteen
            // ports minus the six taken singly above (Sip-1, WebRtc-5, Analog-7, T1-9, Digital-11,
            // Msi-13). With none left, the plain GetChannel after it must throw.
            Assert.Equal(new[] { "Sip-2", "Sip-3", "Sip-4", "WebRtc-6", "Analog-8", "T1-10", "Digital-12", "Msi-14" },
                Client.GetAllChannels().Select(c => c.DeviceName));
            Assert.Throws<ElementsException>(() => Client.GetChannel());
            // Disposing the T1 channel returns port 9, and as the only free channel it is what the
            // next GetChannel gets. Voice resources are handed out apart from channels, so they
            // are still available.
            t1.Dispose();
            Assert.Equal("T1-9", Client.GetChannel().DeviceName);
            Assert.NotNull(Client.GetVoiceResource());
            Assert.NotEmpty(Client.GetAllVoiceResources());
        }

        [Fact]
        public void TakesInboundCallsOnlyForRegisteredNumbers()
        {
            ChannelResource taken = null;
            ManualResetEventSlim newCall = new ManualResetEventSlim();
            Client.NewCall += (s, e) => { taken = e.ChannelResource; newCall.Set(); };
            Client.RegisterDNIS(new[] { "5551000", "5551001" });
            Client.RegisterWebRtcUrl();

            // InboundCall takes the dialed number first and the caller's number second, as the
            // Dnis and Ani checks below show.
            Server.InboundCall("5551001", "5559999");
            Await(newCall);
            Assert.IsType<SipChannel>(taken);
            Assert.Equal("5551001", taken.Dnis);
            Assert.Equal("5559999", taken.Ani);
            taken.Answer();
            Assert.True(taken.IsConnected());

            newCall.Reset();
            Server.InboundWebRtcCall("room1", "browser");
            Await(newCall);
            Assert.IsType<WebRtcChannel>(taken);

            // Once the number and the WebRtc URL are unregistered, the far-end calls themselves
            // are expected to throw rather than be offered to the client.
            Client.UnregisterDNIS("5551001");
            Client.UnregisterWebRtcUrl();
            Assert.Throws<ElementsException>(() => Server.InboundCall("5551001", "5559999"));
            Assert.Throws<ElementsException>(() => Server.InboundWebRtcCall("room1", "browser"));
        }

        [Fact]
        public void DialsAndReportsARemoteHangUp()
        {
            ChannelResource channel = Client.GetChannel();
            ManualResetEventSlim dialComplete = new ManualResetEventSlim();
            ManualResetEventSlim disconnected = new ManualResetEventSlim();
            channel.DialComplete += (s, e) => dialComplete.Set();
            channel.Disconnected += (s, e) => disconnected.Set();
            // The originating number is set before Dial because it comes back as the call's Ani.
            channel.OriginatingPhoneNumber = "5550001";

            // Dial returns its result synchronously, but DialComplete is still raised as an event,
            // so the test waits for that too.
            Assert.Equal(DialResult.Connected, channel.Dial("5551234"));
            Await(dialComplete);
            Assert.Equal("5551234", channel.Dnis);
            Assert.Equal("5550001", channel.Ani);
            Assert.True(channel.CallStart > DateTime.UtcNow.AddMinutes(-1));
            Assert.True(channel.IsConnected());
            channel.BillingInformation = "account 7";
            channel.SetMonitorStatus("talking");
            Assert.Throws<ElementsException>(() => channel.SetMonitorData("a key", "v", false));
            // SetMonitorStatus is expected to land in the server channel's MonitorData under the
            // key Status.
            Assert.Equal("talking", Server.Channel(channel.DeviceName).MonitorData["Status"]);

            // The cause passed to Hangup (17 here) comes back to the client as GeneralCause once
            // Disconnected has fired.
            Server.Hangup(channel.DeviceName, 17);
            Await(disconnected);
            Assert.Equal(17, channel.GeneralCause);
            Assert.False(channel.IsConnected());
        }

        [Fact]
        public void DialResultFollowsTheCallProgressSettingAndTheNumber()
        {
            ChannelResource channel = Client.GetChannel();
            // With AnalyzeCall, a number given an outcome returns it (MachineDetected) and any
            // other number gives HumanDetected. WaitForConnect reports the preset Busy and leaves
            // the channel unconnected. DialOnly returns Successful even for that busy number.
            Server.SetNumberOutcome("5550002", DialResult.MachineDetected);
            Server.SetNumberOutcome("5550003", DialResult.Busy);
            channel.CallProgress = CallProgress.AnalyzeCall;
            Assert.Equal(DialResult.MachineDetected, channel.Dial("5550002"));
            Assert.Equal(DialResult.HumanDetected, channel.Dial("5550004"));
            channel.CallProgress = CallProgress.WaitForConnect;
            Assert.Equal(DialResult.Busy, channel.Dial("5550003"));
            Assert.False(channel.IsConnected());
            channel.CallProgress = CallProgress.DialOnly;
            Assert.Equal(DialResult.Successful, channel.Dial("5550003"));
        }

        [Fact]
        public void PlaysAFilePulledFromTheClientAndCollectsDigits()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wav");
            // The file is two full StandInServer.ChunkSize blocks plus 100 bytes. Pulling it from
            // the client therefore spans three chunks, the last one short.
            File.WriteAllBytes(file, new byte[StandInServer.ChunkSize * 2 + 100]);
            try
            {
                ChannelResource channel = Client.GetChannel();
                channel.Dial("5551234");
                VoiceResource voice = channel.VoiceResource;

                Assert.Equal(TerminationCode.EndOfData, voice.Play(file));
                // Playing is expected to leave the file cached on the server under DataOnly, which
                // is the mode a server Client record starts with.
                Assert.True(Server.IsCached(new FileInformation(file, CacheMode.DataOnly)));

                // The presses queue on the channel. The first GetDigits stops at the terminator
                // with "12#" and leaves "9". The next, with second argument 1 and no terminator
                // coming, ends on MaximumTime holding just "9". After "4567", a limit of three
                // gives "456" and leaves "7". After the hang-up, the call whose last argument is
                // true ends with Hangup and an empty buffer.
                Server.PressDigits(channel.DeviceName, "12#9");
                Assert.Equal(TerminationCode.Digit, voice.GetDigits(5, 5, "#", 5, false));
                Assert.Equal("12#", voice.DigitBuffer);
                Assert.Equal(TerminationCode.MaximumTime, voice.GetDigits(5, 1, "#", 0, false));
                Assert.Equal("9", voice.DigitBuffer);
                Server.PressDigits(channel.DeviceName, "4567");
                Assert.Equal(TerminationCode.MaximumDTMF, voice.GetDigits(3, 5, "#", 5, false));
                Assert.Equal("456", voice.DigitBuffer);
                Server.Hangup(channel.DeviceName, 16);
                Assert.Equal(TerminationCode.Hangup, voice.GetDigits(3, 5, "#", 5, true));
                Assert.Equal("", voice.DigitBuffer);
            }
            finally
            {
                // The temporary file is deleted whatever the asserts do.
                File.Delete(file);
            }
        }

        [Fact]
        public void RoutesAudioBetweenResources()
        {
            ChannelResource a = Client.GetChannel();
            ChannelResource b = Client.GetChannel();
            VoiceResource voice = Client.GetVoiceResource();

            // RouteFull makes a and b hear each other, while RouteHalf only makes the voice
            // resource hear a. That is why a's list holds b alone.
            a.RouteFull(b);
            voice.RouteHalf(a);
            Assert.Equal(new[] { b.DeviceName }, Server.ListeningTo(a.DeviceName));
            Assert.Equal(new[] { a.DeviceName }, Server.ListeningTo(b.DeviceName));
            Assert.Equal(new[] { a.DeviceName }, Server.ListeningTo(voice.DeviceName));
            // StopListening clears what a hears.
            a.StopListening();
            Assert.Empty(Server.ListeningTo(a.DeviceName));

            a.SetConferenceECTailDelay(64);
            a.SetConferenceFEGLevel(1.5f);
            // The tail delay is checked in the server channel's Values under ECTailDelay.
            Assert.Equal(64, Server.Channel(a.DeviceName).Values["ECTailDelay"]);
        }

        [Fact]
        public void ReadsTdmChannelSpecifics()
        {
            DigitalChannel digital = (DigitalChannel)Client.GetChannel(typeof(DigitalChannel));
            digital.OriginatingPhoneNumber = "5550001";
            digital.Dial("5551234");
            // Digital-11 is the first free digital port, and the SETUP text carries the
            // originating and dialed numbers as calling and called.
            Assert.Equal("SETUP Digital-11 calling=5550001 called=5551234", System.Text.Encoding.ASCII.GetString(digital.SetupMessage));
            Assert.StartsWith("FACILITY Digital-11", System.Text.Encoding.ASCII.GetString(digital.FacilityMessage));
            MsiChannel msi = (MsiChannel)Client.GetChannel(typeof(MsiChannel));
            // Before any call the zip tone ends in Hangup; after Dial("200") it plays to
            // EndOfData.
            Assert.Equal(TerminationCode.Hangup, msi.PlayZipTone());
            msi.Dial("200");
            Assert.Equal(TerminationCode.EndOfData, msi.PlayZipTone());
        }

        [Fact]
        public void AppliesAPortStateRequestAndReportsTheChange()
        {
            PortStateChangeEventArgs change = null;
            ManualResetEventSlim changed = new ManualResetEventSlim();
            Client.PortStateChange += (s, e) => { change = e; changed.Set(); };

            // The port is named by number here and by device name later. Both reach SIP port 3,
            // and the event reports it both as Sip-3 and as indexer 3.
            Client.RequestPortState(3, PortState.OutOfService, DateTime.MaxValue);
            Await(changed);
            Assert.Equal("Sip-3", change.DeviceName);
            Assert.Equal(PortState.OutOfService, change.PortState);
            // While the port is out of service it cannot be taken by name; back in service it can.
            Assert.Throws<ElementsException>(() => Client.GetChannel("Sip-3"));

            changed.Reset();
            Client.RequestPortState("Sip-3", PortState.InService, DateTime.MaxValue);
            Await(changed);
            Assert.Equal(3, change.PortIndexer);
            Assert.Equal("Sip-3", Client.GetChannel("Sip-3").DeviceName);
        }

        [Fact]
        public void RefusesAnEventForAnObjectTheClientReleased()
        {
            ChannelResource channel = Client.GetChannel();
            // The guid is read before Dispose because it names the server-side object the client
            // then releases.
            Guid guid = channel.TelephonyLinkInfo.Guid;
            channel.Dispose();

            // Server.SendEvent posts straight to the single connected client. The client's refusal
            // of the released object comes back from it as an ElementsException.
            ElementsException e = Assert.Throws<ElementsException>(() =>
                Server.SendEvent(Server.Clients.Single(), guid, "ChannelResource.DialComplete.Event", vp => vp.BinaryWriter.Write(0)));
            Assert.Contains("released", e.Message);
        }
    }
}
