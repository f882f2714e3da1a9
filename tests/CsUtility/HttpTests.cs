using System;
using System.IO;
using System.Net;
using System.Text;
using CsUtility_ns;
using Xunit;

namespace Dordelix.Tests.CsUtility
{
    public class HttpTests
    {
        private static void Serve(HttpListenerContext ctx)
        {
            if (ctx.Request.Url.AbsolutePath == "/missing")
            {
                LocalHttp.Reply(ctx, Encoding.UTF8.GetBytes("no such file"), 404);
                return;
            }
            if (ctx.Request.Url.AbsolutePath == "/big")
            {
                LocalHttp.Reply(ctx, new byte[5000]);
                return;
            }
            LocalHttp.Reply(ctx, Encoding.UTF8.GetBytes("hello " + ctx.Request.HttpMethod));
        }

        [Fact]
        public void SyncRequestReadsTheBodyAndReportsErrors()
        {
            using (var server = new LocalHttp(Serve))
            {
                HttpHelperRes ok = HttpHelper.SyncHttpRequest("POST", server.m_prefix + "x", null, "body text", 5000);
                Assert.True(ok.m_isReqOk);
                Assert.Equal("hello POST", ok.m_resStr);
                Assert.Equal("body text", server.m_lastBody);
                Assert.Equal("127.0.0.1", ok.m_serverIp);

                HttpHelperRes bad = HttpHelper.SyncHttpRequest("GET", server.m_prefix + "missing", null, "", 5000);
                Assert.False(bad.m_isReqOk);
                Assert.NotEqual("", bad.m_errStr);
            }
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
                Assert.True(AsyncHttpHelper.StartHttpRequest(server.m_prefix + "a", "GET", "text/plain", "", ar =>
                {
                    var raoo = (ReqAndOtherObj)ar.AsyncState;
                    using (var res = raoo.m_req.EndGetResponse(ar))
                    using (var sr = new StreamReader(res.GetResponseStream())) got = sr.ReadToEnd();
                    other = raoo.m_otherObj;
                }, "mine"));
                Assert.True(Wait.Until(() => got != null));
                Assert.Equal("hello GET", got);
                Assert.Equal("mine", other);
                Assert.False(AsyncHttpHelper.StartHttpRequest("not a url", "GET", "text/plain", "", ar => { }, null));
            }
        }

        [Fact]
        public void DownloadFileWritesTheFileAndReportsProgress()
        {
            using (var server = new LocalHttp(Serve))
            {
                string fn = Wait.TempDir() + "\\sub\\big.bin";
                long lastDone = -1, total = -1;
                Assert.True(HttpFileDownload.DownloadFile(server.m_prefix + "big", fn, (failed, t, done, err) => { Assert.False(failed); total = t; lastDone = done; }));
                Assert.Equal(5000, new FileInfo(fn.Replace('\\', '/')).Length);
                Assert.Equal(5000, total);
                Assert.Equal(5000, lastDone);

                bool sawFail = false;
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

            byte[] list = ShBase64.InternalEncode_v2(Encoding.UTF8.GetBytes("{\"m_mainIpList\":[\"127.0.0.1\"],\"m_genDateTime\":\"new\"}"));
            using (var server = new LocalHttp(ctx => LocalHttp.Reply(ctx, list)))
            {
                // the cache (not the built-in list) is checked: nothing answers on 127.0.0.1, so a new list is fetched
                File.WriteAllBytes(cache, ShBase64.InternalEncode_v2(Encoding.UTF8.GetBytes("{\"m_mainIpList\":[\"127.0.0.1\"],\"m_genDateTime\":\"old\"}")));
                var helper = new CheckIpHelper_httpReq();
                Assert.True(helper.init(cache, server.m_prefix + "list"));
                Assert.Equal("", helper.checkAndSelectionkUsableMainIp());
                Assert.Equal(list, File.ReadAllBytes(cache));
            }
        }
    }
}
