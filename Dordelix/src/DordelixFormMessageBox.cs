/*
 * Shows an OK/Cancel box from a queued task and then always runs the Dordelix exit handler.
 * Application.Restart is called afterwards only when OK was pressed.
 */
using System.Windows.Forms;

namespace Dordelix
{
    public class DordelixFormMessageBoxAttrib
    {
        public string m_titleStr = "";
        public string m_contentStr = "";
    }

    public static class DordelixFormMessageBox
    {
        /// <summary>
        /// 在主窗体的 MainTimer 任务中执行: [确定] 关闭并重启 Dordelix, [取消] 关闭 Dordelix
        /// </summary>
        public static void TaskFunc_MsgBox_RestartOrExit(object param)
        {
            // param must be a DordelixFormMessageBoxAttrib, because any other type makes this cast
            // throw.
            DordelixFormMessageBoxAttrib attrib = (DordelixFormMessageBoxAttrib)param;
            bool isRestart = MessageBox.Show(attrib.m_contentStr, attrib.m_titleStr, MessageBoxButtons.OKCancel) == DialogResult.OK;
            Dordelix.sm_instance.DordelixExit_Click(null, null);
            if (isRestart)
            {
                Application.Restart();
            }
        }
    }
}
