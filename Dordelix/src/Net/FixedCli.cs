/*
 * A base client that exchanges ShBase64-encoded UTF-8 JSON over binary frames. It encodes outgoing
 * objects in serializePass_bs and decodes incoming frames back to a JSON string in
 * deserializePass_bs. msgProcess_fromBs first parses a shared MsgBaseRes header, logs and drops
 * empty, unparsable or non-zero-code replies, and hands the m_clientTime of a heartbeat reply to
 * heartbeatProcess_onlyGameTime. Its heartbeat carries flag 9527, the value FixedAgt requires
 * before it replies and resets its timeout.
 */
using System;
using CsUtility_ns;
using FenteTec;
using FenteTec.Cli;
using System.Text;

namespace Dordelix.Net {
    public class FixedCli : ClientNetBase {
        protected override void onConnect() {
            Console.WriteLine("FixedCli connect success ... ");
        }

        protected override void msgProcess_fromBs(object msg_obj) {
            var msg_str = msg_obj as string;
            if (msg_str == null || msg_str.Length == 0) {
                ConsoleLog.LogWarning("recv msg_str == null || msg_str.Length == 0");
                return;
            }
            MsgBaseRes msg_base_res = null;
            if (!msg_str.JsonStrToObj(ref msg_base_res, true)) {
                ConsoleLog.LogWarning("recv msg str to msg base obj fail");
                return;
            }
            // A non-zero code stops processing. m_returnInfo is logged as the reason.
            if (msg_base_res.m_returnCode != 0) {
                ConsoleLog.LogWarning("recv msg exp : " + msg_base_res.m_returnInfo);
                return;
            }
            if (msg_base_res.m_typeid == (int)DordelixMsgType.e_Heartbeat) {
                HeartbeatRes res_obj = null;
                if (msg_str.JsonStrToObj(ref res_obj, true)) {
                    // The time passed on is whatever the server echoed back. This class sends 0.
                    this.heartbeatProcess_onlyGameTime((float)res_obj.m_clientTime);
                }
            }
        }

        protected override void sendHeartbeatMsg() {
            var req = new HeartbeatReq();
            req.m_fixedFlag = 9527;
            req.m_clientTime = 0;
            base.sendMsgObjToBs(req);
        }

        public override void updateCli(float dt) {
            base.updateCli(dt);
        }

        /// <summary>
        /// Each failing stage logs a warning and returns null.
        /// </summary>
        protected override byte[] serializePass_bs(object msg_obj) {
            string str = null;
            try {
                str = LitJson.JsonMapper.ToJson(msg_obj);
            } catch {
                ConsoleLog.LogWarning("FixedCli.serializePass() -- faild");
                return null;
            }
            if (String.IsNullOrEmpty(str)) {
                ConsoleLog.LogWarning("FixedCli.serializePass() -- faild");
                return null;
            }
            byte[] encoded_bs = null;
            try {
                //对json字符串进行base64强加密，防止被无聊的用户人工读出协议内容，以提高入侵本系统的难度
                encoded_bs = ShBase64.InternalEncode(Encoding.UTF8.GetBytes(str));
            } catch {
                ConsoleLog.LogWarning("FixedCli.serializePass() -- faild");
                return null;
            }
            return encoded_bs;
        }

        /// <summary>
        /// A decode failure returns null, which msgProcess_fromBs rejects with its empty-message
        /// warning.
        /// </summary>
        protected override object deserializePass_bs(byte[] bs) {
            string str = null;
            try {
                //对json字符串进行base64强解密，为了防止被无聊的用户人工读出协议内容，以提高入侵本系统的难度
                byte[] decoded_bs = ShBase64.InternalDecode(bs);
                str = Encoding.UTF8.GetString(decoded_bs);
            } catch {
                ConsoleLog.LogWarning("FixedCli.deserializePass() -- faild");
                return null;
            }
            return str;
        }
    }
}
