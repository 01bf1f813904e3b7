/*
 * Runs a host and a client runtime on one loopback port inside one process. The tests check player
 * lists, chat, world commands, save transfer, connection tests, error states, ping and shutdown.
 * Results that arrive later are polled with WaitFor, and states read at once after a start call
 * must already be set when it returns. Paths.GameRootPath and the world bridge are static, so test
 * parallelization is turned off.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BepInEx;
using BepInEx.Logging;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlreTix
{
    // Two runtimes, host and client, on 127.0.0.1 with a game folder of their own.
    public sealed class TalvaliaNetworkRuntimeTests : IDisposable
    {
        /// <summary>
        /// Each test gets a fresh temporary folder and port, since xUnit makes a new instance per
        /// test, and Dispose removes the folder.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "talvalia-" + Guid.NewGuid().ToString("N"));
        private readonly TalvaliaNetworkRuntime _host = new TalvaliaNetworkRuntime(new ManualLogSource("host"));
        private readonly TalvaliaNetworkRuntime _client = new TalvaliaNetworkRuntime(new ManualLogSource("client"));
        private readonly int _port = FreePort();

        public TalvaliaNetworkRuntimeTests()
        {
            Directory.CreateDirectory(_root);
            Paths.GameRootPath = _root;
        }

        public void Dispose()
        {
            // Called after every test, including tests that started only one side.
            _client.Stop();
            _host.Stop();
            Directory.Delete(_root, true);
        }

        [Fact]
        public void HostAndJoinNameBothPlayersOnBothSides()
        {
            _host.StartHost(_port, "Alice");
            Assert.Equal("server running on port " + _port, _host.Status);
            Assert.Contains("HOST listening on 0.0.0.0:" + _port + " / IP: ", _host.GetLogText());

            Join();
            WaitFor(() => _host.PlayerListText.Contains("Bob"));
            Assert.Contains("Bob", _client.PlayerListText);
            Assert.Contains("Alice", _host.PlayerListText);
            // Each side counts itself and the other, so both see 2.
            Assert.Equal(2, _host.PeerCount);
            Assert.Equal(2, _client.PeerCount);
        }

        [Fact]
        public void ChatReachesEveryLogUnchangedAndEmptyTextSendsNothing()
        {
            _host.StartHost(_port, "Alice");
            Join();

            // A whitespace-only message must send nothing: splitting the host log on "CHAT Bob:"
            // below gives two pieces only if exactly one chat from Bob arrived. The second text
            // has pipes and percent signs to check that they come through unchanged.
            _client.SendChat("Bob", "   ");
            _client.SendChat("Bob", "a|b 100% %7C");
            WaitFor(() => _client.GetLogText().Contains("CHAT Bob: a|b 100% %7C"));
            WaitFor(() => _host.GetLogText().Contains("CHAT Bob: a|b 100% %7C"));
            Assert.Equal(2, _host.GetLogText().Split("CHAT Bob:").Length);
        }

        [Fact]
        public void WorldCommandIsAppliedOnHostAndClient()
        {
            _host.StartHost(_port, "Alice");
            Join();

            // The space in the kind arrives as an underscore, "build_belt", while the payload
            // keeps its pipe and space.
            _client.SendLocalWorldCommand("build belt", "x|y 3");
            WaitFor(() => _host.WorldSyncText == "commands 1" && _client.WorldSyncText == "commands 1");
            // LastCommandText is shared by both runtimes in this process, so it holds whichever
            // side applied a command last. Only the source and kind are checked.
            Assert.Contains(" Bob / build_belt: x|y 3 (", TalvaliaWorldSyncBridge.LastCommandText);

            _host.SendLocalWorldCommand("remove", "7");
            WaitFor(() => _host.WorldSyncText == "commands 2" && _client.WorldSyncText == "commands 2");
            Assert.Contains(" Alice / remove: 7 (", TalvaliaWorldSyncBridge.LastCommandText);
        }

        [Fact]
        public void SaveReachesClientWithSameBytesOrAnError()
        {
            _host.StartHost(_port, "Alice");
            Join();

            // With no save file yet, the request ends in "save error" and must leave no received
            // file, or Assert.Single below fails.
            _client.RequestOrSendSave();
            WaitFor(() => _client.WorldSyncText == "save error");

            // Three million seeded random bytes, so a mismatch anywhere in the copy fails the
            // byte-for-byte comparison.
            byte[] save = new byte[3000000];
            new Random(7).NextBytes(save);
            Directory.CreateDirectory(Path.Combine(_root, "Saves"));
            File.WriteAllBytes(Path.Combine(_root, "Saves", "colony.save"), save);

            // Chat goes to the same client while the save's chunks are written.
            _client.RequestOrSendSave();
            for (int i = 0; i < 2000; i++)
            {
                _host.SendChat("Alice", "during save");
            }

            WaitFor(() => _client.WorldSyncText == "save ready");
            // Received saves are written under BepInEx/plugins/TalvaliaMultiplayer/ReceivedSaves
            // inside the game folder.
            string[] received = Directory.GetFiles(Path.Combine(_root, "BepInEx", "plugins", "TalvaliaMultiplayer", "ReceivedSaves"));
            Assert.Single(received);
            Assert.Equal(save, File.ReadAllBytes(received[0]));
        }

        [Fact]
        public void TestConnectionTellsReachableFromClosed()
        {
            _host.StartHost(_port, "Alice");

            _client.TestConnection("127.0.0.1", _port);
            WaitFor(() => _client.Status.StartsWith("port is reachable"));
            _client.TestConnection("127.0.0.1", FreePort());
            WaitFor(() => _client.Status.StartsWith("port is not reachable"));
        }

        [Fact]
        public void FailedConnectOrHostKeepsItsError()
        {
            // No host is listening yet, so the connect fails and the status is set before
            // StartClient returns.
            _client.StartClient("127.0.0.1", _port, "Bob");
            Assert.StartsWith("connection error:", _client.Status);

            _host.StartHost(_port, "Alice");
            TalvaliaNetworkRuntime second = new TalvaliaNetworkRuntime(null);
            // The first host already holds the port, so the second host reports a server error. It
            // is built with a null logger, which the runtime has to accept.
            second.StartHost(_port, "Carol");
            Assert.StartsWith("server error:", second.Status);
        }

        [Fact]
        public void HeartbeatMeasuresPing()
        {
            _host.StartHost(_port, "Alice");
            Join();

            WaitFor(() => _host.PingText.EndsWith(" ms"));
        }

        [Fact]
        public void StopDropsTheClientOrClosesTheConnection()
        {
            _host.StartHost(_port, "Alice");
            Join();

            _client.Stop();
            // Once Bob leaves, the host counts only itself.
            WaitFor(() => !_host.PlayerListText.Contains("Bob"));
            Assert.Equal(1, _host.PeerCount);

            TalvaliaNetworkRuntime other = new TalvaliaNetworkRuntime(null);
            other.StartClient("127.0.0.1", _port, "Carol");
            WaitFor(() => other.PlayerListText.Contains("Alice"));
            _host.Stop();
            // Stopping the host closes the client's connection, and the client reports this as
            // "connection closed".
            WaitFor(() => other.Status == "connection closed");
            other.Stop();
        }

        private void Join()
        {
            _client.StartClient("127.0.0.1", _port, "Bob");
            // The client counts as joined once its list shows the host's name.
            WaitFor(() => _client.PlayerListText.Contains("Alice"));
        }

        internal static void WaitFor(Func<bool> condition)
        {
            // Polls every 20 ms and fails the test after 10 seconds.
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < 10000, "timed out waiting");
                Thread.Sleep(20);
            }
        }

        internal static int FreePort()
        {
            // Port 0 lets the system choose a free port, and the listener is stopped at once to
            // release that port for the test.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
