/*
 * Drives the Dordelix program end to end. DordelixTests starts a server with
 * DordelixApp.StartServer on a free port, plus a DordelixApp that launches the program against
 * that server. The tests then check the window, the log and listening ports, a second launch,
 * restart, and traffic on the fixed WebSocket port. WebUi plays the web interface on that port,
 * collecting incoming frames and optionally sending heartbeats; AppCli plays another program
 * through FixedCli. FixedSerTests checks FixedSer directly, without the program.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using CsUtility_ns;
using Dordelix;
using Dordelix.Net;
using WebSocketSharp;
using Xunit;

namespace Dordelix.Tests.DordelixProgram
{
    /// <summary>The web interface's end of the fixed port: text frames of JSON.</summary>
    public sealed class WebUi : IDisposable
    {
        public readonly WebSocket m_ws;
        /// <summary>
        /// Every received frame: text frames as they are, binary frames run through InternalDecode.
        /// OnMessage runs on the socket's thread, so all access locks the list itself.
        /// </summary>
        public readonly List<string> m_got = new List<string>();
        /// <summary>
        /// Set by OnClose on the socket's thread.
        /// </summary>
        public bool m_closed;

        private readonly Timer m_heartbeat;

        /// <summary>With isHeartbeat, it sends a heartbeat (flag 9527) every 5 s as the web interface does.</summary>
        public WebUi(int port, bool isHeartbeat = false)
        {
            // The second argument is passed as the WebSocket subprotocol.
            m_ws = new WebSocket("ws://127.0.0.1:" + port, "CHANGE_ME_SECRET");
            // Discards the library's log output.
            m_ws.Log.Output = (d, f) => { };
            m_ws.OnMessage += (s, e) => { lock (m_got) m_got.Add(e.IsText ? e.Data : Encoding.UTF8.GetString(ShBase64.InternalDecode(e.RawData))); };
            m_ws.OnClose += (s, e) => m_closed = true;
            m_ws.Connect();
            if (isHeartbeat)
                m_heartbeat = new Timer(o => { try { m_ws.Send("{\"m_typeid\":100,\"m_fixedFlag\":9527,\"m_clientTime\":1.0}"); } catch { } }, null, 0, 5000);
        }

        /// <summary>
        /// Returns the first frame of the given type seen within ms, or null when the wait runs
        /// out. The list is only read under its lock.
        /// </summary>
        public string WaitFor(int typeid, int ms = 10000)
        {
            string found = null;
            Wait.Until(() => { lock (m_got) found = m_got.FirstOrDefault(m => IsType(m, typeid)); return found != null; }, ms);
            return found;
        }

        /// <summary>
        /// Requires a comma or closing brace after the number, so type 10 does not match a frame of
        /// type 100.
        /// </summary>
        public static bool IsType(string msg, int typeid) => System.Text.RegularExpressions.Regex.IsMatch(msg, "\"m_typeid\":" + typeid + "[,}]");

        /// <summary>
        /// The timer is disposed first, so no heartbeat is sent on a disposed socket.
        /// </summary>
        public void Dispose() { m_heartbeat?.Dispose(); ((IDisposable)m_ws).Dispose(); }
    }

    public class DordelixTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own free port for the server.
        /// </summary>
        private readonly int m_port = LocalHttp.FreePort();
        private readonly DordelixApp.ServerRun m_server;
        private readonly DordelixApp m_app;

        public DordelixTests()
        {
            m_server = DordelixApp.StartServer(m_port, Wait.TempDir(), "1.0.0");
            // The program is given the server's address as host:port.
            m_app = new DordelixApp("127.0.0.1:" + m_port);
        }

        public void Dispose()
        {
            // The program is closed before its server is killed.
            m_app.Dispose();
            m_server.Kill();
        }

        [Fact]
        public void StartShowsTheWindowWithItsMaskAndMovingTitleAndWritesLogAndPorts()
        {
            m_app.Start();
            LocalNetInfo_st info = m_app.WaitLocalNetInfo();
            // Both listening ports must be set and must differ from each other.
            Assert.NotEqual(0, info.m_fixexSerListenPort);
            Assert.NotEqual(0, info.m_webUiSerListenPort);
            Assert.NotEqual(info.m_fixexSerListenPort, info.m_webUiSerListenPort);
            Assert.True(Wait.Until(() => DordelixApp.FindWindow("Dordelix..") != null));
            // Finds the mask window by its title and a pattern. Its first element is then polled
            // until the window is viewable.
            int[] mask = DordelixApp.FindWindow("正在初始化,請稍後", "\\.*");
            Assert.NotNull(mask);
            Assert.True(Wait.Until(() => DordelixApp.IsViewable(mask[0])));
            Assert.True(Wait.Until(() => m_app.Log().Contains("load main web page successed")));
            // The log must name the fixed WebSocket server's URL with the reported port.
            Assert.Contains("[fixed ws ser] start ... with -- url : ws://127.0.0.1:" + info.m_fixexSerListenPort, m_app.Log());
        }

        [Fact]
        public void SecondStartShowsTheRunningWindowAndEnds()
        {
            // StartLoaded leaves one running instance. A second Start must exit within 15 s while
            // the first keeps running.
            m_app.StartLoaded();
            Process second = m_app.Start();
            Assert.True(second.WaitForExit(15000));
            Assert.False(m_app.m_procs[0].HasExited);
            Assert.True(Wait.Until(() => m_app.Log().Contains("Dordelix is already running, so this one exits")));
            // The log shows that the first instance received the second copy's notice.
            Assert.Contains("[to_app] send : e_NewDordelixExecute", m_app.Log());
        }

        [Fact]
        public void WebInterfaceHeartbeatMaskAndSilentAgent()
        {
            LocalNetInfo_st info = m_app.StartLoaded();
            using (var silent = new WebUi(info.m_fixexSerListenPort))
            using (var web = new WebUi(info.m_fixexSerListenPort))
            {
                // A heartbeat with a wrong flag goes first. Only the one with 9527 is answered,
                // with flag 2048 and the client time echoed back. After half a second there must
                // still be exactly one type-100 reply.
                web.m_ws.Send("{\"m_typeid\":100,\"m_fixedFlag\":1234,\"m_clientTime\":3.5}");
                web.m_ws.Send("{\"m_typeid\":100,\"m_fixedFlag\":9527,\"m_clientTime\":12.5}");
                string res = web.WaitFor(100);
                Assert.NotNull(res);
                var hb = LitJson.JsonMapper.ToObject<HeartbeatRes>(res);
                Assert.Equal(2048, hb.m_fixedFlag);
                Assert.Equal(12.5, hb.m_clientTime);
                Thread.Sleep(500);
                lock (web.m_got) Assert.Single(web.m_got, m => WebUi.IsType(m, 100));

                // FirmwarePrepareStart hides the waiting mask: the title stops moving
                web.m_ws.Send("{\"m_typeid\":1001}");
                Assert.True(Wait.Until(() => DordelixApp.FindWindow("Dordelix[1.0.21]") != null));

                // an agent that sends nothing is closed after 30 s; one with heartbeats stays
                for (int i = 0; i < 8 && !silent.m_closed; i++)
                {
                    Thread.Sleep(5000);
                    web.m_ws.Send("{\"m_typeid\":100,\"m_fixedFlag\":9527,\"m_clientTime\":1.0}");
                }
                Assert.True(Wait.Until(() => silent.m_closed, 15000));
                Assert.False(web.m_closed);
            }
        }

        [Fact]
        public void AppRestartRestartsTheProgram()
        {
            LocalNetInfo_st info = m_app.StartLoaded();
            Process first = m_app.m_procs[0];
            using (var web = new WebUi(info.m_fixexSerListenPort))
            {
                // Type 1013 makes the first process exit. A new process must then report a
                // different fixed port.
                web.m_ws.Send("{\"m_typeid\":1013}");
                Assert.True(first.WaitForExit(20000));
            }
            // WaitLocalNetInfo is called on every poll, so a later report from the restarted
            // process is seen.
            Assert.True(Wait.Until(() => m_app.WaitLocalNetInfo().m_fixexSerListenPort != info.m_fixexSerListenPort, 20000));
            Assert.True(m_app.IsRunning());
        }

        /// <summary>
        /// A FixedCli that records each decoded message before the base handling runs. It also
        /// exposes the protected heartbeat and NewDordelixExecuteReq sends.
        /// </summary>
        private class AppCli : FixedCli
        {
            public readonly List<string> m_got = new List<string>();
            public bool m_connected;
            protected override void onConnect() { m_connected = true; }
            protected override void msgProcess_fromBs(object msg_obj)
            {
                lock (m_got) m_got.Add((string)msg_obj);
                base.msgProcess_fromBs(msg_obj);
            }
            public void heartbeat() { sendHeartbeatMsg(); }
            public void newDordelixExecute() { sendMsgObjToBs(new NewDordelixExecuteReq()); }
        }

        [Fact]
        public void AnotherProgramGetsHeartbeatAndNewDordelixExecuteAnswers()
        {
            LocalNetInfo_st info = m_app.StartLoaded();

            var cli = new AppCli();
            cli.startConnect("ws://127.0.0.1:" + info.m_fixexSerListenPort, "CHANGE_ME_SECRET");
            bool sent = false;
            // FixedCli does its work in updateCli, so each poll calls it. The heartbeat is sent
            // once, after connecting, and the wait ends at the reply carrying flag 2048.
            Assert.True(Wait.Until(() =>
            {
                cli.updateCli(0.01f);
                if (!sent && cli.m_connected) { cli.heartbeat(); sent = true; }
                lock (cli.m_got) return cli.m_got.Any(m => m.Contains("\"m_fixedFlag\":2048"));
            }));
            // The reply to NewDordelixExecuteReq is expected as type 200.
            cli.newDordelixExecute();
            Assert.True(Wait.Until(() =>
            {
                cli.updateCli(0.01f);
                lock (cli.m_got) return cli.m_got.Any(m => WebUi.IsType(m, 200));
            }));
            cli.stopConnect();
        }
    }

    public class FixedSerTests
    {
        /// <summary>
        /// Exposes the protected onAcceptPass, so an accepted connection can be simulated without a
        /// socket.
        /// </summary>
        private class KeyedFixedSer : global::Dordelix.FixedSer_ns.FixedSer
        {
            public KeyedFixedSer() : base("ws://127.0.0.1:" + LocalHttp.FreePort(), "CHANGE_ME_SECRET", "", "") { }
            public void accept(string ip_port) { onAcceptPass(ip_port); }
        }

        [Fact]
        public void ANewConnectionOnAKnownAddressKeepsTheAgentMadeForIt()
        {
            var ser = new KeyedFixedSer();
            ser.accept("127.0.0.1:50000");
            var old = ser.findAgtImpByIpPort("127.0.0.1:50000");
            // A second accept on the same address, followed by updateSer, must leave a new
            // non-null agent for that address.
            ser.accept("127.0.0.1:50000");
            ser.updateSer(0.01f);
            var now = ser.findAgtImpByIpPort("127.0.0.1:50000");
            Assert.NotNull(now);
            Assert.NotSame(old, now);
        }
    }
}
