/*
 * Groups shared enumerations; EnumHotspotErrCode numbers its members from zero in declaration
 * order.
 */
namespace CsUtility_ns
{
	public static class ConstEnums
	{
		public enum EnumHotspotErrCode
		{
			_OPERATION_SUCCESSED = 0,
			_CAN_NOT_FIND_WIFI_NET,
			_OPEN_WIFI_HOTSPOT_FAILED,
			_OPEN_WIFI_HOTSPOT_SUCCESSED,
		}
	}
}
