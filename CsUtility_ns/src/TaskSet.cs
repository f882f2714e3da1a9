/*
 * Thread-safe FIFO of callbacks with parameters. Any thread may append. One consumer thread drains
 * the queue under the lock into a local list, then runs the callbacks outside the lock. A task
 * that throws is logged, and the tasks after it still run.
 */
using System;
using System.Collections.Generic;

namespace CsUtility_ns
{
	/// <summary>
	/// 任务队列: 任何线程都可以 appendTask, 由一个线程调用 taskProcess 在本线程上依次执行
	/// </summary>
	public class TaskSet
	{
		public delegate void TaskFunc( object param );

		public class TaskAndFunc
		{
			public TaskFunc m_func = null;
			public object m_param = null;
			public TaskAndFunc( TaskFunc func, object param )
			{
				m_func = func;
				m_param = param;
			}
		}

		private Queue<TaskAndFunc> m_taskQueue = new Queue<TaskAndFunc>();

		public void appendTask( TaskAndFunc taf )
		{
			lock( m_taskQueue )
			{
				m_taskQueue.Enqueue( taf );
			}
		}

		/// <summary>
		/// isProcessAll 为 true 时执行到目前为止排队的全部任务, 否则只执行一个. 任务在锁外执行,
		/// 所以任务里可以再 appendTask (留到下一次).
		/// </summary>
		public void taskProcess( bool isProcessAll )
		{
			List<TaskAndFunc> runList = new List<TaskAndFunc>();
			lock( m_taskQueue )
			{
				while( m_taskQueue.Count > 0 )
				{
					// Without isProcessAll, only the oldest task is taken. An empty queue produces
					// an empty run list.
					runList.Add( m_taskQueue.Dequeue() );
					if( !isProcessAll )
					{
						break;
					}
				}
			}
			foreach( TaskAndFunc taf in runList )
			{
				try
				{
					// A TaskAndFunc with a null function is skipped silently.
					taf.m_func?.Invoke( taf.m_param );
				}
				catch( Exception e )
				{
					ConsoleLog.LogError( "task execute fail, exp : " + e );
				}
			}
		}
	}
}
