// Stand-in for the Fleck WebSocket server, which is not served here: only what WsServerBase and
// FleckLog use. The work is handed on to websocket-sharp's server; the subprotocol given is the one
// the service serves, so a client asking for another one is refused in its handshake and one asking
// for none is let in.
using System;
using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Fleck
{
    public enum LogLevel { Debug, Info, Warn, Error }

    public interface IWebSocketConnectionInfo
    {
        string ClientIpAndPort { get; }
    }

    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }
        Action OnClose { get; set; }
        Action<string> OnMessage { get; set; }
        Action<byte[]> OnBinary { get; set; }
        Action<Exception> OnError { get; set; }
        void Send(string message);
        void Send(byte[] message);
        void Close();
        bool IsAvailable { get; }
        IWebSocketConnectionInfo ConnectionInfo { get; }
    }

    public class WebSocketServer : IDisposable
    {
        private readonly WebSocketSharp.Server.WebSocketServer m_server;
        private readonly string m_subProtocol;

        public SslProtocols EnabledSslProtocols { get; set; }
        public X509Certificate2 Certificate { get; set; }

        public WebSocketServer(string location, string subProtocol)
        {
            m_server = new WebSocketSharp.Server.WebSocketServer(location);
            m_server.Log.Output = (data, file) => FleckLog.Debug(data.Message);
            m_subProtocol = subProtocol;
        }

        public void Start(Action<IWebSocketConnection> config)
        {
            if (Certificate != null)
            {
                m_server.SslConfiguration.ServerCertificate = Certificate;
                m_server.SslConfiguration.EnabledSslProtocols = EnabledSslProtocols;
            }
            // Only the root path is served here, and websocket-sharp refuses other paths. Fleck
            // itself hands connections on any path to the same config callback.
            m_server.AddWebSocketService<Behavior>("/", () =>
            {
                var behavior = new Behavior();
                if (!string.IsNullOrEmpty(m_subProtocol))
                {
                    behavior.Protocol = m_subProtocol;
                    behavior.OriginValidator = origin => behavior.asksForNoneOr(m_subProtocol);
                }
                config(behavior.m_connection);
                return behavior;
            });
            m_server.Start();
            FleckLog.Info("Server started at " + m_server.Address + ":" + m_server.Port);
        }

        public void Dispose()
        {
            m_server.Stop();
        }

        private class Behavior : WebSocketBehavior
        {
            public readonly Connection m_connection;

            public Behavior()
            {
                m_connection = new Connection(this);
            }

            public bool isOpen => State == WebSocketState.Open;

            // checked in the handshake, before the session opens: a refused client gets no connection
            public bool asksForNoneOr(string subProtocol)
            {
                bool asksForAny = false;
                foreach (string protocol in Context.SecWebSocketProtocols)
                {
                    if (protocol == subProtocol) return true;
                    asksForAny = true;
                }
                return !asksForAny;
            }

            public void send(string msg) { Send(msg); }
            public void send(byte[] bs) { Send(bs); }
            public void close() { Sessions.CloseSession(ID); }

            protected override void OnOpen()
            {
                IPEndPoint ep = Context.UserEndPoint;
                m_connection.m_ipPort = ep.Address + ":" + ep.Port;
                m_connection.OnOpen();
            }

            protected override void OnMessage(MessageEventArgs e)
            {
                if (e.IsBinary)
                {
                    m_connection.OnBinary(e.RawData);
                }
                else if (e.IsText)
                {
                    m_connection.OnMessage(e.Data);
                }
            }

            protected override void OnClose(CloseEventArgs e)
            {
                m_connection.OnClose();
            }

            protected override void OnError(ErrorEventArgs e)
            {
                m_connection.OnError(e.Exception);
            }
        }

        private class Connection : IWebSocketConnection, IWebSocketConnectionInfo
        {
            private readonly Behavior m_behavior;
            public string m_ipPort = "";

            public Connection(Behavior behavior) { m_behavior = behavior; }

            public Action OnOpen { get; set; } = () => { };
            public Action OnClose { get; set; } = () => { };
            public Action<string> OnMessage { get; set; } = x => { };
            public Action<byte[]> OnBinary { get; set; } = x => { };
            public Action<Exception> OnError { get; set; } = x => { };
            public bool IsAvailable => m_behavior.isOpen;
            public IWebSocketConnectionInfo ConnectionInfo => this;
            public string ClientIpAndPort => m_ipPort;
            public void Send(string message) { m_behavior.send(message); }
            public void Send(byte[] message) { m_behavior.send(message); }
            public void Close() { m_behavior.close(); }
        }
    }
}
