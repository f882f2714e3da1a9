/*
 * Runs inside the .NET install framework as this setup package's installer class. On construction
 * it kills any running Dordelix and DordelixKeeper processes and opens a log file in a Dordelix
 * folder under the user's local application data. Install and Uninstall get the install directory
 * by stripping this DLL's file name from the "assemblypath" parameter. They then add or remove a
 * firewall permission for Dordelix.exe in that directory. Commit and the before/after hooks only
 * log their step, and every hook calls UpdateLogToLogFile right after logging.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using CsUtility_ns;

namespace DordelixSetupCtrl
{
    // 安装操作种类
    public enum SetupActionType
    {
        /// <summary>
        /// Holds this value until Install or Uninstall sets another.
        /// </summary>
        e_none,
        e_install,
        e_uninstall,
    }

    /// <summary>
    /// With true, installer tools such as InstallUtil create and run this class.
    /// </summary>
    [RunInstaller(true)]
    public class SetupCtrl : System.Configuration.Install.Installer
    {
        int         m_stepIndex = 0;
        /// <summary>
        /// When true, the constructor calls Debugger.Launch so a debugger can be attached while
        /// setup runs.
        /// </summary>
        bool        m_isEnableCodeBreakPoint = false;
        SetupActionType m_setupActionType = SetupActionType.e_none;     // 当前安装操作种类

        string      m_dordelixTempDir = "";

        /// <summary>
        /// Empty until Install, Commit or Uninstall sets it from "assemblypath".
        /// </summary>
        string      m_installDir = "";

        public SetupCtrl()
        {
            InitializeComponent();

            // Kills run on every construction, for install and uninstall alike. The results are
            // ignored, so a failed kill does not stop setup.
            ShutdownExistProcess("Dordelix");
            ShutdownExistProcess("DordelixKeeper");

            // For example, "C:\Users\me\AppData\Local" gives "C:\Users\me\AppData\Local\Dordelix",
            // and the log file DordelixInstallLog goes inside it.
            m_dordelixTempDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) +
                    "\\Dordelix";
            if (!FileIo.IsExistDir(m_dordelixTempDir))
            {
                FileIo.CreateDir(m_dordelixTempDir);
            }

            m_stepIndex++;
            ConsoleLog.SetLogFile(m_dordelixTempDir+"\\DordelixInstallLog");
            // Two blank lines and a banner mark where this run begins in the log.
            ConsoleLog.Log("");
            ConsoleLog.Log("");
            ConsoleLog.Log("==== start dordelix install or uninstall ====");
            ConsoleLog.UpdateLogToLogFile();

            if (m_isEnableCodeBreakPoint)
            {
                Debugger.Launch();
            }
        }

        /// <summary>
        /// Flushes and closes the log only when the garbage collector finalizes this object, so the
        /// timing is not fixed.
        /// </summary>
        ~SetupCtrl()
        {
            ConsoleLog.UpdateLogToLogFile();
            ConsoleLog.CloseLogFile();
        }

        //创建文件 
        private static void CreateFile(string path, Byte[] bytes, int length)
        {
            // Writes the first length bytes only when no file exists at path, and leaves an
            // existing file untouched. Write throws if length exceeds bytes.Length.
            FileInfo f = new FileInfo(path);
            Stream t;
            if (!f.Exists)
            {
                t = f.Create();
            }
            else
            {
                return;
            }
            t.Write(bytes, 0, length);

            t.Close();
            t.Dispose();
        }

        // 检查是否安装 webview2
        static bool IsInstallWebview2()
        {
            string rtv = "";
            try
            {
                // Any exception from the WebView2 version query is swallowed. The method then
                // returns false, as it does for a null or empty version string.
                rtv = Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString();
            }
            catch( Exception ){}
            if( rtv == "" || rtv == null ) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true if at least one process was killed. It returns false if none was found, or
        /// if any kill or check threw, even after earlier kills. A name like "Dordelix.exe" also works
        /// because the extension is stripped.
        /// </summary>
        static bool ShutdownExistProcess( string appname )
        {
            bool rtv = false;
            try {
                // No match gives an empty array, so rtv stays false.
                Process[] pcss = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(appname));
                foreach (Process pcs in pcss) {
                    if (pcs != null && !pcs.HasExited) {
                        pcs.Kill();
                        // Blocks until the process has ended, so the next kill or setup step
                        // starts only after it is gone.
                        pcs.WaitForExit();
                        rtv = true;
                    }
                }
            }catch(Exception e) {
                rtv = false;
                ConsoleLog.LogWarning("ShutdownExistProcess(...) -- fail, errmsg : "+e.Message);
            }
            return rtv;
        }

        public override void Commit(IDictionary savedState)
        {
            base.Commit(savedState);
            // Context.Parameters is filled by the install framework.
            string path = Context.Parameters["assemblypath"];
            // assemblypath is this DLL's full path. For example,
            // "C:\Apps\Dordelix\DordelixSetupCtrl.dll" becomes "C:\Apps\Dordelix". The match is
            // case-sensitive.
            m_installDir = path.Replace("\\DordelixSetupCtrl.dll", "");

            ConsoleLog.Log("... Commit");

            string dordelixPath = m_installDir + "\\Dordelix.exe";
            ConsoleLog.Log("dordelixPath: "+dordelixPath);

            ConsoleLog.UpdateLogToLogFile();
        }

        protected override void OnBeforeInstall(IDictionary savedState)
        {
            base.OnBeforeInstall(savedState);
            ConsoleLog.Log("... OnBeforeInstall");

            ConsoleLog.UpdateLogToLogFile();
        }

        protected override void OnAfterInstall(IDictionary savedState)
        {
            base.OnAfterInstall(savedState);
            ConsoleLog.Log("... OnAfterInstall");

            ConsoleLog.UpdateLogToLogFile();
        }

        public override void Install(IDictionary stateSaver)
        {
            m_setupActionType = SetupActionType.e_install;
            // base.Install runs OnBeforeInstall, any nested installers and OnAfterInstall, so
            // their log lines come before "... Install".
            base.Install(stateSaver);
            //获取安装路径 参数s
            string path = Context.Parameters["SourcePath"];
            // SourcePath is only printed to the console and is not used further.
            Console.WriteLine("The installation path is: " + path);
            string assemblyPath = Context.Parameters["assemblypath"];
            m_installDir = assemblyPath.Replace("\\DordelixSetupCtrl.dll", "");

            // For "C:\Apps\Dordelix" the firewall call gets "C:\Apps\Dordelix\Dordelix.exe".
            FwRuleMng.AllowAppUseFirewall(m_installDir + "\\Dordelix.exe");

            ConsoleLog.Log("... Install");
            ConsoleLog.UpdateLogToLogFile();
        }

        protected override void OnBeforeUninstall(IDictionary savedState)
        {
            base.OnBeforeUninstall(savedState);

            // The processes may have been restarted since the constructor ran, so they are killed
            // again before the uninstall work.
            ShutdownExistProcess("Dordelix");
            ShutdownExistProcess("DordelixKeeper");

            ConsoleLog.Log("... OnBeforeUninstall");
            ConsoleLog.UpdateLogToLogFile();
        }

        protected override void OnAfterUninstall(IDictionary savedState)
        {
            base.OnAfterUninstall(savedState);

            ConsoleLog.Log("... OnAfterUninstall");
            ConsoleLog.UpdateLogToLogFile();
        }

        public override void Uninstall(IDictionary savedState)
        {
            m_setupActionType = SetupActionType.e_uninstall;
            // base.Uninstall runs OnBeforeUninstall, which kills the processes, and
            // OnAfterUninstall before the firewall removal below.
            base.Uninstall(savedState);
            
            string path = Context.Parameters["assemblypath"];
            m_installDir = path.Replace("\\DordelixSetupCtrl.dll", "");

            // Builds the same path as Install, so it targets the permission added there.
            FwRuleMng.RemoveAppUseFirewall(m_installDir + "\\Dordelix.exe");

            ConsoleLog.Log("... Uninstall");
            ConsoleLog.UpdateLogToLogFile();
        }


        /// <summary>
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing) {
            // components is released only when disposing is true, that is from an explicit Dispose
            // call.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region 组件设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要修改
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }

        #endregion
    }
}
