/*
 * Queues datagrams from one remote endpoint and hands them to overridable handlers. recvMsgBuf
 * checks a buffer laid out as a 4-byte body length, a 4-byte type ID and the body, then queues the
 * body with its type. updateAgent later empties the queue, giving each entry raw to
 * msgProcessBsPass and then, when the server object's deserializePass returns an object, to
 * msgProcessObjPass. Sends and close use the server object and remote endpoint stored by init, so
 * init must run first.
 */
using CsUtility_ns;
using System;
using System.Collections.Generic;
using System.Net;

namespace PureNetSer
{
    public class PureUdpAgentBase
    {
        /// <summary>
        /// Holds messages between recvMsgBuf and updateAgent; at 1000 entries it is cleared all at
        /// once.
        /// </summary>
        List<MsgTypeByteStream> m_kRecvMsgList = new List<MsgTypeByteStream>();
        PureUdpSerBase m_serverObj = null;//双向指针,建立双方关联关系
        public EndPoint att_remoteEp { get; private set; } = null;
        /// <summary>
        /// A null ep logs an error and returns without storing either argument, so att_remoteEp and
        /// the server object stay unset.
        /// </summary>
        public virtual void init(System.Net.EndPoint ep, PureUdpSerBase serverObj)
        {
            if (ep == null)
            {
                ConsoleLog.LogError("ep == null");
                return;
            }
            att_remoteEp = ep;
            m_serverObj = serverObj;
        }
        public void close()
        {
            m_serverObj.closeEndPoint(att_remoteEp, "PureUdpAgent want to close");
        }
        public void recvMsgBuf(byte[] msgBuf)
        {
            if (msgBuf == null)
            {
                ConsoleLog.LogWarning("msgBuf == null");
                return;
            }
            // The buffer must be longer than the 8 header bytes, so at least one body byte is
            // present.
            if (msgBuf.Length <= 8)
            {
                ConsoleLog.LogWarning("msgBuf.Length <= 4");
                return;
            }
            if (msgBuf.Length > PureUdpSer.cm_maxBufferLen)
            {
                ConsoleLog.LogWarning("msgBuf.Length > UAsyncServer.cm_oneMsgMaxLen");
                return;
            }
            var completeMsgLenBytes = new byte[4];
            Array.Copy(msgBuf, 0, completeMsgLenBytes, 0, 4);
            // The length counts body bytes only. For a 20-byte buffer, values 1 to 12 pass and 13
            // is rejected; the body is bytes 8 onward, and trailing bytes past the length are
            // ignored.
            var completeMsgLen = PureUdpSerBase.ByteStreamToInt32(completeMsgLenBytes);
            if (completeMsgLen <= 0 || completeMsgLen > msgBuf.Length - 8)
            {
                ConsoleLog.LogWarning("completeMsgLen <= 0 || completeMsgLen > msgBuf.Length - 8");
                return;
            }
            var typeIDBytes = new byte[4];
            Array.Copy(msgBuf, 4, typeIDBytes, 0, 4);
            var typeID = PureUdpSerBase.ByteStreamToInt32(typeIDBytes);
            // A type ID outside 1..50000 drops the message.
            if (typeID <= 0 || typeID > 50000)
            {
                ConsoleLog.LogWarning("typeID <= 0 || typeID > 50000");
                return;
            }
            var msgDataBuf = new byte[completeMsgLen];
            Array.Copy(msgBuf, 8, msgDataBuf, 0, msgDataBuf.Length);
            MsgTypeByteStream kMsgInfo = new MsgTypeByteStream();
            kMsgInfo.m_bsStream = msgDataBuf;
            kMsgInfo.m_shTypeID = typeID;
            // On overflow every queued message is discarded and the new one is still added, so the
            // queue restarts with one entry.
            if (m_kRecvMsgList.Count >= 1000)
            {
                m_kRecvMsgList.Clear();
                ConsoleLog.LogWarning("m_kRecvMsgList.Count >= 1000");
            }
            m_kRecvMsgList.Add(kMsgInfo);
        }
        /// <summary>
        /// With isBroadcast the server broadcasts with condition and att_remoteEp is not used;
        /// otherwise only this agent's endpoint is sent to. sendMsgBs follows the same split.
        /// </summary>
        public virtual void sendMsgObj(object msg, int typeID, bool isBroadcast = false,
            PureUdpSer.BroadcastCondition condition = null)
        {
            if (isBroadcast)
            {
                m_serverObj.broadcastMsgObj(msg, typeID, condition);
            }
            else
            {
                m_serverObj.sendMsgObj(att_remoteEp, msg, typeID);
            }
        }
        public virtual void sendMsgBs(byte[] msgbs, int typeID, bool isBroadcast = false,
            PureUdpSer.BroadcastCondition condition = null)
        {
            if (isBroadcast)
            {
                m_serverObj.broadcastMsgBs(msgbs, typeID, condition);
            }
            else
            {
                m_serverObj.sendMsgBs(att_remoteEp, msgbs, typeID);
            }
        }
        /// <summary>
        /// These are empty hooks for subclasses. The byte form is called for every queued message;
        /// the object form is called only when deserialization returned non-null.
        /// </summary>
        protected virtual void msgProcessObjPass(MsgTypeObject mto)
        {

        }
        protected virtual void msgProcessBsPass(MsgTypeByteStream mtbs)
        {

        }
        public virtual  void updateAgent(float dt)
        {
            for (int i = 0; i < m_kRecvMsgList.Count; ++i)
            {
                MsgTypeByteStream kMsgByteStream = m_kRecvMsgList[i];//用immutable
                msgProcessBsPass(kMsgByteStream);//自定义消息的处理转换,可以不包含反序列化过程
                // The byte hook runs first, so it sees the raw body before deserializePass
                // converts it; a null result skips the object hook.
                var newMsgobj = m_serverObj.deserializePass(kMsgByteStream.m_bsStream, kMsgByteStream.m_shTypeID);
                if (newMsgobj != null)
                {
                    MsgTypeObject kMsgTypeObject = new MsgTypeObject();
                    kMsgTypeObject.m_kObj = newMsgobj;
                    kMsgTypeObject.m_shTypeID = kMsgByteStream.m_shTypeID;
                    msgProcessObjPass(kMsgTypeObject);
                }
            }
            // The queue is cleared after the loop, so each queued message is handled once per
            // call.
            m_kRecvMsgList.Clear();
        }
        /// <summary>
        /// close runs before m_serverObj is nulled because close goes through it.
        /// </summary>
        public virtual void shutdown()
        {
            close();
            m_serverObj = null;
            m_kRecvMsgList.Clear();
        }
    }
    public class MsgTypeByteStream
    {
        public int m_shTypeID;
        public byte[] m_bsStream;
    }
    public class MsgTypeObject
    {
        public int m_shTypeID;
        public object m_kObj;
    }
}
