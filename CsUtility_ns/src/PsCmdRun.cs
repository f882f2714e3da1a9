/*
 * Runs a PowerShell script in a fresh runspace and reports the outcome through a callback. Success
 * means the invocation completed without error records. The input object is passed through
 * unchanged and is also used to label the warning on failure.
 */
using System;
using System.Collections.ObjectModel;
using System.Management.Automation;

namespace CsUtility_ns
{
	/// <summary>
	/// 执行 PowerShell 脚本, 在返回前调用回调
	/// </summary>
	public static class PsCmdRun
	{
		public delegate void RunPsCallback( bool isSuccess, object input_obj, object output_obj, string errstr );

		public static void ExecutePsCmd( string script, RunPsCallback cb, object input )
		{
			Collection<PSObject> output = null;
			bool isSuccess = false;
			string errstr = "";
			try
			{
				using( PowerShell ps = PowerShell.Create() )
				{
					ps.AddScript( script );
					output = ps.Invoke();
					// If Invoke throws, isSuccess stays false and output stays null, and the
					// exception message becomes errstr.
					isSuccess = !ps.HadErrors;
					errstr = string.Join( "\n", ps.Streams.Error );
				}
			}
			catch( Exception e )
			{
				errstr = e.Message;
			}
			if( !isSuccess )
			{
				ConsoleLog.LogWarning( "execute ps [" + input + "] -- fail, err : " + errstr );
			}
			// The callback runs on the calling thread for both success and failure, just before
			// the method returns.
			cb?.Invoke( isSuccess, input, output, errstr );
		}
	}
}
