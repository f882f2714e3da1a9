/*
 * Subclasses plug in by overriding the serialize, deserialize and message hooks. The base keeps at
 * most one socket in m_ws and ignores events from any earlier socket by comparing it with the
 * socket that raised them. Nothing happens unless updateCli is called regularly, since queued
 * socket events and the heartbeat, timeout and reconnect timers all advance only there.
 * GetAvaliablePort is a separate helper that picks a free local TCP port.
 */
using System;
using System.Net;
using System.Net.Sockets;
using CsUtility_ns;
using WebSocketSharp;

namespace FenteTec.Cli
{
    /// <summary>
    /// WebSocket client base. The socket callbacks only queue tasks; the *Pass hooks, onConnect and
    /// onClose run later in updateCli on the caller's thread. While connected a heartbeat is sent
    /// every cm_heartbeatCycle seconds; a link with no heartbeat reply for cm_heartbeatTimeout
    /// seconds is closed. After a close it connects again every cm_reconnectCycle seconds until
    /// stopConnect.
    /// </summary>
    public abstract class ClientNetBase
    {
        /// <summary>
        /// All three are seconds, compared with the sum of the dt values passed to updateCli.
        /// </summary>
        public const float cm_heartbeatCycle = 3.0f;
        public const float cm_reconnectCycle = 3.0f;
        public const float cm_heartbeatTimeout = 30.0f;

        /// <summary>
        /// Set as soon as a connect begins, so it is non-null while connecting as well as while
        /// open; null after a close or stopConnect.
        /// </summary>
        private WebSocket m_ws = null;
        private string m_url = "";
        private string m_subProtocol = "";
        /// <summary>
        /// True from startConnect until stopConnect; reconnects happen only while it is set.
        /// </summary>
        private bool m_isWantConnect = false;
        /// <summary>
        /// Set only by onOpen_task, and cleared by linkClosed and stopConnect.
        /// </summary>
        private bool m_isConnected = false;
        private float m_heartbeatAccum = 0.0f;
        private float m_reconnectAccum = 0.0f;
        /// <summary>
        /// Reset when a connect starts and by heartbeatProcess_onlyGameTime; it grows only while
        /// connected.
        /// </summary>
        private float m_noReplyTime = 0.0f;
        private TaskSet m_taskSet = new TaskSet();

        /// <summary>
        /// Pairs a message with the socket that received it, so messages from an old socket can be
        /// dropped.
        /// </summary>
        private class WsAndData
        {
            public WebSocket m_ws;
            public MessageEventArgs m_msg;
            public WsAndData( WebSocket ws, MessageEventArgs msg )
            {
                m_ws = ws;
                m_msg = msg;
            }
        }

        /// <summary>
        /// Connects at once instead of waiting one cm_reconnectCycle.
        /// </summary>
        public void startConnect( string url, string subProtocol )
        {
            m_url = url;
            m_subProtocol = subProtocol;
            m_isWantConnect = true;
            connect();
        }

        /// <summary>
        /// m_ws is cleared before CloseAsync. The close event from that socket then fails the param
        /// != m_ws check in onClose_task, so onClose is not called for a deliberate stop.
        /// </summary>
        public void stopConnect()
        {
            m_isWantConnect = false;
            WebSocket ws = m_ws;
            m_ws = null;
            m_isConnected = false;
            if( ws != null )
            {
                ws.CloseAsync();
            }
        }

        public virtual void updateCli( float dt )
        {
            // Queued events run first, so the checks below see the latest connection state.
            m_taskSet.taskProcess( true );
            if( m_isConnected )
            {
                m_noReplyTime += dt;
                // Heartbeats go out every 3 s, so 30 s without a reply spans about ten unanswered
                // heartbeats.
                if( m_noReplyTime >= cm_heartbeatTimeout )
                {
                    ConsoleLog.LogWarning( "ClientNetBase : no heartbeat reply for " + cm_heartbeatTimeout + "s, close link : " + m_url );
                    WebSocket ws = m_ws;
                    // linkClosed runs before CloseAsync, so the socket's later close event no
                    // longer matches m_ws and onClose runs only once.
                    linkClosed();
                    ws.CloseAsync();
                    // Returning skips sending a heartbeat on a link that was just dropped.
                    return;
                }
                m_heartbeatAccum += dt;
                if( m_heartbeatAccum >= cm_heartbeatCycle )
                {
                    // Reset to zero rather than reduced by the cycle, so any overshoot is lost.
                    // For example, with dt of 0.012 the heartbeat goes out on the pass that
                    // reaches about 3.0.
                    m_heartbeatAccum = 0.0f;
                    sendHeartbeatMsg();
                }
            }
            else if( m_isWantConnect && m_ws == null )
            {
                // Counts only while no socket is pending. After connect sets m_ws the count stops
                // until a close task clears it again, so attempts never overlap.
                m_reconnectAccum += dt;
                if( m_reconnectAccum >= cm_reconnectCycle )
                {
                    m_reconnectAccum = 0.0f;
                    connect();
                }
            }
        }

