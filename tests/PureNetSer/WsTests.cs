/*
 * Tests the WebSocket server and client bases against each other and against a WebSocketSharp
 * client. EchoWsSer keeps one agent per ip:port in m_agents, creating it in onAcceptPass and
 * removing it in onClosePass. Received frames are queued on the agent and processed only when
 * updateSer runs each agent's update. TestCli counts connects, closes and heartbeats and records
 * frames. Pump drives server and client updates in the polling loop, so messages move on the test
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using CsUtility_ns;
using FenteTec.Cli;
using FenteTec.SerBase;
using WebSocketSharp;
using Xunit;

namespace Dordelix.Tests.PureNetSer
{
    /// <summary>A server built as FixedSer is: one agent per ip:port, made in onAcceptPass.</summary>
    public class EchoWsSer : WsServerBase
    {
        public readonly Dictionary<string, WsAgentBase> m_agents = new Dictionary<string, WsAgentBase>();
        public readonly List<string> m_closed = new List<string>();
        /// <summary>
        /// When false, agents drop the hb heartbeat, so the client's no-reply check can be tested.
        /// </summary>
        public bool m_replyHeartbeat = true;

        public EchoWsSer(int port) : base("ws://127.0.0.1:" + port, "proto", "", "") { }
        protected override WsAgentBase createAgent(string ipport, WsServerBase ser) { return new EchoAgt(ipport, ser); }
        /// <summary>
        /// Every new link gets an agent and a welcome text frame before anything it sends is
        /// handled.
        /// </summary>
        protected override void onAcceptPass(string ip_port) { m_agents[ip_port] = createAgent(ip_port, this); sendMsgStr(ip_port, "welcome"); }
        protected override void onRecvPass(string ip_port, string msg) { m_agents[ip_port].appendMsg(msg); }
        protected override void onRecvPass(string ip_port, byte[] bs) { m_agents[ip_port].appendMsg(bs); }
        /// <summary>
        /// m_closed keeps the history, while m_agents holds only open links.
        /// </summary>
        protected override void onClosePass(string ip_port) { m_closed.Add(ip_port); m_agents.Remove(ip_port); }
        public override void updateSer(float dt)
        {
            base.updateSer(dt);
            // Runs each agent over a copy, so m_agents can change while the agents run.
            foreach (var agt in new List<WsAgentBase>(m_agents.Values)) agt.update(dt);
        }
        public int clientCount => getClientCount();
    }

    public class EchoAgt : WsAgentBase
    {
        public EchoAgt(string ip_port, WsServerBase ser) : base(ip_port, ser) { }
        protected override void msgProcess(string msg)
        {
            // The text close ends the link from the server side; any other text comes back
            // prefixed with echo:.
            if (msg == "close") close();
            else sendMsgOrg("echo:" + msg);
        }
        protected override void msgProcess(byte[] bs)
        {
            string s = Encoding.UTF8.GetString(bs);
            // Binary frames come back with r appended, so hb is answered as hbr unless heartbeat
            // replies are switched off.
            if (s == "hb" && !((EchoWsSer)m_ser).m_replyHeartbeat) return;
            sendMsgOrg(Encoding.UTF8.GetBytes(s + "r"));
        }
    }

    public class TestCli : ClientNetBase
    {
        public int m_connects, m_closes, m_heartbeatsSent;
        public readonly List<string> m_got = new List<string>();
        protected override void onConnect() { m_connects++; }
        protected override void onClose() { m_closes++; }
        protected override void msgProcess_fromBs(object msg_obj)
        {
            string s = Encoding.UTF8.GetString((byte[])msg_obj);
            // hbr is the heartbeat reply; passing it on restarts the client's no-reply clock.
            if (s == "hbr") heartbeatProcess_onlyGameTime(0);
            m_got.Add("bs:" + s);
        }
        protected override void msgProcess_fromStr(object msg_obj) { m_got.Add("str:" + msg_obj); }
        /// <summary>
        /// Counts each heartbeat and sends hb as a binary frame through serializePass_bs.
        /// </summary>
        protected override void sendHeartbeatMsg() { m_heartbeatsSent++; sendMsgObjToBs("hb"); }
        protected override byte[] serializePass_bs(object msg_obj) { return Encoding.UTF8.GetBytes((string)msg_obj); }
        public void send(string s) { sendMsgObjToBs(s); }
    }

    public class WsTests
    {
        /// <summary>
        /// Each poll runs one server update and one client update, passing cliDt as the client's
        /// elapsed time; either side may be null.
        /// </summary>
        private static bool Pump(Func<bool> cond, EchoWsSer ser, ClientNetBase cli = null, float cliDt = 0.01f)
        {
            return Wait.Until(() => { ser?.updateSer(0.01f); cli?.updateCli(cliDt); return cond(); });
        }

        [Fact]
        public void ServerAgentGetsTextAndBinaryFramesAnswersAndCloses()
        {
            int port = LocalHttp.FreePort();
            var ser = new EchoWsSer(port);
            ser.startSer();
            var got = new List<string>();
            bool closed = false;
            using (var ws = new WebSocket("ws://127.0.0.1:" + port, "proto"))
            {
                ws.OnMessage += (s, e) => { lock (got) got.Add(e.IsText ? e.Data : "bs:" + Encoding.UTF8.GetString(e.RawData)); };
                ws.OnClose += (s, e) => closed = true;
                ws.Connect();
                Assert.True(Pump(() => ser.m_agents.Count == 1, ser));
                ws.Send("hi");
                ws.Send(Encoding.UTF8.GetBytes("data"));
                // Three frames in arrival order: the welcome, the text echo and the binary echo
                // with r.
                Assert.True(Pump(() => { lock (got) return got.Count == 3; }, ser));
                Assert.Equal(new[] { "welcome", "echo:hi", "bs:datar" }, got);
                ws.Send("close");
                // The client sees the close, the server records it, and no clients remain.
                Assert.True(Pump(() => closed && ser.m_closed.Count > 0, ser));
                Assert.Equal(0, ser.clientCount);
            }
            ser.stopSer();
        }

        [Fact]
        public void ClientWithAnotherSubprotocolGetsNoAgent()
        {
            int port = LocalHttp.FreePort();
            var ser = new EchoWsSer(port);
            ser.startSer();
            using (var ws = new WebSocket("ws://127.0.0.1:" + port, "other"))
            {
                ws.Log.Output = (d, f) => { };
                ws.Connect();
                // The subprotocol other does not match proto, so the connection never opens. Log
                // output is silenced.
                Assert.NotEqual(WebSocketState.Open, ws.ReadyState);
            }
            // Waits, then updates once, so an accepted link would have had time to produce an
            // agent.
            Thread.Sleep(300);
            ser.updateSer(0.01f);
            Assert.Empty(ser.m_agents);
            ser.stopSer();
        }

        [Fact]
        public void ClientConnectsGetsFramesSendsHeartbeatsAndReconnects()
        {
            int port = LocalHttp.FreePort();
            var ser = new EchoWsSer(port);
            ser.startSer();
            var cli = new TestCli();
            cli.startConnect("ws://127.0.0.1:" + port, "proto");
            Assert.True(Pump(() => cli.m_connects == 1 && cli.m_got.Contains("str:welcome"), ser, cli));
            cli.send("ping");
            Assert.True(Pump(() => cli.m_got.Contains("bs:pingr"), ser, cli));

            // a heartbeat every few seconds, its reply restarts the no-reply clock
            cli.updateCli(ClientNetBase.cm_heartbeatCycle);
            Assert.Equal(1, cli.m_heartbeatsSent);
            Assert.True(Pump(() => cli.m_got.Contains("bs:hbr"), ser, cli));
            // Twelve more cycles, each answered; i + 2 counts the first reply plus this loop's
            // replies so far. With replies arriving, the link is never closed.
            for (int i = 0; i < 12; i++)
            {
                cli.updateCli(ClientNetBase.cm_heartbeatCycle);
                Assert.True(Pump(() => cli.m_got.FindAll(s => s == "bs:hbr").Count == i + 2, ser, cli));
            }
            Assert.Equal(0, cli.m_closes);

            // the server goes away and comes back: the client connects again
            ser.stopSer();
            Assert.True(Pump(() => cli.m_closes >= 1, null, cli));
            var ser2 = new EchoWsSer(port);
            ser2.startSer();
            // Each client update is given cm_reconnectCycle, so every pump is long enough for a
            // reconnect attempt.
            Assert.True(Pump(() => cli.m_connects == 2, ser2, cli, ClientNetBase.cm_reconnectCycle));
            cli.stopConnect();
            ser2.stopSer();
        }

        [Fact]
        public void ClientClosesALinkThatGetsNoHeartbeatReply()
        {
            int port = LocalHttp.FreePort();
            var ser = new EchoWsSer(port) { m_replyHeartbeat = false };
            ser.startSer();
            var cli = new TestCli();
            cli.startConnect("ws://127.0.0.1:" + port, "proto");
            Assert.True(Pump(() => cli.m_connects == 1, ser, cli));
            // With replies off, nine cycles without a reply keep the link open and the tenth
            // closes it; the server then records the close.
            for (int i = 0; i < 9; i++) cli.updateCli(ClientNetBase.cm_heartbeatCycle);
            Assert.Equal(0, cli.m_closes);
            cli.updateCli(ClientNetBase.cm_heartbeatCycle);
            Assert.Equal(1, cli.m_closes);
            Assert.True(Pump(() => ser.m_closed.Count == 1, ser));
            cli.stopConnect();
            ser.stopSer();
        }

        [Fact]
        public void AvailablePortIsInRangeAndNotListenedOn()
        {
            var busy = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Any, 0);
            busy.Start();
            int busyPort = ((System.Net.IPEndPoint)busy.LocalEndpoint).Port;
            var ran = new Random(1);
            for (int i = 0; i < 20; i++)
            {
                // busyPort - 1 to busyPort + 1 holds three ports. With busyPort in use, each of 20
                // picks from a seeded Random must land on one of the other two.
                int p = ClientNetBase.GetAvaliablePort(ran, busyPort - 1, busyPort + 1);
                Assert.InRange(p, busyPort - 1, busyPort + 1);
                Assert.NotEqual(busyPort, p);
            }
            busy.Stop();
        }
    }
}
