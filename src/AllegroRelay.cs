/*
 * Relays between this process's standard streams and an HTTP server. Each stdin line is POSTed as
 * JSON to a result or event endpoint. A background loop reads a server-sent-event stream and
 * writes each "data: " payload to stdout. Both directions share one HttpClient, the stop flag and
 * a locked, lazily created stdout writer. Payloads over 4000 characters travel as a temp-file
 * reference in either direction, and failed connections or posts are retried with a delay that
 * doubles up to 30 seconds.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace AI_PCB_EDA.AllegroRelay
{
    public class RelayConfig
    {
        public string RustServerUrl { get; set; } = "http://localhost:9303";
        public int TimeoutSeconds { get; set; } = 300;
    }

    public class AllegroRelayService
    {
        private readonly HttpClient _http;
        /// <summary>
        /// When the default code page is UTF-8, a UTF-8 encoding without a byte order mark is used
        /// so the pipe doesn't start with one; otherwise it is the system default. Pipes and temp
        /// files use it alike, so writer and reader agree.
        /// </summary>
        private static readonly Encoding PipeEnc =
            Encoding.Default.CodePage == Encoding.UTF8.CodePage ? new UTF8Encoding(false) : Encoding.Default;
        private readonly object _outLock = new object();
        private volatile bool _stopped;
        private StreamWriter _stdout;

        /// <summary>
        /// The lock keeps lines from the SSE loop and from forwarded POST responses from
        /// interleaving, and AutoFlush pushes each line out at once.
        /// </summary>
        private void WriteOut(string s) { lock (_outLock) { if (_stdout == null) { _stdout = new StreamWriter(Console.OpenStandardOutput(), PipeEnc) { AutoFlush = true }; } _stdout.WriteLine(s); } }

        public AllegroRelayService(RelayConfig cfg)
        {
            // Sends the current Windows user's credentials when the server asks for
            // authentication.
            var handler = new HttpClientHandler { UseDefaultCredentials = true };
            _http = new HttpClient(handler)
            {
                BaseAddress = new Uri(cfg.RustServerUrl),
                Timeout = TimeSpan.FromSeconds(cfg.TimeoutSeconds)
            };
        }

        /// <summary>
        /// Only sets the flag, which both loops check between lines, so a read already blocked is
        /// not interrupted.
        /// </summary>
        public void Stop() { _stopped = true; }

        public async Task RunAsync(string ssePath)
        {
            // SSE → stdout (reconnects with exponential backoff)
            Task.Run(() => PollSseLoop(ssePath));

            // stdin → HTTP POST
            try
            {
                using (var stdin = new StreamReader(Console.OpenStandardInput(), PipeEnc))
                {
                    while (!_stopped)
                    {
                        var line = stdin.ReadLine();
                        // Null means stdin was closed. This ends the posting loop, but the SSE
                        // loop keeps running because the flag is not set.
                        if (line == null) break;

                        // Handle large payload file redirection
                        if (line.Contains("\"__file__\""))
                        {
                            try
                            {
                                // For {"__file__":"C:/tmp/a.tmp"}, splitting on quotes gives "{",
                                // "__file__", ":", "C:/tmp/a.tmp", "}", so parts[3] is the path.
                                // Its slashes are turned back into the backslashes replaced when
                                // the reference was written.
                                var parts = line.Split('"');
                                var path = parts.Length > 3 ? parts[3].Replace("/", "\\") : null;
                                if (path != null && File.Exists(path))
                                {
                                    line = File.ReadAllText(path, PipeEnc);
                                    // The file is deleted once read, and a failed delete is
                                    // ignored.
                                    try { File.Delete(path); } catch { }
                                }
                            }
                            catch { }
                        }

                        // Any line containing a "command_id" key anywhere goes to the result
                        // endpoint.
                        var endpoint = line.Contains("\"command_id\"") ? "/eda/result" : "/eda/event";

                        // A line the server can't take yet (no answer or a 5xx) is posted again
                        // with the SSE loop's backoff; one it refuses is reported on stderr.
                        for (int delay = 1000; ; delay = Math.Min(delay * 2, 30000))
                        {
                            // Declared outside the using so the catch can read the status code. It
                            // stays null when no response arrived, such as on a timeout or a
                            // refused connection.
                            HttpResponseMessage resp = null;
                            try
                            {
                                using (resp = await _http.PostAsync(endpoint,
                                    new StringContent(line, Encoding.UTF8, "application/json")))
                                {
                                    resp.EnsureSuccessStatusCode();

                                    // ID-allocation responses are forwarded directly to stdout.
                                    if (endpoint == "/eda/event" && line.Contains("\"itemIdAllocate\""))
                                    {
                                        var body = await resp.Content.ReadAsStringAsync();
                                        if (!string.IsNullOrEmpty(body)) WriteOut(body);
                                    }
                                }
                                break;
                            }
                            catch (Exception ex)
                            {
                                // A status below 500 means the server answered and refused, so the
                                // line is dropped instead of retried.
                                if (_stopped || (resp != null && (int)resp.StatusCode < 500))
                                {
                                    Console.Error.WriteLine("Not posted: " + ex.Message + " " + line);
                                    break;
                                }
                                // Waits 1s, 2s, 4s, 8s, 16s, then 30s for every later retry.
                                await Task.Delay(delay);
                            }
                        }
                    }
                }
            }
            catch
            {
                // Fail silently during pipeline break
            }
        }

        private async Task PollSseLoop(string ssePath)
        {
            int delay = 1000;
            while (!_stopped)
            {
                try
                {
                    using (var stream = await _http.GetStreamAsync(ssePath).ConfigureAwait(false))
                    using (var reader = new StreamReader(stream))
                    {
                        // Resetting after a successful connect means the backoff grows only across
                        // consecutive failures.
                        delay = 1000;
                        string line;
                        // A null line means the server closed the stream, and the outer loop then
                        // reconnects after the delay.
                        while (!_stopped && (line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
                        {
                            if (line.StartsWith("data: "))
                            {
                                // Strips the six characters of "data: ".
                                var json = line.Substring(6);
                                if (json.Length > 4000)
                                {
                                    // Large payload → temp file → stdout redirect pattern
                                    var path = Path.GetTempFileName();
                                    try
                                    {
                                        // Forward slashes keep the path free of backslashes that
                                        // would need escaping in the JSON string. If writing the
                                        // file fails, the raw payload is written instead.
                                        File.WriteAllText(path, json, PipeEnc);
                                        WriteOut("{\"__file__\":\"" + path.Replace("\\", "/") + "\"}");
                                    }
                                    catch { WriteOut(json); }
                                }
                                else
                                {
                                    WriteOut(json);
                                }
                            }
                        }
                    }
                }
                catch { }
                if (!_stopped)
                {
                    await Task.Delay(delay);
                    delay = Math.Min(delay * 2, 30000);
                }
            }
        }
    }

    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // Start async relay loop
            Task.Run(() =>
            {
                var config = new RelayConfig();
                var service = new AllegroRelayService(config);
                return service.RunAsync("/eda/stream/commands");
            });

            // Task.Run returns at once, so blocking here forever keeps the process alive while the
            // relay runs on the thread pool.
            new System.Threading.ManualResetEvent(false).WaitOne();
        }
    }
}
