/*
 * A client connection to the keeper process, built on FixedCli's encoding: JSON turned into UTF-8
 * and then ShBase64 for outgoing binary frames, and decoded back to a string for incoming ones. It
 * sends a heartbeat with flag 9528 as soon as it connects. A heartbeat reply with return code 0
 * resets the break count. Text frames are ignored. When ProcessMng.StartProcess fails to relaunch
 * the keeper, a restart-or-exit message box task is queued on Dordelix.sm_instance.
 */
using System;
using CsUtility_ns;
using static CsUtility_ns.TaskSet;
using FenteTec;
using System.Text;

namespace Dordelix.Net {
    /// <summary>
    /// Connection to the keeper process. After the first successful connect, each close counts as a
    /// break. Five breaks with no heartbeat reply in between relaunch DordelixKeeper.exe.
    /// </summary>
    public class DordelixKeeperConnect : FixedCli {
        /// <summary>
        /// m_isFirstConnectSuccess is set by every onConnect and cleared after a successful
        /// relaunch, so closes before the next connect are not counted. m_connectBreakCount is
        /// reset by each accepted heartbeat reply.
        /// </summary>
        bool m_isFirstConnectSuccess;
        int m_connectBreakCount;

        protected override void onConnect() {
            Console.WriteLine("DordelixKeeperConnect[cli] connect success ... ");

            m_isFirstConnectSuccess = true;

            // The first heartbeat goes out at once, so the break count can reset soon after
            // connecting.
            sendHeartbeatMsg();
        }

        protected override void msgProcess_fromBs(object msg_obj) {
            var msg_str = msg_obj as string;
            if (msg_str == null || msg_str.Length == 0) {
                return;
            }
            MsgBaseRes msg_base_res = null;
            // Unlike FixedCli, unparsable and non-zero-code replies are dropped here without
            // logging.
            if (!msg_str.JsonStrToObj(ref msg_base_res, false)) {
                return;
            }
            if (msg_base_res.m_returnCode != 0) {
                return;
            }
            if (msg_base_res.m_typeid == (int)DordelixMsgType.e_Heartbeat) {
                HeartbeatRes res_obj = null;
                if (msg_str.JsonStrToObj(ref res_obj, true)) {
                    this.heartbeatProcess_onlyGameTime((float)res_obj.m_clientTime);
                    m_connectBreakCount = 0;
                }
            }
        }

        /// <summary>
        /// Text frames are ignored entirely.
        /// </summary>
        protected override void msgProcess_fromStr(object msg_obj) {
        }

        /// <summary>
        /// Example: with m_connectBreakCount at 4, the fifth close sets it back to 0 and attempts
        /// the relaunch.
        /// </summary>
        protected override void onClose() {
            // Closes that happen before any connect succeeds are never counted.
            if (m_isFirstConnectSuccess) {
                m_connectBreakCount++;
                if (m_connectBreakCount >= 5) {
                    m_connectBreakCount = 0;
                    ConsoleLog.LogWarning("find DordelixKeeper program network not reply, so restart it for continue service");
                    bool isHideWindow = !Program.sm_isDisplayDordelixKeeperConsoleWin;
                    // Example: with a package dir of D:\pkg and a domain of host, this runs
                    // D:\pkg\DordelixKeeper.exe with the argument -main_ip "host". The window is
                    // hidden unless Program.sm_isDisplayDordelixKeeperConsoleWin is set.
                    string exeFilePath = Program.sm_dordelixPackageDir + "\\DordelixKeeper.exe";
                    string param = "-main_ip \"" + Program.sm_goserDomainName + "\"";
                    if (!ProcessMng.StartProcess(exeFilePath, true, isHideWindow, param)) {
                        ConsoleLog.LogWarning("find DordelixKeeper program network not reply, so restart it for continue service, but relaunch failed");
                        // On failure, m_isFirstConnectSuccess stays true, so counting goes on and
                        // the relaunch is tried again after five more closes.
                        DordelixFormMessageBoxAttrib attrib = new DordelixFormMessageBoxAttrib();
                        attrib.m_titleStr = "Dordelix--提示:";
                        attrib.m_contentStr = "維護必要程式組件出現問題. \n\n點擊[確定]重啓(Dordelix), 點擊[取消]關閉";
                        TaskAndFunc timerTask = new TaskAndFunc(DordelixFormMessageBox.TaskFunc_MsgBox_RestartOrExit, attrib);
                        Dordelix.sm_instance.appendMainTimeTask_AtProblem(timerTask);
                    } else {
                        m_isFirstConnectSuccess = false;
                    }
                }
            }
        }

        protected override void sendHeartbeatMsg() {
            HeartbeatReq req = new HeartbeatReq();
            // This flag differs from the 9527 that FixedCli sends.
            req.m_fixedFlag = 9528;
            req.m_clientTime = 0;
            base.sendMsgObjToBs(req);
        }

        /// <summary>
        /// Any failing stage logs a warning and returns null instead of throwing.
        /// </summary>
        protected override byte[] serializePass_bs(object msg_obj) {
            string str = null;
            try {
                str = LitJson.JsonMapper.ToJson(msg_obj);
            } catch {
                ConsoleLog.LogWarning("DordelixKeeperConnect.serializePass() -- faild");
                return null;
            }
            if (String.IsNullOrEmpty(str)) {
                ConsoleLog.LogWarning("DordelixKeeperConnect.serializePass() -- faild");
                return null;
            }
            byte[] encoded_bs = null;
            try {
                //对json字符串进行base64强加密，防止被无聊的用户人工读出协议内容，以提高入侵本系统的难度
                encoded_bs = ShBase64.InternalEncode(Encoding.UTF8.GetBytes(str));
            } catch {
                ConsoleLog.LogWarning("DordelixKeeperConnect.serializePass() -- faild");
                return null;
            }

            return encoded_bs;
        }

        protected override string serializePass_str(object msg_obj) {
            string str = "";
            // Returns an empty string instead of null when serialization fails.
            if (!msg_obj.JsonObjToStr(ref str, true)) {
                return "";
            }
            return str;
        }

        /// <summary>
        /// The decoded JSON string is returned as an object for msgProcess_fromBs to cast back. A
        /// decode failure returns null, which msgProcess_fromBs ignores.
        /// </summary>
        protected override object deserializePass_bs(byte[] bs) {
            string str = null;
            try {
                //对json字符串进行base64强解密，为了防止被无聊的用户人工读出协议内容，以提高入侵本系统的难度
                byte[] decoded_bs = ShBase64.InternalDecode(bs);
                str = Encoding.UTF8.GetString(decoded_bs);
            } catch {
                ConsoleLog.LogWarning("DordelixKeeperConnect.deserializePass() -- faild");
                return null;
            }
            return str;
        }

        protected override object deserializePass_str(string str) {
            return str;
        }
    }
}
