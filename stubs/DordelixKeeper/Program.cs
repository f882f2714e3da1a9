// Stand-in for the keeper program (DordelixKeeper.exe) inside the firmware package. Started from
// the Package folder with -main_ip <server>, it reads localnet_info in the folder above its own,
// listens on 127.0.0.1 at m_webUiSerListenPort with the subprotocol DordelixKeeperConnect asks
// for, and answers each ShBase64-encoded heartbeat with flag 9528 with an encoded HeartbeatRes
// (m_returnCode 0, the client time echoed). Nothing more.
using System;
using System.IO;
using System.Text;
using System.Threading;
using CsUtility_ns;
using LitJson;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace DordelixKeeper_ns
{
    class Program
    {
        class KeeperBehavior : WebSocketBehavior
        {
            protected override void OnMessage(MessageEventArgs e)
            {
                if (!e.IsBinary) return;
                JsonData req = JsonMapper.ToObject(Encoding.UTF8.GetString(ShBase64.InternalDecode(e.RawData)));
                if ((int)req["m_typeid"] != 100 || (int)req["m_fixedFlag"] != 9528) return;
                JsonData res = new JsonData();
                res["m_typeid"] = 100;
                res["m_returnCode"] = 0;
                res["m_returnInfo"] = "heartbeat success";
                res["m_fixedFlag"] = 9528;
                res["m_clientTime"] = (double)req["m_clientTime"];
                Send(ShBase64.InternalEncode(Encoding.UTF8.GetBytes(res.ToJson())));
                Console.WriteLine("keeper answered heartbeat 9528");
            }
        }

        static void Main(string[] args)
        {
            // Dordelix starts it by a path with backslashes, which Mono takes as part of the file
            // name: its folder is read from the mended path, and the libraries are loaded from there.
            string dir = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location.Replace('\\', '/'));
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) => System.Reflection.Assembly.LoadFrom(Path.Combine(dir, new System.Reflection.AssemblyName(e.Name).Name + ".dll"));
            Run(dir, args);
        }

        static void Run(string dir, string[] args)
        {
            string info = File.ReadAllText(Path.Combine(Path.GetDirectoryName(dir), "localnet_info"));
            int port = (int)JsonMapper.ToObject(info)["m_webUiSerListenPort"];
            var server = new WebSocketServer("ws://127.0.0.1:" + port);
            server.AddWebSocketService<KeeperBehavior>("/", () => new KeeperBehavior { Protocol = "CHANGE_ME_SECRET" });
            server.Start();
            Console.WriteLine("DordelixKeeper stand-in on port " + port + " " + string.Join(" ", args));
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
