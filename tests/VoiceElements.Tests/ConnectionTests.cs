/*
 * Covers the connection life of TelephonyServer against a StandInServer. It tests login with the
 * version exchange, refusal of bad credentials and of missing logins, failover across a list of
 * logins, and reconnection after the server drops every session. It also tests the mode where each
 * resource opens its own link instead of sharing IpcElements sessions.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using VoiceElements.Client;
using VoiceElements.Common;
using Xunit;

namespace VoiceElements.Tests
{
    public class ConnectionTests : ServerTest
    {
        [Fact]
        public void ConnectsAndExchangesVersions()
        {
            Assert.Equal(new Version(8, 5, 2, 0), Client.GetServerVersion());
            Assert.Equal(typeof(TelephonyServer).Assembly.GetName().Version, Client.GetClientVersion());
            Assert.Equal(Server.Url, Client.ActiveTelephonyServerLogin().Url);
            Assert.Single(Server.Clients);
        }

        [Fact]
        public void WrongPasswordFailsTheConstructorWithTheServersReason()
        {
            // The AuthorizationException the server throws while the session connects reaches the
            // TelephonyServer constructor with the server's message intact.
            AuthorizationException e = Assert.Throws<AuthorizationException>(() => new TelephonyServer(Server.Url, "U", "wrong"));
            Assert.Contains("wrong username or password", e.Message);
        }

        [Fact]
        public void NullOrEmptyLoginsAreRefused()
        {
            // xUnit's Assert.Throws matches the exact type, so each constructor must throw
            // System.Exception itself, not a subclass.
            Assert.Throws<Exception>(() => new TelephonyServer((TelephonyServerLogin[])null));
            Assert.Throws<Exception>(() => new TelephonyServer(new TelephonyServerLogin[0]));
            Assert.Throws<Exception>(() => new TelephonyServer((TelephonyServerLogin)null));
        }

        [Fact]
        public void ConnectsToTheSecondLoginWhenTheFirstIsDown()
        {
            // Binding port 0 gets a free port from the system; stopping the listener at once
            // leaves the first login pointing at a port with nothing listening.
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int downPort = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            TelephonyServerLogin down = new TelephonyServerLogin { Url = "tcp://127.0.0.1:" + downPort, Username = "U", Password = "P" };
            TelephonyServerLogin up = new TelephonyServerLogin { Url = Server.Url, Username = "U", Password = "P" };

            TelephonyServer failedOver = new TelephonyServer(new[] { down, up });
            try
            {
                Assert.Same(up, failedOver.ActiveTelephonyServerLogin());
                // Two clients: the one ServerTest connected and the failed-over one.
                Assert.Equal(2, Server.Clients.Length);
            }
            finally
            {
                failedOver.Dispose();
            }
        }

        [Fact]
        public void ReconnectsAfterADroppedConnectionAndRegistersItsDnisAgain()
        {
            ManualResetEventSlim lost = new ManualResetEventSlim();
            ManualResetEventSlim restored = new ManualResetEventSlim();
            Client.ConnectionLost += (s, e) => lost.Set();
            Client.ConnectionRestored += (s, e) => restored.Set();
            Client.RegisterDNIS("5551000");

            // The server removes a client record when its session closes, and a new connection
            // starts with an empty Dnis list. Finding 5551000 afterwards therefore shows the
            // reconnected client registered it again.
            Server.DropConnections();

            Await(lost);
            Await(restored);
            Assert.Contains("5551000", Server.Clients.Single().Dnis);
            Assert.Equal(new Version(8, 5, 2, 0), Client.GetServerVersion());
        }

        [Fact]
        public void WorksOverItsOwnLinksWithoutIpcElementsSessions()
        {
            Client.Dispose();
            // UseIpcElements is a static flag, so it is set back in finally for whatever runs
            // next.
            ClientObject.UseIpcElements = false;
            try
            {
                TelephonyServer linked = new TelephonyServer(Server.Url, "U", "P");
                try
                {
                    Assert.Equal(new Version(8, 5, 2, 0), linked.GetServerVersion());
                    ChannelResource channel = linked.GetChannel();
                    Assert.Equal("Sip-1", channel.DeviceName);
                    Assert.Equal(DialResult.Connected, channel.Dial("5551234"));
                }
                finally
                {
                    linked.Dispose();
                }
            }
            finally
            {
                ClientObject.UseIpcElements = true;
            }
        }
    }
}
