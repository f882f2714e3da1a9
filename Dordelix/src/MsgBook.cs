/*
 * Defines the wire message type ids and the request and reply classes that FixedCli, FixedAgt and
 * DordelixKeeperConnect exchange as JSON. Each class sets m_typeid in its constructor, so the
 * serialized JSON carries its id. Receivers first parse a message as MsgBaseReq or MsgBaseRes to
 * read m_typeid, then parse the same string again into the concrete class.
 */
using System.Runtime;
using System.Runtime.InteropServices;

namespace Dordelix
{
    /// <summary>
    /// Type ids travel on the wire as ints. Both ends must keep the same values.
    /// </summary>
    public enum DordelixMsgType
    {
        e_none = 0,

        e_Heartbeat= 100,

        e_NewDordelixExecute = 200,

        /// <summary>
        /// FixedAgt handles this id only on the text path, where it hides the waiting mask without
        /// parsing a request class.
        /// </summary>
        e_FirmwarePrepareStart = 1001,
        e_FirmwarePrepareEnd = 1002,
        e_FirmwarePrepareProgressInfo = 1003,

        e_ContextMenuSettings = 1011,
        e_ContextMenuClose = 1012,
        e_AppRestart = 1013,
    }
    public class HeartbeatReq : CsUtility_ns.MsgBaseReq
    {
        /// <summary>
        /// FixedAgt answers a heartbeat only when this is 9527. DordelixKeeperConnect sends 9528
        /// instead.
        /// </summary>
        public int m_fixedFlag = 0;
        /// <summary>
        /// The server copies this value into HeartbeatRes. The clients here always send 0.
        /// </summary>
        public double m_clientTime = 0;
        public HeartbeatReq() { m_typeid = (int)DordelixMsgType.e_Heartbeat; }
    }
    public class HeartbeatRes : CsUtility_ns.MsgBaseRes
    {
        /// <summary>
        /// FixedAgt sets 2048 in every heartbeat reply.
        /// </summary>
        public int m_fixedFlag = 0;
        public double m_clientTime = 0;
        public HeartbeatRes() { m_typeid = (int)DordelixMsgType.e_Heartbeat; }
    }
    public class NewDordelixExecuteReq : CsUtility_ns.MsgBaseReq
    {
        /// <summary>
        /// This request has no fields. NewDordelixFixedCli sends it on connect, and any successful
        /// reply counts as proof that another copy is running.
        /// </summary>
        public NewDordelixExecuteReq() { m_typeid = (int)DordelixMsgType.e_NewDordelixExecute; }
    }
    public class NewDordelixExecuteRes : CsUtility_ns.MsgBaseRes
    {
        public NewDordelixExecuteRes() { m_typeid = (int)DordelixMsgType.e_NewDordelixExecute; }
    }
    public class AppRestartReq : CsUtility_ns.MsgBaseReq
    {
        public AppRestartReq() { m_typeid = (int)DordelixMsgType.e_AppRestart; }
    }
    public class FirmwarePrepareStartRes : CsUtility_ns.MsgBaseRes
    {
        public FirmwarePrepareStartRes() { m_typeid = (int)DordelixMsgType.e_FirmwarePrepareStart; }
    }
    public class FirmwarePrepareProgressInfoRes : CsUtility_ns.MsgBaseRes
    {
        public string m_progressInfoStr = "";
        public FirmwarePrepareProgressInfoRes() { m_typeid = (int)DordelixMsgType.e_FirmwarePrepareProgressInfo; }
    }
    public class ContextMenuSettingsRes : CsUtility_ns.MsgBaseRes
    {
        public ContextMenuSettingsRes() { m_typeid = (int)DordelixMsgType.e_ContextMenuSettings; }
    }
    public class ContextMenuCloseRes : CsUtility_ns.MsgBaseRes
    {
        public ContextMenuCloseRes() { m_typeid = (int)DordelixMsgType.e_ContextMenuClose; }
    }
    public static class Call_MsgBook
    {
        /// <summary>
        /// Resolved from MsgBook.dll on first call. A missing DLL throws DllNotFoundException then.
        /// </summary>
        [DllImport("MsgBook.dll", EntryPoint = "MsgBook_AddNum")]
        public static extern int MsgBook_AddNum(int a, int b);
    }
}
