using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using CsUtility_ns;
using Dordelix;
using Xunit;

namespace Dordelix.Tests.DordelixProgram
{
    /// <summary>Dordelix against the download server and keeper stand-ins.</summary>
    public class FirmwareTests : IDisposable
    {
        /// <summary>
        /// Port and served folder stay fixed per instance, because one test restarts the server on
        /// the same port with another web UI version.
        /// </summary>
        private readonly int m_port = LocalHttp.FreePort();
        private readonly string m_served = Wait.TempDir();
        /// <summary>
        /// Not readonly, because that test replaces it with a new ServerRun.
        /// </summary>
        private DordelixApp.ServerRun m_server;
        private readonly DordelixApp m_app;

        public FirmwareTests()
        {
            m_server = DordelixApp.StartServer(m_port, m_served, "1.0.0");
            m_app = new DordelixApp("127.0.0.1:" + m_port);
        }

        public void Dispose()
        {
            m_app.Dispose();
            m_server.Kill();
        }

        /// <summary>
        /// The files the app downloads and unpacks sit in Package under its temp folder.
        /// </summary>
        private string Package(string name) => Path.Combine(m_app.m_tempDir, "Package", name);

        private void RestartApp()
        {
            m_app.Dispose();
            File.Delete(Path.Combine(m_app.m_tempDir, "localnet_info"));
        }

        private VersionDownloadInfo_st ServedVersion()
        {
            // Reverses Serve: it reads the encoded version file, decodes it with
            // ShBase64.InternalDecode, and maps the UTF-8 JSON to VersionDownloadInfo_st with
            // LitJson, so a test can change one field and serve the result again.
            return LitJson.JsonMapper.ToObject<VersionDownloadInfo_st>(Encoding.UTF8.GetString(ShBase64.InternalDecode(File.ReadAllBytes(Path.Combine(m_served, "version")))));
        }

        private void Serve(VersionDownloadInfo_st ver)
        {
            // Replaces what the server hands out as version. It must run before the app starts so
            // that the app's first fetch sees it.
            File.WriteAllBytes(Path.Combine(m_served, "version"), ShBase64.InternalEncode(Encoding.UTF8.GetBytes(LitJson.JsonMapper.ToJson(ver))));
        }

        private void ServeRaw(string text)
        {
            // Same encoding as Serve, but with any text, so a version file that is not valid JSON
            // can be served.
            File.WriteAllBytes(Path.Combine(m_served, "version"), ShBase64.InternalEncode(Encoding.UTF8.GetBytes(text)));
        }

        [Fact]
        public void WebUiVersionDecidesWhetherBrowserDataIsKeptAndTheMainPageGetsBothPorts()
        {
            LocalNetInfo_st info = m_app.StartLoaded();
            string saved = Path.Combine(m_app.m_tempDir, "webui_version");
            // The app's saved webui_version must equal the served file byte for byte.
            Assert.Equal(File.ReadAllBytes(Path.Combine(m_served, "webui_version")), File.ReadAllBytes(saved));
            // The main page request must carry both ports from the localnet info as query
            // parameters.
            Assert.True(m_server.Got("GET /index.html?fixedSerListenPort=" + info.m_fixexSerListenPort + "&webUiSerListenPort=" + info.m_webUiSerListenPort));
            using (var web = new WebUi(info.m_fixexSerListenPort, true))
                Assert.True(Wait.Until(() => m_server.Got("GET /version")));

            // the same version keeps the browser data
            string marker = Path.Combine(m_app.m_tempDir, "EBWebView", "marker");
            // A marker in the EBWebView folder shows whether the browser data survives a restart.
            File.WriteAllText(marker, "kept");
            RestartApp();
            m_app.StartLoaded();
            Assert.True(File.Exists(marker));

            // a changed version clears it and is saved
            RestartApp();
            m_server.Kill();
            // Restarting the server on the same port with 2.0.0 makes the next start see a changed
            // web UI version. The marker must be gone, a Cache folder must exist again, and the
            // saved file must hold 2.0.0.
            m_server = DordelixApp.StartServer(m_port, m_served, "2.0.0");
            m_app.StartLoaded();
            Assert.False(File.Exists(marker));
            Assert.True(Directory.Exists(Path.Combine(m_app.m_tempDir, "EBWebView", "Cache")));
            Assert.Contains("2.0.0", Encoding.UTF8.GetString(ShBase64.InternalDecode(File.ReadAllBytes(saved))));
        }

        [Fact]
        public void FirmwareIsDownloadedUnzippedCheckedAndSavedOnceAndTheWebInterfaceIsTold()
        {
            LocalNetInfo_st info = m_app.StartLoaded();
            using (var web = new WebUi(info.m_fixexSerListenPort, true))
            {
                // The waits mark the stages in order: message 1001 arrives, download_version is
                // written, and then at least three 1003 messages are seen. m_got is locked while
                // it is counted, because WebUi adds to it.
                Assert.NotNull(web.WaitFor(1001, 20000));
                Assert.True(Wait.Until(() => File.Exists(Package("download_version")), 20000));
                Assert.True(Wait.Until(() => { lock (web.m_got) return web.m_got.Count(m => WebUi.IsType(m, 1003)) >= 3; }, 20000));
                // step 4 asks FwRuleMng for a firewall rule, whose COM activation Mono does not implement;
                // the steps run only while a web interface is connected
                Assert.True(Wait.Until(() => m_app.Log().Contains("Unmanaged activation is not supported"), 20000));
            }
            // Every listed file must match its MD5 from the served list. The zip must be gone, and
            // download_version must equal the served version file.
            foreach (var f in ServedVersion().m_firmwareFileCheckInfoList)
                Assert.Equal(f.m_fileMd5Value, ShBase64.GetMD5HashCodeFromFile(Package(f.m_fileName)));
            Assert.False(File.Exists(Package("Package.zip")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(m_served, "version")), File.ReadAllBytes(Package("download_version")));

            // a second start with the same version does not download again
            RestartApp();
            // On the second start, the COM activation line must appear exactly twice in the log,
            // once per run. Across both runs the server must have seen only one Package.zip
            // request.
            info = m_app.StartLoaded();
            using (var web = new WebUi(info.m_fixexSerListenPort, true))
            {
                Assert.True(Wait.Until(() => m_server.Count("GET /version") >= 2, 20000));
                Assert.True(Wait.Until(() => m_app.Log().Split('\n').Count(l => l.Contains("Unmanaged activation is not supported")) == 2, 20000));
            }
            Assert.Equal(1, m_server.Count("GET /Package.zip"));
        }

