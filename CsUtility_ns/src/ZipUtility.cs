/*
 * Extracts an entire zip archive into a directory using SharpZipLib's FastZip, with an optional
 * password. The outcome is returned and also reported through an optional callback object.
 */
using System;
using ICSharpCode.SharpZipLib.Zip;

namespace CsUtility_ns
{
	public static class ZipUtility
	{
		public abstract class UnzipCallback
		{
			public virtual void OnFinished( bool result )
			{
			}
		}

		/// <summary>
		/// 解压全部文件到 targetDir, 然后以结果调用 cb.OnFinished
		/// </summary>
		public static bool UnzipFile( string zipFile, string targetDir, string password, UnzipCallback cb )
		{
			bool result = true;
			try
			{
				FastZip fz = new FastZip();
				fz.Password = password;
				// A null file filter extracts every entry.
				fz.ExtractZip( zipFile, targetDir, null );
			}
			catch( Exception e )
			{
				ConsoleLog.LogWarning( "UnzipFile() -- fail, file : " + zipFile + ", exp : " + e.Message );
				result = false;
			}
			// The callback receives the same value the method returns, for both outcomes, before
			// the method returns.
			cb?.OnFinished( result );
			return result;
		}
	}
}
