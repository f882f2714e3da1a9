/*
 * Test helpers: LocalHttp runs a loopback HTTP server whose replies come from a test-supplied
 * handler, Wait.Until polls a condition, and TempDir creates a fresh directory. The server takes
 * requests one at a time on a background thread. It records each request body in m_lastBody before
 * calling the handler. The assembly attribute makes test collections run one after another.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dordelix.Tests
{
    /// <summary>A local HTTP server on 127.0.0.1 whose answers the test gives.</summary>
    public sealed class LocalHttp : IDisposable
    {
        private readonly HttpListener m_listener = new HttpListener();
        public readonly int m_port = FreePort();
        public string m_prefix => "http://127.0.0.1:" + m_port + "/";
        /// <summary>
        /// Set by the listener thread and read by the test; stays empty until the first request
        /// arrives.
        /// </summary>
        public string m_lastBody = "";

        public LocalHttp(Action<HttpListenerContext> handler)
        {
            m_listener.Prefixes.Add(m_prefix);
            m_listener.Start();
            new Thread(() =>
            {
                while (m_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    // GetContext throws once Dispose closes the listener, and this return ends the
                    // thread.
                    try { ctx = m_listener.GetContext(); } catch { return; }
                    try
                    {
                        // The body is read in full before the handler runs, so the handler gets an
                        // already consumed input stream.
                        using (var sr = new StreamReader(ctx.Request.InputStream)) m_lastBody = sr.ReadToEnd();
                        handler(ctx);
                    }
                    catch { }
                    // This runs even if the handler throws, so the client always gets an answer.
                    try { ctx.Response.Close(); } catch { }
                }
            }) { IsBackground = true }.Start();
        }

        public static void Reply(HttpListenerContext ctx, byte[] body, int status = 200)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
        }

        public static int FreePort()
        {
            // Port 0 lets the operating system pick an unused port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Dispose() { m_listener.Close(); }
    }

    public static class Wait
    {
        public static bool Until(Func<bool> cond, int ms = 10000)
        {
            var end = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < end) { if (cond()) return true; Thread.Sleep(20); }
            // Checks once more after the deadline, so a condition that turns true during the last
            // sleep still counts.
            return cond();
        }

        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "dordelix_test_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
