/*
 * Serves HTTP/1.1 on the loopback interface, one request per connection. Start binds the listener
 * and runs an accept loop on a background thread. Each accepted client is handled on the thread
 * pool while it holds one of eight semaphore slots. Handle parses the request, checks Host,
 * method, token and body length, then passes the method, decoded path and body text to the
 * supplied handler. If the handler returns null for a GET, a file under the root folder is served
 * instead. Write frames every reply with fixed security and caching headers and closes the
 * connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DalvaTra
{
    public class LocalServer : IDisposable
    {
        public const int Port = 8917;
        /// <summary>
        /// Two GUIDs in "N" format give 64 hex characters, new for each instance; a POST must echo
        /// this value in the X-DalvaTra-Token header.
        /// </summary>
        public readonly string Token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
        private readonly string Root;
        private readonly Func<string, string, string, Response> Handler;
        private TcpListener Listener; private volatile bool Stop;
        private readonly SemaphoreSlim Slots = new SemaphoreSlim(8);
        public LocalServer(string root, Func<string, string, string, Response> handler)
        {
            // Root ends with exactly one separator so the StartsWith check in Handle cannot match
            // a sibling folder whose name only begins with the root's name.
            Root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            Handler = handler;
        }
        public void Start()
        {
            Listener = new TcpListener(IPAddress.Loopback, Port);
            Listener.Start(16);
            Thread t = new Thread(Loop) { IsBackground = true, Name = "DalvaTra loopback" };
            t.Start();
        }
        void Loop()
        {
            while (!Stop)
            {
                // After Dispose stops the listener, AcceptTcpClient throws and the set Stop flag
                // ends the loop; any other failure pauses 100 ms before accepting again.
                try
                {
                    TcpClient client = Listener.AcceptTcpClient();
                    // Wait(0) never blocks, so when all eight slots are busy the connection is
                    // closed at once instead of queued; the slot taken here is released in the
                    // work item's finally.
                    if (!Slots.Wait(0)) { client.Close(); continue; }
                    ThreadPool.QueueUserWorkItem(_ => { try { Handle(client); } finally { Slots.Release(); } });
                }
                catch { if (!Stop) Thread.Sleep(100); }
            }
        }
        /// <summary>
        /// Reads byte by byte up to LF and trims a trailing CR, so "GET / HTTP/1.1\r\n" gives "GET
        /// / HTTP/1.1". It returns null if the stream ends first and throws once max bytes pass
        /// without LF, which Handle answers with 400.
        /// </summary>
        static string Line(Stream stream, int max)
        {
            var bytes = new List<byte>();
            while (bytes.Count < max) { int b = stream.ReadByte(); if (b < 0) return null; if (b == 10) return Encoding.ASCII.GetString(bytes.ToArray()).TrimEnd('\r'); bytes.Add((byte)b); }
            throw new IOException("Header too long");
        }
        void Handle(TcpClient client)
        {
            using (client)
            {
                client.ReceiveTimeout = 5000; client.SendTimeout = 5000;
                try
                {
                    NetworkStream stream = client.GetStream();
                    string line = Line(stream, 4096);
                    if (line == null) return;
                    string[] parts = line.Split(' ');
                    // A request line that does not split into exactly three space-separated parts
                    // closes the connection with no reply.
                    if (parts.Length != 3) return;
                    string method = parts[0], target = parts[1];
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    // At most 50 header lines are read, and a blank line or end of stream stops
                    // early. A repeated name keeps its last value, and lines with no colon after
                    // the first character are skipped.
                    for (int i = 0; i < 50; i++)
                    {
                        line = Line(stream, 4096);
                        if (string.IsNullOrEmpty(line)) break;
                        int colon = line.IndexOf(':');
                        if (colon > 0) headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                    }
                    string host; if (!headers.TryGetValue("Host", out host) || host != "127.0.0.1:" + Port) { Write(stream, new Response("text/plain", Encoding.UTF8.GetBytes("Invalid host")) { Code = 403 }); return; }
                    if (method != "GET" && method != "POST") { Write(stream, new Response("text/plain", new byte[0]) { Code = 405 }); return; }
                    // An Origin header is optional on POST, but if present it must be this same
                    // loopback origin.
                    string token; if (method == "POST" && (!headers.TryGetValue("X-DalvaTra-Token", out token) || token != Token || (headers.TryGetValue("Origin", out string o) && o != "http://127.0.0.1:" + Port))) { Write(stream, new Response("text/plain", new byte[0]) { Code = 403 }); return; }
                    // A missing Content-Length means an empty body. A non-numeric or negative
                    // value, or one above 17,000,000, gets 413.
                    int length = 0; string len; if (headers.TryGetValue("Content-Length", out len) && (!int.TryParse(len, out length) || length < 0 || length > 17000000)) { Write(stream, new Response("text/plain", new byte[0]) { Code = 413 }); return; }
                    byte[] body = new byte[length]; int read = 0;
                    // If the peer sends fewer body bytes than declared, the connection ends
                    // without a reply.
                    while (read < length) { int n = stream.Read(body, read, length - read); if (n <= 0) return; read += n; }
                    // The query string is dropped before percent-decoding.
                    string path = Uri.UnescapeDataString(target.Split('?')[0]);
                    Response response = Handler(method, path, Encoding.UTF8.GetString(body));
                    if (response == null && method == "GET")
                    {
                        if (path == "/") path = "/config.html";
                        // GetFullPath collapses ".." segments before the StartsWith(Root) check
                        // below.
                        string file = Path.GetFullPath(Path.Combine(Root, path.TrimStart('/').Replace('/', Path.DirectorySeparatorChar)));
                        string ext = Path.GetExtension(file).ToLowerInvariant();
                        var types = new Dictionary<string, string> { {".html","text/html; charset=utf-8"},{".js","application/javascript"},{".css","text/css"},{".svg","image/svg+xml"},{".png","image/png"},{".jpg","image/jpeg"},{".jpeg","image/jpeg"},{".webp","image/webp"},{".ttf","font/ttf"},{".txt","text/plain"} };
                        // Only existing files with a listed extension inside Root are served.
                        // Images and fonts get the cacheable header.
                        if (file.StartsWith(Root, StringComparison.OrdinalIgnoreCase) && types.ContainsKey(ext) && File.Exists(file)) response = new Response(types[ext], File.ReadAllBytes(file)) { Cache = new[] {".svg",".ttf",".png",".jpg",".jpeg",".webp"}.Contains(ext), ContactForm = new[] {"config.html","galsavel-configurator-review.html"}.Any(f => file.Equals(Path.Combine(Root,f), StringComparison.OrdinalIgnoreCase)), SimHubDashboard = file.Equals(Path.Combine(Root,"dashboard.html"), StringComparison.OrdinalIgnoreCase) };
                    }
                    // A null result for POST, or a GET with no matching file, becomes 404.
                    Write(stream, response ?? new Response("text/plain", Encoding.UTF8.GetBytes("Not found")) { Code = 404 });
                }
                catch (Exception)
                {
                    // Errors while writing this 400 are ignored; the connection is closed by the
                    // using block either way.
                    try { Write(client.GetStream(), new Response("text/plain", Encoding.UTF8.GetBytes("Request could not be processed")) { Code = 400 }); } catch { }
                }
            }
        }
        static void Write(Stream stream, Response response)
        {
            // Both flags only widen frame-ancestors and connect-src for the matching pages; every
            // other reply keeps 'self'.
            string frame = response.SimHubDashboard ? "'self' http://127.0.0.1:8888" : "'self'";
            string connect = response.ContactForm ? "'self' https://formsubmit.co" : "'self'";
            // The reason phrase is "OK" only for 200 and "Error" for every other code.
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + response.Code + " " + (response.Code == 200 ? "OK" : "Error") + "\r\nContent-Type: " + response.Type + "\r\nContent-Length: " + response.Data.Length + "\r\nCache-Control: " + (response.Cache ? "private, max-age=3600" : "no-store") + "\r\nX-Content-Type-Options: nosniff\r\nContent-Security-Policy: default-src 'self'; script-src 'self'; style-src 'self' 'unsafe-inline'; img-src 'self' data: blob:; font-src 'self'; connect-src " + connect + "; frame-ancestors " + frame + "\r\nConnection: close\r\n\r\n");
            stream.Write(head, 0, head.Length); stream.Write(response.Data, 0, response.Data.Length);
        }
        /// <summary>
        /// Stopping the listener makes the blocked AcceptTcpClient throw, and Loop then exits
        /// because Stop is already set.
        /// </summary>
        public void Dispose() { Stop = true; if (Listener != null) Listener.Stop(); }
    }
}