        /// <summary>
        /// Shared ending for failing updates: waits for the given log line, then for
        /// problem_restart and the message window, all while a web interface is connected.
        /// </summary>
        private void StartWithWebUiAndWaitForProblem(string logLine)
        {
            LocalNetInfo_st info = m_app.StartLoaded();
            using (var web = new WebUi(info.m_fixexSerListenPort, true))
            {
                Assert.True(Wait.Until(() => m_app.Log().Contains(logLine), 20000));
                Assert.True(Wait.Until(() => File.Exists(Path.Combine(m_app.m_tempDir, "problem_restart"))));
                Assert.True(Wait.Until(() => DordelixApp.FindWindow("Dordelix--提示:") != null));
            }
        }

        [Fact]
        public void AFileWhoseMd5DoesNotMatchEndsInStep03()
        {
            var ver = ServedVersion();
            // Overwrites the first file's expected MD5 in the served version. With that mismatch,
            // step 3 fails and download_version is never written.
            ver.m_firmwareFileCheckInfoList[0].m_fileMd5Value = "00000000000000000000000000000000";
            Serve(ver);
            StartWithWebUiAndWaitForProblem("check part of firmware file fail");
            Assert.Contains("is invalid or too old", m_app.Log());
            Assert.False(File.Exists(Package("download_version")));
        }

        [Fact]
        public void ABrokenVersionFileEndsInStep01()
        {
            // First comes text that does not convert to an object, then a version file that parses
            // but fails validation.
            ServeRaw("this is no json");
            StartWithWebUiAndWaitForProblem("[check version file] to object fail at server");
            RestartApp();
            // Removing the old problem_restart keeps the second wait from being met by the first
            // failure's file.
            File.Delete(Path.Combine(m_app.m_tempDir, "problem_restart"));
            ServeRaw("{\"m_version\":\"\"}");
            StartWithWebUiAndWaitForProblem("validate version file at server -- fail");
        }

        [Fact]
        public void ANewDordelixVersionOffersTheSetupPage()
        {
            var ver = ServedVersion();
            // A different assembly version produces the setup offer. Cancel declines it, and the
            // firmware download still completes.
            ver.m_dordelixAssemblyVersion = "9.9.9.9";
            Serve(ver);
            LocalNetInfo_st info = m_app.StartLoaded();
            using (var web = new WebUi(info.m_fixexSerListenPort, true))
            {
                Assert.True(Wait.Until(() => m_app.Log().Contains("dordelix assembly version different"), 20000));
                Assert.True(DordelixApp.ClickButton("Cancel"));
                Assert.True(Wait.Until(() => File.Exists(Package("download_version")), 20000));
            }
        }

        [Fact]
        public void TheKeeperLinkAnswersAndAKilledKeeperIsStartedAgainAfterFiveBreaks()
        {
            LocalNetInfo_st info = m_app.StartLoaded();
            using (var web = new WebUi(info.m_fixexSerListenPort, true))
                Assert.True(Wait.Until(() => File.Exists(Package("download_version")), 20000));

            var keeper = new DordelixApp.ServerRun(Package("DordelixKeeper.exe"), "-main_ip 127.0.0.1:" + m_port);
            Assert.True(Wait.Until(() => keeper.Got("keeper answered heartbeat 9528"), 20000));
            keeper.Kill();

            // each failed reconnect is a break; the fifth starts the keeper from the Package folder again
            Assert.True(Wait.Until(() => DordelixApp.Run("pgrep", "-f \"" + m_app.m_home + ".*DordelixKeeper.exe\"").Trim() != "", 40000));
            Assert.True(Wait.Until(() => m_app.Log().Contains("find DordelixKeeper program network not reply, so restart it")));
            Assert.True(Wait.Until(() => File.ReadAllText(Path.Combine(m_app.m_home, "out_0.txt")).Contains("keeper answered heartbeat 9528"), 20000));

            // with the file gone the relaunch fails and the restart-or-exit message is queued
            File.Delete(Package("DordelixKeeper.exe"));
            DordelixApp.Run("pkill", "-9 -f \"" + m_app.m_home + ".*DordelixKeeper.exe\"");
            Assert.True(Wait.Until(() => m_app.Log().Contains("but relaunch failed"), 60000));
            Assert.True(Wait.Until(() => File.Exists(Path.Combine(m_app.m_tempDir, "problem_restart"))));
            Assert.True(Wait.Until(() => DordelixApp.FindWindow("Dordelix--提示:") != null));
        }
    }
}
