/*
 * Writes timestamped, colour-coded log lines to the console and can also queue them for a daily
 * log file and a remote collector. Every Log, LogWarning and LogError call goes through
 * ConsoleWriteWithColor under one lock. That method prints at once and appends tasks to two
 * TaskSet queues. UpdateLogToLogFile drains the file queue; it writes the lines, rolls the file
 * when the date changes and deletes old files. A background thread started by
 * SetLogGatherServerUrl drains the server queue and posts warnings and errors as JSON through
 * AsyncHttpHelper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.IO;
using System.Runtime.InteropServices;



namespace CsUtility_ns
{
    public static class ConsoleLog
    {
        public enum LogLevel
        {
            // 按严重性递增排序。
            e_normal, e_warning, e_error
        }

        public class LogRecord
        {
            public Int64 m_logCount = 0;
        }
        /// <summary>
        /// Report posted as JSON to the collector. Only the identity fields and m_problemcontent
        /// are filled here; the rest stay empty unless the caller passes a filled object.
        /// </summary>
        public class PLogSt
        {
            public string m_gamename = "";
            public string m_username = "";
            public string m_datetime = "";
            public string m_deviceid = "";
            public string m_problemlevel = "";
            public string m_problemcontent = "";
            public string m_problemtrace = "";
        }

        


        /// <summary>
        /// The compiler fills the caller attributes; normal-level lines do not print the trace, but
        /// warnings and errors do.
        /// </summary>
        public static void Log(string logstr, PLogSt plog = null, [System.Runtime.CompilerServices.CallerMemberName] string MemberName = "", [System.Runtime.CompilerServices.CallerFilePath] string FilePath = "", [System.Runtime.CompilerServices.CallerLineNumber] int LineNumber = 0)
        {
            ConsoleWriteWithColor(logstr, false, LogLevel.e_normal, plog, MemberName, FilePath, LineNumber);
        }
        public static void LogWarning(string logstr, PLogSt plog = null, [System.Runtime.CompilerServices.CallerMemberName] string MemberName = "", [System.Runtime.CompilerServices.CallerFilePath] string FilePath = "", [System.Runtime.CompilerServices.CallerLineNumber] int LineNumber = 0)
        {
            ConsoleWriteWithColor("[warning] " + logstr, true, LogLevel.e_warning, plog, MemberName, FilePath, LineNumber);
        }
        public static void LogError(string logstr, PLogSt plog = null, [System.Runtime.CompilerServices.CallerMemberName] string MemberName = "", [System.Runtime.CompilerServices.CallerFilePath] string FilePath = "", [System.Runtime.CompilerServices.CallerLineNumber] int LineNumber = 0)
        {
            ConsoleWriteWithColor("[error] " + logstr, true, LogLevel.e_error, plog, MemberName, FilePath, LineNumber);
        }
        /// <summary>
        /// Each call starts a new background thread. If this is called again without
        /// CloseGatherToServerThread, the earlier thread keeps running, and both drain the same
        /// queue.
        /// </summary>
        public static void SetLogGatherServerUrl(string url)
        {
            sm_logSendUrl = url;
            sm_isContinueThread = true;
            sm_thread = new Thread(new ThreadStart(CallbackThreadMethod));
            sm_thread.Name = "LogGatherToServerThread";
            sm_thread.IsBackground = true;
            sm_thread.Start();
        }
        /// <summary>
        /// This blocks until the sender thread ends, which takes up to one loop pass of about 10 ms
        /// plus any send in progress. A later SetLogGatherServerUrl sets the flag again and starts
        /// a new thread.
        /// </summary>
        public static void CloseGatherToServerThread()
        {
            if (sm_thread != null)
            {
                sm_isContinueThread = false;
                while (sm_thread.IsAlive)
                {
                    Thread.Sleep(1);
                }
                sm_thread = null;
            }
        }
        public static void SetGameName(string gameName)
        {
            sm_gameName = gameName;
        }
        public static void SetUserName(string userName)
        {
            sm_userName = userName;
        }
        public static void SetDeviceId(string deviceid)
        {
            sm_deviceid = deviceid;
        }
		
        [DllImport("kernel32.dll")] static extern bool SetConsoleTitle(string lpConsoleTitle);

        public static void SetConsoleWinTitle(string titleStr)
		{
			Console.Title=titleStr;
        }
        /// <summary>
        /// If a writer is already open, this only prints a message. The file is named base + "_" +
        /// local date + ".log", for example "logs/app_YYYY-MM-DD.log". It opens in append mode with
        /// FileShare.Read. If opening fails, the writer stays null and file logging is off.
        /// </summary>
        public static void SetLogFile(string logFileDirAndFileName, UInt32 logDayCount = 10)
        {
            if (sm_fileWriter == null)
            {
                try
                {
                    sm_logFileDirAndFileName = logFileDirAndFileName;
                    DateTime localcreateDt = DateTime.Now.ToLocalTime();
                    sm_lastDateStr = localcreateDt.ToString("yyyy-MM-dd");
                    sm_keepDayCount = logDayCount;
                    // Append mode means a restart on the same day continues that day's file
                    // instead of replacing it.
                    sm_fileWriter = new StreamWriter(new FileStream(sm_logFileDirAndFileName + "_" + localcreateDt.ToString("yyyy-MM-dd") + ".log", FileMode.Append, FileAccess.Write, FileShare.Read), Encoding.UTF8);
                }
                catch
                {
                    Console.WriteLine("sm_fileWriter create fail");
                }
            }
            else
            {
                Console.WriteLine("sm_fileWriter is already instance");
            }
        }
        /// <summary>
        /// After this, queued file lines are dropped until SetLogFile opens a writer again.
        /// </summary>
        public static void CloseLogFile()
        {
            if (sm_fileWriter != null)
            {
                sm_fileWriter.Close();
                sm_fileWriter.Dispose();
                sm_fileWriter = null;
            }
        }

        static StreamWriter sm_fileWriter = null;
        static string sm_logFileDirAndFileName = "";
        static string sm_lastDateStr = "";
        static UInt32 sm_keepDayCount = 10;
        static TaskSet sm_taskSet_toLocalFile = new TaskSet();
        static TaskSet sm_taskSet_toServer = new TaskSet();
        static LogRecord sm_logRecord = new LogRecord();
        static string sm_logSendUrl = "";
        static string sm_gameName = "";
        static string sm_userName = "";
        static string sm_deviceid = "";
        private static void ConsoleWriteWithColor(string logstr, bool isTrace, LogLevel logLevel, PLogSt plog, string MemberName = "", string FilePath = "", int LineNumber = 0)
        {
            // The lock on sm_logRecord keeps the colour change, the printed line and the queue
            // appends of one call from interleaving with another thread's call.
            lock (sm_logRecord)
            {
                DateTime nowdt = DateTime.Now.ToLocalTime();
                string timestr = "[" + nowdt.ToString("yyyy-MM-dd HH:mm:ss") + "] ";
                switch (logLevel)
                {
                    case LogLevel.e_normal:
                        {
                            Console.ForegroundColor = ConsoleColor.White;
                        }
                        break;
                    case LogLevel.e_warning:
                        {
                            Console.ForegroundColor = ConsoleColor.Yellow;
                        }
                        break;
                    case LogLevel.e_error:
                        {
                            Console.ForegroundColor = ConsoleColor.Red;
                        }
                        break;
                }
                string fullLogStr = timestr + logstr;
                if (isTrace)
                {
                    fullLogStr += "\n <code-file-trace> : method[" + MemberName + "]" + FilePath + "[" + LineNumber.ToString() + "]";
                }
                Console.WriteLine(fullLogStr);
                // Colour goes back to white after each line, so later plain Console output is not
                // tinted.
                Console.ForegroundColor = ConsoleColor.White;

                if (sm_fileWriter != null)
                {
                    TaskSet.TaskAndFunc taf_tolocalfile = new TaskSet.TaskAndFunc(AddLogTextToLocalLogFile_taskfunc, fullLogStr);
                    sm_taskSet_toLocalFile.appendTask(taf_tolocalfile);
                }
                // Only warnings and errors go to the server, and only after a URL has been set.
                if (sm_logSendUrl != "" && logLevel != LogLevel.e_normal)
                {
                    // A PLogSt from the caller is changed in place: m_problemcontent is
                    // overwritten, and its other fields are sent as given instead of being filled
                    // from the stored game, user and device values.
                    PLogSt newpl = plog;
                    if (newpl != null)
                    {
                        newpl.m_problemcontent = fullLogStr;
                    }
                    else
                    {
                        newpl = new PLogSt();
                        newpl.m_gamename = sm_gameName;
                        newpl.m_username = sm_userName;
                        newpl.m_deviceid = sm_deviceid;
                        newpl.m_problemcontent = fullLogStr;
                    }
                    TaskSet.TaskAndFunc taf_toserver = new TaskSet.TaskAndFunc(AddLogToSer_taskfunc, newpl);
                    sm_taskSet_toServer.appendTask(taf_toserver);
                }
                // Wraps to zero just below Int64.MaxValue, so the increment never overflows.
                sm_logRecord.m_logCount++;
                if (sm_logRecord.m_logCount > Int64.MaxValue - 5)
                    sm_logRecord.m_logCount = 0;
            }
        }

        private static void AddLogTextToLocalLogFile_taskfunc(object param)
        {
            string log_text = param as string;
            // Only the log calls queue this task, and they do so only while sm_fileWriter is set.
            // The queue is drained in UpdateLogToLogFile; lines still queued when the file was
            // closed, or failed to reopen, are dropped.
            if (sm_fileWriter == null)
            {
                return;
            }
            // Flushing each line keeps the file current even if the process stops without closing
            // it.
            sm_fileWriter.WriteLine(log_text);
            sm_fileWriter.Flush();
            DateTime localcreateDt = DateTime.Now.ToLocalTime();
            string newdatestr = localcreateDt.ToString("yyyy-MM-dd");
            // The date is checked after the line is written. So the first line logged after local
            // midnight goes into the previous day's file; the reopen then starts the new file for
            // later lines and prunes old files.
            if (sm_lastDateStr != newdatestr)
            {
                CloseLogFile();
                SetLogFile(sm_logFileDirAndFileName, sm_keepDayCount);
                sm_lastDateStr = newdatestr;
                deleteOverTimeLogFile();
            }
        }
        /// <summary>
        /// The send does not wait for a result; a start failure is only printed.
        /// </summary>
        private static void AddLogToSer_taskfunc(object param)
        {
            if(param == null)
            {
                return;
            }
            PLogSt pls = (PLogSt)param;
            if(pls == null)
            {
                return;
            }
            string postData = LitJson.JsonMapper.ToJson(pls);
            if (!AsyncHttpHelper.StartHttpRequest(sm_logSendUrl, "POST", "application/json", postData, AsyncHttpHelper_RequestComplete_LogSend, null))
            {
                Console.WriteLine("[logsend] AsyncHttpHelper.StartHttpRequest() -- fail");
                return;
            }
        }
        /// <summary>
        /// Problems are printed with Console.WriteLine; routing them through LogWarning would queue
        /// yet another report to the same server.
        /// </summary>
        private static void AsyncHttpHelper_RequestComplete_LogSend(IAsyncResult asyncResult)
        {
            ReqAndOtherObj raoo = null;
            try
            {
                raoo = (asyncResult.AsyncState as ReqAndOtherObj);
            }
            catch (Exception e)
            {
                Console.WriteLine("[logsend] raoo = (asyncResult.AsyncState as ReqAndOtherObj) -- fail, err : " + e?.ToString());
                return;
            }
            if (raoo == null || raoo.m_req == null)
            {
                Console.WriteLine("[logsend] raoo == null || raoo.m_req == null");
                return;
            }

            System.Net.HttpWebRequest req = raoo.m_req;
            System.Net.HttpWebResponse res = null;

            try
            {
                res = req.EndGetResponse(asyncResult) as System.Net.HttpWebResponse;
            }
            catch (Exception e)
            {
                Console.WriteLine("[logsend] req.EndGetResponse(asyncResult) -- fail, err : " + e?.ToString());
                return;
            }

            if (res.StatusCode != System.Net.HttpStatusCode.OK)
            {
                Console.WriteLine("[logsend] res.StatusCode != HttpStatusCode.OK : res.StatusCode = " + res.StatusCode.ToString());
                res.Close();
                return;
            }

            string context = null;
            Stream respStream = res.GetResponseStream();
            StreamReader readerObj = new StreamReader(respStream, Encoding.UTF8);
            try
            {
                context = readerObj.ReadToEnd();
            }
            catch (Exception e)
            {
                Console.WriteLine("[logsend] readerObj.ReadToEnd() -- fail, err : " + e?.ToString());
            }

            Console.WriteLine("[logsend] http response body : " + context);

            readerObj.Close();
            respStream.Close();
            res.Close();
        }

        /// <summary>
        /// The log directory is taken from the part of the base path before its last '/' or,
        /// failing that, '\\'. With no separator it is the working directory, "./".
        /// </summary>
        private static void deleteOverTimeLogFile()
        {
            DateTime nowdt = DateTime.Now.ToLocalTime();
            // Example: base "logs/app" gives dirsign 4 and dirstr "logs/"; base "app" gives "./".
            int dirsign = sm_logFileDirAndFileName.LastIndexOf('/');
            if (dirsign < 0)
            {
                dirsign = sm_logFileDirAndFileName.LastIndexOf('\\');
            }
            string dirstr = "";
            for (int i = 0; i < dirsign; i++)
            {
                dirstr += sm_logFileDirAndFileName[i];
            }
            if (dirsign < 0)
            {
                dirstr = ".";
            }
            dirstr += "/";
            List<string> rm_fileList = new List<string>();
            string[] filePaths = Directory.GetFiles(dirstr);
            foreach (string path in filePaths)
            {
                int logsign = path.LastIndexOf('.');
                if (logsign < 0)
                {
                    continue;
                }
                // Every file with exactly a ".log" extension in that directory is considered, not
                // just files with this log's base name.
                string logfileStrCenter = path.Substring(logsign);
                if (logfileStrCenter == ".log")
                {
                    string fileName = "";
                    for (int i = 0; i < logsign; i++)
                    {
                        fileName += path[i];
                    }
                    // The path without its extension is split on '_', and the last part is parsed
                    // as a date. For "logs/app_YYYY-MM-DD.log" that part is the date; .log files
                    // whose last part does not parse are skipped.
                    string[] sp_res = fileName.Split('_');
                    if(sp_res == null || sp_res.Length == 0)
                    {
                        Console.WriteLine("deleteOverTimeLogFile() -- fail, err : sp_res == null || sp_res.Length == 0");
                        return;
                    }
                    string last_datestrs = sp_res[sp_res.Length - 1];
                    DateTime last_logdt;
                    if (!DateTime.TryParse(last_datestrs, out last_logdt))
                    {
                        continue;
                    }
                    TimeSpan ts = nowdt.Subtract(last_logdt);
                    // The parsed date is midnight of that day and ts.Days counts whole days. With
                    // the default of 10, a file dated day D is kept at D+10 23:00 (10 days) and
                    // deleted at D+11 08:00 (11 days).
                    if (ts.Days > sm_keepDayCount)
                    {
                        rm_fileList.Add(path);
                    }
                }
            }
            foreach (string delfn in rm_fileList)
            {
                try
                {
                    File.Delete(delfn);
                    Console.WriteLine("delete log file of early time success");
                }
                catch (Exception e)
                {
                    Console.WriteLine("delete log file fail, ext : " + e?.ToString());
                }
            }
            return;
        }
        /// <summary>
        /// Must be called regularly, for example from the caller's main loop, for queued lines to
        /// reach the file; date rollover and pruning also happen only through this path.
        /// </summary>
        public static void UpdateLogToLogFile()
        {
            sm_taskSet_toLocalFile.taskProcess(true);
        }
        static Thread sm_thread = null;
        /// <summary>
        /// Cleared by CloseGatherToServerThread to end the worker loop; set again by
        /// SetLogGatherServerUrl before a new thread starts.
        /// </summary>
        static bool sm_isContinueThread = true;
        /// <summary>
        /// Checks the server queue about every 10 ms until the flag is cleared.
        /// </summary>
        private static void CallbackThreadMethod()
        {
            while (sm_isContinueThread)
            {
                sm_taskSet_toServer.taskProcess(true);
                Thread.Sleep(10);
            }
        }
    }
}
