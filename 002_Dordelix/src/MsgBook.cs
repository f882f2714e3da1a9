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

        e_FirmwarePrepareStart = 1001,
        e_FirmwarePrepareEnd = 1002,
        e_FirmwarePrepareProgressInfo = 1003,

        e_ContextMenuSettings = 1011,
        e_ContextMenuClose = 1012,
        e_AppRestart = 1013,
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
