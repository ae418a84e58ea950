/*
 * Runs YmsgClient against a StubServer started on two free loopback ports, one for YMSG and one
 * for the HTTP token service, with the accounts alice/secret and bob/secret2. xUnit builds a new
 * instance for each test, so every test gets its own server and a freshly loaded config pointed at
 * it. Peer wraps a client and queues its packets and warnings, so a test can wait for what another
 * user receives. What a client itself sends is checked in the server's log, which names each
 * service in four hex digits.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using YMSGPlugin.Stubs;

namespace YMSGPlugin.Tests
{
    public class ClientTests : IDisposable
    {
        sealed class Peer
        {
            public readonly YmsgClient Client;
            public readonly BlockingCollection<YmsgPacket> Packets = new BlockingCollection<YmsgPacket>();
            public readonly BlockingCollection<string> Warnings = new BlockingCollection<string>();
            public string Error;

            public Peer(YmsgConfig config)
            {
                Client = new YmsgClient(config);
                Client.PacketReceived += (sender, p) => Packets.Add(p);
                Client.Warning += (sender, w) => Warnings.Add(w);
                Client.Error += (sender, e) => Error = e;
            }

            /// <summary>
            /// The five seconds apply to each packet, not to the whole wait. Packets of other
            /// services are taken and dropped, so a later Next cannot see them.
            /// </summary>
            public YmsgPacket Next(ushort service)
            {
                YmsgPacket p;
                while (Packets.TryTake(out p, TimeSpan.FromSeconds(5)))
                {
                    if (p.Service == service) return p;
                }

                throw new TimeoutException("No packet 0x" + service.ToString("X4") + " arrived.");
            }
        }

        readonly StringWriter _serverOutput = new StringWriter();
        readonly TextWriter _serverLog;
        readonly StubServer _server;
        readonly YmsgConfig _config = YmsgConfig.Load();
        readonly List<Peer> _peers = new List<Peer>();

        public ClientTests()
        {
            int port = FreePort();
            int httpPort = FreePort();
            // The server logs from its own tasks, so writes go through a synchronized wrapper, and
            // ServerOutput reads the text under a lock on that wrapper.
            _serverLog = TextWriter.Synchronized(_serverOutput);
            _server = new StubServer(new Dictionary<string, string> { { "alice", "secret" }, { "bob", "secret2" } }, port, httpPort, _serverLog);
            _server.Start();
            // Points the client at this server's ports; the other loaded settings are left as they
            // are.
            _config.Server.Host = "localhost";
            _config.Server.Port = port;
            _config.Server.HttpBaseUrl = "http://localhost:" + httpPort;
        }

        public void Dispose()
        {
            foreach (Peer peer in _peers) peer.Client.Dispose();
            _server.Dispose();
        }

        static int FreePort()
        {
            // Port 0 lets the system pick a free port, which is read back and released for the
            // server to bind.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static CancellationToken TenSeconds()
        {
            return new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token;
        }

        string ServerOutput()
        {
            lock (_serverLog) return _serverOutput.ToString();
        }

        async Task<Peer> SignIn(string user, string password, bool expected)
        {
            Peer peer = new Peer(_config);
            // The peer is recorded before signing in, so Dispose closes it even when the assertion
            // fails.
            _peers.Add(peer);
            Assert.Equal(expected, await peer.Client.LoginAsync(user, password, TenSeconds()));
            return peer;
        }

        [Fact]
        public async Task PasswordSignInSendsDisplayImageHintsAndAWrongPasswordRaisesError()
        {
            Peer alice = await SignIn("Alice", "secret", true);
            // The server handles one connection's packets in the order it reads them. Once the
            // keep-alive reply is back, it has therefore logged what the client sent earlier,
            // including the 0x00C7 and 0x00C1 display-image hints.
            await alice.Client.KeepAliveAsync(CancellationToken.None);
            Assert.Equal(0x0012, alice.Next(0x0012).Service);
            string output = ServerOutput();
            Assert.Contains("service=0x00C7", output);
            Assert.Contains("service=0x00C1", output);

            // With a password sign-in, a wrong password makes LoginAsync return false and raise
            // Error; with token sign-in below, it throws instead.
            Peer bob = await SignIn("bob", "wrong", false);
            Assert.Contains("Login2 failed", bob.Error);
        }

        [Fact]
        public async Task TokenSignInSucceedsLogsRedactedUrlsAndAWrongPasswordThrows()
        {
            string logPath = Path.Combine(AppContext.BaseDirectory, "plugin-YMSG.log");
            // The log file is deleted first, so the checks read only this test's lines.
            File.Delete(logPath);
            _config.Server.UseCalAuth = true;

            await SignIn("alice", "secret", true);
            InvalidOperationException ex = await Assert.ThrowsAsync<InvalidOperationException>(() => new YmsgClient(_config).LoginAsync("bob", "wrong", TenSeconds()));
            Assert.Equal("pwtoken_get did not return a token.", ex.Message);
            // A host under the reserved .invalid name cannot be reached, and the client's message
            // must mention https.
            _config.Server.HttpBaseUrl = "http://ymsg.invalid:1";
            ex = await Assert.ThrowsAsync<InvalidOperationException>(() => new YmsgClient(_config).LoginAsync("alice", "secret", TenSeconds()));
            Assert.Contains("https", ex.Message);

            string log = File.ReadAllText(logPath);
            Assert.Contains("HTTP pwtoken_get", log);
            Assert.Contains("passwd=<redacted>", log);
            Assert.Contains("token=<redacted>", log);
            Assert.Contains("TX Login2", log);
            // Alice's password must appear nowhere in the log, neither in the HTTP lines nor in
            // the Login2 line.
            Assert.DoesNotContain("secret", log);
        }

        [Fact]
        public async Task MessageReachesTheOtherUserAfterTheSessionMarker()
        {
            Peer alice = await SignIn("alice", "secret", true);
            Peer bob = await SignIn("bob", "secret2", true);

            // The name is given as Bob; the server lowercases it to find bob's connection.
            await alice.Client.SendDirectMessageAsync("Bob", "hello bob", CancellationToken.None);

            YmsgPacket message = bob.Next(0x0006);
            Assert.Equal("alice", message.First(4));
            Assert.Equal("hello bob", message.First(14));
            string output = ServerOutput();
            // The client's 0x00D4 packet must reach the server log before its 0x004B message.
            Assert.True(output.IndexOf("service=0x00D4") < output.IndexOf("service=0x004B"));
        }

        [Fact]
        public async Task OthersSeeStatusVisibilityAndOnlineChanges()
        {
            Peer alice = await SignIn("alice", "secret", true);
            Peer bob = await SignIn("bob", "secret2", true);

            await alice.Client.SetAwayStatusAsync(99, "at lunch", CancellationToken.None);
            YmsgPacket away = bob.Next(0x00C6);
            // Field 7 names the sender, 10 holds the status number and 19 the text. Field 47 is 0
            // for plain away and 1 for busy, as the next call shows.
            Assert.Equal(new[] { "alice", "99", "at lunch", "0" }, new[] { away.First(7), away.First(10), away.First(19), away.First(47) });

            await alice.Client.SetAwayStatusAsync(99, "busy", true, CancellationToken.None);
            Assert.Equal("1", bob.Next(0x00C6).First(47));

            // Going invisible reaches others as 0x0002, the same service they get when a user logs
            // off.
            await alice.Client.SetVisibilityAsync(true, CancellationToken.None);
            Assert.Equal("alice", bob.Next(0x0002).First(7));
            await alice.Client.SetVisibilityAsync(false, CancellationToken.None);
            Assert.Equal("alice", bob.Next(0x0001).First(7));

            await alice.Client.SetSoftOfflineAsync(CancellationToken.None);
            // Soft offline arrives as a 0x00C6 status with -1 in field 10.
            Assert.Equal("-1", bob.Next(0x00C6).First(10));
            await alice.Client.SetBackOnlineAsync(CancellationToken.None);
            Assert.Equal("alice", bob.Next(0x0001).First(7));
        }

        [Fact]
        public async Task DisposeLogsOffAndAClosedConnectionRaisesWarning()
        {
            Peer alice = await SignIn("alice", "secret", true);
            Peer bob = await SignIn("bob", "secret2", true);

            alice.Client.Dispose();
            Assert.Equal("alice", bob.Next(0x0002).First(7));

            // Stopping the server closes bob's connection, which his client must report as a
            // warning within five seconds.
            _server.Dispose();
            Assert.True(bob.Warnings.TryTake(out _, TimeSpan.FromSeconds(5)));
        }

        [Fact]
        public async Task DisplayImageHintsFailureOnlyRaisesWarning()
        {
            Peer peer = new Peer(_config);

            await peer.Client.SendDisplayImageHintsAsync(CancellationToken.None);

            string warning;
            // TryTake without a timeout means the warning must already be queued when the call
            // returns; the peer never signed in, yet the call does not throw.
            Assert.True(peer.Warnings.TryTake(out warning));
            Assert.StartsWith("Display-image hints failed", warning);
        }
    }
}
