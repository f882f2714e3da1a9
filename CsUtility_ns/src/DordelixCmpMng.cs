/*
 * Brings a network driver component and an optional second component to the expected state at
 * startup, then runs a background thread that flushes the DNS cache at intervals. StartMaintainCmp
 * makes a fixed series of NetDrvMng calls. After each one it reads NetDrvMng.att_lastRes, logs it
 * and pauses. Any component state it cannot recover from ends in cleanup, a restart prompt,
 * shutdown of two processes and a false return. On success it derives the OS version number from a
 * text description, tunes TCP for workstation versions and stores the number in
 * sm_winOsVersionNumStr. InitMng starts the periodic thread, and ShutdownMng stops it by clearing
 * a flag and waiting for the thread to end.
 */
using System;
using System.Windows.Forms;

namespace CsUtility_ns {
    /**    
    @@@@ purpose:
         dordelix cmp manager.
    */
    static public class DordelixCmpMng {
        /// <summary>
        /// Worker thread started by InitMng; ShutdownMng sets it back to null once the thread has
        /// ended.
        /// </summary>
        private static System.Threading.Thread sm_thread = null;
        /// <summary>
        /// Loop condition read by CallbackThreadMethod; ShutdownMng clears it to end the loop, and
        /// nothing in this class sets it back to true.
        /// </summary>
        private static bool sm_isContinueThread = true;
        /// <summary>
        /// Pause in milliseconds placed after most external steps, so a reinstall run adds several
        /// hundred milliseconds of fixed waiting.
        /// </summary>
        private const int cm_stepSleepMs = 100;//ms

        private static RTimer sm_Timer = new RTimer();
        /// <summary>
        /// Summed interval time since the last flush, read and written only by the worker thread.
        /// </summary>
        private static float sm_accumTimeForMaintain = 0;

        static public string sm_winOsVersionNumStr = "";//in this str, it maybe string is number. for exmaple: "10", "2012","2016","2019".or is a empty

        static public bool InitMng()
        {
            // The thread is a background thread, so it does not keep the process alive on exit.
            sm_thread = new System.Threading.Thread(CallbackThreadMethod);
            sm_thread.Name = "DordelixCmpMngThread";
            sm_thread.IsBackground = true;
            sm_thread.Start();
            return true;
        }
        static public void ShutdownMng()
        {
            if (sm_thread != null)
            {
                sm_isContinueThread = false;
                // Waits until the loop sees the cleared flag, which takes at most one 10 ms sleep
                // plus any flush already running.
                while (sm_thread.IsAlive)
                {
                    System.Threading.Thread.Sleep(1);
                }
                sm_thread = null;
            }
        }

