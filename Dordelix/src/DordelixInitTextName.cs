/*
 * A startup form whose waiting label grows trailing dots, driven by a background thread. Load
 * starts the thread and enables the animation. The thread loop reads the interval from m_Timer and
 * feeds it to formUpdate about every 10 ms. formUpdate adds one dot per half unit of that interval
 * through the cross-thread text helpers. Closing by the user is cancelled and the form is hidden
 * instead. Closed turns the animation off and waits for the thread to end.
 */
using System;
using System.Windows.Forms;
using CsUtility_ns;
using System.Threading;
namespace Dordelix
{
    public partial class DordelixInitTextName : Form
    {
        public DordelixInitTextName()
        {
            // Only the first constructed form is stored in sm_instance; later instances still
            // initialize but show a warning box.
            if (sm_instance == null)
            {
                //单例
                sm_instance = this;
            }
            else
            {
                //实例已经存在
                System.Windows.Forms.MessageBox.Show("DordelixInitTextName form instance more", "Megun--提示:");
            }
            InitializeComponent();
        }

        private void StartThread()
        {
            //开启线程
            m_thread = new Thread(CallbackThreadMethod);
            m_thread.Name = "DordelixInitTextName_form_thread";
            m_thread.IsBackground = true;//设置后台线程，窗体关闭后此线程也会自动关闭在这里就不用在手动关闭了
            // The callback is static, so the form itself is passed as the thread parameter and
            // cast back inside.
            m_thread.Start(this);
        }

        private static void CallbackThreadMethod(object param)
        {
            DordelixInitTextName thisClass = (DordelixInitTextName)param;
            // The loop ends only once StopThread clears m_isContinueThread; the flag is checked
            // once per pass.
            while (thisClass.m_isContinueThread)
            {
                //截取间隔时间
                thisClass.m_Timer.captureTime();
                float dt = (float)thisClass.m_Timer.getIntervalTime();
                //窗体刷新
                thisClass.formUpdate(dt);
                //线程休眠10毫秒
                Thread.Sleep(10);
            }
        }

        public void StopThread()
        {
            if (m_thread != null)
            {
                m_isContinueThread = false;

                // Polls until the worker finishes its current pass, so no formUpdate call is still
                // running when m_thread is cleared.
                while (m_thread.IsAlive)//防止与刷新数据冲突，等线程彻底关闭后才能继续后面操作，有种阻塞的意思但不会阻塞UI线程
                {
                    //休眠1毫秒，让出CPU时间片，之后再查询m_thread线程是否已结束
                    Thread.Sleep(1);
                }
                m_thread = null;
            }
        }

        //跨线程UI控件操作-设置文字
        private delegate void SetTextCallback(string text);
        private void setWaitLabText(string text)
        {
            //InvokeRequired指示调用此方法的线程是否为最初创建控件的线程,即是否为控件线程
            if (WiatLab.InvokeRequired)
            {
                //判定控件句柄是否存在，确保控件以创建
                while (!WiatLab.IsHandleCreated)
                {
                    //解决窗体关闭事，在Invoke操作前会等待句柄的发送而导致数据竞争
                    if (WiatLab.Disposing || WiatLab.IsDisposed)
                    {
                        return;
                    }
                }
                //Invoke方法跨线程处理
                SetTextCallback d = new SetTextCallback(setWaitLabText);
                // Invoke runs this same method on the label's thread, where InvokeRequired is
                // false and the else branch sets Text.
                WiatLab.Invoke(d, new object[] { text });
            }
            else
            {
                WiatLab.Text = text;
            }
        }

        //跨线程UI控件操作-获得文字
        private delegate string GetTextCallback();
        private string getWaitLabText()
        {
            string text = "";
            //InvokeRequired指示调用此方法的线程是否为最初创建控件的线程,即是否为控件线程
            if (WiatLab.InvokeRequired)
            {
                //判定控件句柄是否存在，确保控件以创建
                while (!WiatLab.IsHandleCreated)
                {
                    //解决窗体关闭事，在Invoke操作前会等待句柄的发送而导致数据竞争
                    if (WiatLab.Disposing || WiatLab.IsDisposed)
                    {
                        return "";
                    }
                }
                //Invoke方法跨线程处理
                GetTextCallback d = new GetTextCallback(getWaitLabText);
                // Invoke blocks until the UI thread returns the text, which is then cast back to
                // string.
                text = (string)WiatLab.Invoke(d, null);
            }
            else
            {
                text = WiatLab.Text;
            }
            return text;
        }

        //form加载事件
        private void DordelixInitTextName_Load(object sender, EventArgs e)
        {
            StartThread();
            m_isWaitLabAnimation = true;
        }

        //form关闭事件
        private void DordelixInitTextName_Closed(object sender, EventArgs e)
        {
            m_isWaitLabAnimation = false;
            StopThread();
        }

        //窗体刷新
        private void formUpdate(float dt)
        {
            //累计时间
            m_accumPerSomeSecond += dt;
            // Resetting to zero discards any excess over 0.5 rather than carrying it into the next
            // period.
            if (m_accumPerSomeSecond > 0.5f)
            {
                m_accumPerSomeSecond = 0;
                if (m_isWaitLabAnimation)
                {
                    //Wait标签动画
                    string text = getWaitLabText();
                    setWaitLabText(text + ".");
                    m_pointCount += 1;
                    // The designer text starts with six dots. Six ticks take it to twelve, and the
                    // seventh appends a dot then resets to no dots. Later cycles run from zero to
                    // six dots.
                    if (m_pointCount > 6)
                    {
                        m_pointCount = 0;
                        setWaitLabText("正在初始化,请稍后");
                    }
                }
            }

        }
        //窗体关闭事件
        private void DordelixInitTextName_FormClosing(object sender, FormClosingEventArgs e)
        {
            //关闭取消并讲窗口隐藏起来
            this.Hide();
            // Cancelling keeps the form and its thread alive; the form is only hidden.
            e.Cancel = true;
        }
    }
}
