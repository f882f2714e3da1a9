/*
 * Per-client agent that queues incoming text and binary messages and hands them to the msgProcess
 * overrides when update runs. Its own sends and close requests go back through the owning
 * WsServerBase, using its address key. Within one update, queued text messages are processed
 * before queued binary ones, and both lists are emptied afterwards.
 */
using System.Collections.Generic;

namespace FenteTec.SerBase
{
    public class WsAgentBase
    {
        protected WsServerBase m_ser;
        public string att_ip_port { get; protected set; } 

        List<string> m_msgList = new List<string>();
        List<byte[]> m_bsList = new List<byte[]>();

        public WsAgentBase(string ip_port, WsServerBase ser)
        {
            att_ip_port = ip_port;
            m_ser = ser;
        }

        public void appendMsg(string msg)
        {
            m_msgList.Add(msg);
        }

        public void appendMsg( byte[] bs)
        {
            m_bsList.Add( bs);
        }

        //method
        protected virtual void sendMsgOrg( string msg )
        {
            m_ser.sendMsgStr(att_ip_port, msg);
        }

        protected virtual void sendMsgOrg( byte[] bs)
        {
            m_ser.sendMsgBs(att_ip_port, bs);
        }

        //child override methods
        public virtual void close()
        {
            m_ser.closeSocket(att_ip_port);
        }

        /// <summary>
        /// Each call drains both queues, so a message appended later waits for the next update.
        /// </summary>
        public virtual void update( float dt)
        {
            foreach(var msg in m_msgList)
            {
                msgProcess(msg);
            }
            m_msgList.Clear();

            foreach( var bs in m_bsList)
            {
                msgProcess(bs);
            }
            m_bsList.Clear();
        }

        protected virtual void msgProcess( string msg)
        {
        }

        protected virtual void msgProcess(byte[] bs)
        {
        }

        public virtual void onClose()
        {
        }
    }
}
