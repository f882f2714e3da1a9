/*
 * Exercises the UDP server base with a test agent that records each message as type:body and
 * answers with re: plus the body under the same type id. Frame builds datagrams as a 4-byte body
 * length, a 4-byte type id and the UTF-8 body, with both ints in BitConverter's byte order.
 * Received datagrams are handled only when the test calls updateSer or updateAgent, so every check
 * pumps one of them until the expected state shows.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using global::PureNetSer;
using Xunit;

namespace Dordelix.Tests.PureNetSer
{
    public class UdpTests
    {
        public class RecAgent : PureUdpAgentBase
        {
            public readonly List<string> m_got = new List<string>();
            protected override void msgProcessBsPass(MsgTypeByteStream mtbs)
            {
                m_got.Add(mtbs.m_shTypeID + ":" + Encoding.UTF8.GetString(mtbs.m_bsStream));
                sendMsgBs(Encoding.UTF8.GetBytes("re:" + Encoding.UTF8.GetString(mtbs.m_bsStream)), mtbs.m_shTypeID);
            }
        }

        public class RecSer : PureUdpSerBase
        {
            protected override PureUdpAgentBase createAgent() { return new RecAgent(); }
            /// <summary>
            /// Returns the single agent, or null while the count is not exactly one, so callers can
            /// poll before the first datagram arrives.
            /// </summary>
            public RecAgent agent => m_agentDict.Count == 1 ? (RecAgent)new List<PureUdpAgentBase>(m_agentDict.Values)[0] : null;
        }

        /// <summary>
        /// len is written as given rather than taken from body, so frames whose header disagrees
        /// with the body can be built.
        /// </summary>
        private static byte[] Frame(int len, int typeid, string body)
        {
            byte[] b = Encoding.UTF8.GetBytes(body);
            byte[] buf = new byte[8 + b.Length];
            BitConverter.GetBytes(len).CopyTo(buf, 0);
            BitConverter.GetBytes(typeid).CopyTo(buf, 4);
            b.CopyTo(buf, 8);
            return buf;
        }

        [Fact]
        public void AgentIsMadeOnTheFirstDatagramGetsTheMessageAndReplies()
        {
            int port = LocalHttp.FreePort();
            var ser = new RecSer();
            ser.startServer(port);
            using (var cli = new UdpClient())
            {
                cli.Client.ReceiveTimeout = 5000;
                // 13 bytes: an 8-byte header plus 5 bytes for hello.
                cli.Send(Frame(5, 7, "hello"), 13, "127.0.0.1", port);
                Assert.True(Wait.Until(() => { ser.updateSer(0.01f); return ser.agent != null && ser.agent.m_got.Count == 1; }));
                Assert.Equal("7:hello", ser.agent.m_got[0]);
                Assert.Equal(1, ser.getClientCount());
                IPEndPoint from = null;
                byte[] reply = cli.Receive(ref from);
                // The reply header carries length 8 for the body re:hello and echoes type 7.
                Assert.Equal(8, BitConverter.ToInt32(reply, 0));
                Assert.Equal(7, BitConverter.ToInt32(reply, 4));
                Assert.Equal("re:hello", Encoding.UTF8.GetString(reply, 8, 8));

                // framing rules: too short, bad length, type id out of 1..50000 are dropped
                cli.Send(Frame(0, 7, ""), 8, "127.0.0.1", port);
                cli.Send(Frame(9, 7, "abc"), 11, "127.0.0.1", port);
                cli.Send(Frame(3, 0, "abc"), 11, "127.0.0.1", port);
                cli.Send(Frame(3, 50001, "abc"), 11, "127.0.0.1", port);
                cli.Send(Frame(3, 50000, "abcdef"), 14, "127.0.0.1", port);
                Assert.True(Wait.Until(() => { ser.updateSer(0.01f); return ser.agent.m_got.Count == 2; }));
                // A pause and one more update give any late datagram a chance to show up before
                // the exact list is compared.
                System.Threading.Thread.Sleep(200);
                ser.updateSer(0.01f);
                Assert.Equal(new[] { "7:hello", "50000:abc" }, ser.agent.m_got);
            }
            ser.stopServer();
        }

        [Fact]
        public void StoppingTheServerClosesItsSocketAndEndsItsCallbacks()
        {
            // a server that never received is stopped (its socket counts as not connected) and its port is free again
            int port = LocalHttp.FreePort();
            var idle = new RecSer();
            idle.startServer(port);
            // Starting a second server on the same port right after the first is stopped shows
            // that the stop released the port.
            idle.stopServer();
            var again = new RecSer();
            again.startServer(port);
            again.stopServer();

            // a stop while a datagram is being handled ends the receive loop, and the process lives on
            var ser = new PureUdpSer();
            var inHandler = new ManualResetEventSlim();
            var release = new ManualResetEventSlim();
            ser.att_onAcceptFunc = (ep, buf) => true;
            ser.att_onRecvFunc = (ep, buf) => { inHandler.Set(); release.Wait(); };
            ser.startServer(port);
            using (var cli = new UdpClient()) cli.Send(Frame(5, 7, "hello"), 13, "127.0.0.1", port);
            Assert.True(inHandler.Wait(5000));
            Task stop = Task.Run(() => ser.stopServer());
            // isStarting must turn false while the handler is still blocked. Only then is the
            // handler released, and the stop task must end within 5000 ms. The final sleep lets
            // the receive loop finish before the test returns.
            Assert.True(Wait.Until(() => !ser.isStarting()));
            release.Set();
            Assert.True(stop.Wait(5000));
            Thread.Sleep(300);
        }

        [Fact]
        public void AgentQueueIsClearedWhenItHoldsAThousandMessages()
        {
            var ser = new RecSer();
            var agent = new RecAgent();
            // The agent is driven directly, without starting the server.
            agent.init(new IPEndPoint(IPAddress.Loopback, 1), ser);
            // 1001 frames with bodies cycling 0 to 9. After one update only 1:0 remains: the queue
            // was cleared on reaching a thousand, and the 1001st frame (i = 1000, body 1000 % 10 =
            // 0) is the only one left.
            for (int i = 0; i < 1001; i++) agent.recvMsgBuf(Frame(1, 1, i % 10 + ""));
            agent.updateAgent(0.01f);
            Assert.Equal(new[] { "1:0" }, agent.m_got);
        }
    }
}
