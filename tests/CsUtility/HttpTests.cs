/*
 * Tests the HTTP helpers against a LocalHttp server on the loopback address. Its handler Serve
 * answers 404 for /missing, 5000 zero bytes for /big, and otherwise "hello " plus the request
 * method. Each test starts its own server in a using block, so the listener is released at the
 * end. The tests cover the synchronous request, the callback-based asynchronous request, file
 * download with progress, and the main-address check that fetches a new list when the cached one
 * fails. A raw TcpListener plays a server that breaks off in the middle of a body. Console.Out is
 * redirected while the code under test writes warnings, so the test can wait for them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CsUtility_ns;
using Xunit;

namespace Dordelix.Tests.CsUtility
{
    public class HttpTests
    {
        /// <summary>
        /// Routes by path only. The default reply includes the method, so a test can see which verb
        /// arrived. Every branch calls Reply once and then returns, so a request is never answered
        /// twice.
        /// </summary>
        private static void Serve(HttpListenerContext ctx)
        {
            if (ctx.Request.Url.AbsolutePath == "/missing")
            {
                LocalHttp.Reply(ctx, Encoding.UTF8.GetBytes("no such file"), 404);
                return;
            }
            if (ctx.Request.Url.AbsolutePath == "/big")
            {
                // Exactly 5000 bytes, so the download test can compare the file length, the total
                // and the last progress value against one known size.
                LocalHttp.Reply(ctx, new byte[5000]);
                return;
            }
            LocalHttp.Reply(ctx, Encoding.UTF8.GetBytes("hello " + ctx.Request.HttpMethod));
        }

        [Fact]
        public void SyncRequestReadsTheBodyAndReportsErrors()
        {
            // These are set inside the handler, which runs on the server's side. They are read
            // only after the synchronous request has returned.
            string contentType = null, userAgent = null;
            using (var server = new LocalHttp(ctx => { contentType = ctx.Request.ContentType; userAgent = ctx.Request.UserAgent; Serve(ctx); }))
            {
                // headers the request only takes through its properties are given in the dictionary too
                var headers = new Dictionary<string, string> { { "Content-Type", "text/plain" }, { "User-Agent", "DordelixTest" } };
                // A POST with a body. The test expects the body, the resolved server IP and both
                // special headers to arrive at the server.
                HttpHelperRes ok = HttpHelper.SyncHttpRequest("POST", server.m_prefix + "x", headers, "body text", 5000);
                Assert.True(ok.m_isReqOk);
                Assert.Equal("hello POST", ok.m_resStr);
                Assert.Equal("body text", server.m_lastBody);
                Assert.Equal("127.0.0.1", ok.m_serverIp);
                Assert.Equal("text/plain", contentType);
                Assert.Equal("DordelixTest", userAgent);

                // each answer releases its connection, so later requests to the same server do not wait
                for (int i = 0; i < 3; i++) Assert.True(HttpHelper.SyncHttpRequest("GET", server.m_prefix + "x", null, "", 5000).m_isReqOk);

                // A 404 counts as a failed request and must leave a non-empty error string.
                HttpHelperRes bad = HttpHelper.SyncHttpRequest("GET", server.m_prefix + "missing", null, "", 5000);
                Assert.False(bad.m_isReqOk);
                Assert.NotEqual("", bad.m_errStr);
            }
            // Runs after the server is disposed. FreePort gives a port with no listener, so this
            // request must fail on connect.
            HttpHelperRes refused = HttpHelper.SyncHttpRequest("GET", "http://127.0.0.1:" + LocalHttp.FreePort() + "/", null, "", 2000);
            Assert.False(refused.m_isReqOk);
        }

        [Fact]
        public void AsyncRequestHandsTheRequestAndObjectToTheCallback()
        {
            using (var server = new LocalHttp(Serve))
            {
                string got = null;
                object other = null;
                // The callback gets an IAsyncResult whose AsyncState is a ReqAndOtherObj. That
                // object holds the request and the extra object passed last ("mine"). The callback
                // must call EndGetResponse itself to read the body.
                Assert.True(AsyncHttpHelper.StartHttpRequest(server.m_prefix + "a", "GET", "text/plain", "", ar =>
                {
                    var raoo = (ReqAndOtherObj)ar.AsyncState;
                    using (var res = raoo.m_req.EndGetResponse(ar))
                    using (var sr = new StreamReader(res.GetResponseStream())) got = sr.ReadToEnd();
                    other = raoo.m_otherObj;
                }, "mine"));
                // The callback runs on another thread, so the test polls until it has stored the
                // body.
                Assert.True(Wait.Until(() => got != null));
                Assert.Equal("hello GET", got);
                Assert.Equal("mine", other);
                // An unparseable URL makes StartHttpRequest return false instead of throwing.
                Assert.False(AsyncHttpHelper.StartHttpRequest("not a url", "GET", "text/plain", "", ar => { }, null));
            }

            // a connection that drops while the body is read ends the download callback with a warning, not the process
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            new Thread(() =>
            {
                using (TcpClient c = listener.AcceptTcpClient())
                {
                    NetworkStream st = c.GetStream();
                    // Reads the request once, so the client has finished sending before the reply
                    // goes out. The request's contents are not checked.
                    st.Read(new byte[4096], 0, 4096);
                    // Declares a chunk of hex 1000 (4096) bytes but sends only 100. The using
                    // block then closes the socket, so the reader meets the end of the stream in
                    // the middle of the chunk.
                    byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n1000\r\n" + new string('a', 100));
                    st.Write(head, 0, head.Length);
                }
            }) { IsBackground = true }.Start();
            var log = new StringWriter();
            TextWriter console = Console.Out;
            // The download callback reports failures on the console. Console.Out is therefore
            // swapped for a StringWriter, and the finally block restores it even if an assertion
            // fails.
            Console.SetOut(log);
            try
            {
                // The listener was started on port 0, so the system chose the port; LocalEndpoint
                // gives the actual one.
                Assert.True(AsyncHttpHelper.StartHttpRequest("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/", "GET", "text/plain", "", AsyncHttpHelper.RequestComplete_DownloadFileBs_Callback, null));
                Assert.True(Wait.Until(() => log.ToString().Contains("respStream.Read() -- fail")));
            }
            finally { Console.SetOut(console); listener.Stop(); }
        }

        [Fact]
        public void DownloadFileWritesTheFileAndReportsProgress()
        {
            using (var server = new LocalHttp(Serve))
            {
                // The sub folder does not exist beforehand. The path is built with backslashes,
                // and the length check below turns them into slashes to find the file.
                string fn = Wait.TempDir() + "\\sub\\big.bin";
                long lastDone = -1, total = -1;
                // The callback receives a failure flag, the total length, the bytes done so far
                // and an error. Only the last call's values are kept, and both must come out as
                // 5000.
                Assert.True(HttpFileDownload.DownloadFile(server.m_prefix + "big", fn, (failed, t, done, err) => { Assert.False(failed); total = t; lastDone = done; }));
                Assert.Equal(5000, new FileInfo(fn.Replace('\\', '/')).Length);
                Assert.Equal(5000, total);
                Assert.Equal(5000, lastDone);

                bool sawFail = false;
                // Same target name. On a 404 the call returns false and also reports failure
                // through the callback.
                Assert.False(HttpFileDownload.DownloadFile(server.m_prefix + "missing", fn, (failed, t, done, err) => sawFail = failed));
                Assert.True(sawFail);
            }
        }

        [Fact]
        public void MainServerCheckUsesTheCacheAndDownloadsANewListWhenItFails()
        {
            string dir = Wait.TempDir();
            string cache = Path.Combine(dir, "mainip.bin");
            // an unreadable cache is deleted
            File.WriteAllBytes(cache, new byte[] { 1, 2, 3 });
            Assert.False(new CheckIpHelper_httpReq().init(cache, "unused"));
            Assert.False(File.Exists(cache));

            // The served list and the cached list differ only in m_genDateTime. Comparing the
            // bytes at the end therefore shows which of the two ended up in the cache.
            byte[] list = ShBase64.InternalEncode_v2(Encoding.UTF8.GetBytes("{\"m_mainIpList\":[\"127.0.0.1\"],\"m_genDateTime\":\"new\"}"));
            using (var server = new LocalHttp(ctx => LocalHttp.Reply(ctx, list)))
            {
                // the cache (not the built-in list) is checked: nothing answers on 127.0.0.1, so a new list is fetched
                File.WriteAllBytes(cache, ShBase64.InternalEncode_v2(Encoding.UTF8.GetBytes("{\"m_mainIpList\":[\"127.0.0.1\"],\"m_genDateTime\":\"old\"}")));
                var helper = new CheckIpHelper_httpReq();
                Assert.True(helper.init(cache, server.m_prefix + "list"));
                // An empty string is the expected result after the fallback. The cache file must
                // then hold exactly the bytes the server sent.
                Assert.Equal("", helper.checkAndSelectionkUsableMainIp());
                Assert.Equal(list, File.ReadAllBytes(cache));
            }
        }
    }
}
