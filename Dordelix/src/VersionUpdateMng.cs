/*
 * Runs a background worker that drives a staged firmware preparation and then keeps the
 * DordelixKeeper helper process running. startCheckAndUpdate queues step01 on m_forWebUiTaskSet,
 * which the worker thread drains about every 10 ms while at least one web UI agent exists. Each
 * step ends by queuing the next and passing the server version info: step01 fetches and compares
 * version files, step02 downloads and unzips the package, step03 checks files by MD5 and saves the
 * local version record, and step04 launches DordelixKeeper.exe. After that launch, updateMng
 * restarts the process whenever it is gone. On a failure, a step queues a restart-or-exit message
 * box task on Dordelix.sm_instance; network failures in step01 are first retried up to twice.
 */
using System;
using System.Collections.Generic;

using CsUtility_ns;
using System.IO;
using System.Threading;
using Dordelix.FixedSer_ns;
using System.Net.NetworkInformation;
using System.Net;
using System.Text;
using System.Windows.Forms;
using System.Reflection;
using System.Diagnostics;
using LitJson;

namespace Dordelix
{
    /// <summary>
    /// Process-wide singleton reached through sm_Instance; the static callbacks and the nested
    /// unzip callback read and write its fields through that reference, so InitInstance must run
    /// before any of them fire.
    /// </summary>
    public class VersionUpdateMng
    {
        /// <summary>
        /// Shared by static callbacks; set by the constructor and again by InitInstance, cleared by
        /// ShutdownInstance.
        /// </summary>
        private static VersionUpdateMng sm_Instance = null;
        /// <summary>
        /// Written by ShutdownInstance on the caller's thread and read by the worker loop; volatile
        /// makes the worker see the false value.
        /// </summary>
        private volatile bool m_isContinueThread = true;
        Thread m_thread = null;
        RTimer m_timer = new RTimer();

        /// <summary>
        /// Filled by the version-file callback and then handed along as the task parameter to steps
        /// 02, 03 and 04 and to the unzip callback.
        /// </summary>
        VersionDownloadInfo_st m_verAndDownloadInfo_atServer = null;
        /// <summary>
        /// Steps queued here from HTTP, download and unzip callbacks run later on the worker
        /// thread, not on the thread that queued them.
        /// </summary>
        TaskSet m_forWebUiTaskSet = new TaskSet();
        /// <summary>
        /// Sums dt between watchdog checks; reset to zero, not reduced by 6, so any overshoot is
        /// dropped.
        /// </summary>
        float m_accumTimeForMaintain = 0.0f;
        /// <summary>
        /// Set to true only after step04 starts the keeper process; until then the watchdog in
        /// updateMng stays off.
        /// </summary>
        bool m_isLaunchedDordelixKeeper = false;

        /// <summary>
        /// Counts step01 retries, 0 to 2; reset by startCheckAndUpdate, step02 and step03 so each
        /// stage gets a fresh budget.
        /// </summary>
        int m_retryCheckAndUpdateCount = 0;

        public VersionUpdateMng()
        {
            // A second construction logs a warning and leaves sm_Instance pointing at the first
            // instance.
            if (sm_Instance != null)
            {
                ConsoleLog.LogWarning("sm_Instance != null");
                return;
            }
            sm_Instance = this;
        }

        ~VersionUpdateMng()
        {

        }

        public static bool InitInstance()
        {
            // This assignment replaces sm_Instance even when the constructor kept an earlier one.
            sm_Instance = new VersionUpdateMng();

            sm_Instance.m_thread = new Thread(new ParameterizedThreadStart(CallbackThreadMethod));
            sm_Instance.m_thread.Name = "VersionUpdateMng_Thread";
            // Background thread, so it does not keep the process alive on exit.
            sm_Instance.m_thread.IsBackground = true;
            // The instance is passed as the thread argument and cast back in CallbackThreadMethod.
            sm_Instance.m_thread.Start(sm_Instance);

            return true;
        }

        public static VersionUpdateMng GetInstance()
        {
            if (sm_Instance == null)
            {
                ConsoleLog.LogWarning("VersionUpdateMng -- sm_Instance == null");
                return null;
            }
            return sm_Instance;
        }

        public static void ShutdownInstance()
        {
            if (sm_Instance != null)
            {
                // The keeper process is stopped before the worker is joined.
                ProcessMng.ShutdownExistProcess("DordelixKeeper", false);
                if (sm_Instance.m_thread != null)
                {
                    // Clearing the flag lets the loop finish its current pass; the spin below
                    // returns only after shudownMng has run and the thread has ended, which can
                    // take as long as a queued step (each sleeps at least 200 ms).
                    sm_Instance.m_isContinueThread = false;
                    while (sm_Instance.m_thread.IsAlive == true)
                    {
                        Thread.Sleep(1);
                    }
                    sm_Instance.m_thread = null;
                }

                sm_Instance = null;
            }
        }

        public void initMng()
        {

        }

