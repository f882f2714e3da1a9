/*
 * Serves one client connection on the server side. It decodes each incoming frame, dispatches it
 * by message type id, and answers in the same encoding the frame arrived in. Binary frames carry
 * ShBase64-encoded UTF-8 JSON and are answered through sendMsgObj_App. Text frames carry plain
 * JSON and are answered through sendMsgObj_Web. update must be called regularly, because it
 * advances the inactivity clock that closes the agent once 30 seconds pass without a heartbeat
 * carrying flag 9527. A static counter goes up in the constructor and down in the finalizer.
 */
using FenteTec;
using FenteTec.SerBase;
using CsUtility_ns;

namespace Dordelix.FixedSer_ns {
    public class FixedAgt : WsAgentBase {
        /// <summary>
        /// Stays e_none until the first heartbeat arrives. It is set only in the two heartbeat
        /// cases, by the kind of frame that carried the heartbeat and before its flag is checked.
        /// </summary>
        public enum AgtType {
            e_none,
            e_fromApp,
            e_fromWebUi,
        }

        /// <summary>
        /// Interlocked.Read keeps the 64-bit read atomic. The count drops only when the finalizer
        /// runs, so agents that are closed but not yet collected are still counted.
        /// </summary>
        public static long att_instCount { get { return System.Threading.Interlocked.Read(ref sm_instCount); } }
        static long sm_instCount = 0;

        public AgtType att_agtType { get; private set; }

        public FixedAgt(string ip_port, WsServerBase ser) : base(ip_port, ser) {
            System.Threading.Interlocked.Increment(ref sm_instCount);
            ConsoleLog.Log("new <FixedAgt> agent connect ... ip_port : " + ip_port);
        }

        ~FixedAgt() {
            System.Threading.Interlocked.Decrement(ref sm_instCount);
        }

        public override void update(float dt) {
            base.update(dt);
            updateHeartbeatOutTime(dt);
        }

        /// <summary>
        /// Seconds of dt accumulated since the last accepted heartbeat. Only a heartbeat with flag
        /// 9527 or the timeout itself sets it back to 0.
        /// </summary>
        float m_accumHeartbeatTimeout = 0;
        const float cm_heartbeatTimeoutSec = 30;
        void updateHeartbeatOutTime(float dt) {
            this.m_accumHeartbeatTimeout += dt;
            // The comparison is strictly greater, so exactly 30.0 does not close. With dt of 0.5,
            // the 61st update without a heartbeat reaches 30.5 and closes. Resetting to 0 stops
            // close from firing again on every later tick.
            if (m_accumHeartbeatTimeout > cm_heartbeatTimeoutSec) {
                close();
                ConsoleLog.LogWarning("this agt long time not reply so close it");
                m_accumHeartbeatTimeout = 0;
            }
        }

        public void sendMsgObj_App<T>(T msgobj) where T : MsgBaseRes {
            MsgBase mb_res = null;
            try {
                mb_res = msgobj;
            } catch {
                close();
                ConsoleLog.LogWarning("mb_res = msgobj -- 失败");
                return;
            }

            // Heartbeat traffic is left out of the log. An id with no enum name prints as its
            // number.
            if (mb_res.m_typeid != (int)DordelixMsgType.e_Heartbeat) {
                ConsoleLog.Log("====>>>> [to_app] send : " + ((DordelixMsgType)mb_res.m_typeid).ToString());
            }
            string res_str = "";
            // If serialization fails, nothing is sent and nothing is logged.
            if (msgobj.JsonObjToStr(ref res_str, true)) {
                byte[] encoded_bs = ShBase64.InternalEncode(System.Text.Encoding.UTF8.GetBytes(res_str));
                base.sendMsgOrg(encoded_bs);
            }
        }

        /// <summary>
        /// Sends the JSON unencoded as a text frame, matching the plain JSON that the string
        /// msgProcess overload reads.
        /// </summary>
        public void sendMsgObj_Web<T>(T msgobj) where T : MsgBaseRes {
            MsgBase mb_res = null;
            try {
                mb_res = msgobj;
            } catch {
                close();
                ConsoleLog.LogWarning("mb_res = msgobj -- 失败");
                return;
            }

            if (mb_res.m_typeid != (int)DordelixMsgType.e_Heartbeat) {
                ConsoleLog.Log("====>>>> [to_web] send : " + ((DordelixMsgType)mb_res.m_typeid).ToString());
            }
            string res_str = "";
            if (msgobj.JsonObjToStr(ref res_str, true)) {
                base.sendMsgOrg(res_str);
            }
        }
        
