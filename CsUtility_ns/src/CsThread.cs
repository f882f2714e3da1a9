/*
 * Runs one named background thread that, by default, keeps calling updateTaskSet: it passes its
 * TaskSet to taskProcess and then sleeps 1 ms, for as long as the continue flag stays true. Tasks
 * reach that same TaskSet through appendTask. endThread clears the flag and waits for the thread
 * to finish.
 */
using System.Threading;

namespace CsUtility_ns
{
	public class CsThread
	{
		public delegate void DlgThreadCallback( object param );

		private Thread m_thread = null;
		private bool m_isContinueThread = true;

		private TaskSet m_taskSet = new TaskSet();

		public void startThread( string thName )
		{
			m_thread = new Thread( ThreadCallback );
			m_thread.Name = thName;
			m_thread.IsBackground = true;
			// Passes this instance as the thread argument, and ThreadCallback casts it back to
			// loop on it.
			m_thread.Start( this );
		}

		public void startThread( string thName, DlgThreadCallback threadCallbackDlg )
		{
			m_thread = new Thread( threadCallbackDlg.Invoke );
			m_thread.Name = thName;
			m_thread.IsBackground = true;
			m_thread.Start( this );
		}

		public bool isContinue()
		{
			return m_isContinueThread;
		}

		public void updateTaskSet()
		{
			this.m_taskSet.taskProcess(true);
			Thread.Sleep( 1 );
		}
		public void appendTask( TaskSet.TaskAndFunc taf )
		{
			this.m_taskSet.appendTask( taf );
		}

		private static void ThreadCallback( object param )
		{
			CsThread cthis = (CsThread)param;
			while( cthis.isContinue() )
			{
				cthis.updateTaskSet();
			}
		}

		public void endThread()
		{
			if( m_thread != null )
			{
				m_isContinueThread = false;
				while( m_thread.IsAlive )
				{
					Thread.Sleep(1);
				}
				m_thread = null;
			}

			
		}
	}

	
}
