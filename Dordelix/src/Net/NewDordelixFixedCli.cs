using System;
using CsUtility_ns;
using FenteTec;
using System.Threading;

namespace Dordelix.Net {
    public class NewDordelixFixedCli : FixedCli {
        private static Thread sm_thread = null;
        private static bool sm_isContinueThread = true;

        private static RTimer sm_Timer = new RTimer();

        private static NewDordelixFixedCli sm_cli = null;

        /// <summary>
        /// Set only by processMsg_NewDordelixExecuteRes on the worker thread and never cleared. It
        /// is read by the caller after the worker has exited.
        /// </summary>
        static bool sm_isOldDordelixReply = false;

        /// <summary>
        /// Blocks the caller for about 500 ms. Returns true only if a NewDordelixExecuteRes arrived in
        /// that time. sm_isContinueThread is never set back to true, so this is meant for one call
        /// per process.
        /// </summary>
        public static bool NewDordelixComing_IsOldDordelixReply(int fixedSerListenPort) {
            sm_fixedSerListenPortSave = fixedSerListenPort;
            sm_cli = new NewDordelixFixedCli();
            sm_thread = new Thread(new ThreadStart(CallbackThreadMethod));
            sm_thread.Name = "NewDordelixComing_Thread";
            sm_thread.IsBackground = true;
            sm_thread.Start();

            // Connecting, sending the request and getting the reply must all fit in this window. A
            // later reply is missed and the result is false.
            Thread.Sleep(500);

            if (sm_thread != null) {
                // The worker checks this flag about every 10 ms. The loop below waits with 1 ms
                // sleeps until the worker has exited.
                sm_isContinueThread = false;
                while (sm_thread.IsAlive) {
                    Thread.Sleep(1);
                }
                sm_thread = null;
            }

            return sm_isOldDordelixReply;
        }

        static int sm_fixedSerListenPortSave = 0;

        private static void CallbackThreadMethod() {
            // Connects only to the loopback address, using the port the caller saved.
            sm_cli.startConnect("ws://127.0.0.1:" + sm_fixedSerListenPortSave, "CHANGE_ME_SECRET");

            while (sm_isContinueThread) {
                sm_Timer.captureTime();
                // dt is the RTimer interval between successive captures, about 10 ms plus the
                // update time.
                float dt = (float)sm_Timer.getIntervalTime();
                sm_cli.updateCli(dt);
                Thread.Sleep(10);
            }

            // Stopping here, before the thread ends, means the connection is closed by the time
            // the caller returns.
            sm_cli.stopConnect();
            sm_cli = null;
        }

        public NewDordelixFixedCli() {
        }

        protected override void onConnect() {
            Console.WriteLine("NewDordelixFixedCli connect success ... ");

            // The request is sent right away, with default field values.
            var req = new NewDordelixExecuteReq();
            base.sendMsgObjToBs(req);
        }

        protected override void msgProcess_fromBs(object msg_obj) {
            // The base class handles heartbeat replies; this override adds NewDordelixExecute
            // handling.
            base.msgProcess_fromBs(msg_obj);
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
            if (msg_base_res.m_returnCode != 0) {
                ConsoleLog.LogWarning("recv msg exp : " + msg_base_res.m_returnInfo);
                return;
            }
            // Only the type and a zero return code matter. The reply's fields are not inspected.
            if (msg_base_res.m_typeid == (int)DordelixMsgType.e_NewDordelixExecute) {
                NewDordelixExecuteRes res_obj = null;
                if (msg_str.JsonStrToObj(ref res_obj, true)) {
                    processMsg_NewDordelixExecuteRes(res_obj);
                }
            }
        }

        private void processMsg_NewDordelixExecuteRes(NewDordelixExecuteRes res) {
            sm_isOldDordelixReply = true;
        }
    }
}
