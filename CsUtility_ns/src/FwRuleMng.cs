using System;
using System.Collections.Generic;
using System.IO;

namespace CsUtility_ns
{
	/// <summary>
	/// 防火墙管理器
	/// </summary>
	public static class FwRuleMng
	{
		/// <summary>
		/// Uses the authorized-application list. The name is the file name without extension. If
		/// any entry in the current profile already has that name, even for another path, nothing
		/// is added.
		/// </summary>
		public static void AllowAppUseFirewall( string appPath )
		{
			if( !File.Exists( appPath ) )
			{
				throw new FileNotFoundException( "未找到程序文件" );
			}

			string strProgID = "HNetCfg.FwMgr";
			// Firewall COM errors are not caught here and reach the caller.
			Type objType = Type.GetTypeFromProgID( strProgID );

			// Create a new instance of the firewall manager.
			NetFwTypeLib.INetFwMgr objFireWallManager = (NetFwTypeLib.INetFwMgr)Activator.CreateInstance( objType );

			// Get the current profile type.
			NetFwTypeLib.NET_FW_PROFILE_TYPE_ profileType = objFireWallManager.CurrentProfileType;
			string fileName = Path.GetFileNameWithoutExtension( appPath );

			// Check whether the current application is set to the Firewall.
			foreach( NetFwTypeLib.INetFwAuthorizedApplication tempApp in objFireWallManager.LocalPolicy.GetProfileByType( profileType ).AuthorizedApplications )
				if( tempApp.Name == fileName )
					return;

			strProgID = "HNetCfg.FwAuthorizedApplication";

			// Create an instance of an authorized application.
			NetFwTypeLib.INetFwAuthorizedApplication targetApplication = (NetFwTypeLib.INetFwAuthorizedApplication)Activator.CreateInstance( Type.GetTypeFromProgID( strProgID ) );

			// Set the application name.
			targetApplication.Name = fileName;

			// Set the process image file name.
			targetApplication.ProcessImageFileName = appPath;

			// Set the scope.
			targetApplication.Scope = NetFwTypeLib.NET_FW_SCOPE_.NET_FW_SCOPE_ALL;

			// Set the IP version - ANY is the default.
			targetApplication.IpVersion = NetFwTypeLib.NET_FW_IP_VERSION_.NET_FW_IP_VERSION_ANY;

			// Specify whether the application is enabled.
			targetApplication.Enabled = true;

			// Add the application to the collection.
			objFireWallManager.LocalPolicy.CurrentProfile.AuthorizedApplications.Add( targetApplication );
		}

		/// <summary>
		/// Entries are removed by full image path, not by the name AllowAppUseFirewall() checks, so
		/// appPath must match the ProcessImageFileName used when adding.
		/// </summary>
		public static void RemoveAppUseFirewall( string appPath )
		{
			string strProgID = "HNetCfg.FwMgr";
			Type objType = Type.GetTypeFromProgID( strProgID );

			// Create a new instance of the firewall manager.
			NetFwTypeLib.INetFwMgr objFireWallManager = (NetFwTypeLib.INetFwMgr)Activator.CreateInstance( objType );
			objFireWallManager.LocalPolicy.CurrentProfile.AuthorizedApplications.Remove( appPath );

		}

	} //class
}
