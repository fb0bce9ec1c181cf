// Stand-in for the Rust server that the relay talks to; it is not the real server.
// It streams the commands typed on its console (one JSON object a line) as server-sent events
// from /eda/stream/commands, prints each POST to /eda/result and /eda/event, and answers an
// itemIdAllocate event with the next id from its own counter.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace AI_PCB_EDA.Stubs
{
    public class RustServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<HttpListenerResponse> _streams = new List<HttpListenerResponse>();
        private int _nextId;

        /// <summary>Each POST as "path body", in the order it came.</summary>
        public BlockingCollection<string> Posted { get; } = new BlockingCollection<string>();

        /// <summary>Released once for each command stream that opens.</summary>
        public SemaphoreSlim Connected { get; } = new SemaphoreSlim(0);

        public RustServer(string url)
        {
            _listener.Prefixes.Add(url);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Send(string json)
        {
            var data = Encoding.UTF8.GetBytes("data: " + json + "\n\n");
            lock (_streams)
            {
                foreach (var resp in _streams.ToArray())
                {
                    try
                    {
                        resp.OutputStream.Write(data, 0, data.Length);
                        resp.OutputStream.Flush();
                    }
                    catch { _streams.Remove(resp); }
                }
            }
        }

        public void Dispose()
        {
            lock (_streams)
            {
                foreach (var resp in _streams) { resp.Abort(); }
                _streams.Clear();
            }
            _listener.Close();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); } catch { return; }
                var req = ctx.Request;
                var resp = ctx.Response;
                if (req.HttpMethod == "GET" && req.Url.AbsolutePath == "/eda/stream/commands")
                {
                    resp.ContentType = "text/event-stream";
                    resp.SendChunked = true;
                    resp.OutputStream.Flush();
                    lock (_streams) { _streams.Add(resp); }
                    Connected.Release();
                    continue;
                }
                string body;
                using (var reader = new StreamReader(req.InputStream, Encoding.UTF8)) { body = reader.ReadToEnd(); }
                var answer = "";
                if (req.Url.AbsolutePath == "/eda/event" && body.Contains("\"itemIdAllocate\""))
                {
                    answer = "{\"itemIdAllocate\":" + ++_nextId + "}";
                }
                var post = req.Url.AbsolutePath + " " + body;
                Console.WriteLine(post);
                Posted.Add(post);
                var bytes = Encoding.UTF8.GetBytes(answer);
                resp.OutputStream.Write(bytes, 0, bytes.Length);
                resp.Close();
            }
        }

        static void Main(string[] args)
        {
            using (var server = new RustServer(args.Length > 0 ? args[0] : "http://localhost:9303/"))
            {
                Console.WriteLine("Listening; type one JSON command a line.");
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    server.Send(line);
                }
            }
        }
    }
}
