using System;
using System.Threading;
using PureNetSer;

namespace UdpEcho_ns
{
    /// <summary>
    /// UDP echo server on PureUdpSerBase: every framed datagram (4-byte length, 4-byte type id,
    /// payload) is sent back with the same type id. UdpEcho.exe [port]
    /// </summary>
    class Program
    {
        class EchoAgent : PureUdpAgentBase
        {
            protected override void msgProcessBsPass(MsgTypeByteStream mtbs)
            {
                Console.WriteLine("echo " + mtbs.m_bsStream.Length + " bytes, type " + mtbs.m_shTypeID + " to " + att_remoteEp);
                sendMsgBs(mtbs.m_bsStream, mtbs.m_shTypeID);
            }
        }

        class EchoSer : PureUdpSerBase
        {
            protected override PureUdpAgentBase createAgent()
            {
                return new EchoAgent();
            }
        }

        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 9050;
            var ser = new EchoSer();
            ser.startServer(port);
            Console.WriteLine("udp echo server on port " + port + ", Ctrl+C ends it");
            while (true)
            {
                ser.updateSer(0.01f);
                Thread.Sleep(10);
            }
        }
    }
}
