/*
 * Hides its own console, stops two processes with fixed names, installs the x64 Visual C++ runtime
 * when the registry lacks its version value, then asks the user to confirm and launches
 * InstallFile\setup.exe with elevation. All paths are built from the folder that holds this
 * executable, so the InstallFile folder must sit next to it. The runtime installer is waited on
 * before the prompt appears. setup.exe is not waited on: the launcher only tries to bring its
 * window to the front and then returns.
 */
using System;
using System.Windows;

namespace SetupLaunch_ns
{
    class Program
    {
        const int SW_HIDE = 0;
        const int SW_SHOW = 5;

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern IntPtr GetConsoleWindow();

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        public static extern void SwitchToThisWindow(IntPtr hWnd, bool fAltTab);

        //關閉進程方法
        public static bool ShutdownExistProcess(string processName, bool butSelf = false)
        {
            // Stays false unless at least one running match was closed or killed; any exception
            // sets it back to false even if earlier matches were already stopped.
            bool bRet = false;
            try
            {
                // The extension is stripped because process names carry none, so "app.exe" and
                // "app" find the same processes.
                System.Diagnostics.Process[] processes = System.Diagnostics.Process.GetProcessesByName(System.IO.Path.GetFileNameWithoutExtension(processName));
                foreach (System.Diagnostics.Process process in processes)
                {
                    // With butSelf set, the current process is skipped, so a program can close
                    // other copies of itself.
                    if (butSelf && process.Id == System.Diagnostics.Process.GetCurrentProcess().Id) continue;

                    if (process != null)
                    {
                        if (!process.HasExited)
                        {
                            // A window that accepts the close message gets a short grace period,
                            // then the process is killed unless it has exited meanwhile.
                            if (process.CloseMainWindow())
                            {
                                System.Threading.Thread.Sleep(200);
                            }
                            if (!process.HasExited)
                            {
                                process.Kill();
                            }

                            bRet = true;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                bRet = false;
                Console.WriteLine("shutdownExistProcess() -- fail, errmsg : " + ex.Message);
            }

            return bRet;
        }

        static void Main(string[] args)
        {
            ShowWindow(GetConsoleWindow(), SW_HIDE);
            // Both targets are stopped before anything is installed; a failure is only written to
            // the hidden console and does not stop setup.
            ShutdownExistProcess("Dordelix", false);
            ShutdownExistProcess("DordelixKeeper", false);

            //取當前路徑
            string currentDir = System.IO.Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
            string setupFile = currentDir + "\\InstallFile\\setup.exe";

            //是否需要安裝vcredist_2017_x64
            if (SetupRegCtrl.IsNeedSetupVcRedistX64())
            {
                try
                {
                    // /install /quiet runs the runtime installer without UI, and WaitForExit
                    // blocks so the runtime is in place before setup.exe starts; a failure is
                    // logged and setup continues.
                    System.Diagnostics.Process.Start(currentDir + "\\InstallFile\\VC_redist.x64.exe", "/install /quiet").WaitForExit();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("StartProcess() -- fail, exp : " + ex.Message);
                }
            }

            // Only OK runs setup; Cancel lets Main return without installing anything.
            if (System.Windows.Forms.MessageBox.Show(   "安裝前建議關閉殺毒程式\n\n或添加[Dordelix]為信任程式\n\n"+
                                                        "[Dordelix]程式絕無有害行爲請放心安裝\n\n" +
                                                        "如果當前有其他安裝程序正在執行也請完成安裝或取消\n\n" +
                                                        "安裝過程會更新必要的[Windows]運行組件\n\n" +
                                                        "可能需要重啓系統, 請在安裝前保存其他程式的數據\n\n" +
                                                        "如果您準備好了請點擊[確定], 稍後安裝請點擊[取消]"
                                                        , "Mugen安裝--提示:", 
                                                        System.Windows.Forms.MessageBoxButtons.OKCancel
                                                        , System.Windows.Forms.MessageBoxIcon.Information)
                == System.Windows.Forms.DialogResult.OK)
            {
                System.Diagnostics.Process p = new System.Diagnostics.Process();
                p.StartInfo.FileName = setupFile;
                // UseShellExecute must be true for the runas verb to raise an elevation prompt;
                // declining it throws, and the catch below logs it and returns early.
                p.StartInfo.UseShellExecute = true;
                p.StartInfo.Verb = "runas"; //此代碼可以加管理權限執行
                p.StartInfo.CreateNoWindow = true; //隱藏窗口執行
                try
                {
                    if (!p.Start())
                    {
                        Console.WriteLine("StartProcess() -- fail");
                        return;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("StartProcess() -- fail, exp : " + ex.Message);
                    return;
                }

                // The short pause gives setup.exe time to create its window before its handle is
                // read and switched to.
                System.Threading.Thread.Sleep(200);
                SwitchToThisWindow(p.MainWindowHandle, true);
            }
        }
    }
}
