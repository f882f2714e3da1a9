/*
 * A WebSocket server that keeps one agent per client ip:port key in m_agentDict and routes
 * connection events into it. Accepting a connection creates a FixedAgt. Each received text or
 * binary frame is appended to the agent for its key. A close removes the agent. updateSer updates
 * every agent and then removes the keys queued in m_needRemoveAgentIpportList. Every access to the
 * dictionary is made while holding the lock on m_agentDict. The first constructed server becomes
 * the static Instance.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using FenteTec;
using FenteTec.SerBase;
using CsUtility_ns;
using WebSocketSharp.Server;

namespace Dordelix.FixedSer_ns {
    public class FixedSer : WsServerBase {
        public static FixedSer Instance { get; private set; }

        int m_serPort;

        public FixedSer(string url, string subProtocol, string cerFn, string cerPassword)
            : base(url, subProtocol, cerFn, cerPassword) {
            // A second construction logs an error and returns early. It skips the port parsing and
            // leaves Instance pointing at the first server.
            if (Instance != null) {
                ConsoleLog.LogError("Instance != null");
                return;
            }
            Instance = this;
            var arr = url.Split(new Char[] { ':' });
            string port = arr[arr.Length - 1];
            m_serPort = int.Parse(port);
        }

        Dictionary<string, WsAgentBase> m_agentDict = new Dictionary<string, WsAgentBase>();

        /// <summary>
        /// Keys queued by onClosePass and closeSocket. The next updateSer removes any of these keys
        /// still in the dictionary, then clears the list.
        /// </summary>
        List<string> m_needRemoveAgentIpportList = new List<string>();

        protected override WsAgentBase createAgent(string ipport, WsServerBase ser) {
            return new FixedAgt(ipport, ser);
        }

        public override void startSer() {
            base.startSer();
            // An empty password logs as nothing. Any other password logs as six asterisks.
            ConsoleLog.Log("[fixed ws ser] start ... with -- url : " + this.getUrl() + ", cerfn : " + this.getCerFn() + ", cerpassword : " + (String.IsNullOrEmpty(this.getCerPassword()) ? "" : "******"));
        }

        public override void stopSer() {
            base.stopSer();
            ConsoleLog.Log("[fixed ws ser] ... stop");
        }

        protected override void onAcceptPass(string ip_port) {
            base.onAcceptPass(ip_port);
            lock (m_agentDict) {
                // A new connection that reuses an existing ip:port key ends and replaces the old
                // agent, so a key never maps to two agents. The socket under the key is already the
                // new one, and nothing is queued for removal.
                if (m_agentDict.ContainsKey(ip_port)) {
                    m_agentDict[ip_port].onClose();
                    m_agentDict.Remove(ip_port);
                }
                m_agentDict.Add(ip_port, this.createAgent(ip_port, this));
            }
        }

        /// <summary>
        /// Returns null for an unknown key. The lock is released before returning, so the agent may
        /// be removed right afterwards.
        /// </summary>
        public WsAgentBase findAgtImpByIpPort(string ip_port) {
            WsAgentBase  agt = null;
            lock (m_agentDict) {
                if (!m_agentDict.ContainsKey(ip_port)) {
                    return null;
                }
                agt = m_agentDict[ip_port];
            }
            return agt;
        }

        public List<WsAgentBase> getAllAgt() {
            List<WsAgentBase> join_agt_list = null;
            lock (m_agentDict) {
                // Copies the values, so callers can iterate over the list without holding the
                // lock.
                join_agt_list = new List<WsAgentBase>(m_agentDict.Values);
            }
            return join_agt_list;
        }

        public List<FixedAgt> getAllWebUiFixedAgt() {
            List<FixedAgt> show_agt_list = new List<FixedAgt>();
            lock (m_agentDict) {
                // Agents that have not yet sent a heartbeat are still e_none and are left out.
                foreach (FixedAgt v in m_agentDict.Values) {
                    if (v != null && v.att_agtType == FixedAgt.AgtType.e_fromWebUi) {
                        show_agt_list.Add(v);
                    }
                }
            }
            return show_agt_list;
        }

        protected override void onClosePass(string ip_port) {
            base.onClosePass(ip_port);
            lock (m_agentDict) {
                if (m_agentDict.ContainsKey(ip_port)) {
                    m_agentDict[ip_port].onClose();
                    m_agentDict.Remove(ip_port);
                    m_needRemoveAgentIpportList.Add(ip_port);
                } else {
                    ConsoleLog.LogWarning("FixedSer.onClosePass() : can not find agent by key");
                }
            }
        }

        public override void closeSocket(string ip_port) {
            base.closeSocket(ip_port);
            // Only queues the key. Removal from the dictionary waits for the next updateSer.
            m_needRemoveAgentIpportList.Add(ip_port);
        }

        protected override void onRecvPass(string ip_port, string msg) {
            lock (m_agentDict) {
                if (m_agentDict.ContainsKey(ip_port)) {
                    m_agentDict[ip_port].appendMsg(msg);
                } else {
                    ConsoleLog.LogWarning("FixedSer.onRecvPass(str) : can not find agent by key");
                }
            }
        }

        protected override void onRecvPass(string ip_port, byte[] bs) {
            lock (m_agentDict) {
                if (m_agentDict.ContainsKey(ip_port)) {
                    m_agentDict[ip_port].appendMsg(bs);
                } else {
                    ConsoleLog.LogWarning("FixedSer.onRecvPass(bs) : can not find agent by key");
                }
            }
        }

        public override void updateSer(float dt) {
            base.updateSer(dt);
            lock (m_agentDict) {
                // Agents may close themselves here on heartbeat timeout. Removal happens after
                // this loop, because removing from a Dictionary while enumerating it throws
                // InvalidOperationException.
                foreach (var v in m_agentDict) {
                    v.Value.update(dt);
                }
                for (int i = 0; i < m_needRemoveAgentIpportList.Count; i++) {
                    var ipport = m_needRemoveAgentIpportList[i];
                    if (m_agentDict.ContainsKey(ipport)) {
                        m_agentDict.Remove(ipport);
                    }
                }
                m_needRemoveAgentIpportList.Clear();
            }
        }
    }
}
