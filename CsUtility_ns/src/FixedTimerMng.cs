/*
 * A singleton that holds every FixedTimer it creates and advances them from the caller's main
 * loop. updateMng steps each timer over a copy of the list, so delegates may create or flag timers
 * during the pass, and afterwards it removes the timers flagged att_isNeedRemove. removeFixedTimer
 * only sets that flag, so a timer may still get one more update, and fire, before it is dropped.
 */
using System;
using System.Collections.Generic;

namespace CsUtility_ns
{
	/// <summary>
	/// 计时器管理,用来实现某个方法,每间隔一段时间,就调用一次的功能
	/// </summary>
	public class FixedTimerMng
	{
		public delegate void DlgFixedTimerExecute();

		static private FixedTimerMng sm_instance = null;

		/// <summary>
		/// Created on first call. ShutdownInstance clears the timers and drops the instance, so the
		/// next call builds a fresh one.
		/// </summary>
		static public FixedTimerMng GetInstance()
		{
			if( sm_instance == null )
			{
				sm_instance = new FixedTimerMng();
			}
			return sm_instance;

		}
		/// <summary>
		/// 释放FixedTimerMng单例
		/// </summary>
		public static void ShutdownInstance()
		{
			if( sm_instance != null )
			{
				sm_instance.shutdown();
				sm_instance = null;
			}
		}
		private List<FixedTimer> m_fixedTimerList = new List<FixedTimer>();
		//初始化
		private FixedTimerMng()
		{

		}
		/// <summary>
		/// shutdown FixedTimerMng
		/// </summary>
		public void shutdown()
		{
			this.m_fixedTimerList.Clear();
		}
		/// <summary>
		/// 提供给主循环使用函数,用以步进计时器
		/// </summary>
		/// <param name="dt"></param>
		public void updateMng( float dt )
		{
			List<FixedTimer> tempFixedTimerList = new List<FixedTimer>();
			foreach( FixedTimer ft in new List<FixedTimer>( this.m_fixedTimerList ))
			{
				ft.update( dt );
				if( ft.att_isNeedRemove == true )
				{
					tempFixedTimerList.Add( ft );
				}
			}
			//remove all marked with att_isNeedRemove fixed timer
			foreach( FixedTimer ft in tempFixedTimerList )
			{
				if( this.m_fixedTimerList.Contains( ft ) )
				{
					this.m_fixedTimerList.Remove( ft );
				}
			}
		}

		/// <summary>
		/// 创建FixedTimer
		/// </summary>
		/// <param name="cycle"></param>
		/// <param name="dlgExecute"></param>
		/// <param name="isExecuteOnceWhenCreate">若为true,则此函数被调用时,立即执行一次池子实现的某方法</param>
		/// <returns></returns>
		public FixedTimer createFixedTimer( float cycle, DlgFixedTimerExecute dlgExecute, bool isExecuteOnceWhenCreate = false )
		{
			FixedTimer ft = new FixedTimer();
			ft.init( cycle, dlgExecute );
			this.m_fixedTimerList.Add( ft );
			// The immediate call comes after the timer is registered and does not touch its
			// accumulated time, so the first timed call still comes one full cycle later.
			if( isExecuteOnceWhenCreate )
			{
				dlgExecute();
			}

			return ft;
		}

		public bool removeFixedTimer( FixedTimer ft )
		{
			if( ft == null )
			{
				ConsoleLog.LogError( "ft == null" );
				return false;
			}
			// Timers this manager never created, or already removed, are refused.
			if( this.m_fixedTimerList.Contains( ft ) == false )
			{
				ConsoleLog.LogError( "ft is not contains of m_fixedTimerList" );
				return false;
			}
			ft.att_isNeedRemove = true;
			return true;
		}
	}
}
