/*
 * Closes a window by its title after a delay, using a separate thread so the caller does not
 * block. The thread sleeps waitMs, finds a top-level window whose title matches windowName, and if
 * one exists sends it WM_CLOSE and sets sm_isWaitAtTime. Each call resets the flag to false first,
 * so callers can poll it.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace CsUtility_ns
{
    public static class AutoTimingCloseMsgBoxAndExecuteTask
    {
        //要发送的消息
        private const uint WM_CLOSE = (0x10);
        public delegate void DlgTaskFunc(object param);
        [DllImport("user32.dll", EntryPoint = "FindWindow", SetLastError = true)]   //对FindWindow 进行声明  
        private static extern System.IntPtr FindWindow(string lpClassName, string lpWindowName);
        //定义 SendMessage 指定将消息发送到一个或多个窗口，此函数为同步函数
        [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Auto)]
        private static extern System.IntPtr SendMessage(System.IntPtr hWnd, uint Msg, System.IntPtr wParam, System.IntPtr lParam);
        /// <summary>
        /// Shared by all calls; the worker thread writes it without locking.
        /// </summary>
        public static bool sm_isWaitAtTime = false;
        public static void TimingCloseMsgBoxByWindowNameWithRestartDordelix(string windowName, int waitMs)
        {
            sm_isWaitAtTime = false;
            Thread thread = new Thread(delegate ()
            {
                Thread.Sleep(waitMs);
                System.IntPtr ptr = FindWindow(null, windowName);
                if (ptr != IntPtr.Zero)
                {
                    sm_isWaitAtTime = true;
                    SendMessage(ptr, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                }
                return;
            });
            thread.Start();
        }
    }
}
