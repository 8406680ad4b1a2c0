/*
 * Controls SIP and WebRTC channels on a StandInServer. OnACall takes a channel of the requested
 * type and dials it; the StandInServer then raises QoS, call-progress, challenge and
 * custom-message events, and the tests wait on ManualResetEventSlim or CountdownEvent signals
 * before reading what the handlers captured. The tests also change media with Reinvite and
 * ChangeAudio, end calls with Refer and Redirect, and read back what the server recorded for each
 * device.
 */
using System.Collections.Generic;
using System.Threading;
using VoiceElements.Client;
using VoiceElements.Common;
using VoiceElements.Interface;
using Xunit;
using ProgressEvent = VoiceElements.Interface.CallProgressEvent;

namespace VoiceElements.Tests
{
    /// <summary>SIP and WebRTC channel control.</summary>
    public class SipChannelTests : ServerTest
    {
        T OnACall<T>() where T : ChannelResource
        {
            // GetChannel with a type returns a ChannelResource, which is cast to the requested
            // type, and dialing leaves it on a call.
            T channel = (T)Client.GetChannel(typeof(T));
            channel.Dial("5551234");
            return channel;
        }

        static ManualResetEventSlim Disconnected(ChannelResource channel)
        {
            ManualResetEventSlim disconnected = new ManualResetEventSlim();
            // The returned event is set when the channel raises Disconnected, for use with Await.
            channel.Disconnected += (s, e) => disconnected.Set();
            return disconnected;
        }

        [Fact]
        public void SipSettingsReadBackAndEventsCarryTheirValues()
        {
            SipChannel sip = OnACall<SipChannel>();
            sip.TransportProtocol = TransportProtocol.Tls;
            sip.RtpEncryptionMode = RtpEncryptionMode.EncryptionRequired;
            Assert.Equal(TransportProtocol.Tls, sip.TransportProtocol);
            // Requiring encryption makes the channel report Encrypted.
            Assert.Equal(RtpEncryptionState.Encrypted, sip.RtpEncryptionState);
            Assert.Equal("INVITE sip:5551234@127.0.0.1 SIP/2.0", sip.IncomingSipRequestLine);

            QosEventArgs qos = null;
            CallProgressEventArgs progress = null;
            ManualResetEventSlim gotQos = new ManualResetEventSlim(), gotProgress = new ManualResetEventSlim();
            sip.QosEvent += (s, e) => { qos = e; gotQos.Set(); };
            sip.CallProgressEvent += (s, e) => { progress = e; gotProgress.Set(); };
            // Events from the server arrive asynchronously, so the handlers store their arguments
            // and the test reads them only after both signals are set.
            Server.SendQos(sip.DeviceName, QosEventType.Jitter, true);
            Server.SendCallProgress(sip.DeviceName, ProgressEvent.Ringing, "180 Ringing");

            Await(gotQos);
            Await(gotProgress);
            Assert.Equal(QosEventType.Jitter, qos.QosEventType);
            Assert.True(qos.QosState);
            Assert.Equal(ProgressEvent.Ringing, progress.CallProgressEvent);
            Assert.Equal("180 Ringing", progress.SipMessage);
        }

        [Fact]
        public void ReinviteAndChangeAudioChangeTheMediaTheGettersReturn()
        {
            SipChannel sip = OnACall<SipChannel>();
            Assert.Equal("PCMU/8000", sip.RtpCodec);

            // A null final argument is accepted, and the reinvite succeeds with the new codec,
            // address and port.
            Assert.True(sip.Reinvite("PCMA/8000", "198.51.100.7", 40000, null));
            Assert.Equal("PCMA/8000", sip.RtpCodec);
            Assert.Equal("198.51.100.7", sip.RtpAddress);
            Assert.Equal(40000u, sip.RtpPort);
            // The SDP lists PCMA as payload 8 and also lists payload 101.
            Assert.Contains("m=audio 40000 RTP/AVP 8 101", sip.RtpSdp);

            Assert.Equal(SipStatusCode.Ok, sip.ChangeAudio("198.51.100.8", 40002, RtpType.G729, StreamDuplex.SendOnly));
            Assert.Equal("G729/8000", sip.RtpCodec);
            Assert.Contains("c=IN IP4 198.51.100.8", sip.RtpSdp);
            Assert.Contains("a=sendonly", sip.RtpSdp);
            // An undefined RtpType value is answered with NotAcceptableHere rather than an
            // exception.
            Assert.Equal(SipStatusCode.NotAcceptableHere, sip.ChangeAudio((RtpType)77));
        }

