/*
 * Hosts a Fleck WebSocket server and keeps a map from each client's address-and-port string to its
 * live connection. Fleck's connection callbacks only update that map and queue tasks on a shared
 * TaskSet. The virtual onAcceptPass, onRecvPass and onClosePass hooks are reached only through
 * those tasks, which updateSer processes. Sends, broadcasts and closes look clients up by the same
 * address key, under a lock on the map, and stopSer disposes the server.
 */
using System;
using System.Collections.Generic;
using Fleck;
using CsUtility_ns;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace FenteTec.SerBase
{

    public abstract class WsServerBase
    {
        /********************************************************************/
        WebSocketServer m_server;

        /// <summary>
        /// Factory a subclass implements to build the agent for a client address key and this
        /// server.
        /// </summary>
        protected abstract WsAgentBase createAgent(string ipport, WsServerBase ser);

        /// <summary>
        /// Upper bound in bytes on outgoing messages, 5 × 1024 × 1024 = 5,242,880. Text is measured
        /// by its UTF-8 byte count, not its character count.
        /// </summary>
        public const int m_maxMsgSize = 5 * 1024 * 1024;


        //wsid , wsconnection
        Dictionary<string, IWebSocketConnection> m_clientDict = new Dictionary<string, IWebSocketConnection>();
        /// <summary>
        /// Carries work from Fleck's callbacks to updateSer; each entry pairs one of the private
        /// handlers below with its parameter.
        /// </summary>
        TaskSet m_taskSet = new TaskSet();

        string m_url = "";
        string m_cerFn = "";
        string m_cerPassword = "";
        
        /// <summary>
        /// The Fleck server is created here but does not listen until startSer. An empty cerFn
        /// means no certificate is loaded and TLS is not set up.
        /// </summary>
        public WsServerBase(string url , string subProtocol , string cerFn , string cerPassword)
        {
            m_server = new WebSocketServer( url , subProtocol);
            m_url = url;
            m_cerFn = cerFn;
            m_cerPassword = cerPassword;
        }

        public string getUrl()
        {
            return new string( m_url.ToCharArray() );
        }

        public string getCerFn()
        {
            return new string( m_cerFn.ToCharArray() );
        }

        public string getCerPassword()
        {
            return new string( m_cerPassword.ToCharArray() );
        }

        /// <summary>
        /// Bundles a client address with a received text message so both travel through the single
        /// object parameter of a task.
        /// </summary>
        private class WsAndMsg
        {
            public string m_ipport;
            public string m_msg = string.Empty;

            public WsAndMsg(string ipport, string msg)
            {
                m_ipport = ipport;
                m_msg = msg;
            }
        }

        private class WsAndBs
        {
            public string m_ipport;
            public byte[] m_bs;

            public WsAndBs(string ipport, byte[] bs)
            {
                m_ipport = ipport;
                m_bs = bs;
            }
        }

        /// <summary>
        /// When a certificate file name is set, TLS 1.2 is required and the certificate is loaded
        /// with its password. If loading throws, the error is logged and the method returns before
        /// the server starts, so no connections are accepted.
        /// </summary>
        public virtual void startSer()
        {
            if(m_cerFn != "")
            {
                try
                {
                    m_server.EnabledSslProtocols = SslProtocols.Tls12;
                    m_server.Certificate = new X509Certificate2( m_cerFn , m_cerPassword );
                }
                catch(Exception e)
                {
                    ConsoleLog.LogError("load cer file failed : " + e.ToString() );
                    return;
                }
            }


            m_server.Start(socket =>
            {
                socket.OnOpen = () =>
                {
                    Console.WriteLine();
                    Console.WriteLine();
                    lock (m_clientDict)
                    {
                        // An existing entry for this address is replaced, so the newest connection
                        // owns the key; the accept task is queued while the lock is still held.
                        string ip_port = socket.ConnectionInfo.ClientIpAndPort;
                        //normaly not exist
                        if (m_clientDict.ContainsKey(ip_port))
                        {
                            m_clientDict.Remove(ip_port);
                        }
                        m_clientDict.Add(ip_port, socket);
                        m_taskSet.appendTask(new TaskSet.TaskAndFunc(onAccept, socket.ConnectionInfo.ClientIpAndPort));
                    }
                };
                socket.OnMessage = message =>
                {
                    // The address is read now and stored with the text, since the handler only
                    // runs later from updateSer.
                    var wsAndMsg = new WsAndMsg(socket.ConnectionInfo.ClientIpAndPort , message);
                    m_taskSet.appendTask(new TaskSet.TaskAndFunc(onRecv_msg, wsAndMsg));
                };

                socket.OnBinary = bs =>
                {
                    var wsAndBs = new WsAndBs(socket.ConnectionInfo.ClientIpAndPort, bs);
                    m_taskSet.appendTask(new TaskSet.TaskAndFunc(onRecv_bs , wsAndBs));
                };


                socket.OnClose = () =>
                {
                    lock (m_clientDict)
                    {
                        ConsoleLog.Log("<" + socket.ConnectionInfo.ClientIpAndPort + "> Close!");
                        string ip_port = socket.ConnectionInfo.ClientIpAndPort;

                        // A later connection that took over this address keeps its entry.
                        if (m_clientDict.ContainsKey(ip_port) && m_clientDict[ip_port] != socket)
                        {
                            return;
                        }
                        // When the entry is missing, a warning is logged but the close task is
                        // still queued, so onClosePass runs for this address anyway.
                        if (m_clientDict.ContainsKey(ip_port))
                        {
                            m_clientDict.Remove(ip_port);
                        }
                        else
                        {
                            ConsoleLog.Log("warning : close socket with not record it");
                        }

                        m_taskSet.appendTask(new TaskSet.TaskAndFunc( onClose, socket.ConnectionInfo.ClientIpAndPort));
                    }
                };

                // Errors are handled like a close: an entry owned by another socket is left alone;
                // otherwise the entry is removed and onClosePass is queued.
                socket.OnError = e =>
                {
                    lock (m_clientDict)
                    {
                        ConsoleLog.Log("<" + socket.ConnectionInfo.ClientIpAndPort + "> Error Close!");
                        string ip_port = socket.ConnectionInfo.ClientIpAndPort;
                        if (m_clientDict.ContainsKey(ip_port) && m_clientDict[ip_port] != socket)
                        {
                            return;
                        }
                        if (m_clientDict.ContainsKey(ip_port))
                        {
                            m_clientDict.Remove(socket.ConnectionInfo.ClientIpAndPort);
                        }
                        else
                        {
                            ConsoleLog.LogWarning("warning : onError close socket with not record it");
                        }

                        m_taskSet.appendTask(new TaskSet.TaskAndFunc( onClose, socket.ConnectionInfo.ClientIpAndPort));
                    }
                };

            });

        }

        public virtual void updateSer( float dt)
        {
            // Runs the queued accept, receive and close tasks, which is where the pass hooks get
            // invoked; dt is not used here.
            m_taskSet.taskProcess(true);
        }

        public virtual void stopSer()
        {
            m_server.Dispose();
        }


        /// <summary>
        /// Predicate over client address keys, used by broadcastMsg to pick recipients.
        /// </summary>
        public delegate bool dlgConditionFunc(string ip_port);


        //method

        public void sendMsgStr( string ip_port , string msg)
        {
            // The text is encoded only to measure it. An empty string gives zero bytes and is
            // dropped with a warning, and so is anything over m_maxMsgSize bytes; the original
            // string is what gets sent.
            byte[] bs = System.Text.Encoding.UTF8.GetBytes( msg );
            if(bs == null || bs.Length == 0)
            {
                ConsoleLog.LogWarning("WsServerBase.sendMsgStr() : bs == null || bs.Length == 0");
                return;
            }
            if(bs.Length > m_maxMsgSize)
            {
                ConsoleLog.LogWarning("WsServerBase.sendMsgStr() : bs.Length > m_maxMsgSize");
                return;
            }
            var socket = findSocket(ip_port);
            // An unknown address or a connection Fleck reports as unavailable only produces a
            // warning; nothing is thrown to the caller.
            if(socket != null && socket.IsAvailable)
            {
                socket.Send(msg);
            }
            else
            {
                ConsoleLog.LogWarning("WsServerBase.sendMsgStr() : socket is invalidate");
            }
        }

        public void sendMsgBs(string ip_port , byte[] bs)
        {
            // Binary data over m_maxMsgSize bytes is dropped with a warning; otherwise the array
            // is sent as is to an available connection.
            if (bs.Length > m_maxMsgSize)
            {
                ConsoleLog.LogWarning("WsServerBase.sendMsgBs() : bs.Length > m_maxMsgSize");
                return;
            }
            var socket = findSocket(ip_port);
            if (socket != null && socket.IsAvailable)
            {
                socket.Send(bs);
            }
            else
            {
                ConsoleLog.LogWarning("WsServerBase.sendMsgBs() : socket is invalidate");
            }
        }

        public void broadcastMsg(string msg , dlgConditionFunc conditionFunc)
        {
            // The size check runs once, before the lock is taken. With a null conditionFunc every
            // client in the map receives the message; otherwise only those whose key it accepts
            // do.
            if(System.Text.Encoding.UTF8.GetByteCount(msg) > m_maxMsgSize)
            {
                ConsoleLog.LogWarning("WsServerBase.sendMsg() : msg.Length > m_maxMsgSize");
                return;
            }
            lock (m_clientDict)
            {
                foreach (var kv in m_clientDict)
                {
                    if (conditionFunc == null || conditionFunc(kv.Key) == true)
                    {
                        kv.Value.Send(msg);
                    }
                }
            }
        }

        public virtual void closeSocket( string ip_port)
        {
            // Calling the socket's OnClose handler directly runs the close logic set in startSer,
            // which removes the map entry and queues onClosePass before the connection is closed.
            // removeSocket then clears any entry still left, such as one for an unavailable
            // socket, without queuing onClosePass.
            var socket = findSocket(ip_port);
            if(socket != null && socket.IsAvailable)
            {
                socket.OnClose();
                socket.Close();
            }
            removeSocket(ip_port);
        }

        //virtual methods
        protected virtual void onAcceptPass(string ip_port)
        {
        }

        protected virtual void onRecvPass(string ip_port , string msg)
        {

        }

        protected virtual void onRecvPass(string ip_port, byte[] bs)
        {
            
        }

        protected virtual void onClosePass(string ip_port)
        {

        }

        //common methods
        protected int getClientCount()
        {
            lock (m_clientDict)
            {
                return m_clientDict.Count;
            }
        }

        /// <summary>
        /// Returns the stored connection for the address, or null when none is recorded, taking the
        /// same lock as the callbacks that add and remove entries.
        /// </summary>
        private IWebSocketConnection findSocket( string ip_port)
        {
            lock (m_clientDict)
            {
                if (m_clientDict.ContainsKey(ip_port))
                {
                    return m_clientDict[ip_port];
                }
                return null;
            }
        }

        private void removeSocket( string ip_port)
        {
            lock (m_clientDict)
            {
                if (m_clientDict.ContainsKey(ip_port))
                {
                    m_clientDict.Remove(ip_port);
                }
            }
        }


        //real process
        private void onAccept( object param)
        {
            // Each task handler casts its object parameter back to the type queued for it in the
            // matching Fleck callback.
            string ip_port = (string)param;
            onAcceptPass(ip_port);
        }

        private void onRecv_msg(object param)
        {
            var wsAndMsg = (WsAndMsg)param;
            onRecvPass(wsAndMsg.m_ipport , wsAndMsg.m_msg);
        }

        private void onRecv_bs( object param)
        {
            var wsAndBs = (WsAndBs)param;
            onRecvPass(wsAndBs.m_ipport , wsAndBs.m_bs);
        }

        private void onClose(object param)
        {
            string ip_port = (string)param;
            onClosePass(ip_port);
        }
    }
}
