/*
 * Reads hardware identifiers through WMI queries, taking the first matching row. When a query
 * throws or yields no row, the initial empty string is returned, and only the BIOS lookup logs the
 * error. GetDeviceId joins the processor id and the BIOS serial number and passes their UTF-8
 * bytes to ShBase64.GetMD5_str, so the id stays the same as long as both values do.
 */
using System;
using System.Management;


namespace CsUtility_ns
{
	/// <summary>
	/// 硬件信息获取
	/// </summary>
	public class HardwareInfo
	{
		/// <summary>
		/// Cpu_id + Bios序列号 --> MD5 --> 最终唯一设备id
		/// </summary>
		/// <returns></returns>
		public static string GetDeviceId()
		{
			string cpu_id = GetCpuId();
			string biosSn = GetBIOSSerialNumber();
			string final = cpu_id + biosSn;
			return ShBase64.GetMD5_str( System.Text.Encoding.UTF8.GetBytes( final ) );
		}
		//---------------------------------------------------------------
		public static string GetCpuId()
		{
			string cpuInfo = "";
			try
			{
				ManagementObjectSearcher mos = new ManagementObjectSearcher( "Select * From Win32_Processor" );
				// Only the first processor row is read; on machines with several processors the
				// other ids are ignored.
				foreach( ManagementObject mo in mos.Get() )
				{
					cpuInfo = mo.Properties[ "ProcessorId" ].Value.ToString();
					break;
				}
			}
			catch( Exception e )
			{

			}
			return cpuInfo;
		}

		public static string GetDiskSerialNumber()
		{
			string seriaNumberInfo = "";
			try
			{
				ManagementObjectSearcher mos = new ManagementObjectSearcher( "Select * From Win32_DiskDrive" );
				foreach( ManagementObject mo in mos.Get() )
				{
					// The first disk drive row is used. The cast yields null, not an empty string,
					// when that drive reports no serial.
					seriaNumberInfo = (string)mo.Properties[ "SerialNumber" ].Value;
					break;
				}
			}
			catch( Exception e )
			{

			}
			return seriaNumberInfo;
		}

		public static string GetDiskModelNumber()
		{
			string modelNumberInfo = "";
			try
			{
				ManagementObjectSearcher mos = new ManagementObjectSearcher( "Select * From Win32_DiskDrive" );
				foreach( ManagementObject mo in mos.Get() )
				{
					modelNumberInfo = (string)mo.Properties[ "Model" ].Value;
					break;
				}
			}
			catch( Exception e )
			{

			}
			return modelNumberInfo;
		}

		public static string GetMacAddress()
		{
			string macAddress = "";
			try
			{
				ManagementObjectSearcher mos = new ManagementObjectSearcher( "Select * From Win32_NetworkAdapterConfiguration" );
				foreach( ManagementObject mo in mos.Get() )
				{
					// Adapters without IP enabled are skipped, so the result comes from the first
					// IP-enabled adapter in the query's order.
					if( (bool)mo[ "IPEnabled" ] == true )
					{
						macAddress = mo[ "MacAddress" ].ToString();
						break;
					}
				}
			}
			catch( Exception e )
			{

			}
			return macAddress;
		}

		public static string GetIpAddress()
		{
			string ipAddresses = "";
			try
			{
				ManagementObjectSearcher mos = new ManagementObjectSearcher( "Select * From Win32_NetworkAdapterConfiguration" );
				foreach( ManagementObject mo in mos.Get() )
				{
					if( (bool)mo[ "IPEnabled" ] == true )
					{
						// IpAddress is an array that may hold several addresses; only element 0 is
						// taken.
						ipAddresses = ( (Array)( mo.Properties[ "IpAddress" ].Value ) ).GetValue( 0 ).ToString();
						break;
					}
				}
			}
			catch( Exception e )
			{

			}
			return ipAddresses;
		}

		public static string GetBIOSSerialNumber()
		{
			string info = "";
			try
			{
				ManagementObjectSearcher mos = new ManagementObjectSearcher( "Select * From Win32_BIOS" );
				foreach( ManagementObject mo in mos.Get() )
				{
					// Rows with a null SerialNumber are skipped, and the value is trimmed so
					// padding spaces do not change the device id.
					object value = mo.GetPropertyValue( "SerialNumber" );
					if( value != null )
					{
						info = value.ToString().Trim();
						break;
					}
				}
			}
			catch( Exception e )
			{
				ConsoleLog.LogWarning( "GetBIOSSerialNumber() exp : " + e.Message );
			}
			return info;
		}
	}
}
