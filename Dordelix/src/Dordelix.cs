/*
 * Main window that hosts a WebView2 page, animates its title from a background loop, and restarts
 * the application when the page cannot load. On Load it starts the background thread and builds a
 * WebView2 environment under Program.sm_dordelixTempDir. It then compares the online web-UI
 * version with a saved copy to decide whether to clear browsing data, and navigates to the main
 * page with two port numbers in the query. The navigation handlers, a 20-second watchdog in
 * MainTimer_Tick and a 10-second countdown on the background thread share flags, so a failure is
 * reported once and an unanswered prompt ends in a restart. Closing the window only hides it.
 * DordelixExit_Click is the real teardown, and every restart path calls it before
 * Application.Restart.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Text;
using System.Windows.Forms;

using System.Threading;

using System.Media;

using System.Runtime.InteropServices;

using WebSocketSharp;


using System.Data.SqlClient;


using System.Security.Cryptography;

using CsUtility_ns;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

using System.Runtime.CompilerServices;


namespace Dordelix
{
    public partial class Dordelix : Form
    {
        //
        public const uint WM_CLOSE = 0x0010;
        /// <summary>
        /// Looks up a top-level window by class or title; CloseMessageBoxAndRestartDordelix passes
        /// only the title.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// Delivers a window message synchronously. It is used to send WM_CLOSE to a message box
        /// found by its title.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);
        //

        public delegate void DlgInnerInitExecute();

        /// <summary>
        /// Signature used by CallThreadMessageBox to marshal InternalMessageBox onto the UI thread.
        /// </summary>
        private delegate DialogResult DlgCallThreadMessageBox(string text);

        // instance
        public static Dordelix sm_instance { get; private set; }


        //
        public DlgInnerInitExecute m_dlgInnerPreInitExecute = null;

        /// <summary>
        /// Optional hook that runs in Dordelix_Load after the WebView2 control is ready and its
        /// handlers are attached. m_dlgInnerPreInitExecute, by contrast, runs before any WebView2
        /// setup.
        /// </summary>
        public DlgInnerInitExecute m_dlgInnerInitExecute = null;

        /// <summary>
        /// Background loop thread created by StartThread. StopThread sets it back to null, so a
        /// second StopThread call does nothing.
        /// </summary>
        private System.Threading.Thread m_thread = null;
        /// <summary>
        /// Loop condition for CallbackThreadMethod; StopThread clears it.
        /// </summary>
        private bool m_isContinueThread = true;

        /// <summary>
        /// Set by every page-load failure path and never reset in this class. Once it is true, each
        /// background pass adds to the 10-second automatic-restart countdown.
        /// </summary>
        private bool m_isStartAutoRestartDordelix = false;

        // timer
        private RTimer m_Timer = new RTimer();

        // title animation
        private bool m_isTitleAnimation = false;

        // task set,  task list
        private RTimer m_webviewTimer = new RTimer();

        /// <summary>
        /// Seconds accumulated in MainTimer_Tick while the page has neither loaded nor reported
        /// failure.
        /// </summary>
        private float m_stillOpenWebViewSuccessTime = 0.0f; // second

        /// <summary>
        /// Watchdog limit: once 20 seconds of waiting have accumulated, the load-failure prompt is
        /// queued.
        /// </summary>
        private const float cm_mustOpenWebViewTime = 20.0f; // second

        /// <summary>
        /// Set by a successful NavigationCompleted; this stops the watchdog.
        /// </summary>
        private bool m_webviewIsOpenSuccess = false;

        /// <summary>
        /// Set by whichever failure path reports first; this keeps the watchdog from queuing a
        /// second prompt.
        /// </summary>
        private bool m_isAlreadyNotifyWebviewOpenFail = false;


        /// <summary>
        /// Drained on every MainTimer_Tick, so tasks appended from any thread run on the thread
        /// that handles the timer.
        /// </summary>
        private TaskSet m_mainTimeTaskSet = new TaskSet();


        //
        private float m_accumPerSomeSecond = 0.0f;

        /// <summary>
        /// Dots appended since the title animation was last reset.
        /// </summary>
        private int m_pointCount = 0;
        


        // 在某些特别时候分别阻塞计数十秒钟不做任意选择, 就自动重启
        private float m_waitTime = 0.0f;


        /// <summary>
        /// The first form constructed becomes sm_instance. A later instance only shows a warning
        /// box and is still fully initialised, while sm_instance keeps pointing at the first form.
        /// </summary>
        public Dordelix()
        {
            //
            if (Dordelix.sm_instance == null)
            {
                Dordelix.sm_instance = this;
            }
            else
            {
                MessageBox.Show("Dordelix form instance more", "Megun--提示:");
            }
            //


            // Initialize the IDE-created controls
            InitializeComponent();




        }

        ~Dordelix()
        {

        }

        private void StartThread()
        {
            this.m_thread = new Thread(CallbackThreadMethod);
            this.m_thread.Name = "DordelixInitTextName_form_thread";
            this.m_thread.IsBackground = true;
            // The form itself is the thread parameter. IsBackground lets the process exit without
            // waiting for this loop.
            this.m_thread.Start(this);
        }

        /// <summary>
        /// Each pass measures the real time since the previous pass with m_Timer and feeds it to
        /// formUpdate. Once a failure has set m_isStartAutoRestartDordelix, it also feeds the
        /// restart countdown. It then sleeps about 10 ms.
        /// </summary>
        static private void CallbackThreadMethod(object param)
        {
            //
            Dordelix formObj = (Dordelix)param;

            while (formObj.m_isContinueThread)
            {
                formObj.m_Timer.captureTime();
                // The first pass measures from the form's construction, because m_Timer's
                // stopwatch starts when the field is initialised.
                float dt = (float)formObj.m_Timer.getIntervalTime();

                // 
                formObj.formUpdate(dt);


                if (formObj.m_isStartAutoRestartDordelix)
                {
                    formObj.autoTimingRestartTaskFunc(dt);
                }


                Thread.Sleep(10);

            }
            
            
        }

        /// <summary>
        /// 线程停止
        /// </summary>
        public void StopThread()
        {
            if (this.m_thread != null)
            {
                this.m_isContinueThread = false;

                // 因为该线程处于Sleep状态，所以需要采取其他方法关闭线程
                // Thread.Interrupt这个方法没有意义。
                // 采用抛出异常的方式来关闭线程
                Thread.Sleep(1);
                this.m_thread.Abort();

                this.m_thread = null;
            }
        }


        /// <summary>
        /// Each accessor below re-invokes itself through Control.Invoke using the delegate type
        /// that matches its signature.
        /// </summary>
        private delegate void SetTextCallback(string text);

        private delegate void DlgShowDordelixForm();

        private delegate void SetIsShowWaitingMaskCallback(bool isShow);
        
        private delegate void SetWaitLabCallback(string text);

        private delegate string GetTextCallback();

        private delegate string GetWaitLabCallback();

        

        // 核心处理方法
        private void formUpdate(float dt)
        {

            // Called only from the background loop. Once the accumulated time passes 0.5 s it is
            // reset to zero rather than reduced, so any excess is dropped and ticks come slightly
            // more than half a second apart.
            this.m_accumPerSomeSecond += dt;
            if (this.m_accumPerSomeSecond > 0.5f)
            {
                this.m_accumPerSomeSecond = 0.0f;

                // While animating, each tick appends a dot to both the title and the wait label.
                // Every read and write goes through Invoke, so one tick makes four blocking round
                // trips to the UI thread.
                if (this.m_isTitleAnimation)
                {

                    // 设置窗体中Label显示的内容
                    string titleText = getFormTitleText();
                    setFormTitleText(titleText + ".");

                    string waitLabText = GetWaitLab();
                    SetWaitLab(waitLabText + ".");


                    this.m_pointCount++;
                    // The counter runs from 1 to 7. On the seventh tick the dot is appended and
                    // then immediately replaced by the base texts, so at most six dots stay
                    // visible.
                    if (this.m_pointCount > 6)
                    {
                        this.m_pointCount = 0;
                        setFormTitleText("Dordelix");
                        SetWaitLab("正在初始化,請稍後");

                    }

                }
                else
                {
                    // After SetIsShowWaitingMask(false) stops the animation, this fixed title is
                    // written again on every tick.
                    setFormTitleText("Dordelix[1.0.21]");
                }

            }

        }


        #region SetText和Invoke
        /// <summary>
        /// 设置Text属性的文本内容
        /// </summary>
        /// <param name="text"></param>
        private void setFormTitleText(string text)
        {
            // 判断是不是调用主窗体自己的Label控件
            if (this.InvokeRequired)
            {
                // （1）查询由基础窗口句柄创建的控件。
                // 句柄是只能在创建控件所在的线程中访问的系统资源。
                // 如果试图从创建控件的线程以外的线程访问控件，
                // 可能会损坏该控件。
                // （2）如果在其中调用 IsHandleCreated 属性的线程不同于控件的基础窗口句柄，
                // 则这几个读取只读属性（Handle、InvokeRequired 和 IsHandleCreated）
                // 的成员将阻止线程并且没有时间限制。
                while (!this.IsHandleCreated)
                {
                    //
                    if (this.Disposing || this.IsDisposed) 
                    {
                        // If the form is being disposed, or has been disposed, before its handle
                        // exists, the method gives up without setting anything.
                        return;
                    }
                }


                // 激发委托
                SetTextCallback d = new SetTextCallback(setFormTitleText);
                // Invoke blocks this thread until the UI thread has run setFormTitleText again.
                // There InvokeRequired is false, so Text is set directly.
                this.Invoke(d, new object[] { text });


            }
            else
            {
                // 若就设置主窗体Label控件的Text属性
                // 调用主窗体的Label控件
                this.Text = text;
            }

        }

        /// <summary>
        /// Uses the same marshalling pattern as setFormTitleText but returns the form's Text. It
        /// returns an empty string if the form is disposed before its handle exists.
        /// </summary>
        private string getFormTitleText()
        {
            //
            string text = "";

            // 判断是不是调用主窗体自己的Label控件
            if (this.InvokeRequired)
            {
                // （1）查询由基础窗口句柄创建的控件。
                // 句柄是只能在创建控件所在的线程中访问的系统资源。
                // 如果试图从创建控件的线程以外的线程访问控件，
                // 可能会损坏该控件。
                // （2）如果在其中调用 IsHandleCreated 属性的线程不同于控件的基础窗口句柄，
                // 则这几个读取只读属性（Handle、InvokeRequired 和 IsHandleCreated）
                // 的成员将阻止线程并且没有时间限制。
                while (!this.IsHandleCreated)
                {
                    //
                    if (this.Disposing || this.IsDisposed)
                    {
                        return "";
                    }
                }


                // 激发委托
                GetTextCallback d = new GetTextCallback(getFormTitleText);
                // Invoke returns the UI-thread call's result as object, so it is cast back to
                // string.
                text = (string)this.Invoke(d, new object[] { });
                //
            }
            else
            {
                // 若就设置主窗体Label控件的Text属性
                // 调用主窗体的Label控件
                text = this.Text;
            }


            //
            return text;
        }


        /// <summary>
        /// 设置Label文本内容
        /// </summary>
        /// <param name="text"></param>
        private void SetWaitLab(string text)
        {
            // 判断是不是调用主窗体自己的Label控件
            if (this.InvokeRequired)
            {
                // （1）查询由基础窗口句柄创建的控件。
                // 句柄是只能在创建控件所在的线程中访问的系统资源。
                // 如果试图从创建控件的线程以外的线程访问控件，
                // 可能会损坏该控件。
                // （2）如果在其中调用 IsHandleCreated 属性的线程不同于控件的基础窗口句柄，
                // 则这几个读取只读属性（Handle、InvokeRequired 和 IsHandleCreated）
                // 的成员将阻止线程并且没有时间限制。
                while (!this.IsHandleCreated)
                {
                    //
                    if (this.Disposing || this.IsDisposed)
                    {
                        return;
                    }
                }


                // 激发委托
                SetWaitLabCallback d = new SetWaitLabCallback(SetWaitLab);
                // WaitLab is only ever written on the UI thread; other threads reach it through
                // this re-invocation.
                this.Invoke(d, new object[] { text });
            }
            else
            {

                // 若就设置主窗体Label控件的Text属性
                // 调用主窗体的Label控件
                WaitLab.Text = text;
            }
        }

        /// <summary>
        /// Reads WaitLab's text on the UI thread. It returns empty if the form is disposed before a
        /// handle exists.
        /// </summary>
        private string GetWaitLab()
        {
            //
            string text = "";

            // 判断是不是调用主窗体自己的Label控件
            if (this.InvokeRequired)
            {
                // （1）查询由基础窗口句柄创建的控件。
                // 句柄是只能在创建控件所在的线程中访问的系统资源。
                // 如果试图从创建控件的线程以外的线程访问控件，
                // 可能会损坏该控件。
                // （2）如果在其中调用 IsHandleCreated 属性的线程不同于控件的基础窗口句柄，
                // 则这几个读取只读属性（Handle、InvokeRequired 和 IsHandleCreated）
                // 的成员将阻止线程并且没有时间限制。
                while (!this.IsHandleCreated)
                {
                    //
                    if (this.Disposing || this.IsDisposed)
                    {
                        return "";
                    }
                }


                // 激发委托
                GetWaitLabCallback d = new GetWaitLabCallback(GetWaitLab);
                text = (string)this.Invoke(d, new object[] { });
                //
            }
            else
            {
                // 若就设置主窗体Label控件的Text属性
                // 调用主窗体的Label控件
                text = WaitLab.Text;
            }

            //
            return text;
        }
        #endregion SetText和Invoke


        /// <summary>
        /// Shows an OK/Cancel box on the UI thread and blocks the caller until the user answers.
        /// The form's handle must already exist for Invoke to work.
        /// </summary>
        public DialogResult CallThreadMessageBox(string text)
        {
            return (DialogResult)this.Invoke(new DlgCallThreadMessageBox(this.InternalMessageBox), new object[] { text });
        }

        /// <summary>
        /// The title differs from the one CloseMessageBoxAndRestartDordelix searches for, so the
        /// automatic restart never closes these boxes.
        /// </summary>
        private DialogResult InternalMessageBox(string text)
        {
            //设置消息框的标题为"提示信息"
            //消息框上有“确定”和“取消”按钮
            //消息框中有一个信息图标
            return MessageBox.Show(text, "提示信息", MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk);
        }

        // 
        public static bool IsInstallWebview2()
        {
            // Any exception from the runtime version query is swallowed and counted as not
            // installed. Only a non-empty version string returns true.
            string availableVersion = "";
            bool isInstall = false;
            try
            {
                availableVersion = CoreWebView2Environment.GetAvailableBrowserVersionString();
            }
            catch (Exception)
            {
            }

            if (availableVersion != "" && availableVersion != null)
            {
                isInstall = true;
            }

            //
            return isInstall;
        }

        /// <summary>
        /// async void: callers cannot await it, so the clearing completes after the call returns.
        /// If CoreWebView2 has not been created yet, only a warning is logged.
        /// </summary>
        private async void clearWebviewFillData()
        {
            if (this.webView21.CoreWebView2 != null)
            {
                await this.webView21.CoreWebView2.Profile.ClearBrowsingDataAsync();

            }
            else
            {
                CsUtility_ns.ConsoleLog.LogWarning("clearWebviewFillData() -- failed, this.webView21.CoreWebView2 == null");
            }

        }


        // 该方法进行初始化操作
        // start
        async private void Dordelix_Load(object sender, EventArgs e)
        {
            //
            m_isTitleAnimation = true;
            // Animation is switched on before the thread starts, so the first half-second tick
            // already animates the title and wait label.
            this.StartThread();


            // init
            if (m_dlgInnerPreInitExecute != null)
            {
                m_dlgInnerPreInitExecute();
            }


            // init web view
            string dordelixTempDir = Program.sm_dordelixTempDir;

            // The temp directory serves both as the WebView2 user data folder and as the
            // --user-data-dir argument. The browser profile and the saved web-UI version file
            // therefore live in the same directory.
            CoreWebView2Environment webviewEnv = null;

            // 参见 Chromium 命令行参数
            CoreWebView2EnvironmentOptions option = new CoreWebView2EnvironmentOptions("--user-data-dir=" + dordelixTempDir);
            /*
                "--user-data-dir=...":指定浏览器环境的缓存数据存放地址, 
             */

            webviewEnv = await CoreWebView2Environment.CreateAsync(null, dordelixTempDir, option);
            /*
             参数1: Specify the path to a runtime if necessary. 
             */


            await this.webView21.EnsureCoreWebView2Async(webviewEnv);

            // 初始化点击右键菜单状态
            this.webView21.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;

            //
            this.webView21.NavigationCompleted += webView_NavigationCompleted;
            // Handlers are attached after EnsureCoreWebView2Async and before Source is set at the
            // end of this method, so they observe the first navigation.
            this.webView21.ContentLoading += webView_ContentLoading;


            // 
            if (m_dlgInnerInitExecute != null)
            {
                m_dlgInnerInitExecute();
            }



            // check reload main webpage
            bool isNeedReload = true;

            // Local copy of the last version response, stored in the encoded form in which it was
            // received.
            string webUiVerFilePath = Program.sm_dordelixTempDir + "\\" + "webui_version";

            Dictionary<string, string> reqHeaders = new Dictionary<string, string>();
            HttpHelperRes webVerInfoReq = new HttpHelperRes();
            // Up to three attempts, 100 ms apart. The blocking request runs on a pool thread
            // through Task.Run, so the UI thread keeps processing messages while it waits.
            for (int retryTimes = 0; retryTimes < 3; retryTimes++)
            {
                webVerInfoReq = await System.Threading.Tasks.Task.Run(() => CsUtility_ns.HttpHelper.SyncHttpRequest("GET",
                Program.cm_webuiVersionFileUrl, reqHeaders, "", 5000));

                if (webVerInfoReq.m_isReqOk)
                {
                    break;
                }

                await System.Threading.Tasks.Task.Delay(100);
            }

            // onlineVerInfo stays null after a request failure, a decode failure or a JSON
            // mismatch; all three lead to the same prompt.
            WebUiVersionInfo_st onlineVerInfo = null;
            if (webVerInfoReq.m_isReqOk)
            {
                byte[] onlineVerData = ShBase64.InternalDecode(webVerInfoReq.m_resBs);
                // The response body goes through ShBase64.InternalDecode, is read as UTF-8 and is
                // mapped onto WebUiVersionInfo_st. JsonStrToObj logs any mapping failure.
                if (!CsUtility_ns.LitJsonHelper.JsonStrToObj<WebUiVersionInfo_st>(System.Text.Encoding.UTF8.GetString(onlineVerData), ref onlineVerInfo, true))
                {
                    onlineVerInfo = null;
                }
            }

            if (onlineVerInfo == null)
            {
                // checked failed
                if (MessageBox.Show("界面版本檢查失敗 \n\n請檢查您的網路情況 \n\n是否再次嘗試使用最新界面版本? \n\n點擊[確定]重啓(Dordelix), 點擊[取消]繼續使用當前界面版本", "Dordelix--提示:", MessageBoxButtons.OKCancel) == DialogResult.OK)
                {
                    // OK exits through DordelixExit_Click and relaunches the application. The
                    // return skips the rest of Load on the torn-down form.
                    Dordelix.sm_instance.DordelixExit_Click(null, null);
                    Application.Restart();
                    return;

                }
                else
                {
                    // Cancel keeps the current web UI. Browsing data is not cleared and the local
                    // version file is not touched.
                    isNeedReload = false;
                }

            }
            else
            {
                //
                WebUiVersionInfo_st localVerInfo = null;

                // The local file is read only when the online version is valid. A missing,
                // unreadable or unparsable file leaves localVerInfo null.
                if (FileIo.FileIsExist(webUiVerFilePath))
                {
                    byte[] verFileData = null;
                    if (FileIo.LoadFileToBs(webUiVerFilePath, ref verFileData))
                    {
                        verFileData = ShBase64.InternalDecode(verFileData);
                        if (!CsUtility_ns.LitJsonHelper.JsonStrToObj<WebUiVersionInfo_st>(System.Text.Encoding.UTF8.GetString(verFileData), ref localVerInfo, true))
                        {
                            localVerInfo = null;
                        }
                    }
                }

                // With no usable local version, the online response is saved here and isNeedReload
                // stays true. The file is then written again in the reload step below, and
                // browsing data is cleared.
                if (localVerInfo == null)
                {
                    // save version file 
                    if (webVerInfoReq.m_isReqOk)
                    {
                        if (FileIo.FileIsExist(webUiVerFilePath))
                        {
                            FileIo.DeleteFile(webUiVerFilePath);
                        }

                        if (!FileIo.SaveFile_bs(webUiVerFilePath, webVerInfoReq.m_resBs))
                        {
                            CsUtility_ns.ConsoleLog.LogWarning("save webui version file to loacl failed");
                        }
                    }
                }
                else
                {
                    // Reload is skipped only when the two version values compare equal with ==.
                    // Any other value, older or newer, forces a reload.
                    if (localVerInfo.m_webui_version == onlineVerInfo.m_webui_version)
                    {
                        isNeedReload = false;
                    }
                }

            }


            //
            if (isNeedReload)
            {
                // Reaching this point means the versions differed or no local version was usable.
                // The online bytes replace the local file so the next launch compares against
                // them, and then the WebView2 browsing data is cleared.
                if (webVerInfoReq.m_isReqOk)
                {
                    // save version file 
                    if (FileIo.FileIsExist(webUiVerFilePath))
                    {
                        FileIo.DeleteFile(webUiVerFilePath);
                    }

                    if (!FileIo.SaveFile_bs(webUiVerFilePath, webVerInfoReq.m_resBs))
                    {
                        CsUtility_ns.ConsoleLog.LogWarning("save webui version file to loacl failed");
                    }
                }

                //
                this.clearWebviewFillData();
            }
            

            // 
            try
            {
                // Example: with ports 8001 and 8002,
                // "?fixedSerListenPort=8001&webUiSerListenPort=8002" is appended to
                // cm_mainPageUrl. Setting Source starts the navigation that the two handlers and
                // the watchdog watch.
                string url = Program.cm_mainPageUrl
                    + "?fixedSerListenPort=" + Program.sm_fixedSerListenPort.ToString()
                    + "&webUiSerListenPort=" + Program.sm_webUiSerListenPort.ToString();
                this.webView21.Source = new Uri(url);
            }
            catch (Exception exp)
            {

                // If the URL cannot be parsed, nothing navigates and the failure is only logged.
                // The watchdog then raises the load-failure prompt once 20 s have accumulated.
                CsUtility_ns.ConsoleLog.LogWarning("this.webView21 open page by url failed, exp: " + exp.Message);

            }

            //
            this.showBalloonTip("Mugen在托盤中");

        }

        ///
        private void Dordelix_FormClosing(object sender, FormClosingEventArgs e)
        {
            /*
             close button  -->  FormClosing、Form1_FormClosed 、Dordelix_Closed
             显示器顶部有一个X号，click --> OnClosing
             CloseReason 属性来获取一个值，以便了解应用程序关闭的原因

             Form.Close 方法 -->    FormClosing---Form1_FormClosed---Dordelix_Closed
             直接关闭 form（this.close()）

             Application.Exit 方法强制退出 应用程序。 -->    FormClosing--- Dordelix_Closed
             关闭所有打开进程，如杀死程序资源管理器。
             在关闭前被触发 , 将无法从OnClosed事件中取消退出动作
             event of the FormClosed event handler does not occur

             使用 Environment.Exit? -->  Dordelix_Closed
             FormClosing 不起作用 does not occur
             退出前清理工作，如释放关键数
             性质类似于 C++ 的 exit(0)
             */
            try
            {
                //
                e.Cancel = e.CloseReason != CloseReason.WindowsShutDown; // 关机或注销时不阻止关闭


                // Every close except a Windows shutdown is cancelled and the form is only hidden,
                // so the tray icon is the way back to it.
                this.Visible = false;
            }
            catch (Exception exp)
            {
                MessageBox.Show(exp.Message, "Dordelix--提示:");
            }

        }

        ///
        private void Dordelix_FormClosed(object sender, FormClosedEventArgs e)
        {
        }

        /// <summary>
        /// Stops the background loop. DordelixExit_Click also calls it directly with null
        /// arguments.
        /// </summary>
        private void Dordelix_Closed(object sender, EventArgs e)
        {
            //
            this.StopThread();

        }

        /// <summary>
        /// An error page first marks the failure as reported so the watchdog stays quiet. It then
        /// clears browsing data, arms the 10-second countdown on the background thread and blocks
        /// on a modal prompt. If no choice is made in time, CloseMessageBoxAndRestartDordelix
        /// closes the prompt by its title and restarts.
        /// </summary>
        private void webView_ContentLoading(object sender, CoreWebView2ContentLoadingEventArgs ea)
        {
            /*
             on_ContentLoading:
             当所请求的内容开始载入时会发生此事件，同时是触发on_SourceChanged事件之后发生得最早的事件。
             */

            if (ea.IsErrorPage)
            {
                // page load failed
                m_isAlreadyNotifyWebviewOpenFail = true;

                // clear data
                this.clearWebviewFillData();


                CsUtility_ns.ConsoleLog.LogWarning("load main web page fail at loading");


                //
                m_isStartAutoRestartDordelix = true;
                // OK restarts and Cancel exits; both paths tear the form down through
                // DordelixExit_Click.
                if (MessageBox.Show("頁面載入失敗,請檢查您的網絡接入情況...\n\n點擊[確定]重啓(Dordelix), 點擊[取消]退出\n\n(如果10秒内不做任何選擇 Dordelix 將自動重啓)", "Dordelix--提示:", MessageBoxButtons.OKCancel) == DialogResult.OK)
                {
                    Dordelix.sm_instance.DordelixExit_Click(null, null);
                    Application.Restart();
                    return;

                }
                else
                {
                    this.DordelixExit_Click(null, null);
                    return;
                }

            }

        }

        /// <summary>
        /// Success marks the page as open, which stops the watchdog, then shows the WebView2
        /// control and starts VersionUpdateMng's check. Failure takes the same prompt-and-countdown
        /// path as webView_ContentLoading.
        /// </summary>
        private void webView_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs ea)
        {
            if (ea.IsSuccess)
            {
                // page load success
                CsUtility_ns.ConsoleLog.Log("load main web page successed !!!");
                this.m_webviewIsOpenSuccess = true;
            }
            else
            {
                // page load failed
                m_isAlreadyNotifyWebviewOpenFail = true;

                // clear data
                this.clearWebviewFillData();


                CsUtility_ns.ConsoleLog.LogWarning("load main web page fail, err: " + ea.WebErrorStatus.ToString());

                //
                m_isStartAutoRestartDordelix = true;
                if (MessageBox.Show("頁面載入失敗,請檢查您的網絡接入情況...\n\n點擊[確定]重啓(Dordelix), 點擊[取消]退出\n\n(如果10秒内不做任何選擇 Dordelix 將自動重啓)", "Dordelix--提示:", MessageBoxButtons.OKCancel) == DialogResult.OK)
                {
                    Dordelix.sm_instance.DordelixExit_Click(null, null);
                    Application.Restart();
                    return;
                }
                else
                {
                    this.DordelixExit_Click(null, null);
                    return;
                }
            }


            //
            try
            {
                this.webView21.Show();
            }
            catch (Exception exp)
            {
                CsUtility_ns.ConsoleLog.LogWarning("webview21.Show() -- failed, exp: " + exp.Message);
            }

            // check and update -- online version
            VersionUpdateMng.GetInstance().startCheckAndUpdate();

        }

        /// <summary>
        /// Marshals to the UI thread in the same way as the text setters. Hiding the mask also ends
        /// the title animation and resets the title, wait label and dot counter. After that,
        /// formUpdate keeps writing its fixed title.
        /// </summary>
        public void SetIsShowWaitingMask(bool isShow)
        {
            // 判断是不是调用主窗体自己的Label控件
            if (this.InvokeRequired)
            {
                // （1）查询由基础窗口句柄创建的控件。
                // 句柄是只能在创建控件所在的线程中访问的系统资源。
                // 如果试图从创建控件的线程以外的线程访问控件，
                // 可能会损坏该控件。
                // （2）如果在其中调用 IsHandleCreated 属性的线程不同于控件的基础窗口句柄，
                // 则这几个读取只读属性（Handle、InvokeRequired 和 IsHandleCreated）
                // 的成员将阻止线程并且没有时间限制。
                while (!this.IsHandleCreated)
                {
                    //
                    if (this.Disposing || this.IsDisposed)
                    {
                        return;
                    }
                }


                // 激发委托
                SetIsShowWaitingMaskCallback d = new SetIsShowWaitingMaskCallback(SetIsShowWaitingMask);
                this.Invoke(d, new object[] { isShow });
                //
            }
            else
            {
                if (isShow)
                {
                    this.MaskPanel.Show();
                    this.WaitLab.Show();
                }
                else
                {
                    this.MaskPanel.Hide();
                    this.WaitLab.Hide();

                    //
                    m_isTitleAnimation = false;
                    setFormTitleText("Dordelix");
                    SetWaitLab("正在初始化,請稍後");
                    this.m_pointCount = 0;
                }


            }

        }

        /// <summary>
        /// Can be called from any thread: the restart is queued on m_mainTimeTaskSet and carried
        /// out by the next MainTimer_Tick. It uses the normal queue, so no problem marker file is
        /// written.
        /// </summary>
        public void appRestart()
        {
            this.appendMainTimeTask_Normal(
                new TaskSet.TaskAndFunc(this.appRestart_tackFunc, null)
                );
        }

        /// <summary>
        /// Tears the form down first, then relaunches the executable.
        /// </summary>
        private void appRestart_tackFunc(object param)
        {
            Dordelix.sm_instance.DordelixExit_Click(null, null);
            //
            Application.Restart();
        }

        private void DordelixContext_MouseDoubleClick(object sender, MouseEventArgs e)
        {

        }

        /// <summary>
        /// Restores a minimized window, activates it and shows it with a taskbar entry. Setting
        /// TopMost on and then off brings it in front of other windows without leaving it always on
        /// top.
        /// </summary>
        private void ShowDordelixForm()
        {
            try
            {
                //
                if (this.WindowState == FormWindowState.Minimized)
                {
                    this.WindowState = FormWindowState.Normal;
                }
                this.Activate();


                this.Visible = true;
                this.ShowInTaskbar = true;


                this.TopMost = true;
                this.TopMost = false;
            }
            catch (Exception exp)
            {
                MessageBox.Show(exp.Message, "Dordelix--提示:");
            }
            
        }

        /// <summary>
        /// Cross-thread version of ShowDordelixForm. It re-invokes itself on the UI thread and then
        /// returns, so the body below runs only once, on that thread.
        /// </summary>
        public void ShowDordelixForm_OtherThreadCall()
        {
            if (this.InvokeRequired)
            {

                // （1）查询由基础窗口句柄创建的控件。
                // 句柄是只能在创建控件所在的线程中访问的系统资源。
                // 如果试图从创建控件的线程以外的线程访问控件，
                // 可能会损坏该控件。
                // （2）如果在其中调用 IsHandleCreated 属性的线程不同于控件的基础窗口句柄，
                // 则这几个读取只读属性（Handle、InvokeRequired 和 IsHandleCreated）
                // 的成员将阻止线程并且没有时间限制。
                while (!this.IsHandleCreated)
                {
                    //
                    if (this.Disposing || this.IsDisposed)
                    {
                        return;
                    }
                }


                // 激发委托
                DlgShowDordelixForm d = new DlgShowDordelixForm(this.ShowDordelixForm_OtherThreadCall);
                this.Invoke(d, new object[] { });

                // 返回
                return;

            }


            try
            {

                //
                if (this.WindowState == FormWindowState.Minimized)
                {
                    this.WindowState = FormWindowState.Normal;
                }
                this.Activate();
                //
                this.Visible = true;
                this.ShowInTaskbar = true;

                this.TopMost = true;
                this.TopMost = false;
            }
            catch (Exception exp)
            {
                MessageBox.Show(exp.Message, "Dordelix--提示:");
            }

        }

        /// <summary>
        /// Only a left click restores the form.
        /// </summary>
        private void DordelixContext_Click(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                ShowDordelixForm();
            }
        }


        private void ContextMenu_Opening(object sender, CancelEventArgs e)
        {

        }

        /// <summary>
        /// Brings the window up, then sends a ContextMenuSettingsRes to the web page through
        /// VersionUpdateMng. A send failure is only logged.
        /// </summary>
        private void DordelixSettings_Click(object sender, EventArgs e)
        {
            //
            this.ShowDordelixForm();

            //
            ContextMenuSettingsRes res = new ContextMenuSettingsRes();

            if (!VersionUpdateMng.GetInstance().sendMsgToWeb_Fixed<ContextMenuSettingsRes>(res))
            {
                CsUtility_ns.ConsoleLog.LogWarning("send [ContextMenuSettingsRes] failed");
            }
        }

        /// <summary>
        /// Teardown used by every exit and restart path. It notifies the web page with
        /// ContextMenuCloseRes, blocks for 666 ms, stops the background thread, removes the tray
        /// icon, and then disposes and closes the form. A failed notification is only logged and
        /// does not stop the teardown.
        /// </summary>
        public void DordelixExit_Click(object sender, EventArgs e)
        {
            // 关闭   mugenui

            // 向前端发送通知
            ContextMenuCloseRes res = new ContextMenuCloseRes();
            if (!VersionUpdateMng.GetInstance().sendMsgToWeb_Fixed<ContextMenuCloseRes>(res))
            {
                CsUtility_ns.ConsoleLog.Log("send [ContextMenuCloseRes] failed");
            }


            System.Threading.Thread.Sleep(666);


            //===== dordelix app close
            Dordelix_Closed(null, null);

            // Disposing the NotifyIcon removes it from the notification area.
            this.DordelixNotifyIcon.Dispose();
            this.Dispose();
            this.Close();

        }



        /// <summary>
        /// Runs every queued task first, then advances the page-load watchdog by the real time
        /// since the previous tick.
        /// </summary>
        private void MainTimer_Tick(object sender, EventArgs e)
        {
            // mainTimeTask 
            this.m_mainTimeTaskSet.taskProcess(true);

            //
            m_webviewTimer.captureTime();
            // The first tick measures from the form's construction, because m_webviewTimer's
            // stopwatch starts at field initialisation.
            float dt = (float)m_webviewTimer.getIntervalTime();


            // Example: if ticks arrive every 0.1 s and no load result comes, the watchdog fires on
            // about the 200th tick. A success or an earlier failure report stops it permanently,
            // because neither flag is ever reset.
            if (!m_webviewIsOpenSuccess && !m_isAlreadyNotifyWebviewOpenFail)
            {
                this.m_stillOpenWebViewSuccessTime += dt;
                if (this.m_stillOpenWebViewSuccessTime >= cm_mustOpenWebViewTime)
                {
                    // alreay do checked

                    m_isAlreadyNotifyWebviewOpenFail = true;


                    // clear data
                    this.clearWebviewFillData();
                    

                    //
                    m_isStartAutoRestartDordelix = true;

                    // The prompt is not shown here. It is queued as a task through the problem
                    // path, so it runs at the start of the next tick, and DordelixFormMessageBox
                    // handles the choice.
                    DordelixFormMessageBoxAttrib pub = new DordelixFormMessageBoxAttrib();
                    pub.m_titleStr = "Dordelix--提示:";
                    pub.m_contentStr = "頁面載入失敗,請檢查您的網絡接入情況...\n\n點擊[確定]重啓(Dordelix)\n\n(如果10秒内不做任何選擇 Dordelix 將自動重啓)";
                    Dordelix.sm_instance.appendMainTimeTask_AtProblem(
                        new TaskSet.TaskAndFunc(
                            DordelixFormMessageBox.TaskFunc_MsgBox_RestartOrExit, pub
                        )
                    );


                }
            }
        }

        /// <summary>
        /// 有出现一些 Dordelix 打开进程和 webview 打开进程之间资源冲突的情况
        /// 增加在上次启动Mugen 进程出现阻塞问题则该次启动加载以前的webview缓存和状态，如以前登陆的状态，退出问题
        /// </summary>
        /// <param name="tf"></param>
        public void appendMainTimeTask_AtProblem(TaskSet.TaskAndFunc tf)
        {
            //
            this.m_mainTimeTaskSet.appendTask(tf);

            //
            string dordelixProblemFile = Program.sm_dordelixTempDir + "\\problem_restart";
            // Queues the task like appendMainTimeTask_Normal does. It then rewrites the
            // problem_restart marker in the temp directory, deleting any earlier copy first.
            if (FileIo.FileIsExist(dordelixProblemFile))
            {
                FileIo.DeleteFile(dordelixProblemFile);
            }
            FileIo.SaveFile_str(dordelixProblemFile, "last launch occur problem, so need clear some files");
        }

        /// <summary>
        /// 只有整个mugen不出现任何问题的情况下才会触发task任务
        /// 否者在mugen每次启动时都会不管以往资源如webview缓存文件和状态等都会清理干净
        /// </summary>
        /// <param name="tf"></param>
        public void appendMainTimeTask_Normal(TaskSet.TaskAndFunc tf)
        {
            this.m_mainTimeTaskSet.appendTask(tf);
        }

        /// <summary>
        /// Makes the tray icon visible and asks for a balloon with 5000 ms as its display time.
        /// </summary>
        public void showBalloonTip(string tipsStr)
        {
            DordelixNotifyIcon.Visible = true;
            DordelixNotifyIcon.ShowBalloonTip(5000, "Mugen提示:", tipsStr, ToolTipIcon.Info);
        }


        /// <summary>
        /// Runs on the background loop only after a failure has armed it. Example: with dt near
        /// 0.01 s, about 1000 passes go by before m_waitTime exceeds 10. The counter then resets to
        /// 0 and the UI thread is asked to close the prompt and restart. If no matching prompt
        /// exists, nothing happens and the count starts again, so the check repeats every 10 s.
        /// </summary>
        private void autoTimingRestartTaskFunc(float dt)
        {
            this.m_waitTime += dt;
            if (this.m_waitTime > 10)
            {
                this.m_waitTime = 0;

                CsUtility_ns.ConsoleLog.Log("start restart task ...");


                // 运行操作，需要在主界面线程中进行
                if (this.InvokeRequired)
                {
                    // Invoke blocks this thread until the UI thread runs the lambda. A modal
                    // MessageBox runs its own message loop, so the call is handled even while the
                    // failure prompt waits for input.
                    this.Invoke(new Action(() =>
                    {
                        CloseMessageBoxAndRestartDordelix();
                        return;
                    }));
                }
                else
                {
                    CloseMessageBoxAndRestartDordelix();
                }

            }

        }


        /// <summary>
        /// 关闭msgBox并重启Mugen
        /// </summary>
        static public void CloseMessageBoxAndRestartDordelix()
        {
            // Searches by exact window title, which matches the failure prompts in this form. The
            // restart happens only when such a window is found.
            IntPtr mboxPtr = FindWindow(null, "Dordelix--提示:");
            if (mboxPtr != IntPtr.Zero)
            {
                // SendMessage returns after the box has handled WM_CLOSE, so the prompt is gone
                // before the teardown starts.
                Dordelix.SendMessage(mboxPtr, Dordelix.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);

                // 关闭窗体
                Dordelix.sm_instance.DordelixExit_Click(null, null);

                // 重启mugen
                Application.Restart();
            }

        }

    }
}
