/*
 * Exercises SIP requests that the client sends and receives outside a call, and session
 * statistics, against the Client and Server that ServerTest provides. Client calls return a status
 * code and hand back the reply's header and SDP lines through out arrays. Session and dialog
 * strings pass by ref, so a later request in the same dialog must reuse the values the first one
 * filled in. Traffic from the network arrives as client events, whose handlers store the event
 * data and set a ManualResetEventSlim that the test waits on with Await before reading that data.
 */
using System.Threading;
using VoiceElements.Client;
using VoiceElements.Common;
using VoiceElements.Interface;
using VoiceElements.StandIn;
using Xunit;

namespace VoiceElements.Tests
{
    /// <summary>SIP messages outside a call and session statistics.</summary>
    public class SipMessageTests : ServerTest
    {
        [Fact]
        public void SendsOptionsSubscribeAndANotifyInTheSameDialog()
        {
            string[] headers, sdp;
            // The reply's From header carries the URI given as the second argument, and its SDP
            // offers an audio line with port 0.
            Assert.Equal(SipStatusCode.Ok, Client.SendSipOptionsRequest(new HmpUri("sip:peer@198.51.100.1"), new HmpUri("sip:app@127.0.0.1"), "application/sdp", out headers, out sdp));
            Assert.Contains("From: sip:app@127.0.0.1", headers);
            Assert.Contains("m=audio 0 RTP/AVP 0 8 18 101", sdp);

            string session = null, dialog = null;
            // Null session and dialog on entry let SUBSCRIBE open a new dialog and write both
            // back; its CSeq starts at 1.
            Assert.Equal(SipStatusCode.Accepted, Client.SendSipSubscribeRequest(ref session, ref dialog, new HmpUri("sip:presence@198.51.100.1"), null,
                new[] { "Event: presence", "Expires: 600" }, null, out headers, out sdp));
            Assert.Contains("Expires: 600", headers);
            Assert.Contains("CSeq: 1 SUBSCRIBE", headers);
            string firstSession = session, firstDialog = dialog;

            // No destination is given, so NOTIFY is routed by the known dialog; it keeps both
            // strings, raises CSeq to 2 and uses the dialog as the Call-ID.
            Assert.Equal(SipStatusCode.Ok, Client.SendSipNotifyRequest(ref session, ref dialog, null, null, new[] { "Event: presence" }, null, out headers, out sdp));
            Assert.Equal(firstSession, session);
            Assert.Equal(firstDialog, dialog);
            Assert.Contains("CSeq: 2 NOTIFY", headers);
            Assert.Contains("Call-ID: " + dialog, headers);
        }

        [Fact]
        public void ASubscribeNeedsADestinationOrAKnownDialog()
        {
            // The unknown value is a dialog id the client never issued.
            string session = null, dialog = null, unknown = "dialog-0";
            string[] headers, sdp;
            // With neither a destination nor a dialog there is nothing to send to, so the call
            // throws instead of returning a status.
            Assert.Throws<ElementsException>(() => Client.SendSipSubscribeRequest(ref session, ref dialog, null, null, null, null, out headers, out sdp));
            // A destination with an unknown dialog gets a status code back rather than an
            // exception.
            Assert.Equal(SipStatusCode.CallOrTransactionDoesNotExist, Client.SendSipSubscribeRequest(ref session, ref unknown, new HmpUri("sip:presence@198.51.100.1"), null, null, null, out headers, out sdp));
        }

        [Fact]
        public void ARequestFromTheNetworkRaisesMessageRequestAndMessageResponseAnswersIt()
        {
            MessageRequestEventArgs got = null;
            ManualResetEventSlim arrived = new ManualResetEventSlim();
            // The handler sets got before it sets arrived, so got is filled once Await returns.
            Client.MessageRequest += (s, e) => { got = e; arrived.Set(); };

            // The method is passed in lower case but appears upper case in the request line the
            // client sees.
            SipRequest request = Server.ReceiveSipRequest("message", "sip:app@127.0.0.1", new[] { "Content-Type: text/plain" }, new[] { "hello" });

            Await(arrived);
            Assert.Equal("MESSAGE sip:app@127.0.0.1 SIP/2.0", got.RequestLine);
            Assert.Equal(new[] { "hello" }, got.Sdp);
            // MessageResponse returns 0 on success, and the code and headers reach the server's
            // SipRequest.
            Assert.Equal(0, Client.MessageResponse(got.RequestId, 200, new[] { "X-Handled: yes" }, null));
            Assert.Equal(200, request.ResponseCode);
            Assert.Equal(new[] { "X-Handled: yes" }, request.ResponseHeaders);
            // the final response ended the transaction
            Assert.Throws<ElementsException>(() => Client.MessageResponse(got.RequestId, 200, null, null));
        }

        [Fact]
        public void SessionStatisticsFlowBetweenStartAndStop()
        {
            byte[] data = null;
            ManualResetEventSlim arrived = new ManualResetEventSlim();
            Client.SessionStatsData += (s, e) => { data = e.Data; arrived.Set(); };
            // A channel dials first, so statistics are requested during a call.
            Client.GetChannel().Dial("5551234");

            // While statistics are started, SendSessionStats returns 1 and the bytes reach the
            // handler unchanged.
            Assert.Equal(1, Client.SessionStatsCommand("start"));
            Assert.Equal(1, Server.SendSessionStats(new byte[] { 1, 2, 3 }));
            Await(arrived);
            Assert.Equal(new byte[] { 1, 2, 3 }, data);
            // After stop, both calls return 0.
            Assert.Equal(0, Client.SessionStatsCommand("stop"));
            Assert.Equal(0, Server.SendSessionStats(new byte[] { 4 }));
        }
    }
}
