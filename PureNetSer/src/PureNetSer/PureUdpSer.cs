/*
 * Runs a UDP server on one IPv4 datagram socket bound to every local address, with a receive loop
 * in which each completed receive starts the next one. The first datagram from an unknown endpoint
 * goes to att_onAcceptFunc, and accepted endpoints join a hash set of clients. Datagrams from
 * clients are then passed to att_onRecvFunc. send and broadcast post asynchronous sends whose
 * completion runs send_callback; a failed or empty send removes that endpoint and raises
 * att_onCloseFunc. All use of the client set locks on the set itself, so the accept, receive and
 * close callbacks run while that lock is held.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using CsUtility_ns;

namespace PureNetSer
{
    public class PureUdpSer
    {
        /// <summary>
        /// Returning true adds the unknown endpoint to the client set; the same datagram is then
        /// also given to the receive callback.
        /// </summary>
        public delegate bool OnAccept(EndPoint ep, byte[] recvBuf);//ep回调
        public delegate void OnClose(EndPoint ep, string closeReason);//ep回调
        public delegate void OnRecv(EndPoint ep, byte[] recvBuf);//ep回调
        public delegate bool BroadcastCondition(EndPoint ep);//广播条件，待开放
        /// <summary>
        /// While att_onAcceptFunc is null, no new endpoint is ever accepted and only already-known
        /// clients are delivered.
        /// </summary>
        public OnAccept att_onAcceptFunc { get; set; }
        public OnClose att_onCloseFunc { get; set; }
        public OnRecv att_onRecvFunc { get; set; }
        private Socket m_serverSocket = null;
        /// <summary>
        /// The set also serves as the lock for every read and write of it, from receive callbacks,
        /// sends, broadcasts and closes.
        /// </summary>
        HashSet<EndPoint> m_clientEndPointHashSet = new HashSet<EndPoint>();//必须得有一个udp以外缘的数据结构来储存外界传入ep的列表
        /// <summary>
        /// Does nothing if already bound. A failed Bind leaves m_serverSocket null, so isStarting
        /// stays false. Only the first receive is posted here; recv_callback posts each later one.
        /// </summary>
        public void startServer(int port)
        {
            if (isStarting())
            {
                return;
            }
            ConsoleLog.Log("[PureUdpSer] : is starting and port with (" + port.ToString() + ")...");
            m_serverSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                IPEndPoint ipendpoint = new IPEndPoint(IPAddress.Any, port);
                m_serverSocket.Bind(ipendpoint); //Bind a Socket to a specific 
            }
            catch (SocketException e)
            {
                ConsoleLog.LogError("[PureUdpSer] : m_serverSocket.Bind() -- failed : " + e.ToString());
                m_serverSocket = null;
                return;
            }
            var recvData = new RecvData(this);
            // The endpoint field is passed by ref so the completed receive can fill in the sender.
            m_serverSocket.BeginReceiveFrom(recvData.m_buf, 0, recvData.m_buf.Length, SocketFlags.None, ref recvData.m_endPoint, recv_callback, recvData);
        }
        public void stopServer()
        {
            if (isStarting() == false)
            {
                return;
            }
            // The field is cleared before the socket closes, so the pending receive's callback sees a
            // stopped server instead of failing to receive again and killing the process.
            Socket serverSocket = m_serverSocket;
            m_serverSocket = null;
            try
            {
                // A datagram socket that never received counts as not connected, and Shutdown
                // throws; the socket is closed either way.
                serverSocket.Shutdown(SocketShutdown.Both);
            }
            catch (SocketException)
            {
            }
            serverSocket.Close();
            lock (m_clientEndPointHashSet)
            {
                m_clientEndPointHashSet.Clear();
            }
            ConsoleLog.Log("[PureUdpSer]...stop");
        }
        public bool isStarting()
        {
            // True only when the socket exists and Bind succeeded; between socket creation and
            // Bind in startServer it is still false.
            return m_serverSocket != null && m_serverSocket.IsBound;
        }
        public int getClientCount()
        {
            lock (m_clientEndPointHashSet)
            {
                return m_clientEndPointHashSet.Count;
            }
        }
        /// <summary>
        /// Accepts 8 to 65536 bytes. The endpoint need not be a known client; the SendData lets
        /// send_callback close that endpoint if the send fails.
        /// </summary>
        public void send(EndPoint endPoint, byte[] msgBuf)
        {
            if (isStarting() == false)
            {
                ConsoleLog.LogWarning("[PureUdpSer] : att_server.isStarting() == false");
                return;
            }
            if (msgBuf == null)
            {
                ConsoleLog.LogWarning("[PureUdpSer] : msgBuf == null");
                return;
            }
            if (msgBuf.Length < 8)
            {
                ConsoleLog.LogWarning("[PureUdpSer] : msgBuf.Length < 8");
                return;
            }
            if (msgBuf.Length > cm_maxBufferLen)
            {
                ConsoleLog.LogWarning("[PureUdpSer] : msgBuf.Length > cm_maxBufferLen");
                return;
            }
            var sendData = new SendData(endPoint, this);//send要用的数据包,里面ep是关键
            m_serverSocket.BeginSendTo(msgBuf, 0, msgBuf.Length, SocketFlags.None, endPoint, send_callback, sendData);
        }
        /// <summary>
        /// Accepts 4 to 65536 bytes and posts one send per client while holding the set's lock, so
        /// no endpoint can be added or removed during the loop.
        /// </summary>
        public void broadcast(byte[] msgBuf, BroadcastCondition condition)
        {
            if (isStarting() == false)
            {
                ConsoleLog.LogWarning("[PureUdpSer] : att_server.isStarting() == false");
                return;
            }
            if (msgBuf == null)
            {
                ConsoleLog.LogWarning("[PureUdpSer] : msgBuf == null");
                return;
            }
            if (msgBuf.Length < 4)
            {
                ConsoleLog.LogWarning("[PureUdpSer] : msgBuf.Length < 4");
                return;
            }
            if (msgBuf.Length > PureUdpSer.cm_maxBufferLen)
            {
                ConsoleLog.LogWarning("[PureUdpSer] : msgBuf.Length > cm_maxBufferLen");
                return;
            }
            lock (m_clientEndPointHashSet)
            {
                foreach (var ep in m_clientEndPointHashSet)//客户端列表
                {
                    var sendData = new SendData(ep, this);//send要用的数据包,里面ep是关键
                    m_serverSocket.BeginSendTo(msgBuf, 0, msgBuf.Length, SocketFlags.None,
                        ep, send_callback, sendData);
                }
            }
        }
        /// <summary>
        /// Both arguments must be non-null. The close callback fires only for an endpoint that was
        /// in the set, and it runs under the set's lock. An empty set returns silently; an unknown
        /// endpoint only logs a warning.
        /// </summary>
        public void closeEndPoint(EndPoint ep, string closeInfo)
        {
            if (ep == null)
            {
                ConsoleLog.LogError("[PureUdpSer] : ep == null");
                return;
            }
            if (closeInfo == null)
            {
                ConsoleLog.LogError("[PureUdpSer] : closeInfo == null");
                return;
            }
            lock (m_clientEndPointHashSet)
            {
                if (m_clientEndPointHashSet.Count == 0)
                {
                    return;
                }
                if (m_clientEndPointHashSet.Contains(ep))
                {
                    if (m_clientEndPointHashSet.Remove(ep) == false)
                    {
                        ConsoleLog.LogError("[PureUdpSer] : m_clientEndPointHashSet.Remove(ep) -- fail");
                        return;
                    }
                    if (att_onCloseFunc != null)
                    {
                        att_onCloseFunc(ep, closeInfo);
                    }
                }
                else
                {
                    ConsoleLog.LogWarning("[PureUdpSer] can not find end point in hash set, ep value is [" + ep.ToString() + "]");
                }
            }
        }
        /// <summary>
        /// Holds the state for one pending receive. A new instance, with its own 64 KiB buffer, is
        /// created for every receive.
        /// </summary>
        public class RecvData
        {
            public PureUdpSer m_serverObj;
            /// <summary>
            /// Starts as any-address port 0; EndReceiveFrom overwrites it with the sender's
            /// address.
            /// </summary>
            public EndPoint m_endPoint = new IPEndPoint(IPAddress.Any, 0);
            public byte[] m_buf = new byte[cm_maxBufferLen];
            public RecvData(PureUdpSer serverObj)
            {
                m_serverObj = serverObj;
            }
        }
        /// <summary>
        /// Holds the target endpoint so send_callback knows which client to close when a send
        /// fails.
        /// </summary>
        public class SendData
        {
            public EndPoint m_endPoint;
            public PureUdpSer m_serverObj;
            public SendData(EndPoint ep, PureUdpSer serverObj)
            {
                m_endPoint = ep;
                m_serverObj = serverObj;
            }
        }
        /// <summary>
        /// This is the size of each receive buffer and the upper limit on outgoing messages;
        /// PureUdpAgentBase uses it too.
        /// </summary>
        public const int cm_maxBufferLen = 65536;
        /// <summary>
        /// Static, so the server is reached through the RecvData in AsyncState.
        /// </summary>
        static void recv_callback(IAsyncResult result)
        {
            if (result == null)//检查传入指针
            {
                ConsoleLog.LogError("[PureUdpSer] : recv : result == null");
                return;
            }
            RecvData recvData = (RecvData)result.AsyncState;//对方ep在结构体里
            // After stopServer the field is null, so this returns without posting another receive,
            // which ends the loop.
            if (recvData.m_serverObj.m_serverSocket == null)
            {
                ConsoleLog.LogWarning("[PureUdpSer] : recvData1.m_serverObj.m_serverSocket == null");
                return;
            }
            bool isRecvOk = true;
            int len = 0;
            try
            {
                // The ref call replaces m_endPoint with the sender's address, used below as the
                // client key.
                len = recvData.m_serverObj.m_serverSocket.EndReceiveFrom(result, ref recvData.m_endPoint);
            }
            catch
            {
                isRecvOk = false;
                len = 0;
            }
            // An exception or a zero-length result skips every callback, but the loop still posts
            // the next receive.
            if (len == 0)//发送的消息字节数为0,这种情况现在是无法发生的,所以也作为一个错误处理
            {
                isRecvOk = false;
            }
            if (isRecvOk)//无错误,说明收到消息了
            {
                // Only the received bytes are copied, so callbacks get an array of the datagram's
                // exact size: a 20-byte datagram gives a 20-byte array, not the 65536-byte buffer.
                var recvBuf = new byte[len];
                Array.Copy(recvData.m_buf, 0, recvBuf, 0, recvBuf.Length);
                lock (recvData.m_serverObj.m_clientEndPointHashSet)
                {
                    bool isContinue = false;
                    // A known endpoint goes straight to the receive callback. An unknown one must
                    // first pass att_onAcceptFunc with this same datagram.
                    if (recvData.m_serverObj.m_clientEndPointHashSet.Contains(recvData.m_endPoint))
                    {
                        isContinue = true;
                    }
                    else//命中了,说明之前收到过,没有命中则说明之前没有收到过
                    {
                        //不命中的情况下,就要判断下是否接受新客户端
                        if (recvData.m_serverObj.att_onAcceptFunc != null)
                        {
                            //添加之前,这里必须进场test一下,内部回调客户端是否可以连接
                            var acceptRst = recvData.m_serverObj.att_onAcceptFunc(recvData.m_endPoint, recvBuf);
                            if (acceptRst)
                            {
                                try
                                {
                                    recvData.m_serverObj.m_clientEndPointHashSet.Add(recvData.m_endPoint);//添加客户端
                                    isContinue = true;
                                }
                                catch
                                {
                                    ConsoleLog.LogWarning("[PureUdpSer] : recvData1.m_serverObj.m_clientEndPointHashSet.Add() : failed");
                                    isContinue = false;
                                }
                            }
                            else//test失败,就不允许添加了
                            {
                                isContinue = false;
                            }
                        }
                        else
                        {
                            isContinue = false;
                        }
                    }
                    if (isContinue && recvData.m_serverObj.att_onRecvFunc != null)
                    {
                        recvData.m_serverObj.att_onRecvFunc(recvData.m_endPoint, recvBuf);
                    }
                }
            }
            // A fresh RecvData resets the endpoint to any-address port 0 for the next sender.
            var newRecvData = new RecvData(recvData.m_serverObj);
            // The socket field is read once so the catch can tell whether the socket that failed
            // is still the live one.
            Socket serverSocket = recvData.m_serverObj.m_serverSocket;
            try
            {
                serverSocket.BeginReceiveFrom(newRecvData.m_buf, 0,
                    newRecvData.m_buf.Length, SocketFlags.None, ref newRecvData.m_endPoint,
                    recv_callback, newRecvData);//再次调用异步接收
            }
            catch (Exception e)
            {
                ConsoleLog.LogWarning("[PureUdpSer] : recvData1.m_serverObj.m_serverSocket.BeginReceiveFrom() : failed, exp : " +
                    e.Message);
                // A server stopped (or stopped and started again) meanwhile just ends this receive
                // loop here.
                if (serverSocket != null && serverSocket == recvData.m_serverObj.m_serverSocket)
                {
                    System.Diagnostics.Process.GetCurrentProcess().Kill();
                }
            }
        }
        /// <summary>
        /// The send is completed through the current m_serverSocket field. Any exception or a
        /// zero-byte result closes the endpoint; for an endpoint not in the set, closeEndPoint only
        /// logs.
        /// </summary>
        static void send_callback(IAsyncResult result)
        {
            var sendData = (SendData)result.AsyncState;
            int length = 0;
            try
            {
                length = sendData.m_serverObj.m_serverSocket.EndSendTo(result);
            }
            // A send that completes after stopServer finds the socket closed or cleared; that is
            // caught here too.
            catch (Exception e)//20200426追加错误处理
            {
                ConsoleLog.LogWarning("m_serverSocket.EndSendTo()-failed : " + e.ToString());
                sendData.m_serverObj.closeEndPoint(sendData.m_endPoint, e.ToString());
                return;
            }
            if (length == 0)
            {
                ConsoleLog.LogWarning("length == 0, send 0 byte");
                sendData.m_serverObj.closeEndPoint(sendData.m_endPoint, "length == 0, send 0 byte");
                return;
            }
        }
    }
}