        /// <summary>
        /// The binary path handles only heartbeat and NewDordelixExecute; other types are ignored.
        /// </summary>
        protected override void msgProcess(byte[] bs) {
            // The payload is parsed twice: first as MsgBaseReq to read m_typeid, then again from
            // the same string into the concrete request type.
            byte[] decoded_bs = ShBase64.InternalDecode(bs);

            string json_str = System.Text.Encoding.UTF8.GetString(decoded_bs);
            MsgBaseReq mb_req = null;
            // A frame that is not a MsgBaseReq closes the whole connection. A frame whose second,
            // type-specific parse fails is only dropped.
            if (!json_str.JsonStrToObj(ref mb_req, true)) {
                this.close();
                ConsoleLog.LogWarning("agt recv msg is not <MsgBaseReq>, so close it");
                return;
            }

            DordelixMsgType msg_type = (DordelixMsgType)(mb_req.m_typeid);
            switch (msg_type) {
                case DordelixMsgType.e_Heartbeat: {
                        att_agtType = AgtType.e_fromApp;
                        HeartbeatReq req_obj = null;
                        if (json_str.JsonStrToObj(ref req_obj, true)) {
                            processMsg_Heartbeat_App(req_obj);
                        }
                        break;
                    }
                case DordelixMsgType.e_NewDordelixExecute: {
                        NewDordelixExecuteReq req_obj = null;
                        if (json_str.JsonStrToObj(ref req_obj, true)) {
                            processMsg_NewDordelixExecute(req_obj);
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Text frames accept heartbeat, FirmwarePrepareStart and AppRestart. Any other type id is
        /// ignored without a reply.
        /// </summary>
        protected override void msgProcess(string msg) {
            MsgBaseReq mb_req = null;
            if (!msg.JsonStrToObj(ref mb_req, true)) {
                close();
                ConsoleLog.LogWarning("agt recv msg is not <MsgBaseReq>, so close it");
                return;
            }

            // A parse that reports success but still yields null is treated like a failed parse
            // and closes the connection.
            if (mb_req == null) {
                close();
                ConsoleLog.LogWarning("agt recv msg is [mb_req == null]");
                return;
            }

            DordelixMsgType msg_type = (DordelixMsgType)(mb_req.m_typeid);

            switch (msg_type) {
                case DordelixMsgType.e_Heartbeat: {
                        att_agtType = AgtType.e_fromWebUi;
                        HeartbeatReq req_obj = null;
                        if (msg.JsonStrToObj(ref req_obj, true)) {
                            processMsg_Heartbeat_Web(req_obj);
                        }
                        break;
                    }
                case DordelixMsgType.e_FirmwarePrepareStart: {
                        // Only the type id is used here. The request body is not parsed and no
                        // reply is sent.
                        Dordelix.sm_instance.SetIsShowWaitingMask(false);
                        break;
                    }
                case DordelixMsgType.e_AppRestart: {
                        AppRestartReq req_obj = null;
                        if (msg.JsonStrToObj(ref req_obj, true)) {
                            processMsg_AppRestart(req_obj);
                        }
                        break;
                    }
            }
        }

        void processMsg_AppRestart(AppRestartReq req) {
            // The request's contents are not read. Receiving it is enough to trigger the restart.
            Dordelix.sm_instance.appRestart();
        }

        /// <summary>
        /// The reply goes out before the form call. NewDordelixFixedCli waits only about 500 ms for
        /// this reply.
        /// </summary>
        void processMsg_NewDordelixExecute(NewDordelixExecuteReq req) {
            NewDordelixExecuteRes res = new NewDordelixExecuteRes();
            sendMsgObj_App(res);

            Program.sm_dordelixForm.ShowDordelixForm_OtherThreadCall();
        }
        
        void processMsg_Heartbeat_App(HeartbeatReq req) {
            // Any other flag value gets no reply and leaves the timeout running. The reply echoes
            // m_clientTime, which FixedCli passes to heartbeatProcess_onlyGameTime.
            if (req.m_fixedFlag == 9527) {
                m_accumHeartbeatTimeout = 0;
                HeartbeatRes res = new HeartbeatRes();
                res.m_fixedFlag = 2048;
                res.m_clientTime = req.m_clientTime;
                res.m_returnInfo = "heartbeat success";
                res.m_returnCode = 0;
                sendMsgObj_App(res);
            }
        }

        /// <summary>
        /// Same as processMsg_Heartbeat_App, except the reply goes out as a text frame.
        /// </summary>
        void processMsg_Heartbeat_Web(HeartbeatReq req) {
            if (req.m_fixedFlag == 9527) {
                m_accumHeartbeatTimeout = 0;
                HeartbeatRes res = new HeartbeatRes();
                res.m_fixedFlag = 2048;
                res.m_clientTime = req.m_clientTime;
                res.m_returnInfo = "heartbeat success";
                res.m_returnCode = 0;
                sendMsgObj_Web(res);
            }
        }
    }
}
