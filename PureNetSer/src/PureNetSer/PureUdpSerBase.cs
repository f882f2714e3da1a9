/*
 * Base UDP server on top of PureUdpSer that keeps one agent per remote endpoint and frames
 * outgoing messages. Accept, close and receive callbacks from PureUdpSer are checked and turned
 * into tasks on m_taskSet. Those tasks create, shut down or feed agents only when updateSer runs,
 * after which every agent gets updateAgent. Subclasses supply createAgent and the serializePass
 * and deserializePass hooks, and outgoing frames carry an 8-byte header of body length then type
 * ID, followed by the body.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using CsUtility_ns;

namespace PureNetSer
{
    public class PureUdpSerBase
    {
        /// <summary>
        /// Pairs a sender with its received buffer so both fit the single parameter of a task.
        /// </summary>
        private class EndPointAndBuf
        {
            public EndPoint m_ep;
            public byte[] m_buf;

            public EndPointAndBuf( EndPoint ep , byte[] buf)
            {
                m_ep = ep;
                m_buf = buf;
            }
        }

        protected PureUdpSer m_server = new PureUdpSer();
        /// <summary>
        /// Stays -1 until startServer records the port.
        /// </summary>
        protected int m_port = -1;

        protected Dictionary<EndPoint, PureUdpAgentBase> m_agentDict = new Dictionary<EndPoint, PureUdpAgentBase>();
        protected TaskSet m_taskSet = new TaskSet();


        //common method
        public virtual void init()
        {

        }

        /// <summary>
        /// The callbacks are wired before PureUdpSer starts, so events from the first datagram
        /// reach this class.
        /// </summary>
        public void startServer(int port)
        {
            m_server.att_onAcceptFunc = onAccept;
            m_server.att_onCloseFunc = onClose;
            m_server.att_onRecvFunc = onRecv;
            m_server.startServer(port);
            m_port = port;
        }

        /// <summary>
        /// The socket side stops first, then every agent is shut down and the map cleared; m_server
        /// is left null afterwards.
        /// </summary>
        public void stopServer()
        {
            m_server.stopServer();
            removeAllAgent();
            m_server = null;
        }

        public void closeEndPoint(EndPoint ep , string closeReason)
        {
            m_server.closeEndPoint(ep, closeReason);
        }

        public int getPort()
        {
            return m_port;
        }

        public int getClientCount()
        {
            return m_server.getClientCount();
        }

        public int getAgentCount()
        {
            return m_agentDict.Count;
        }

        public List<PureUdpAgentBase> getAllAgents()
        {
            return new List<PureUdpAgentBase>( m_agentDict.Values );
        }

        //methods

        public static byte[] Int32ToByteStream( int num)
        {
            return BitConverter.GetBytes( num );
        }

        public static int ByteStreamToInt32(byte[] bs)
        {
            return BitConverter.ToInt32( bs, 0 );
        }

        /// <summary>
        /// Nothing is sent when framing fails; the reason is logged inside msgObjToBuf.
        /// </summary>
        public void sendMsgObj(EndPoint ep, object msg, int typeid)
        {
            byte[] buf = msgObjToBuf(msg, typeid);
            if (buf == null)
            {
                return;
            }
            m_server.send(ep, buf);
        }

        public void sendMsgBs(EndPoint ep, byte[] msgbs, int typeid)
        {
            byte[] buf = msgBsToBuf(msgbs, typeid);
            if (buf == null)
            {
                return;
            }
            m_server.send(ep, buf);
        }

        /// <summary>
        /// Frames the message once and lets PureUdpSer pick recipients with the given condition.
        /// </summary>
        public void broadcastMsgObj(object msg, int typeID, PureUdpSer.BroadcastCondition condition)
        {
            byte[] buf = msgObjToBuf(msg, typeID);
            if (buf == null)
            {
                return;
            }
            m_server.broadcast(buf, condition);
        }

        public void broadcastMsgBs(byte[] msgbs, int typeID, PureUdpSer.BroadcastCondition condition)
        {
            byte[] buf = msgBsToBuf(msgbs, typeID);
            if (buf == null)
            {
                return;
            }
            m_server.broadcast(buf, condition);
        }

        /// <summary>
        /// The base serializer returns null, so sendMsgObj and broadcastMsgObj send nothing until a
        /// subclass overrides it.
        /// </summary>
        public virtual byte[] serializePass(object obj, int typeID)
        {
            return null;
        }

        public virtual object deserializePass(byte[] bs, int typeID)
        {
            return null;
        }

        /// <summary>
        /// The base returns null, but createAgentTask calls init on the result, so a subclass must
        /// override this to return an agent.
        /// </summary>
        protected virtual PureUdpAgentBase createAgent()
        {
            return null;
        }

        /// <summary>
        /// Rejects a null message, a type ID of zero or less, a failed serialization, and a body
        /// longer than PureUdpSer.cm_maxBufferLen.
        /// </summary>
        private byte[] msgObjToBuf(object msg, int typeID)
        {
            if (msg == null)
            {
                ConsoleLog.LogError("msg == null");
                return null;
            }

            if (typeID <= 0)
            {
                ConsoleLog.LogError("typeID <= 0");
                return null;
            }

            byte[] msg_bs = serializePass(msg, typeID);
            if (msg_bs == null)
            {
                ConsoleLog.LogWarning("msg_bs == null, serialize pass failed");
                return null;
            }

            if (msg_bs.Length > PureUdpSer.cm_maxBufferLen)
            {
                ConsoleLog.LogWarning("msg_bs.Length > JdServer.cm_maxBufferLen");
                return null;
            }

            // Builds the frame: a 10-byte body with type ID 3 gives an 18-byte buffer holding 10
            // in bytes 0–3, 3 in bytes 4–7 and the body in bytes 8–17.
            int bodyLen = msg_bs.Length;
            byte[] lenBs = Int32ToByteStream(bodyLen);
            byte[] typeBs = Int32ToByteStream(typeID);
            byte[] buf = new byte[bodyLen + 8];
            Array.Copy(lenBs, 0, buf, 0, 4);
            Array.Copy(typeBs, 0, buf, 4, 4);
            Array.Copy(msg_bs, 0, buf, 8, bodyLen);
            return buf;
        }

        /// <summary>
        /// Uses the same framing as msgObjToBuf for an already serialized body; a null body or a
        /// type ID of zero or less yields null.
        /// </summary>
        private byte[] msgBsToBuf(byte[] msgbs, int typeid)
        {
            if (msgbs == null)
            {
                ConsoleLog.LogError("msgbs == null");
                return null;
            }

            if (typeid <= 0)
            {
                ConsoleLog.LogError("typeid <= 0");
                return null;
            }

            int bodyLen = msgbs.Length;
            byte[] lenBs = Int32ToByteStream(bodyLen);
            byte[] typeBs = Int32ToByteStream(typeid);
            byte[] buf = new byte[bodyLen + 8];
            Array.Copy(lenBs, 0, buf, 0, 4);
            Array.Copy(typeBs, 0, buf, 4, 4);
            Array.Copy(msgbs, 0, buf, 8, bodyLen);
            return buf;
        }

        private void removeAllAgent()
        {
            foreach(var kv in m_agentDict)
            {
                if(kv.Value != null)
                {
                    kv.Value.shutdown();
                }
            }

            m_agentDict.Clear();
        }

        /// <summary>
        /// Returns false for a null endpoint or a null, empty or over-long first buffer. Otherwise
        /// agent creation is queued and true is returned before the agent exists.
        /// </summary>
        private bool onAccept( EndPoint ep , byte[] recvBuf)
        {
            if (ep == null)
            {
                ConsoleLog.LogError("ep == null");
                return false;
            }

            if (recvBuf == null)
            {
                ConsoleLog.LogError("recvBuf == null");
                return false;
            }

            if (recvBuf.Length == 0)
            {
                ConsoleLog.LogError("recvBuf.Length == 0");
                return false;
            }

            if (recvBuf.Length > PureUdpSer.cm_maxBufferLen)
            {
                ConsoleLog.LogError("recvBuf.Length > JdServer.cm_maxBufferLen");
                return false;
            }

            var ft = new TaskSet.TaskAndFunc(createAgentTask, ep);
            m_taskSet.appendTask(ft);

            return true;
        }

        /// <summary>
        /// A null endpoint or reason returns without queuing, so the agent is not shut down; the
        /// reason itself is not passed on.
        /// </summary>
        private void onClose(EndPoint ep , string closeReason)
        {
            if (ep == null)
            {
                ConsoleLog.LogError("ep == null");
                return;
            }

            if (closeReason == null)
            {
                ConsoleLog.LogError("closeReason == null");
                return;
            }

            var ft = new TaskSet.TaskAndFunc(closeAgentTask, ep);
            m_taskSet.appendTask(ft);            
        }

        /// <summary>
        /// Applies the same buffer checks as onAccept and defers delivery to the agent until
        /// updateSer runs the task.
        /// </summary>
        private void onRecv( EndPoint ep , byte[] recvBuf)
        {
            if (ep == null)
            {
                ConsoleLog.LogError("ep == null");
                return;
            }

            if (recvBuf == null)
            {
                ConsoleLog.LogError("recvBuf == null");
                return;
            }

            if (recvBuf.Length == 0)
            {
                ConsoleLog.LogError("recvBuf.Length == 0");
                return;
            }

            if (recvBuf.Length > PureUdpSer.cm_maxBufferLen)
            {
                ConsoleLog.LogError("recvBuf.Length > JdServer.cm_maxBufferLen");
                return;
            }


            var ept = new EndPointAndBuf(ep, recvBuf);
            var ft = new TaskSet.TaskAndFunc(recvToAgentTask, ept);
            m_taskSet.appendTask(ft);
        }

        private void createAgentTask(object param)
        {
            EndPoint ep = (EndPoint)param;
            if(ep == null)
            {
                ConsoleLog.LogError("ep == null");
                return;
            }

            // A repeated accept for an endpoint that already has an agent is logged, and the
            // existing agent is kept.
            if(m_agentDict.ContainsKey(ep) == false)
            {
                var newAgent = createAgent();
                newAgent.init(ep, this);
                m_agentDict.Add(ep, newAgent);
            }
            else
            {
                ConsoleLog.LogError( "m_agentDict already have same key item");
            }
        }

        private void closeAgentTask(object param)
        {
            EndPoint ep = (EndPoint)param;
            // An endpoint without an agent only logs a warning.
            if(m_agentDict.ContainsKey(ep))
            {
                m_agentDict[ep].shutdown();
                m_agentDict.Remove( ep );
            }
            else
            {
                ConsoleLog.LogWarning( "m_agentDict not contain key of endpoint");
            }
        }

        private void recvToAgentTask(object param)
        {
            var eab = (EndPointAndBuf)param;
            // Buffers for endpoints with no agent are dropped without a log.
            if(m_agentDict.ContainsKey(eab.m_ep))
            {
                m_agentDict[eab.m_ep].recvMsgBuf(eab.m_buf);
            }
        }


        //子类重写的虚函数
        public virtual void updateSer( float dt)
        {
            // Pending tasks run first, so agents created or removed by callbacks since the last
            // call are reflected before each remaining agent's updateAgent(dt).
            m_taskSet.taskProcess(true);
            foreach (var kv in m_agentDict)
            {
                if(kv.Value != null)
                {
                    kv.Value.updateAgent(dt);
                }
            }
        }

        public virtual void shutdown()
        {
            stopServer();
        }
    }
}
