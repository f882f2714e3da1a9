/*
 * Starts between 1 and 256 CsThread workers and spreads tasks over them round-robin. Each
 * appendPoolTask call goes to the worker at the rotating index, then advances that index, wrapping
 * to 0 past the last worker. endPool stops each worker in turn, empties the list and resets the
 * index.
 */
using System.Collections.Generic;

namespace CsUtility_ns
{
	public class CsThreadPool
	{
		public bool startPool( int threadCount )
		{
			if( threadCount <= 0 )
			{
				ConsoleLog.LogWarning( "param: threadCount <= 0" );
				return false;
			}
			if( threadCount > 256 )
			{
				ConsoleLog.LogWarning( "param: threadCount > 256" );
				return false;
			}
			
			for( int i = 0; i < threadCount; i++ )
			{
				CsThread cth = new CsThread();
				string thname = "thread_of_cspool_" + i;
				cth.startThread( thname );
				this.m_threadList.Add( cth );
			}

			return true;
		}

		public void appendPoolTask( TaskSet.TaskAndFunc taf )
		{
			if( m_threadList.Count == 0 )
			{
				ConsoleLog.LogWarning( "m_threadList.Count == 0" );
				return;
			}

			// Example: with 3 workers, successive tasks go to workers 0, 1, 2, 0, 1, and so on.
			this.m_threadList[ m_appendThreadIndex ].appendTask( taf );
			m_appendThreadIndex++;
			if( m_appendThreadIndex > m_threadList.Count - 1 )
			{
				m_appendThreadIndex = 0;
			}
		}

		public void endPool()
		{
			foreach( CsThread cth in this.m_threadList )
			{
				cth.endThread();
			}
			// Ended threads leave the pool, so startPool can fill it again.
			this.m_threadList.Clear();
			m_appendThreadIndex = 0;
		}

		private List<CsThread> m_threadList = new List<CsThread>();
		private int m_appendThreadIndex = 0;
	}
}
