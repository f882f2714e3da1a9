/*
 * Finds, stops and starts operating-system processes by name or executable path. Names are reduced
 * to a bare file name without extension before lookup, so callers may pass either "tool" or a path
 * ending in "tool.exe". Every Process object obtained is disposed after use, and failures are
 * logged as warnings and reported as false rather than thrown.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace CsUtility_ns
{
	public static class ProcessMng
	{
		/// <summary>
		/// 关闭进程 (名字不含扩展名). 至少关闭一个才返回 true, 出异常返回 false
		/// </summary>
		public static bool ShutdownExistProcess( string processName, bool butSelf = false )
		{
			bool bRet = false;
			try
			{
				int selfId = 0;
				using( Process self = Process.GetCurrentProcess() )
				{
					selfId = self.Id;
				}
				// GetProcessesByName matches only the bare name, so "tool.exe" is first reduced to
				// "tool"; a full path is reduced the same way.
				foreach( Process process in Process.GetProcessesByName( Path.GetFileNameWithoutExtension( processName ) ) )
				using( process )
				{
					// With butSelf set, the calling process is skipped even when it matches the
					// name, so a program can close its other copies without ending itself.
					if( butSelf && process.Id == selfId ) continue;
					if( !process.HasExited )
					{
						// CloseMainWindow returns true only when a close message could be sent to
						// a main window; only then does it wait 200 ms to give the process a
						// chance to exit on its own.
						if( process.CloseMainWindow() )
						{
							System.Threading.Thread.Sleep( 200 );
						}
						if( !process.HasExited )
						{
							// A process still running after the polite attempt, or one with no
							// main window, is killed.
							process.Kill();
						}
						// The result becomes true once any matching process has been stopped;
						// processes that had already exited do not count.
						bRet = true;
					}
				}
			}
			catch( Exception ex )
			{
				// An exception partway through the loop returns false even if some processes were
				// already stopped.
				bRet = false;
				ConsoleLog.LogWarning( "ShutdownExistProcess() -- fail, errmsg : " + ex.Message );
			}
			return bRet;
		}

		/// <summary>
		/// isWorkDirIsExeDir 为 true 时以程序所在目录为工作目录
		/// </summary>
		public static bool StartProcess( string exePath, bool isWorkDirIsExeDir, bool isHideWindow, string args )
		{
			try
			{
				// Disposing the Process object only releases its handle; the started program keeps
				// running.
				using( Process p = new Process() )
				{
					p.StartInfo.FileName = exePath;
					p.StartInfo.Arguments = args;
					// CreateNoWindow only takes effect when UseShellExecute is false.
					p.StartInfo.UseShellExecute = false;
					p.StartInfo.CreateNoWindow = isHideWindow;
					if( isWorkDirIsExeDir )
					{
						// Without this, the child inherits the caller's current directory.
						p.StartInfo.WorkingDirectory = Path.GetDirectoryName( exePath );
					}
					if( !p.Start() )
					{
						ConsoleLog.LogWarning( "StartProcess() -- fail, path : " + exePath );
						return false;
					}
				}
			}
			catch( Exception ex )
			{
				ConsoleLog.LogWarning( "StartProcess() -- fail, path : " + exePath + ", exp : " + ex.Message );
				return false;
			}
			return true;
		}

		public static bool ProcessIsExist( string processName )
		{
			Process[] processes = Process.GetProcessesByName( Path.GetFileNameWithoutExtension( processName ) );
			foreach( Process process in processes )
			{
				// Only the count is needed, so each handle is released immediately.
				process.Dispose();
			}
			return processes.Length > 0;
		}
	}
}
