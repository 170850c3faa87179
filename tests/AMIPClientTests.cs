/*
 * Runs the AMIPClient wrapper end to end against a Python stub player started for each test, which
 * prints its listening address first and later lines the tests search for. Each test drives the
 * player through a client and checks results, exception types and messages, events and messages
 * collected from the static handlers, and the player's printed lines. A client that takes events
 * must call InitServer before ListenForEvents. With handlePlaylists true, InitServer fetches the
 * playlist, and GetTitle reads that fetched copy, which Rehash or a reported playlist change
 * brings up to date.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// The native library and AMIPClient's static events are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalteNex.AMIP.ClientWrapper.Tests
{
    /// <summary>
    /// Each test runs against its own stubs/player.py on a free loopback port, holding Titles.
    /// </summary>
    public class AMIPClientTests : IDisposable
    {
        const string Host = "127.0.0.1";
        /// <summary>
        /// Passed to the player as its playlist in this order, so GetTitle indices and the var_ll
        /// count of 3 are checked against this array.
        /// </summary>
        static readonly string[] Titles = { "First title", "Second title", "Third title" };
        /// <summary>
        /// Filled from the player's stdout on another thread while tests read it, hence the
        /// concurrent queue; lines are never removed, so searches see the whole output.
        /// </summary>
        readonly ConcurrentQueue<string> _playerLines = new ConcurrentQueue<string>();
        readonly Process _player;
        readonly int _port;

        public AMIPClientTests()
        {
            // Climbs parent directories from the test binaries until one holds stubs/player.py.
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "player.py")))
                dir = Path.GetDirectoryName(dir);
            ProcessStartInfo start = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
            // Port 0 lets the player choose a free port; the titles follow as its playlist.
            foreach (string arg in new[] { Path.Combine(dir, "stubs", "player.py"), "--port", "0" }.Concat(Titles))
                start.ArgumentList.Add(arg);
            _player = Process.Start(start);
            _player.OutputDataReceived += (sender, e) => { if (e.Data != null) _playerLines.Enqueue(e.Data); };
            _player.BeginOutputReadLine();
            // The player's first line announces where it listens, and it gets up to 10 seconds to
            // print it.
            Assert.True(SpinWait.SpinUntil(() => !_playerLines.IsEmpty, 10000), "the player did not start");
            _playerLines.TryPeek(out string listening);
            // Takes the digits after the last colon, so a first line ending in ":40123" gives port
            // 40123.
            _port = int.Parse(listening.Substring(listening.LastIndexOf(':') + 1));
        }

        public void Dispose()
        {
            // The player is killed and awaited so that no stub outlives its test.
            _player.Kill();
            _player.WaitForExit();
            _player.Dispose();
        }

        AMIPClient Connect(bool handlePlaylists)
        {
            return new AMIPClient(Host, _port, 1000, 0, 0, handlePlaylists);
        }

        bool PlayerPrinted(string text)
        {
            // Polls for up to 5 seconds; a match may be any line printed since the player started,
            // not only a new one.
            return SpinWait.SpinUntil(() => _playerLines.Any(line => line.Contains(text)), 5000);
        }

        static int FreePort()
        {
            // Asks the OS for an unused loopback UDP port and releases it when the socket is
            // disposed, so the number was free at that moment.
            using (UdpClient socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                return ((IPEndPoint)socket.Client.LocalEndPoint).Port;
        }

        static bool WaitFor<T>(BlockingCollection<T> seen, T wanted)
        {
            // Drops items until the wanted one arrives; the 5-second limit restarts after each
            // item, and false means nothing arrived for 5 seconds.
            while (seen.TryTake(out T item, 5000))
                if (item.Equals(wanted))
                    return true;
            return false;
        }

        /// <summary>
        /// Collects what AMIPClient's static events raise while it is alive.
        /// </summary>
        sealed class Received : IDisposable
        {
            public readonly BlockingCollection<Constants.EventFlags> Events = new BlockingCollection<Constants.EventFlags>();
            public readonly BlockingCollection<string> Messages = new BlockingCollection<string>();

            public Received()
            {
                // Subscribing through method groups lets Dispose remove exactly these handlers,
                // because delegates with the same target and method are equal.
                AMIPClient.EventReceived += Events.Add;
                AMIPClient.MessageReceived += Messages.Add;
            }

            public void Dispose()
            {
                AMIPClient.EventReceived -= Events.Add;
                AMIPClient.MessageReceived -= Messages.Add;
            }
        }

        [Fact]
        public void ConnectReadsTheVersionAndRefusesAnUnresolvableHost()
        {
            using (AMIPClient client = Connect(false))
                Assert.Matches(@"^\d+\.\d+$", client.Version);
            // An empty host cannot be resolved, so the constructor itself throws.
            AMIPAPIException error = Assert.Throws<AMIPAPIException>(() => new AMIPClient("", _port, 1000, 0, 0, false));
            Assert.Equal("Error initialising client!", error.Message);
        }

        [Fact]
        public void RequestsGoFromTheSourceToTheDestination()
        {
            using (AMIPClient client = Connect(false))
            {
                int source = FreePort();
                client.SourceHost = Host;
                client.SourcePort = source;
                // A 200 ms timeout keeps the failing request to an unused destination short.
                client.Timeout = 200;
                client.DestinationPort = FreePort();
                Assert.Equal("AC_ERR_CONNECTIONFAILED", Assert.Throws<AMIPAPIException>(() => client.Eval("var_ll")).Message);
                client.DestinationPort = _port;
                Assert.Equal(Titles.Length.ToString(), client.Eval("var_ll"));
                // The player logs the sender's address, which shows that the request left from the
                // chosen source port.
                Assert.True(PlayerPrinted($"{Host}:{source} EVAL var_ll"));
            }
        }

        [Fact]
        public void EvalReadsAVariableAndRefusesAnUnknownOne()
        {
            using (AMIPClient client = Connect(false))
            {
                // var_ll is the playlist length, 3 for the three titles.
                Assert.Equal(Titles.Length.ToString(), client.Eval("var_ll"));
                Assert.Equal("AC_ERR_EXCEPTION", Assert.Throws<AMIPAPIException>(() => client.Eval("var_unknown")).Message);
            }
        }

        [Fact]
        public void FormatFillsInPlayerValues()
        {
            using (AMIPClient client = Connect(false))
                Assert.Equal("1. " + Titles[0], client.Format("%pos. %name"));
        }

        [Fact]
        public void ExecRunsAPlayerCommandAndRefusesAnUnknownOne()
        {
            using (AMIPClient client = Connect(false))
            {
                // "next" moves from the first title to the second, which var_name then returns.
                client.Exec("next");
                Assert.Equal(Titles[1], client.Eval("var_name"));
                Assert.Throws<AMIPAPIException>(() => client.Exec("bogus"));
            }
        }

        [Fact]
        public void PingServerTellsWhetherAServerAnswers()
        {
            using (AMIPClient client = Connect(false))
            {
                Assert.True(client.PingServer(Host, _port, 1000));
                Assert.False(client.PingServer(Host, FreePort(), 200));
            }
        }

        [Fact]
        public void ServerReceivesEventsAndMessages()
        {
            using (Received received = new Received())
            using (AMIPClient client = Connect(false))
            {
                int local = FreePort();
                // The local server must exist before ListenForEvents can register it with the
                // player.
                client.InitServer(Host, local);
                client.ListenForEvents(Host, local, 1000, Constants.EventFlags.All | Constants.EventFlags.Msg);
                client.Exec("play");
                Assert.True(WaitFor(received.Events, Constants.EventFlags.Play));
                client.Exec("next");
                // A change of title delivers a message holding the new title, here Titles[1].
                Assert.True(WaitFor(received.Messages, Titles[1]));
            }
        }

        [Fact]
        public void ServersAndListenersAreRefusedOutOfTurn()
        {
            using (UdpClient taken = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (AMIPClient client = Connect(false))
            {
                int local = FreePort();
                // Assert.Throws checks the exact type, so listening before InitServer, a second
                // InitServer and a second ListenForEvents each raise plain AMIPException.
                Assert.Throws<AMIPException>(() => client.ListenForEvents(Host, local, 1000, Constants.EventFlags.Play));
                client.InitServer(Host, local);
                Assert.Throws<AMIPException>(() => client.InitServer(Host, local));
                client.ListenForEvents(Host, local, 1000, Constants.EventFlags.Play);
                Assert.Throws<AMIPException>(() => client.ListenForEvents(Host, local, 1000, Constants.EventFlags.Play));
                int takenPort = ((IPEndPoint)taken.Client.LocalEndPoint).Port;
                // A port already bound by the taken socket gives AMIPAPIException with this
                // message instead.
                Assert.Equal("Error initialising server!", Assert.Throws<AMIPAPIException>(() => client.InitServer(Host, takenPort)).Message);
            }
        }

        [Fact]
        public void PlaylistIsRetrievedAndKeptInStep()
        {
            using (AMIPClient client = Connect(true))
            {
                int local = FreePort();
                client.InitServer(Host, local);
                // With handlePlaylists true, InitServer fetches the playlist itself.
                Assert.True(client.PlaylistRetrieved);
                Assert.Equal(Titles, Enumerable.Range(0, (int)client.PlaylistSize).Select(i => client.GetTitle((uint)i)));
                client.ListenForEvents(Host, local, 1000, Constants.EventFlags.Play);
                using (Received received = new Received())
                {
                    client.Exec("add New title");
                    // Only Play was requested, yet PlaylistReady arrives once the client has
                    // fetched the grown playlist.
                    Assert.True(WaitFor(received.Events, Constants.EventFlags.PlaylistReady));
                }
                Assert.Equal((uint)Titles.Length + 1, client.PlaylistSize);
                Assert.Equal("New title", client.GetTitle((uint)Titles.Length));

                // Another controller changes the playlist while this client's player can't be reached.
                client.Timeout = 200;
                // Pointing the client at an unused port makes any new fetch fail.
                client.DestinationPort = FreePort();
                using (Received received = new Received())
                using (UdpClient other = new UdpClient())
                {
                    // Raw requests made of a sequence number, EXEC and a command, sent straight to
                    // the player from a separate socket.
                    foreach (string request in new[] { "1 EXEC add Last title", "2 EXEC reindexq", "3 EXEC play" })
                        other.Send(Encoding.UTF8.GetBytes(request), new IPEndPoint(IPAddress.Loopback, _port));
                    Assert.True(WaitFor(received.Events, Constants.EventFlags.Play));
                }
                // The change was reported but the client could not fetch the new playlist, so its
                // copy counts as not retrieved.
                Assert.False(client.PlaylistRetrieved);
            }
        }

        [Fact]
        public void GetTitleRefusesAnUnretrievedPlaylistAndAnIndexPastTheSize()
        {
            using (AMIPClient client = Connect(true))
            {
                client.InitServer(Host, FreePort());
                // Valid indices run from 0 to PlaylistSize - 1, so PlaylistSize itself, 3 here, is
                // out of bounds.
                AMIPException error = Assert.Throws<AMIPException>(() => client.GetTitle(client.PlaylistSize));
                Assert.StartsWith("Index is out of bounds", error.Message);
            }
            using (AMIPClient client = Connect(false))
                Assert.Equal("Playlist has not been retrieved!", Assert.Throws<AMIPException>(() => client.GetTitle(0)).Message);
        }

        [Fact]
        public void RehashShowsTheChangedPlaylist()
        {
            using (AMIPClient client = Connect(false))
            {
                client.GetPlaylist();
                client.Exec("add New title");
                // Exec leaves the copy fetched by GetPlaylist at 3 titles until Rehash fetches all
                // 4.
                Assert.Equal((uint)Titles.Length, client.PlaylistSize);
                client.Rehash();
                Assert.Equal((uint)Titles.Length + 1, client.PlaylistSize);
            }
        }

        [Fact]
        public void ShutDownStopsServersAndRemovesListeners()
        {
            int stopped = FreePort(), disposed = FreePort();
            using (AMIPClient client = Connect(false))
            {
                client.InitServer(Host, stopped);
                Assert.True(client.PingServer(Host, stopped, 1000));
                client.StopServer();
                // After StopServer nothing answers on that port, so the short ping fails.
                Assert.False(client.PingServer(Host, stopped, 200));
                client.InitServer(Host, disposed);
                client.ListenForEvents(Host, disposed, 1000, Constants.EventFlags.Play);
            }
            // Disposing a client that still listens makes it tell the player to stop sending to
            // that address.
            Assert.True(PlayerPrinted($"UNLISTEN {Host} {disposed}"));
            using (AMIPClient client = Connect(false))
                client.InitServer(Host, disposed);
        }
    }
}
