/*
 * Extension methods around LitJson's JsonMapper that convert between JSON text and objects. Any
 * mapping exception becomes a false return plus an optional warning, so the exception never
 * reaches the caller.
 */
using System;

namespace CsUtility_ns
{
	public static class LitJsonHelper
	{
		public static bool JsonStrToObj<T>( this string jsonStr, ref T obj, bool isLogFail )
		{
			try
			{
				obj = LitJson.JsonMapper.ToObject<T>( jsonStr );
			}
			catch( Exception e )
			{
				if( isLogFail )
				{
					ConsoleLog.LogWarning( "json str to obj fail, type: " + typeof( T ).Name + ", err: " + e.Message );
				}
				// On failure obj is not assigned, so it keeps whatever value the caller passed in.
				return false;
			}
			return true;
		}

		public static bool JsonObjToStr( this object obj, ref string jsonStr, bool isLogFail )
		{
			try
			{
				jsonStr = LitJson.JsonMapper.ToJson( obj );
			}
			catch( Exception e )
			{
				if( isLogFail )
				{
					ConsoleLog.LogWarning( "obj to json str fail, err: " + e.Message );
				}
				return false;
			}
			return true;
		}
	}
}
