/*
 * A single repeating timer: update adds elapsed time, and once the total reaches att_cycle it
 * resets the total to zero and invokes the stored delegate. A static counter, changed atomically
 * in the constructor and the finalizer, tracks how many instances currently exist.
 */
using System;

namespace CsUtility_ns
{
	public class FixedTimer
	{
		public FixedTimer()
		{
			System.Threading.Interlocked.Increment( ref FixedTimer.sm_instCount );
		}
		~FixedTimer()
		{
			System.Threading.Interlocked.Decrement( ref FixedTimer.sm_instCount );
			ConsoleLog.Log( "FixedTimer instance be GC ..." );
		}
		public FixedTimerMng.DlgFixedTimerExecute att_executeDlg { get; private set; } = null;
		public float att_cycle { get; private set; } = 0.0f;
		public bool att_isNeedRemove { get; set; } = false;
		public static long att_instCount { get { return System.Threading.Interlocked.Read( ref sm_instCount ); } }
		private static long sm_instCount = 0;
		/// <summary>
		/// 初始化FixedTimer对象
		/// </summary>
		/// <param name="cycle"></param>
		/// <param name="executeDlg"></param>
		public void init( float cycle, FixedTimerMng.DlgFixedTimerExecute executeDlg )
		{
			this.att_cycle = cycle;
			this.att_executeDlg = executeDlg;
		}

		/// <summary>
		/// 固定时间执行委托
		/// </summary>
		/// <param name="dt"></param>
		public void update( float dt )
		{
			m_accumTime += dt;
			// The excess over the cycle is discarded, not carried. With cycle 1.0 and steps of
			// 0.6, the delegate fires when the total reaches 1.2 and again at 2.4.
			if( m_accumTime >= this.att_cycle )
			{
				m_accumTime = 0.0f;
				if( this.att_executeDlg != null )
				{
					this.att_executeDlg();
				}
			}
		}
		
		//局部变量定义
		private float m_accumTime = 0.0f;
	}
}