        /// <summary>
        /// Each NetDrvMng call writes its result into the shared att_lastRes, so every result must
        /// be read before the next call overwrites it.
        /// </summary>
        static public bool StartMaintainCmp(string cmpInfFilePath,string newDrvCmpVersion,string connectifyCmpFilePath,ref bool isNeedRestartOs) {
            isNeedRestartOs = false;
            // The config call runs first and is followed by a DNS flush whose result goes
            // unchecked; neither result changes the flow.
            NetDrvMng.AllIncConfigSet();
            ConsoleLog.Log(NetDrvMng.att_lastRes as string);
            System.Threading.Thread.Sleep(cm_stepSleepMs);
            NetDrvMng.FlushDnsCache_CanNotCheck_LastRes();
            System.Threading.Thread.Sleep(cm_stepSleepMs);
            // The optional component is handled only when a package path is given; a null or empty
            // path skips it entirely.
            if (!string.IsNullOrEmpty(connectifyCmpFilePath)) {
                NetDrvMng.GetConnectifyInfo();
                // An empty info result means the optional component is not present, so it is
                // installed and queried once more.
                if ((NetDrvMng.att_lastRes as string) == "") {
                    NetDrvMng.InstallConnectifyCmp(connectifyCmpFilePath);
                    System.Threading.Thread.Sleep(cm_stepSleepMs);
                    NetDrvMng.GetConnectifyInfo();
                    // If the second query is still empty, the component is uninstalled and
                    // deleted, the user is asked to restart, and the method returns false without
                    // touching the main component.
                    if ((NetDrvMng.att_lastRes as string) == "") {
                        ConsoleLog.LogWarning("connectify cmp install still fail, so need restart os");

                        NetDrvMng.UninstallConnectifyCmp();
                        ConsoleLog.Log(NetDrvMng.att_lastRes as string);
                        System.Threading.Thread.Sleep(cm_stepSleepMs);
                        NetDrvMng.DeleteConnectifyCmp();
                        ConsoleLog.Log(NetDrvMng.att_lastRes as string);
                        System.Threading.Thread.Sleep(cm_stepSleepMs);

                        ConsoleLog.LogWarning("need restart os");
                        // Only OK calls RestartOs; with either answer the two named processes are
                        // then shut down and the method returns false.
                        if (MessageBox.Show("發現組件衝突,軟體現在無法正常使用,需要重新啓動操作系統,現在就重啓請點擊\"確定\"?, 稍後重啓點擊\"取消\"","Dordelix--提示:",MessageBoxButtons.OKCancel,MessageBoxIcon.Warning) == DialogResult.OK) {
                            NetDrvMng.RestartOs();
                        }
                        ProcessMng.ShutdownExistProcess("Dordelix.exe",false);
                        ProcessMng.ShutdownExistProcess("DordelixKeeper.exe", false);
                        return false;
                    }
                }
                else {
                    // The component already exists, so it is only enabled; the result is logged
                    // and never checked.
                    NetDrvMng.SetIsEnabledConnectifyCmp(true);
                    string rest = NetDrvMng.att_lastRes as string;
                    ConsoleLog.Log("SetIsEnabledConnectifyCmp() result: ["+rest+"]");
                    System.Threading.Thread.Sleep(cm_stepSleepMs);
                }
            }
            //--- get dordelix cmp version
            NetDrvMng.GetDordelixCmpVersion();            
            string cmp_Version = NetDrvMng.att_lastRes as string;
            ConsoleLog.Log("cmp version : ["+cmp_Version+"]");
            System.Threading.Thread.Sleep(cm_stepSleepMs);
            //-- deal for need install cmp
            bool isNeedInstallCmp = false;
            // An empty version result means the main component is not installed; an uninstall
            // still runs first to clear any leftover state before installing.
            if (cmp_Version == "") {
                ConsoleLog.Log("---- not install dordelix cmp");
                //before install cmp, need un install.
                NetDrvMng.UninstallDordelixCmp();
                ConsoleLog.Log(NetDrvMng.att_lastRes as string);
                System.Threading.Thread.Sleep(cm_stepSleepMs);
                //install
                NetDrvMng.InstallDordelixCmp(cmpInfFilePath);
                string installResult = NetDrvMng.att_lastRes as string;
                ConsoleLog.Log(installResult);
                System.Threading.Thread.Sleep(cm_stepSleepMs);
                // Success is detected by exact text match on the install result, so any other
                // wording marks the component for the cleanup-and-restart path.
                if (installResult!= "install dordelix cmp successed") {
                    isNeedInstallCmp = true;
                }
            }
            else {//already install cmp
                ConsoleLog.Log("---- already install dordelix cmp");
                //-- check cmp version is need update?
                bool isNeedUpdateCmp = cmp_Version != newDrvCmpVersion;
                if (isNeedUpdateCmp) {
                    ConsoleLog.Log("== different version of dordelix cmp so need reinstall cmp");
                    //before install cmp, need un install.
                    NetDrvMng.UninstallDordelixCmp();
                    ConsoleLog.Log(NetDrvMng.att_lastRes as string);
                    System.Threading.Thread.Sleep(cm_stepSleepMs);
                    //will new cmp need delete, because sometimes maybe have error problem while install،delete for clean
                    NetDrvMng.DeleteDordelixCmp();
                    ConsoleLog.Log(NetDrvMng.att_lastRes as string);
                    System.Threading.Thread.Sleep(cm_stepSleepMs);
                    //install
                    NetDrvMng.InstallDordelixCmp(cmpInfFilePath);
                    string installResult = NetDrvMng.att_lastRes as string;
                    ConsoleLog.Log(installResult);
                    System.Threading.Thread.Sleep(cm_stepSleepMs);
                    if (installResult != "install dordelix cmp successed") {
                        isNeedInstallCmp = true;
                    }
                }
                else {
                    ConsoleLog.Log("== same version of dordelix cmp");
                }
            }
            //-- deal for install cmp success but cmp Inf in driverLib > 1
            if (!isNeedInstallCmp) {
                // The package must appear exactly once in the driver store; a count of 0, or 2 or
                // more, sends the run to the cleanup path.
                int infCount = NetDrvMng.GetDordelixCmpInfInDrvLibCount();
                ConsoleLog.Log(NetDrvMng.att_lastRes as string);                
                if (infCount != 1) {
                    isNeedInstallCmp = true;
                }
            }
            //-- deal for install success but the cmp version is old and need restart os
            if (!isNeedInstallCmp) {
                // The version is read again after any install, so a component that still reports
                // the old version is caught here.
                NetDrvMng.GetDordelixCmpVersion();
                cmp_Version = NetDrvMng.att_lastRes as string;
                ConsoleLog.Log("refind cmp version : [" + cmp_Version + "]");
                System.Threading.Thread.Sleep(cm_stepSleepMs);
                //check again
                bool isNeedUpdateCmp = cmp_Version != newDrvCmpVersion;
                if (isNeedUpdateCmp) {
                    isNeedInstallCmp = true;
                }
            }
            //-- deal for need install cmp
            if (isNeedInstallCmp) {
                NetDrvMng.UninstallDordelixCmp();
                ConsoleLog.Log(NetDrvMng.att_lastRes as string);
                System.Threading.Thread.Sleep(cm_stepSleepMs);
                NetDrvMng.DeleteDordelixCmp();
                ConsoleLog.Log(NetDrvMng.att_lastRes as string);
                System.Threading.Thread.Sleep(cm_stepSleepMs);

                ConsoleLog.LogWarning("need restart os");
                if (MessageBox.Show("發現組件衝突,軟體現在無法正常使用,需要重新啓動操作系統,現在就重啓請點擊\"確定\"?, 稍後重啓點擊\"取消\"", "Dordelix--提示:", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK) {
                    NetDrvMng.RestartOs();
                }
                ProcessMng.ShutdownExistProcess("Dordelix.exe", false);
                ProcessMng.ShutdownExistProcess("DordelixKeeper.exe", false);
                return false;
            }
            //--- SetIsEnabledDordelixCmp
            if (!isNeedInstallCmp) {
                // Reaching this point means every check passed, so the component is enabled; the
                // result is logged but not checked.
                NetDrvMng.SetIsEnabledDordelixCmp(true);
                string rest = NetDrvMng.att_lastRes as string;
                ConsoleLog.Log("SetIsEnabledDordelixCmp() result: ["+ rest+ "]");//Data:NetDrvMng.SetIsEnabledDordelixCmp() result: [ok]
                System.Threading.Thread.Sleep(cm_stepSleepMs);
            }
            // The OS description is parsed only for its version number, and an empty description
            // leaves the number empty.
            NetDrvMng.GetWinOsVersionDesc();
            string winOsVersionDesc = NetDrvMng.att_lastRes as string;
            ConsoleLog.Log("GetWinOsVerionDesc() result: [" + winOsVersionDesc + "]");//[Microsoft Windows [版本 10.0.22000.160]]
            System.Threading.Thread.Sleep(cm_stepSleepMs);

            string windowVersionNumberStr = "";
            //case 1--- "Microsoft Windows [版本 10.0.22000.160]"
            //case 2--- "Microsoft Windows [版本 10.0.17763.2237] (c) 2018 Microsoft Corporation. All rights reserved."
            //case 3--- "Microsoft(R) Windows(R) Server Technical Preview 4"
            //case 4--- "Microsoft Windows Server 2016 Datacenter Version 10.0.14393.3686"
            if (!string.IsNullOrEmpty(winOsVersionDesc)) {
                char[] sep = new char[] { ' ' };
                // Tokens are matched whole, so "10.0.14393.3686" matches nothing, and the last
                // matching token wins. A bracketed version such as "10.0.22000.160]" (case 1, 2)
                // counts as its major number, "10". Example: "Microsoft Windows Server 2016
                // Datacenter Version 10.0.14393.3686" gives "2016"; "Microsoft(R) Windows(R) Server
                // Technical Preview 4" gives "".
                string[] segs = winOsVersionDesc.Split(sep);
                for (int i = 0; i < segs.Length; i++) {
                    if (segs[i].EndsWith("]")) {
                        // Only the part before the first dot is kept. For case 2,
                        // "10.0.17763.2237]" becomes "10", while "(c)" and "2018" match no branch,
                        // so the result is "10".
                        segs[i] = segs[i].Split('.')[0];
                    }
                }
                if(segs!=null && segs.Length > 0) {
                    foreach(var item in segs) {
                        if (item == "8" || item == "08") {
                            windowVersionNumberStr = "8";
                        }
                        else if (item=="10") {
                            windowVersionNumberStr = "10";
                        }
                        else if (item == "11") {
                            windowVersionNumberStr = "11";
                        }
                        else if (item == "12") {
                            windowVersionNumberStr = "12";
                        }
                        else if (item == "2012") {
                            windowVersionNumberStr = "2012";
                        }
                        else if (item == "2016") {
                            windowVersionNumberStr = "2016";
                        }
                        else if (item == "2019") {
                            windowVersionNumberStr = "2019";
                        }
                        else if (item == "2022") {
                            windowVersionNumberStr = "2022";
                        }
                        else if (item == "2023") {
                            windowVersionNumberStr = "2023";
                        }
                    }
                }
            }
            if (windowVersionNumberStr == "") {
                ConsoleLog.LogWarning("get win os version number failed");
            }
            else {
                ConsoleLog.Log("get win os version number success, version-number: "+ windowVersionNumberStr);
            }
            //-- optimal work_station os tcp settings
            if(windowVersionNumberStr== "8" ||
                windowVersionNumberStr == "10" ||
                windowVersionNumberStr == "11" ||
                windowVersionNumberStr == "12") {
                string rest = "";
                NetDrvMng.OptimalWorkStationOsTcpSettings();
                // The null check guards ToString; a null result leaves rest empty and is logged as
                // a failure.
                if (NetDrvMng.att_lastRes != null) {
                    rest = NetDrvMng.att_lastRes.ToString();
                }
                if(rest == "ok") {
                    ConsoleLog.Log("optimal workstation os tcp settings success");
                }
                else {
                    ConsoleLog.LogWarning("optimal workstation os tcp settings failed");
                }
                System.Threading.Thread.Sleep(cm_stepSleepMs);
            }
            // Written only when the method runs to its end, so an early false return leaves the
            // previous value, initially empty.
            sm_winOsVersionNumStr = windowVersionNumberStr;
            //--- end
            ConsoleLog.Log("start maintain complete\n");
            if (isNeedRestartOs) {
                ConsoleLog.Log("but you need restart os (computer)\n");
            }
            return true;
        }

        /// <summary>
        /// Runs the same uninstall-then-delete pair as the update branch, with no install
        /// afterwards.
        /// </summary>
        static public void UnloadAndDeleteCmp(){            
            //before install cmp, need un install.
            NetDrvMng.UninstallDordelixCmp();
            ConsoleLog.Log(NetDrvMng.att_lastRes as string);
            System.Threading.Thread.Sleep(cm_stepSleepMs);
            //will new cmp need delete, because sometimes maybe have error problem while install،delete for clean
            NetDrvMng.DeleteDordelixCmp();
            ConsoleLog.Log(NetDrvMng.att_lastRes as string);
            System.Threading.Thread.Sleep(cm_stepSleepMs);
        }

        private static void RuntimeMaintainCmp() {
            // The periodic task only flushes the DNS cache, and its result is not read.
            NetDrvMng.FlushDnsCache_CanNotCheck_LastRes();
        }

        private static void CallbackThreadMethod() {
            while (sm_isContinueThread) {
                // captureTime must run before getIntervalTime so that the interval covers the time
                // since the previous pass.
                sm_Timer.captureTime();
                float dt = (float)sm_Timer.getIntervalTime();
                // The accumulator restarts at zero after each flush, so a flush follows once the
                // summed intervals exceed 10 seconds.
                sm_accumTimeForMaintain += dt;
                if (sm_accumTimeForMaintain > 10) {
                    sm_accumTimeForMaintain = 0;
                    RuntimeMaintainCmp();
                }
                // The 10 ms sleep sets how often the loop checks the flag, which bounds how long
                // ShutdownMng waits.
                System.Threading.Thread.Sleep(10);
            }
        }
    }
}
