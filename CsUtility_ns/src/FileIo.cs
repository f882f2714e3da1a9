/*
 * Static helpers for UTF-8 text files, raw byte files and folders. Most of them catch exceptions,
 * log a warning through ConsoleLog, and return false, or just return for the void ones. The two
 * listing methods instead let Directory.GetFiles errors reach the caller. Byte saving only creates
 * new files, while text saving overwrites.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

namespace CsUtility_ns
{
	public static class FileIo
	{
		public delegate void DlgReadPerLine( string lineStr );

		/// <summary>
		/// Reads line by line and calls dlgReadPerLine on each line before appending it to
		/// fileConent. Line breaks are dropped, so "a\nb" yields "ab". Whatever fileConent already
		/// holds is kept and appended to.
		/// </summary>
		public static bool LoadFileToStr( string fn, ref string fileConent, DlgReadPerLine dlgReadPerLine = null )
		{
			try
			{
				using( StreamReader sr = new StreamReader( fn, Encoding.UTF8 ) )
				{
					string line;
					while( (line = sr.ReadLine()) != null )
					{
						if( dlgReadPerLine != null )
						{
							dlgReadPerLine( line );
						}
						fileConent += line;
					}
				}
			}
			catch( Exception e )
			{
				ConsoleLog.LogWarning( "local load file to string failed, fn: " + fn + ", err: " + e.Message );
				return false;
			}
			return true;
		}

		public static bool LoadFileToBs( string fn, ref byte[] bs )
		{
			try
			{
				using( FileStream fs = new FileStream( fn, FileMode.Open, FileAccess.Read ) )
				{
					bs = new byte[ (int)fs.Length ];
					fs.Read( bs, 0, (int)fs.Length );
				}
			}
			catch( Exception e )
			{
				ConsoleLog.LogWarning( "local load file to bs failed, fn: " + fn + ", err: " + e.Message );
				return false;
			}
			return true;
		}

		public static bool SaveFile_str( string fn, string fileContent )
		{
			try
			{
				// Passing false for append truncates any existing file, and WriteLine adds a
				// trailing line break after fileContent.
				using( StreamWriter sw = new StreamWriter( fn, false, Encoding.UTF8 ) )
				{
					sw.WriteLine( fileContent );
				}
				
			}
			catch( Exception e )
			{
				ConsoleLog.LogWarning( "save file fn : " + fn + " failed, err : " + e.Message );
				return false;
			}
			return true;
		}

		public static bool SaveFile_bs( string fn, byte[] bs )
		{
			// Null or empty arrays are rejected before the disk is touched, so no empty file is
			// created.
			if( bs == null || bs.Length == 0 )
			{
				ConsoleLog.LogWarning( "bs ws problem" );
				return false;
			}
			try
			{
				Stream fs;
				FileInfo fi = new FileInfo( fn );
				// Only a new file is written; an existing one is left untouched and reported as a
				// failure.
				if( fi.Exists == false )
				{
					fs = fi.Create();//不存在就创建，得到FileStream用来写入文件
				}
				else
				{
					ConsoleLog.LogWarning( "file exist : " + fn );
					return false;
				}
				try
				{
					fs.Write( bs, 0, bs.Length );
				}
				finally
				{
					fs.Close();//写入后，保存文件
					fs.Dispose();
				}
				
			}
			catch( Exception e )
			{
				ConsoleLog.LogWarning( "SaveFile_bs() -- failed, err: " + e.Message );
				return false;
			}
			return true;
		}

		public static bool DeleteFile( string fn )
		{
			// A missing file counts as failure, so the caller gets false rather than a silent
			// success.
			if( !File.Exists( fn ) )
			{
				ConsoleLog.LogWarning( "file is not exist, fn : " + fn );
				return false;
			}

			try
			{
				File.Delete( fn );
			}
			catch( Exception e )
			{
				ConsoleLog.LogWarning( "delete file fail, fn : " + fn + ", err : " + e.Message );
				return false;
			}
			
			return true;
		}

		public static bool FileIsExist( string path )
		{
			FileInfo fi = new FileInfo( path );
			bool isExist = fi.Exists;
			return isExist;
		}

		public static void DeleteDir( string dir )
		{
			try
			{
				if( Directory.Exists( dir ) ) //如果存在这个文件夹删除之 
				{
					DirectoryInfo dri = new DirectoryInfo( dir );
					dri.Attributes = FileAttributes.Normal & FileAttributes.Directory;

					File.SetAttributes( dir, FileAttributes.Normal );
					// GetFileSystemEntries returns both files and subfolders. Files are deleted
					// here and subfolders through the recursive call, so the folder should be
					// empty by the time Directory.Delete runs.
					string[] fileSystemEntries = Directory.GetFileSystemEntries( dir );//递归删除文件夹目录及文件 
					foreach( string item in fileSystemEntries )
					{
						if( File.Exists( item ) )
						{
							File.Delete( item );
							ConsoleLog.Log( "delete file -- " + item );
						}
						else
						{
							DeleteDir( item );
						}
					}
					Directory.Delete( dir );//删除空文件夹 
					ConsoleLog.Log( "delete dir -- " + dir );
				}
			}
			catch( Exception ex )
			{
				// A failure is only logged. Because each nested call has its own catch, the parent
				// call still goes on to try deleting its own folder.
				ConsoleLog.LogWarning( ex.Message.ToString() );
			}
		}

		public static List<string> GetAllFileNameAtDir( string dir, string extname )
		{
			List<string> retList = new List<string>();
			var filePathArray = Directory.GetFiles( dir );
			string curExtname;
			foreach( var filePath in filePathArray )
			{
				string tp = filePath;
				tp = tp.Replace( "\\", "/" );
				int extIndex = tp.LastIndexOf( '.' );
				if( extIndex < 0 )
				{
					continue;
				}
				curExtname = tp.Substring( extIndex );
				// The comparison is exact and case-sensitive, and extname is given without the
				// dot: "txt" matches "a/b.txt" but not "a/b.TXT". Backslashes were already turned
				// into '/', so returned paths use '/' only.
				if( curExtname == "." + extname )
				{
					retList.Add( tp );
				}
			}
			return retList;
		}

		public static List<string> GetAllFileNameAtDir_OnlyName_ButExt( string dir, string extname )
		{
			List<string> retList = new List<string>();
			var filePathArray = Directory.GetFiles( dir );
			string curExtname;
			foreach( var filePath in filePathArray )
			{
				string tp = filePath;
				tp = tp.Replace( "\\", "/" );
				int extIndex = tp.LastIndexOf( '.' );
				if( extIndex < 0 )
				{
					continue;
				}
				curExtname = tp.Substring( extIndex );
				if( curExtname == "." + extname )
				{
					// Example: "C:\d\report.txt" with "txt" gives "report"; only the final
					// extension is cut, so "a.txt.txt" gives "a.txt".
					tp = tp.Substring( 0, extIndex );
					char[] sp = { '/' };
					string[] sps = tp.Split( sp );
					string onlyName = sps[ sps.Length - 1 ];
					retList.Add( onlyName );
				}
			}
			return retList;
		}

		public static bool IsExistDir( string dirPath )
		{
			return Directory.Exists( dirPath );
		}
		public static void CreateDir( string dirPath )
		{
			try
			{
				Directory.CreateDirectory( dirPath );
				// CreateDirectory also creates missing parent folders and does nothing if the
				// folder already exists; the attribute reset applies only to the last folder in
				// the path.
				File.SetAttributes( dirPath, FileAttributes.Normal );
			}
			catch( Exception e )
			{
				ConsoleLog.LogWarning( "CreateDir() -- fail, error : " + e.Message );
			}
		}
	}
}
