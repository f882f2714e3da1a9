/*
 * Measures the time between successive captureTime calls with a Stopwatch started when the object
 * is created.
 */
using System.Diagnostics;

namespace CsUtility_ns
{
	/// <summary>
	/// 间隔计时器: captureTime() 截取时间, getIntervalTime() 为最近两次截取之间的秒数
	/// </summary>
	public class RTimer
	{
		private Stopwatch m_stopwatch = Stopwatch.StartNew();
		private double m_lastCaptureSec = 0.0;
		private double m_intervalSec = 0.0;

		public void captureTime()
		{
			double nowSec = m_stopwatch.Elapsed.TotalSeconds;
			// Example: created at t=0, captured at 1.5 s gives 1.5; captured again at 1.6 s gives
			// 0.1. The first interval is always measured from construction.
			m_intervalSec = nowSec - m_lastCaptureSec;
			m_lastCaptureSec = nowSec;
		}

		public double getIntervalTime()
		{
			return m_intervalSec;
		}
	}
}
