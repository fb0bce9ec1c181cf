/*
 * Checks the relay program end to end against the in-process RustServer on port 9303. Each test
 * starts the server and the relay under mono, then drives it from both sides. It feeds commands
 * through the server's event stream and reads them as lines on the relay's stdout. It writes lines
 * to the relay's stdin and takes what arrives as POSTs. The last test runs AllegroRelayService
 * in-process on port 9304 to check its config URL and Stop.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using AI_PCB_EDA.AllegroRelay;
using AI_PCB_EDA.Stubs;
using Xunit;

namespace AI_PCB_EDA.AllegroRelay.Tests
{
    // One class, so that the tests on port 9303 run one after another.
    public class RelayTests
    {
        private const string Url = "http://localhost:9303/";

        /// <summary>The real AllegroRelay.exe under mono, as the design tool starts it.</summary>
        private class Relay : IDisposable
        {
            private readonly Process _process;

            public Relay()
            {
                // Redirecting both standard streams lets a test write and read the relay one line
                // at a time, and the working directory is where the test build puts
                // AllegroRelay.exe.
                var psi = new ProcessStartInfo("mono", "AllegroRelay.exe")
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
                };
                psi.EnvironmentVariables["MONO_IOMAP"] = "all";
                _process = Process.Start(psi);
            }

            public void Send(string line) { _process.StandardInput.WriteLine(line); _process.StandardInput.Flush(); }

            /// <summary>
            /// Waits at most 5 seconds for a line, so a silent relay fails the test instead of
            /// hanging it.
            /// </summary>
            public string Read()
            {
                var task = _process.StandardOutput.ReadLineAsync();
                Assert.True(task.Wait(5000), "no line on the relay's stdout");
                return task.Result;
            }

            /// <summary>
            /// The relay gets no shutdown request; killing the process is the only cleanup.
            /// </summary>
            public void Dispose() { _process.Kill(); }
        }

        private static string Posted(RustServer server)
        {
            string post;
            // Posts queue in arrival order, so successive calls return them in the order the relay
            // sent them.
            Assert.True(server.Posted.TryTake(out post, 5000), "nothing posted");
            return post;
        }

        [Fact]
        public void StreamedCommandsComeOutAsLines()
        {
            using (var server = new RustServer(Url))
            using (var relay = new Relay())
            {
                // The server's Send writes only to streams already open, so a command sent before
                // the relay connects would be lost.
                Assert.True(server.Connected.Wait(5000));
                server.Send("{\"command_id\":\"c1\"}");
                server.Send("{\"command_id\":\"c2\"}");
                Assert.Equal("{\"command_id\":\"c1\"}", relay.Read());
                Assert.Equal("{\"command_id\":\"c2\"}", relay.Read());
            }
        }

        [Fact]
        public void CommandOver4000CharactersGoesThroughATempFile()
        {
            // The wrapper adds 8 characters, so this line is exactly 4000 characters long and the
            // next one is 4001.
            var fits = "{\"d\":\"" + new string('a', 3992) + "\"}";
            var large = "{\"d\":\"" + new string('b', 3993) + "\"}";
            using (var server = new RustServer(Url))
            using (var relay = new Relay())
            {
                Assert.True(server.Connected.Wait(5000));
                server.Send(fits);
                server.Send(large);
                Assert.Equal(fits, relay.Read());
                var marker = relay.Read();
                Assert.StartsWith("{\"__file__\":\"", marker);
                // Splitting {"__file__":"P"} on quotes gives "{", "__file__", ":", P and "}", so
                // index 3 is the path as long as it holds no quote.
                var path = marker.Split('"')[3];
                Assert.Equal(large, File.ReadAllText(path));
                File.Delete(path);
            }
        }

        [Fact]
        public void LinesWithCommandIdArePostedAsResultsTheRestAsEvents()
        {
            using (var server = new RustServer(Url))
            using (var relay = new Relay())
            {
                // Posting does not wait on the command stream, so no Connected wait is needed
                // here.
                relay.Send("{\"command_id\":\"c1\",\"ok\":true}");
                Assert.Equal("/eda/result {\"command_id\":\"c1\",\"ok\":true}", Posted(server));
                relay.Send("{\"event\":\"selection\"}");
                Assert.Equal("/eda/event {\"event\":\"selection\"}", Posted(server));
            }
        }

        [Fact]
        public void ItemIdAllocateAnswerComesOut()
        {
            using (var server = new RustServer(Url))
            using (var relay = new Relay())
            {
                relay.Send("{\"itemIdAllocate\":true}");
                // The server's counter starts at 0 and is incremented before use, so the first
                // answer is 1; the relay prints the answer body as a line.
                Assert.Equal("{\"itemIdAllocate\":1}", relay.Read());
            }
        }

        [Fact]
        public void FileMarkerPostsTheFileAndDeletesIt()
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path, "{\"event\":\"from file\"}");
            var marker = "{\"__file__\":\"" + path + "\"}";
            using (var server = new RustServer(Url))
            using (var relay = new Relay())
            {
                relay.Send(marker);
                Assert.Equal("/eda/event {\"event\":\"from file\"}", Posted(server));
                Assert.False(File.Exists(path));
                // The file is gone by now, so the marker itself is posted as an event.
                relay.Send(marker);
                Assert.Equal("/eda/event " + marker, Posted(server));
            }
        }

        [Fact]
        public void RelayWithoutServerPostsLinesAndConnectsLater()
        {
            using (var relay = new Relay())
            {
                relay.Send("{\"command_id\":\"c0\",\"ok\":true}");
                // The relay is left to post while nothing listens; the assertions below show the
                // line was kept and posted, and the stream opened, once the server appeared.
                Thread.Sleep(2000);
                using (var server = new RustServer(Url))
                {
                    Assert.Equal("/eda/result {\"command_id\":\"c0\",\"ok\":true}", Posted(server));
                    Assert.True(server.Connected.Wait(5000));
                    server.Send("{\"command_id\":\"c1\"}");
                    Assert.Equal("{\"command_id\":\"c1\"}", relay.Read());
                    relay.Send("{\"event\":\"kept\"}");
                    Assert.Equal("/eda/event {\"event\":\"kept\"}", Posted(server));
                }
            }
        }

        [Fact]
        public void OwnConfigIsUsedAndStopEndsTheStream()
        {
            // The relay executable's tests use 9303, so a connection here can only come from the
            // URL in this RelayConfig.
            const string url = "http://localhost:9304/";
            var server = new RustServer(url);
            var service = new AllegroRelayService(new RelayConfig { RustServerUrl = url });
            // RunAsync is not awaited; it keeps streaming in the background until Stop.
            Task.Run(() => service.RunAsync("/eda/stream/commands"));
            Assert.True(server.Connected.Wait(5000));
            service.Stop();
            server.Dispose();
            using (var again = new RustServer(url))
            {
                // After Stop the relay must not open a stream to a fresh server on the same URL
                // within 2.5 seconds.
                Assert.False(again.Connected.Wait(2500), "reconnected after Stop");
            }
        }
    }
}
