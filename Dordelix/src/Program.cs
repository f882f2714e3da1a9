/*
 * Starts the desktop application. It creates the per-user Dordelix folder and its log, then reads
 * the port saved in localnet_info and asks that port whether an earlier copy is running; if one
 * replies, this copy exits. Next it requires WebView2. While the main work thread initialises, it
 * shows an init window and keeps pumping events. It then runs the main form, and once that form
 * closes it stops the thread and flushes and closes the log.
 */
using System;
using System.Configuration;
using System.Threading;
using System.Windows.Forms;
using CsUtility_ns;
using Dordelix.Net;
using Dordelix_ns;

namespace Dordelix
{
    static class Program
    {
        public static string sm_dordelixTempDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Dordelix";
        public static string sm_dordelixPackageDir = sm_dordelixTempDir + "\\Package";
        public static int sm_fixedSerListenPort = 0;
        public static int sm_webUiSerListenPort = 0;
        // 下载服务器 host[:port], 在 App.config 中设置
        public static string sm_goserDomainName = ConfigurationManager.AppSettings["goserDomainName"];
        public static readonly string cm_webuiVersionFileUrl = "http://" + sm_goserDomainName + "/webui_version";
        public static readonly string cm_mainPageUrl = "http://" + sm_goserDomainName + "/index.html";
        public static readonly string cm_versionFileUrl = "http://" + sm_goserDomainName + "/version";
        public static bool sm_isDisplayDordelixKeeperConsoleWin = false;
        public static Dordelix sm_dordelixForm = null;

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            FileIo.CreateDir(sm_dordelixTempDir);
            ConsoleLog.SetLogFile(sm_dordelixTempDir + "\\Dordelix");

            // 已有 Dordelix 在运行: 它会显示自己的窗口, 本进程结束
            string localNetInfoStr = "";
            LocalNetInfo_st localNetInfo = null;
            // The && chain short-circuits, so a missing or unreadable file, JSON that does not
            // parse, or no reply from the old copy each fall through to a normal start.
            if (FileIo.FileIsExist(sm_dordelixTempDir + "\\localnet_info")
                && FileIo.LoadFileToStr(sm_dordelixTempDir + "\\localnet_info", ref localNetInfoStr, null)
                && localNetInfoStr.JsonStrToObj(ref localNetInfo, false)
                && NewDordelixFixedCli.NewDordelixComing_IsOldDordelixReply(localNetInfo.m_fixexSerListenPort))
            {
                ConsoleLog.Log("Dordelix is already running, so this one exits");
                ConsoleLog.UpdateLogToLogFile();
                return;
            }
            if (!Dordelix.IsInstallWebview2())
            {
                MessageBox.Show("請先安裝 WebView2 運行組件", "Dordelix--提示:");
                return;
            }

            DordelixInitTextName initForm = new DordelixInitTextName();
            initForm.Show();
            DordelixMainWorkThread.StartThread();
            // DoEvents keeps the init window painted and responsive while completion is polled
            // every 10 ms.
            while (!DordelixMainWorkThread.IsAllInitComplete())
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            initForm.Close();

            sm_dordelixForm = new Dordelix();
            Application.Run(sm_dordelixForm);
            // Application.Run returns only after the main form closes, so the thread is stopped
            // and the log flushed only at shutdown.
            DordelixMainWorkThread.StopThread();
            ConsoleLog.UpdateLogToLogFile();
            ConsoleLog.CloseLogFile();
        }
    }
}