        [Fact]
        public void ReferAndRedirectEndTheCallWithDisconnected()
        {
            SipChannel referred = OnACall<SipChannel>(), redirected = OnACall<SipChannel>(), transferred = OnACall<SipChannel>(), target = OnACall<SipChannel>();
            // The handlers are attached before the transfers, so no Disconnected event can be
            // missed.
            ManualResetEventSlim[] ended = { Disconnected(referred), Disconnected(redirected), Disconnected(transferred), Disconnected(target) };

            referred.Refer("198.51.100.9", "5557777");
            Assert.True(redirected.Redirect(new[] { "sip:5558888@198.51.100.9" }));
            // Referring one channel to another ends both calls, so the target must disconnect as
            // well.
            Assert.Equal(SipStatusCode.Accepted, transferred.Refer(target));

            foreach (ManualResetEventSlim e in ended)
            {
                Await(e);
            }
            Assert.False(referred.IsConnected());
            // The server records the transfer target as a SIP URI built from the number and the
            // address given to Refer.
            Assert.Equal("sip:5557777@198.51.100.9", Server.Channel(referred.DeviceName).Values["TransferredTo"]);
            // Redirecting a call that has already ended returns false.
            Assert.False(redirected.Redirect(new[] { "sip:5558888@198.51.100.9" }));
        }

        [Fact]
        public void WebRtcExchangesChallengesAndCustomMessagesBothWays()
        {
            // A WebRTC channel is taken by its device name.
            WebRtcChannel web = (WebRtcChannel)Client.GetChannel("WebRtc-5");
            web.Dial("room1");
            CustomMessageEventArgs message = null;
            ChallengeEventArgs challenge = null;
            QosEventArgs qos = null;
            CallProgressEventArgs progress = null;
            // The count of four is one signal for each of the four event types.
            CountdownEvent events = new CountdownEvent(4);
            web.CustomMessageEvent += (s, e) => { message = e; events.Signal(); };
            web.ChallengeEvent += (s, e) => { challenge = e; events.Signal(); };
            web.QosEvent += (s, e) => { qos = e; events.Signal(); };
            web.CallProgressEvent += (s, e) => { progress = e; events.Signal(); };

            Server.SendCustomMessage(web.DeviceName, "hello application");
            Server.SendChallenge(web.DeviceName, "user", "<key/>");
            Server.SendQos(web.DeviceName, QosEventType.LostPackets, false);
            Server.SendCallProgress(web.DeviceName, ProgressEvent.SessionProgress, "call-1");
            // Each send returns 1, and the server's list for the device holds exactly that one
            // message.
            Assert.Equal(1, web.SendCustomMessage("hello browser"));
            Assert.Equal(1, web.SendChallenge("<exchange/>"));

            Assert.True(events.Wait(15000), "the events did not arrive");
            Assert.Equal("hello application", message.Message);
            Assert.Equal("user", challenge.Username);
            Assert.Equal("<key/>", challenge.Password);
            Assert.Equal(QosEventType.LostPackets, qos.QosEventType);
            Assert.Equal(ProgressEvent.SessionProgress, progress.CallProgressEvent);
            Assert.Equal(new[] { "hello browser" }, (List<string>)Server.Channel(web.DeviceName).Values["CustomMessages"]);
            Assert.Equal(new[] { "<exchange/>" }, (List<string>)Server.Channel(web.DeviceName).Values["Challenges"]);
            // ChangeAudio with only a type changes the codec, as RtpCodec shows.
            Assert.Equal(SipStatusCode.Ok, web.ChangeAudio(RtpType.PCMA));
            Assert.Equal("PCMA/8000", web.RtpCodec);
        }
    }
}