        /// <summary>
        /// One worker tick: runs queued preparation steps and, once the keeper is launched, a
        /// periodic liveness check.
        /// </summary>
        public void updateMng(float dt)
        {
            // update fixedAgt
            if (FixedSer.Instance != null && FixedSer.Instance.getAllWebUiFixedAgt().Count > 0)
            {
                // Queued steps advance only while a web UI agent is present; with none,
                // startCheckAndUpdate's work waits in the queue.
                m_forWebUiTaskSet.taskProcess(true);
            }

            if (m_isLaunchedDordelixKeeper == true)
            {
                m_accumTimeForMaintain += dt;
                // dt is compared against 6 in whatever unit RTimer.getIntervalTime returns; the
                // check fires on the first tick where the running sum passes 6.
                if (m_accumTimeForMaintain > 6)
                {
                    m_accumTimeForMaintain = 0;
                    updateMaintain_Per06Second();
                }
            }
        }

        public void shudownMng()
        {

        }

        /// <summary>
        /// Thread entry: runs initMng, the update loop and shudownMng in that order on the worker
        /// thread.
        /// </summary>
        private static void CallbackThreadMethod(object param)
        {
            VersionUpdateMng arg = param as VersionUpdateMng;
            arg.initMng();
            while (arg.m_isContinueThread == true)
            {
                // dt is read right after captureTime on every pass and fed to updateMng.
                arg.m_timer.captureTime();
                float dt = (float)arg.m_timer.getIntervalTime();

                arg.updateMng(dt);

                // The 10 ms sleep caps the loop at roughly 100 passes per second.
                Thread.Sleep(10);
            }
            arg.shudownMng();
        }

        /// <summary>
        /// Broadcasts one message object to every web UI agent; returns true if at least one
        /// non-null agent was sent it and false for an empty or all-null list. Unlike updateMng, it
        /// does not check FixedSer.Instance for null.
        /// </summary>
        public bool sendMsgToWeb_Fixed<T>(T msgobj) where T : MsgBaseRes
        {
            bool res = false;

            var list = FixedSer.Instance.getAllWebUiFixedAgt();
            foreach (var fixedAgt in list)
            {
                if(fixedAgt != null)
                {
                    fixedAgt.sendMsgObj_Web<T>(msgobj);
                    res = true;
                }
            }

            return res;
        }

        /// <summary>
        /// Tells the web UI that preparation began; a false result is only logged.
        /// </summary>
        private void sendMsgToWeb_FirmwarePrepareStart()
        {
            FirmwarePrepareStartRes msg = new FirmwarePrepareStartRes();
            if (sendMsgToWeb_Fixed(msg) == false)
            {
                ConsoleLog.LogWarning("send [FirmwarePrepareStartRes] failed");
            }
        }

        /// <summary>
        /// Sends a progress text to the web UI; the steps use this to report each finished stage.
        /// </summary>
        private void sendMsgToWeb_FirmwarePrepareProgress(string progressInfoStr)
        {
            FirmwarePrepareProgressInfoRes msg = new FirmwarePrepareProgressInfoRes();
            msg.m_progressInfoStr = progressInfoStr;
            if (sendMsgToWeb_Fixed(msg) == false)
            {
                ConsoleLog.LogWarning("send [FirmwarePrepareProgressInfoRes] failed");
            }
        }

        /// <summary>
        /// Public entry point: resets the retry budget and queues step01, which runs on the worker
        /// thread on a later tick.
        /// </summary>
        public void startCheckAndUpdate()
        {
            m_retryCheckAndUpdateCount = 0;

            m_forWebUiTaskSet.appendTask(new TaskSet.TaskAndFunc(startFirmwarePrepare_step01, null));
        }

