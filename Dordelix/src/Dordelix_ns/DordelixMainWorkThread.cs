/*
 * Runs the program's background worker. On its own thread it picks two different random local
 * ports and starts a FixedSer WebSocket server on the first. It writes both ports as JSON to the
 * localnet_info file in the temp folder, then points a DordelixKeeperConnect client at the second.
 * It then drives the timer manager, the shared task set, the server, log flushing and the client
 * in one loop, sleeping 10 ms per pass, until StopThread clears the loop flag. After that it tears
 * them down in order. Other threads queue work through sm_taskSet and can poll IsAllInitComplete
 * to learn when setup is done.
 */
using System.Threading;
using CsUtility_ns;

using FenteTec.Cli;
using Dordelix;
using Dordelix.FixedSer_ns;
using Dordelix.Net;

namespace Dordelix_ns
{
	public static class DordelixMainWorkThread
	{
		/// <summary>
		/// Set by StartThread and cleared by StopThread once the worker has ended; null means no
		/// worker is being tracked.
		/// </summary>
		private static Thread sm_thread = null;
		/// <summary>
		/// Loop flag read by the worker on each pass; StopThread clears it.
		/// </summary>
		private static bool sm_isContinueThread = true;
		private static RTimer sm_Timer = new RTimer();

		private static FixedTimer sm_winTitleFt = null;

		/// <summary>
		/// Turns true after the ports, the server and localnet_info are set up, just before the
		/// client starts connecting.
		/// </summary>
		private static bool sm_isAllInitComplete = false;

		public static TaskSet sm_taskSet = new TaskSet();

		public static void StartThread()
		{
			sm_thread = new Thread(CallbackMainWorkThreadMethod);
			sm_thread.Name = "MainWorkThread";
			// A background thread, so it does not keep the process alive when the forms close.
			sm_thread.IsBackground = true;
			sm_thread.Start();
		}

		public static bool IsAllInitComplete()
		{
			return sm_isAllInitComplete;
		}

		static void UpdateWinTitle()
		{
		}

		static void CallbackMainWorkThreadMethod()
		{
			CsUtility_ns.FixedTimerMng.GetInstance();
			
			VersionUpdateMng.InitInstance();
			System.Random ran = new System.Random();
			// Random port in 20000–40000 that could be bound at the moment of the check; max is
			// inclusive.
			Program.sm_fixedSerListenPort = ClientNetBase.GetAvaliablePort(ran, 20000, 40000);


			// start FixedSer
			FixedSer fixedSer = new FixedSer("ws://127.0.0.1:" 
				+ Program.sm_fixedSerListenPort.ToString(), "CHANGE_ME_SECRET", "", "");
			fixedSer.startSer();
			System.Threading.Thread.Sleep(100);

			// init webui ser listen port
			do
			{
				// Draws from the same range as the FixedSer port, so it redraws until the two
				// differ.
				Program.sm_webUiSerListenPort = ClientNetBase.GetAvaliablePort(ran, 20000, 40000);
			} while (Program.sm_webUiSerListenPort == Program.sm_fixedSerListenPort);

			// write localnet_info
			LocalNetInfo_st curLocalNetInfo = new LocalNetInfo_st();
			curLocalNetInfo.m_fixexSerListenPort = Program.sm_fixedSerListenPort;
			curLocalNetInfo.m_webUiSerListenPort = Program.sm_webUiSerListenPort;
			// The old file is deleted before saving, so a failed save leaves no file rather than
			// one holding stale ports.
			string saveFilePath = Program.sm_dordelixTempDir + "\\localnet_info";
			if (FileIo.FileIsExist(saveFilePath))
			{
				FileIo.DeleteFile(saveFilePath);
			}
			string jsonFileBuf = LitJson.JsonMapper.ToJson(curLocalNetInfo);
			if (!FileIo.SaveFile_str(saveFilePath, jsonFileBuf))
			{
				// A failed save is only logged and startup goes on.
				ConsoleLog.LogWarning("save fixednet_info file failed");
			}

			sm_winTitleFt = CsUtility_ns.FixedTimerMng.GetInstance().createFixedTimer(
				1.0f, UpdateWinTitle, false);

			sm_isAllInitComplete = true;
			// start client webui connect
			DordelixKeeperConnect dordelixWebuiCli = new DordelixKeeperConnect();
			dordelixWebuiCli.startConnect("ws://127.0.0.1:" + curLocalNetInfo.m_webUiSerListenPort.ToString(), "CHANGE_ME_SECRET");

			while (sm_isContinueThread)
			{
				sm_Timer.captureTime();
				// The elapsed interval since the previous pass is the dt handed to the timers, the
				// server and the client, so their cycles follow real time rather than pass count.
				float curFrameTimeLen = (float)sm_Timer.getIntervalTime();
				CsUtility_ns.FixedTimerMng.GetInstance().updateMng(curFrameTimeLen);
				// Tasks queued from other threads through sm_taskSet run here, on the worker
				// thread.
				sm_taskSet.taskProcess(true);
				fixedSer.updateSer(curFrameTimeLen);
				CsUtility_ns.ConsoleLog.UpdateLogToLogFile();
				dordelixWebuiCli.updateCli(curFrameTimeLen);
				Thread.Sleep(10);
			}

			// Teardown runs only after the loop ends: the timer is removed, the server and client
			// are stopped, and FixedTimerMng is shut down last since it was created first.
			CsUtility_ns.FixedTimerMng.GetInstance().removeFixedTimer(
				sm_winTitleFt);

			fixedSer.stopSer();
			dordelixWebuiCli.stopConnect();
			VersionUpdateMng.ShutdownInstance();
			FixedTimerMng.ShutdownInstance();
		}
		/// <summary>
		/// Blocks the caller, polling every 1 ms, until the worker has finished its teardown. If it
		/// were called on the worker thread it would wait forever, because that thread stays alive.
		/// </summary>
		public static void StopThread()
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
	}
}