        /// <summary>
        /// Serialization runs before the connection check, so a null result is reported even when
        /// disconnected. Nothing is queued for later: a message is either sent now or dropped with
        /// a warning, and Send errors are only logged.
        /// </summary>
        protected void sendMsgObjToBs( object msg_obj )
        {
            byte[] bs = serializePass_bs( msg_obj );
            if( bs == null )
            {
                ConsoleLog.LogWarning( "ClientNetBase.sendMsgObjToBs() : serializePass_bs return null, msg dropped" );
                return;
            }
            if( !m_isConnected )
            {
                ConsoleLog.LogWarning( "ClientNetBase.sendMsgObjToBs() : not connected, msg dropped" );
                return;
            }
            try
            {
                m_ws.Send( bs );
            }
            catch( Exception e )
            {
                ConsoleLog.LogWarning( "ClientNetBase.sendMsgObjToBs() -- fail, exp : " + e.Message );
            }
        }

        /// <summary>
        /// 收到心跳回复: 重新开始无回复计时
        /// </summary>
        protected void heartbeatProcess_onlyGameTime( float clientTime )
        {
            m_noReplyTime = 0.0f;
        }

        //child override methods
        protected virtual void onConnect()
        {
        }
        protected virtual void onClose()
        {
        }
        protected virtual void msgProcess_fromBs( object msg_obj )
        {
        }
        protected virtual void msgProcess_fromStr( object msg_obj )
        {
        }
        protected virtual void sendHeartbeatMsg()
        {
        }
        /// <summary>
        /// The default returns null, so every send is dropped until a subclass overrides this.
        /// </summary>
        protected virtual byte[] serializePass_bs( object msg_obj )
        {
            return null;
        }
        protected virtual string serializePass_str( object msg_obj )
        {
            return null;
        }
        /// <summary>
        /// The default passes the raw bytes or the string through unchanged.
        /// </summary>
        protected virtual object deserializePass_bs( byte[] bs )
        {
            return bs;
        }
        protected virtual object deserializePass_str( string str )
        {
            return str;
        }

        /// <summary>
        /// 在本机 [min, max] 范围内随机找一个没有被监听的 TCP 端口
        /// </summary>
        public static int GetAvaliablePort( Random ran, int min, int max )
        {
            while( true )
            {
                int port = ran.Next( min, max + 1 );
                try
                {
                    TcpListener listener = new TcpListener( IPAddress.Any, port );
                    listener.Start();
                    listener.Stop();
                    return port;
                }
                catch( SocketException )
                {
                    continue;
                }
            }
        }

        //real process
        private void connect()
        {
            // An empty subprotocol sends no protocol request.
            WebSocket ws = string.IsNullOrEmpty( m_subProtocol ) ? new WebSocket( m_url ) : new WebSocket( m_url, m_subProtocol );
            // Discards websocket-sharp's own log output.
            ws.Log.Output = ( data, file ) => { };
            // Each handler captures ws, so the queued task carries the identity of the socket that
            // raised it.
            ws.OnOpen += ( s, e ) => m_taskSet.appendTask( new TaskSet.TaskAndFunc( onOpen_task, ws ) );
            ws.OnMessage += ( s, e ) => m_taskSet.appendTask( new TaskSet.TaskAndFunc( onMessage_task, new WsAndData( ws, e ) ) );
            ws.OnClose += ( s, e ) => m_taskSet.appendTask( new TaskSet.TaskAndFunc( onClose_task, ws ) );
            // m_ws is set before ConnectAsync, so this socket's events match it. The counters are
            // reset so a new link gets a full heartbeat timeout.
            m_ws = ws;
            m_noReplyTime = 0.0f;
            m_heartbeatAccum = 0.0f;
            ws.ConnectAsync();
        }

        private void linkClosed()
        {
            m_ws = null;
            m_isConnected = false;
            // The next reconnect attempt comes one full cm_reconnectCycle after the close.
            m_reconnectAccum = 0.0f;
            onClose();
        }

        private void onOpen_task( object param )
        {
            // An open event from a socket that was already replaced or stopped is ignored.
            if( param != m_ws )
            {
                return;
            }
            m_isConnected = true;
            onConnect();
        }

        private void onMessage_task( object param )
        {
            WsAndData wad = (WsAndData)param;
            if( wad.m_ws != m_ws )
            {
                return;
            }
            // Frames that are neither binary nor text are skipped.
            if( wad.m_msg.IsBinary )
            {
                msgProcess_fromBs( deserializePass_bs( wad.m_msg.RawData ) );
            }
            else if( wad.m_msg.IsText )
            {
                msgProcess_fromStr( deserializePass_str( wad.m_msg.Data ) );
            }
        }

        private void onClose_task( object param )
        {
            if( param != m_ws )
            {
                return;
            }
            linkClosed();
        }
    }
}