        /// <summary>
        /// Server or local version info is usable only with both version strings non-empty and at
        /// least one firmware file entry.
        /// </summary>
        private static bool validateVersionDownloadInfo(VersionDownloadInfo_st ver)
        {
            if (ver.m_version == "")
            {
                return false;
            }
            if (ver.m_drvcmp_version == "")
            {
                return false;
            }
            if (ver.m_firmwareFileCheckInfoList == null || ver.m_firmwareFileCheckInfoList.Count == 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Compares the two version records field by field, including every file entry in list
        /// order. An empty field or empty list in verA counts as unequal. For example, the same
        /// files listed in a different order return false, which makes step01 download the package
        /// again.
        /// </summary>
        private static bool EqualVersion(VersionDownloadInfo_st verA, VersionDownloadInfo_st verB)
        {
            if (verA.m_version == "" || verA.m_version != verB.m_version)
            {
                return false;
            }
            if (verA.m_drvcmp_version == "" || verA.m_drvcmp_version != verB.m_drvcmp_version)
            {
                return false;
            }
            if (verA.m_firmwareFileCheckInfoList.Count == 0 || verA.m_firmwareFileCheckInfoList.Count != verB.m_firmwareFileCheckInfoList.Count)
            {
                return false;
            }
            for (int i = 0; i < verA.m_firmwareFileCheckInfoList.Count; ++i)
            {
                if (verA.m_firmwareFileCheckInfoList[i].m_fileName != verB.m_firmwareFileCheckInfoList[i].m_fileName)
                {
                    return false;
                }
                if (verA.m_firmwareFileCheckInfoList[i].m_fileRelativePath != verB.m_firmwareFileCheckInfoList[i].m_fileRelativePath)
                {
                    return false;
                }
                if (verA.m_firmwareFileCheckInfoList[i].m_fileMd5Value != verB.m_firmwareFileCheckInfoList[i].m_fileMd5Value)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Completion handler for the package unzip. On success it removes the zip and queues
        /// step03 with the server info; on failure it queues the restart-or-exit message box.
        /// </summary>
        private class ThisUnzipCallback : ZipUtility.UnzipCallback
        {
            public override void OnFinished(bool _result)
            {
                if (_result == true)
                {
                    ConsoleLog.Log("upzip package successed");
                    // Only the extracted files are kept; the zip is deleted after extraction.
                    FileIo.DeleteFile(Program.sm_dordelixPackageDir + "\\Package.zip");

                    sm_Instance.sendMsgToWeb_FirmwarePrepareProgress("階段2完成...");
                    sm_Instance.m_forWebUiTaskSet.appendTask(new TaskSet.TaskAndFunc(sm_Instance.startFirmwarePrepare_step03, sm_Instance.m_verAndDownloadInfo_atServer));
                }
                else
                {
                    ConsoleLog.LogWarning("upzip package fail");
                    var param = new DordelixFormMessageBoxAttrib();
                    param.m_titleStr = "Dordelix--提示:";
                    param.m_contentStr = "固件準備失敗_Step02_02 \n\n解壓縮固件文件失敗, \n\n點擊[確定]重啓(Dordelix), 點擊[取消]關閉";
                    Dordelix.sm_instance.appendMainTimeTask_AtProblem(new TaskSet.TaskAndFunc(DordelixFormMessageBox.TaskFunc_MsgBox_RestartOrExit, param));
                }
            }
        };

        /// <summary>
        /// Turns a failure to remove the package directory into a false result instead of an
        /// exception; callers then show a message box.
        /// </summary>
        private static bool deletePackageDirAndFile()
        {
            try
            {
                FileIo.DeleteDir(Program.sm_dordelixPackageDir);
            }
            catch (Exception exp)
            {
                ConsoleLog.LogWarning("FileIo.DeleteDir() -- fail, exp :" + exp.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Completion callback for the version-file GET started in step01. It runs on the thread
        /// chosen by the async HTTP layer, so it hands further work to the worker thread by queuing
        /// steps on m_forWebUiTaskSet.
        /// </summary>
        private static void AsyncHttpHelper_RequestComplete_VersionFile(IAsyncResult asyncResult)
        {
            ReqAndOtherObj raoo = null;
            try
            {
                raoo = (asyncResult.AsyncState) as ReqAndOtherObj;
            }
            catch (Exception e)
            {
                ConsoleLog.LogError("[check version file] raoo = (asyncResult.AsyncState as ReqAndOtherObj) -- fail, err : " + e);
                return;
            }
            if (raoo == null || raoo.m_req == null)
            {
                ConsoleLog.LogError("[check version file] raoo == null || raoo.m_req == null");
                return;
            }

            HttpWebRequest req = raoo.m_req;
            HttpWebResponse res = null;
            try
            {
                res = req.EndGetResponse(asyncResult) as HttpWebResponse;
            }
            catch (Exception exp)
            {
                ConsoleLog.LogWarning("[check version file] req.EndGetResponse(asyncResult) -- fail, err : " + exp);
                // Retry budget: the counter goes 0→1→2 across two re-queued step01 runs, so three
                // attempts in total are made before the message box is shown.
                if (sm_Instance.m_retryCheckAndUpdateCount < 2)
                {
                    sm_Instance.m_retryCheckAndUpdateCount++;
                    sm_Instance.m_forWebUiTaskSet.appendTask(new TaskSet.TaskAndFunc(sm_Instance.startFirmwarePrepare_step01, null));
                }
                else
                {
                    var param = new DordelixFormMessageBoxAttrib();
                    param.m_titleStr = "Dordelix--提示:";
                    param.m_contentStr = "固件準備失敗_Step01_02 \n\n請檢查您的網路情況 \n\n點擊[確定]重啓(Dordelix), 點擊[取消]關閉";
                    Dordelix.sm_instance.appendMainTimeTask_AtProblem(new TaskSet.TaskAndFunc(DordelixFormMessageBox.TaskFunc_MsgBox_RestartOrExit, param));
                }
                return;
            }

            // Any status other than 200 is handled the same way as a network failure, including
            // the retry.
            if (res.StatusCode != HttpStatusCode.OK)
            {
                ConsoleLog.LogWarning("[check version file] res.StatusCode != HttpStatusCode.OK : res.StatusCode = " + res.StatusCode);
                res.Close();
                if (sm_Instance.m_retryCheckAndUpdateCount < 2)
                {
                    sm_Instance.m_retryCheckAndUpdateCount++;
                    sm_Instance.m_forWebUiTaskSet.appendTask(new TaskSet.TaskAndFunc(sm_Instance.startFirmwarePrepare_step01, null));
                }
                else
                {
                    var param = new DordelixFormMessageBoxAttrib();
                    param.m_titleStr = "Dordelix--提示:";
                    param.m_contentStr = "固件準備失敗_Step01_03 \n\n請檢查您的網路情況 \n\n點擊[確定]重啓(Dordelix), 點擊[取消]關閉";
                    Dordelix.sm_instance.appendMainTimeTask_AtProblem(new TaskSet.TaskAndFunc(DordelixFormMessageBox.TaskFunc_MsgBox_RestartOrExit, param));
                }
                return;
            }

            Stream st = res.GetResponseStream();
            // Reads the body in 20 KB chunks and stores a trimmed copy of each; for example, reads
            // of 20480, 20480 and 4040 bytes give readLen_all 45000, and the loop below joins them
            // into one 45000-byte array.
            byte[] readBuff = new byte[1024 * 20];
            int readLen = 0;
            List<byte[]> readedInfoBlockList = new List<byte[]>();

            int readLen_all = 0;
            do
            {
                try
                {
                    readLen = st.Read(readBuff, 0, readBuff.Length);
                }
                catch (Exception exp)
                {
                    ConsoleLog.LogWarning("[check version file] st.Read() -- fail, err : " + exp);
                    st.Close();
                    res.Close();
                    if (sm_Instance.m_retryCheckAndUpdateCount < 2)
                    {
                        sm_Instance.m_retryCheckAndUpdateCount++;
                        sm_Instance.m_forWebUiTaskSet.appendTask(new TaskSet.TaskAndFunc(sm_Instance.startFirmwarePrepare_step01, null));
                    }
                    else
                    {
                        var param = new DordelixFormMessageBoxAttrib();
                        param.m_titleStr = "Dordelix--提示:";
                        param.m_contentStr = "固件準備失敗_Step01_02 \n\n請檢查您的網路情況 \n\n點擊[確定]重啓(Dordelix), 點擊[取消]關閉";
                        Dordelix.sm_instance.appendMainTimeTask_AtProblem(new TaskSet.TaskAndFunc(DordelixFormMessageBox.TaskFunc_MsgBox_RestartOrExit, param));
                    }
                    return;
                }
                // A read of zero bytes marks the end of the stream.
                if (readLen <= 0)
                {
                    break;
                }

                byte[] readedInfoBlock = new byte[readLen];
                Array.Copy(readBuff, 0, readedInfoBlock, 0, readLen);
                readedInfoBlockList.Add(readedInfoBlock);

                readLen_all += readLen;

            } while (readLen > 0);

            byte[] readedInfoBytes = new byte[readLen_all];
            int offset = 0;
            foreach (var readedInfoBlock in readedInfoBlockList)
            {
                Array.Copy(readedInfoBlock, 0, readedInfoBytes, offset, readedInfoBlock.Length);
                offset += readedInfoBlock.Length;
            }
            // The body is not plain JSON: it passes through ShBase64.InternalDecode first, the
            // same encoding step03 uses with InternalEncode when it writes the local record.
            readedInfoBytes = ShBase64.InternalDecode(readedInfoBytes);
            string versionFileJsonStr = Encoding.UTF8.GetString(readedInfoBytes);
            ConsoleLog.Log("[check version file] http response body : " + versionFileJsonStr);

            st.Close();
            res.Close();

            // Cleared before parsing so a failed parse leaves no stale server info behind.
            sm_Instance.m_verAndDownloadInfo_atServer = null;
            if (LitJsonHelper.JsonStrToObj<VersionDownloadInfo_st>(versionFileJsonStr, ref sm_Instance.m_verAndDownloadInfo_atServer, true) == false)
            {
                ConsoleLog.LogError("[check version file] to object fail at server");
                var param = new DordelixFormMessageBoxAttrib();
                param.m_titleStr = "Dordelix--提示:";
                param.m_contentStr = "固件準備失敗_Step01_04 \n\n内部數據序列化錯誤, \n\n點擊[確定]重啓(Dordelix), 點擊[取消]關閉";
                Dordelix.sm_instance.appendMainTimeTask_AtProblem(new TaskSet.TaskAndFunc(DordelixFormMessageBox.TaskFunc_MsgBox_RestartOrExit, param));
                return;
            }
            if (validateVersionDownloadInfo(sm_Instance.m_verAndDownloadInfo_atServer) == false)
            {
                ConsoleLog.LogError("[check version file] validate version file at server -- fail");
                var param = new DordelixFormMessageBoxAttrib();
                param.m_titleStr = "Dordelix--提示:";
                param.m_contentStr = "固件準備失敗_Step01_05 \n\n内部數據驗證失敗, \n\n點擊[確定]重啓(Dordelix), 點擊[取消]關閉";
                Dordelix.sm_instance.appendMainTimeTask_AtProblem(new TaskSet.TaskAndFunc(DordelixFormMessageBox.TaskFunc_MsgBox_RestartOrExit, param));
                return;
            }

            // The running assembly version must equal the server's string exactly. OK opens the
            // download page and then exits; Cancel falls through and preparation continues with
            // the current build. MessageBox.Show blocks this callback thread until the user
            // answers.
            if (Assembly.GetExecutingAssembly().GetName().Version.ToString() != sm_Instance.m_verAndDownloadInfo_atServer.m_dordelixAssemblyVersion)
            {
                ConsoleLog.Log("dordelix assembly version different need force setup new version -- fail");
                if (MessageBox.Show("[Dordelix]有最新的版本 \n\n點擊[確定]下載新版本, 點擊[取消]放棄", "Dordelix--提示:",
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification)
                     == DialogResult.OK)
                {
                    try
                    {
                        Process.Start(sm_Instance.m_verAndDownloadInfo_atServer.m_newSetupFileDownloadPageUrl);
                    }
                    catch (System.ComponentModel.Win32Exception noBrowser)
                    {
                        // Only a Win32Exception with this error code shows its message; any other
                        // Win32Exception is swallowed.
                        if (noBrowser.ErrorCode == -2147467259)
                        {
                            MessageBox.Show(noBrowser.Message);
                        }
                    }
                    catch (System.Exception other)
                    {
                        MessageBox.Show(other.Message);
                    }

                    // Exit is queued after the browser attempt, whether or not the page opened.
                    Dordelix.sm_instance.appendMainTimeTask_AtProblem(new TaskSet.TaskAndFunc(TaskFunc_Dordelix_Exit, null));
                    return;
                }
            }

            // Local record: a missing or unloadable file leaves localVerInfo null, which forces a
            // full download. A file that loads but fails to parse or validate is deleted and
            // reported, so the next run starts with no local record.
            VersionDownloadInfo_st localVerInfo = null;
            {
                string versionFileLocalPath = Program.sm_dordelixPackageDir + "\\download_version";
                byte[] verFileBytes = null;
                if (FileIo.LoadFileToBs(versionFileLocalPath, ref verFileBytes))
                {
                    verFileBytes = ShBase64.InternalDecode(verFileBytes);
                    if (LitJsonHelper.JsonStrToObj<VersionDownloadInfo_st>(Encoding.UTF8.GetString(verFileBytes), ref localVerInfo, true) == false)
                    {
                        ConsoleLog.LogError("[check version file] to object fail at local");
                        if (FileIo.FileIsExist(versionFileLocalPath) == true)
                        {
                            FileIo.DeleteFile(versionFileLocalPath);
                        }

                        var param = new DordelixFormMessageBoxAttrib();
                        param.m_titleStr = "Dordelix--提示:";
                        param.m_contentStr = "固件準備失敗_Step01_06 \n\n内部文件讀取失敗, \n\n點擊[確定]重啓(Dordelix), 點擊[取消]關閉";
                        Dordelix.sm_instance.appendMainTimeTask_AtProblem(new TaskSet.TaskAndFunc(DordelixFormMessageBox.TaskFunc_MsgBox_RestartOrExit, param));
                        return;
                    }
                }
                else
                {
                    ConsoleLog.Log("[check version file] can not load loacl versionfile");
                }
                if (localVerInfo != null && validateVersionDownloadInfo(localVerInfo) == false)
                {
                    ConsoleLog.LogError("[check version file] validate version file at local -- fail");
                    if (FileIo.FileIsExist(versionFileLocalPath) == true)
                    {
                        FileIo.DeleteFile(versionFileLocalPath);
                    }

                    var param = new DordelixFormMessageBoxAttrib();
                    param.m_titleStr = "Dordelix--提示:";
                    param.m_contentStr = "固件準備失敗_Step01_07 \n\n内部文件驗證失敗, \n\n點擊[確定]重啓(Dordelix), 點擊[取消]關閉";
                    Dordelix.sm_instance.appendMainTimeTask_AtProblem(new TaskSet.TaskAndFunc(DordelixFormMessageBox.TaskFunc_MsgBox_RestartOrExit, param));
                    return;
                }
            }

            // A download is needed when there is no local record or when it differs from the
            // server record in any compared field.
            bool isNeedDownloadFw = false;
            if(localVerInfo == null)
            {
                isNeedDownloadFw = true;
            }
            else if(EqualVersion(localVerInfo, sm_Instance.m_verAndDownloadInfo_atServer) == false)
            {
                isNeedDownloadFw = true;
            }
            if(isNeedDownloadFw == true)
            {
                ConsoleLog.Log("[check version file] is need download frimware");
                // The old package directory is removed before downloading so stale extracted files
                // and the old record do not remain.
                if(FileIo.IsExistDir(Program.sm_dordelixPackageDir) == true)
                {
                    if(deletePackageDirAndFile() == false)
                    {
                        ConsoleLog.LogWarning("FileIo.DeleteDir() -- fail");
                        var param = new DordelixFormMessageBoxAttrib();
                        param.m_titleStr = "Dordelix--提示:";
                        param.m_contentStr = "固件準備失敗_Step01_07 \n\n[目錄 " + Program.sm_dordelixPackageDir + " 下的内部文件被其他程式占用] \n\n點擊[確定]重啓(Dordelix), 點擊[取消]關閉";
                        Dordelix.sm_instance.appendMainTimeTask_AtProblem(new TaskSet.TaskAndFunc(DordelixFormMessageBox.TaskFunc_MsgBox_RestartOrExit, param));
                        return;
                    }
                }
                FileIo.CreateDir(Program.sm_dordelixPackageDir);
                ConsoleLog.Log("create package dir : " + Program.sm_dordelixPackageDir);

                sm_Instance.sendMsgToWeb_FirmwarePrepareProgress("階段1完成...");
                sm_Instance.m_forWebUiTaskSet.appendTask(new TaskSet.TaskAndFunc(sm_Instance.startFirmwarePrepare_step02, sm_Instance.m_verAndDownloadInfo_atServer));
            }
            else
            {
                ConsoleLog.Log("[check version file] not need download frimware");
                // If the record matches, the download and unzip are skipped and the flow goes
                // straight to the file check in step03.
                sm_Instance.sendMsgToWeb_FirmwarePrepareProgress("階段2完成...");
                sm_Instance.m_forWebUiTaskSet.appendTask(new TaskSet.TaskAndFunc(sm_Instance.startFirmwarePrepare_step03, sm_Instance.m_verAndDownloadInfo_atServer));
            }
        }

        /// <summary>
        /// Task used after the new-version prompt: runs the form's exit handler, then ends the
        /// message loop with Application.Exit.
        /// </summary>
        public static void TaskFunc_Dordelix_Exit(object param)
        {
            Dordelix.sm_instance.DordelixExit_Click(null, null);
            Application.Exit();
        }

        /// <summary>
        /// First step: notifies the web UI, stops any running keeper and waits 200 ms before
        /// starting the GET for the version file. The rest of the flow continues in
        /// AsyncHttpHelper_RequestComplete_VersionFile.
        /// </summary>
        private void startFirmwarePrepare_step01(object param)
        {
            sendMsgToWeb_FirmwarePrepareStart();

            ProcessMng.ShutdownExistProcess("DordelixKeeper", false);
            Thread.Sleep(200);

            sm_Instance.sendMsgToWeb_FirmwarePrepareProgress("開始固件準備...");
            if (AsyncHttpHelper.StartHttpRequest(
                Program.cm_versionFileUrl,
                "GET",
                "application/json",
                "",
                AsyncHttpHelper_RequestComplete_VersionFile,
                null) == false)
            {
                var opparam = new DordelixFormMessageBoxAttrib();
                opparam.m_titleStr = "Dordelix--提示:";
                opparam.m_contentStr = "固件準備失敗_Step01_01 \n\n請檢查您的網路情況 \n\n點擊[確定]重啓(Dordelix), 點擊[取消]關閉";
                Dordelix.sm_instance.appendMainTimeTask_AtProblem(new TaskSet.TaskAndFunc(DordelixFormMessageBox.TaskFunc_MsgBox_RestartOrExit, opparam));
            }
        }

        /// <summary>
        /// Second step: fetches Package.zip from sm_goserDomainName into the package directory,
        /// reporting through DownloadProgress.
        /// </summary>
        private void startFirmwarePrepare_step02(object param)
        {
            m_retryCheckAndUpdateCount = 0;

            string goport = Program.sm_goserDomainName;

            HttpFileDownload.DownloadFile("http://" + goport + "/Package.zip", Program.sm_dordelixPackageDir + "\\Package.zip", DownloadProgress);
        }

        /// <summary>
        /// Called repeatedly during the download. Unzipping starts only when downloadLen equals
        /// totalLen; for example, with totalLen 1000 a call at 400 does nothing and the call at
        /// 1000 starts the unzip. A failure queues the message box instead.
        /// </summary>
        void DownloadProgress(
            bool isFialed,
            long totalLen,
            long downloadLen,
            string errstr)
        {
            if (isFialed == false)
            {
                if (downloadLen == totalLen)
                {
                    ConsoleLog.Log("[download package file] download package file complete");

                    unzipPackageZip();
                }
            }
            else
            {

                ConsoleLog.LogWarning("HttpFileDownload.DownloadFile() -- fail, exp : " + errstr);
                var param = new DordelixFormMessageBoxAttrib();
                param.m_titleStr = "Dordelix--提示:";
                param.m_contentStr = "固件準備失敗_Step02_01 \n\n無法鏈接固件服務器, \n\n點擊[確定]重啓(Dordelix), 點擊[取消]關閉";
                Dordelix.sm_instance.appendMainTimeTask_AtProblem(new TaskSet.TaskAndFunc(DordelixFormMessageBox.TaskFunc_MsgBox_RestartOrExit, param));
            }
        }

        /// <summary>
        /// Extracts into the same directory that holds the zip; the result arrives in
        /// ThisUnzipCallback.OnFinished.
        /// </summary>
        private void unzipPackageZip()
        {
            string zipSourceFile = Program.sm_dordelixPackageDir + "\\Package.zip";
            string unzipTargetDir = Program.sm_dordelixPackageDir;

            ThisUnzipCallback unzipCb = new ThisUnzipCallback();
            ZipUtility.UnzipFile(zipSourceFile, unzipTargetDir, "<PACKAGE_PASSWORD>", unzipCb);
        }

        /// <summary>
        /// Third step: stops the keeper, then checks every listed firmware file by MD5, stopping at
        /// the first file that is missing, unreadable or mismatched.
        /// </summary>
        private void startFirmwarePrepare_step03(object param)
        {
            m_retryCheckAndUpdateCount = 0;

            ProcessMng.ShutdownExistProcess("DordelixKeeper", false);
            Thread.Sleep(200);

            VersionDownloadInfo_st verInfo = param as VersionDownloadInfo_st;
            bool isNeedRedownload_step01 = false;
            foreach(var checkInfo in verInfo.m_firmwareFileCheckInfoList)
            {
                // Files are looked up under sm_dordelixTempDir joined with each entry's relative
                // path.
                string filePath = Program.sm_dordelixTempDir + "\\" + checkInfo.m_fileRelativePath;
                if(FileIo.FileIsExist(filePath) == false)
                {
                    isNeedRedownload_step01 = true;
                    break;
                }
                string md5v = "";
                try
                {
                    md5v = ShBase64.GetMD5HashCodeFromFile(filePath);
                }
                catch (Exception exp)
                {
                    isNeedRedownload_step01 = true;
                    break;
                }
                if(md5v != checkInfo.m_fileMd5Value)
                {
                    ConsoleLog.LogWarning("file [" + filePath + "] is invalid or too old, so check fail");
                    isNeedRedownload_step01 = true;
                    break;
                }
            }
            // On a failed check, the package directory is deleted, which also removes
            // download_version, so the next step01 finds no local record and downloads again.
            if(isNeedRedownload_step01 == true)
            {
                ConsoleLog.LogWarning("check part of firmware file fail");
                if (deletePackageDirAndFile() == false)
                {
                    ConsoleLog.LogWarning("FileIo.DeleteDir() -- fail");
                        var param01 = new DordelixFormMessageBoxAttrib();
                    param01.m_titleStr = "Dordelix--提示:";
                    param01.m_contentStr = "固件準備失敗_Step03_01 \n\n[目錄 " + Program.sm_dordelixPackageDir + " 下的内部文件被其他程式占用], \n\n點擊[確定]重啓(Dordelix), 點擊[取消]關閉";
                    Dordelix.sm_instance.appendMainTimeTask_AtProblem(new TaskSet.TaskAndFunc(DordelixFormMessageBox.TaskFunc_MsgBox_RestartOrExit, param01));
                    return;
                }

                var param02 = new DordelixFormMessageBoxAttrib();
                param02.m_titleStr = "Dordelix--提示:";
                param02.m_contentStr = "固件準備失敗_Step03_02 \n\n[固件文件檢查失敗], \n\n點擊[確定]重啓(Dordelix), 點擊[取消]關閉";
                Dordelix.sm_instance.appendMainTimeTask_AtProblem(new TaskSet.TaskAndFunc(DordelixFormMessageBox.TaskFunc_MsgBox_RestartOrExit, param02));
                return;
            }
            ConsoleLog.Log("check firmware files successed");

            // The local record is written only after every file has passed, so an existing
            // download_version stands for a file set that once verified.
            try
            {
                // The old record is deleted first. If saving the new one fails, only a warning is
                // logged, and the next check then finds no record and downloads again.
                if (FileIo.FileIsExist(Program.sm_dordelixPackageDir + "\\download_version") == true)
                {
                    FileIo.DeleteFile(Program.sm_dordelixPackageDir + "\\download_version");
                }

                string versionFileJsonStr = "";
                if (LitJsonHelper.JsonObjToStr(verInfo, ref versionFileJsonStr, true) == true)
                {
                    byte[] versionFileJsonBytes = Encoding.UTF8.GetBytes(versionFileJsonStr);

                    versionFileJsonBytes = ShBase64.InternalEncode(versionFileJsonBytes);
                    if (FileIo.SaveFile_bs(Program.sm_dordelixPackageDir + "\\download_version", versionFileJsonBytes) == false)
                    {
                        ConsoleLog.LogWarning("save download_version file failed");
                    }
                }
                else
                {
                    ConsoleLog.LogWarning("parse versionFileJsonStr to string failed");
                }
            }
            catch (Exception exp)
            {
                ConsoleLog.LogWarning("check part of firmware file fail");

                var param01 = new DordelixFormMessageBoxAttrib();
                param01.m_titleStr = "Dordelix--提示:";
                param01.m_contentStr = "固件準備失敗_Step03_03 \n\n目錄 " + Program.sm_dordelixPackageDir + "\\download_version 下的内部文件被其他程式占用 \n\n點擊[確定]重啓(Dordelix), 點擊[取消]關閉";
                Dordelix.sm_instance.appendMainTimeTask_AtProblem(new TaskSet.TaskAndFunc(DordelixFormMessageBox.TaskFunc_MsgBox_RestartOrExit, param01));
                return;
            }
            ConsoleLog.Log("save version file successed");

            sm_Instance.sendMsgToWeb_FirmwarePrepareProgress("階段3完成...");
            // The server info is passed on, though step04 does not read its parameter.
            sm_Instance.m_forWebUiTaskSet.appendTask(new TaskSet.TaskAndFunc(sm_Instance.startFirmwarePrepare_step04, sm_Instance.m_verAndDownloadInfo_atServer));
        }

        /// <summary>
        /// Fourth step: stops any old keeper, allows DordelixKeeper.exe through the firewall and
        /// launches it, pausing 200 ms after each of the first two actions.
        /// </summary>
        private void startFirmwarePrepare_step04(object param)
        {
            ProcessMng.ShutdownExistProcess("DordelixKeeper", false);
            Thread.Sleep(200);

            bool isHideWindow = !Program.sm_isDisplayDordelixKeeperConsoleWin;
            var mgppath = Program.sm_dordelixPackageDir + "\\DordelixKeeper.exe";

            FwRuleMng.AllowAppUseFirewall(mgppath);
            Thread.Sleep(200);

            // localnet_info must exist, load and parse as LocalNetInfo_st; the parsed value serves
            // only as this check, and any failure stops the launch with a message box.
            bool isReadLocalNetInfo = false;
            string localConfigFilePath = Program.sm_dordelixTempDir + "\\localnet_info";
            if (FileIo.FileIsExist(localConfigFilePath) == true)
            {
                string jsonStr = "";
                if (FileIo.LoadFileToStr(localConfigFilePath, ref jsonStr))
                {
                    LocalNetInfo_st localNetInfo = new LocalNetInfo_st();

                    try
                    {
                        localNetInfo = JsonMapper.ToObject<LocalNetInfo_st>(jsonStr);
                        isReadLocalNetInfo = true;
                    }
                    catch (Exception exp)
                    {
                        isReadLocalNetInfo = false;
                    }
                }
            }
            if (isReadLocalNetInfo == false)
            {
                var param01 = new DordelixFormMessageBoxAttrib();
                param01.m_titleStr = "Dordelix--提示:";
                param01.m_contentStr = "固件準備失敗_Step04_01 \n\n必要的文件被損壞,可以嘗試重啓Mugen來修復, \n\n點擊[確定]重啓(Dordelix), 點擊[取消]關閉";
                Dordelix.sm_instance.appendMainTimeTask_AtProblem(new TaskSet.TaskAndFunc(DordelixFormMessageBox.TaskFunc_MsgBox_RestartOrExit, param01));
                return;
            }

            // The keeper receives the server domain as its -main_ip argument; the watchdog uses
            // the same argument when it restarts the keeper.
            string mgkLaunchParam = "-main_ip " + Program.sm_goserDomainName;
     
            if (ProcessMng.StartProcess(mgppath, true, isHideWindow, mgkLaunchParam) == false)
            {
                var param01 = new DordelixFormMessageBoxAttrib();
                param01.m_titleStr = "Dordelix--提示:";
                param01.m_contentStr = "固件準備失敗_Step04_02 \n\n啓動固件程式失敗, \n\n點擊[確定]重啓(Dordelix), 點擊[取消]關閉";
                Dordelix.sm_instance.appendMainTimeTask_AtProblem(new TaskSet.TaskAndFunc(DordelixFormMessageBox.TaskFunc_MsgBox_RestartOrExit, param01));
                return;
            }
            // Enables the roughly six-second watchdog in updateMng.
            m_isLaunchedDordelixKeeper = true;
            ConsoleLog.Log("start DordelixKeeper.exe successed");

            sm_Instance.sendMsgToWeb_FirmwarePrepareProgress("最后階段,\n請稍後...");
        }

        /// <summary>
        /// Watchdog: if no DordelixKeeper process exists, it restarts the keeper with the same path
        /// and argument as step04, but without the firewall or localnet_info checks. If the restart
        /// fails, a message box task is queued, and the check runs again on the next six-second
        /// tick.
        /// </summary>
        private void updateMaintain_Per06Second()
        {
            if (ProcessMng.ProcessIsExist("DordelixKeeper") == false)
            {
                ConsoleLog.LogWarning("---- DordelixKeeper Restart It Was Some Problem To Exp Shutdown ----");

                bool isHideWindow = !Program.sm_isDisplayDordelixKeeperConsoleWin;

                var mgppath = Program.sm_dordelixPackageDir + "\\DordelixKeeper.exe";
                string mgkLaunchParam = "-main_ip " + Program.sm_goserDomainName;

                if (ProcessMng.StartProcess(mgppath, true, isHideWindow, mgkLaunchParam) == false)
                {
                    var param = new DordelixFormMessageBoxAttrib();
                    param.m_titleStr = "Dordelix--提示:";
                    param.m_contentStr = "固件準備失敗_Step04_02 \n\n啓動固件程式失敗, \n\n點擊[確定]重啓(Dordelix), 點擊[取消]關閉";
                    Dordelix.sm_instance.appendMainTimeTask_AtProblem(new TaskSet.TaskAndFunc(DordelixFormMessageBox.TaskFunc_MsgBox_RestartOrExit, param));
                    return;
                }
            }
        }


    }
}
