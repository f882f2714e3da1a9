/*
 * Drives Windows network, driver, operating-system and hotspot settings by building PowerShell
 * scripts or console commands as strings and passing each one to PsCmdRun.ExecutePsCmd along with
 * a private callback named after the public method. Each callback checks the success flag and the
 * returned Collection<PSObject>, keeps only the non-empty string lines, and writes a status string
 * or a bool into the shared att_lastRes property. Most public methods set that property to null
 * before they start, and callers read it afterwards to learn the outcome. Driver store counting
 * and deletion go through Rapr.Utils.DismUtil directly, and ScanAllInc only prints adapter details
 * to the console. OpenKeepHotspot, IsAbleHotspot and GetIsOpenHotspot read att_lastRes right after
 * starting a command, so they depend on the callback having run before ExecutePsCmd returns.
 */
using System;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Net.NetworkInformation;

namespace CsUtility_ns
{
    /// <summary>
    /// Every member is static and the only state is att_lastRes, so two operations in flight
    /// overwrite each other's result, and whichever callback writes last is what a reader sees.
    /// </summary>
    public static class NetDrvMng
    {
        /// <summary>
        /// Holds the outcome of the most recent operation. It is usually a status or output string,
        /// but a bool for IsHaveWifiNet, IsSupportHostedNetwork and KeepHotspot, and null while an
        /// operation that reset it has not yet reported. A reader must know which method ran last
        /// to know what type to cast to. FlushDnsCache_CanNotCheck_LastRes, ScanAllInc,
        /// GetWinOsVersionNumber and the scheduled-task methods do not reset it, so it may still
        /// hold an earlier result after those calls.
        /// </summary>
        public static object att_lastRes { get; private set; }

        /// <summary>
        /// Makes text fit inside a PowerShell single-quoted literal by doubling each quote
        /// character. PowerShell treats the straight apostrophe and the curly quotes U+2018,
        /// U+2019, U+201A and U+201B all as single quotes, so a value containing any of them
        /// undoubled would end the literal early. The caller still adds the surrounding quotes
        /// itself.
        /// </summary>
        private static string EscapePsSingleQuoted(string value)
        {
            // A null value becomes an empty string, so the embedding code produces the empty
            // literal '' instead of failing on a null reference.
            if (null == value)
            {
                return string.Empty;
            }
            // For example, the input a'b becomes a''b, which callers wrap as 'a''b' and PowerShell
            // reads back as a'b; a curly U+2019 is doubled the same way.
            return value.Replace("'", "''")
                        .Replace("\u2018", "\u2018\u2018")
                        .Replace("\u2019", "\u2019\u2019")
                        .Replace("\u201A", "\u201A\u201A")
                        .Replace("\u201B", "\u201B\u201B");
        }

        /// <summary>
        /// Turns off checksum offload, large send offload, receive segment coalescing and receive
        /// side scaling on every adapter, and unbinds ms_tcpip6 from each, all in one script. The
        /// result is a single status string in att_lastRes; no per-adapter output is kept.
        /// </summary>
        public static void AllIncConfigSet()
        {
            // Cleared first so that a reader polling att_lastRes sees null until the callback
            // below reports.
            NetDrvMng.att_lastRes = null;
            // For each adapter returned by the Get-NetAdapter* cmdlets, Get-Member first checks
            // that the property exists, so the comparison is only made on properties the adapter
            // object actually has. Checksum offload counts as on when it is RxTxEnabled, RxEnabled
            // or TxEnabled, and the script prints a line naming the adapter before disabling it.
            // LSO, RSC, RSS and the binding count as on when their value equals 1. PowerShell
            // accepts the en dash before Name in some calls as a parameter prefix.
            string v_cmd = "$adpter_checksum_list = Get-NetAdapterChecksumOffload -Name *                                                                      \n" +
                                          "foreach($ap in $adpter_checksum_list)                                                                                              \n" +
                                          "{                                                                                                                                  \n" +
                                          "    #IPV4                                                                                                                          \n" +
                                          "    if((Get-Member -inputobject $ap -name 'IpIPv4Enabled' ) -ne $null)                                                             \n" +
                                          "    {                                                                                                                              \n" +
                                          "        if($ap.IpIPv4Enabled -eq 'RxTxEnabled' -or $ap.IpIPv4Enabled -eq 'RxEnabled' -or $ap.IpIPv4Enabled -eq 'TxEnabled')        \n" +
                                          "        {                                                                                                                          \n" +
                                          "            $ap.Name + ' disable-checksum-offload(IpIPv4)'                                                                         \n" +
                                          "            Disable-NetAdapterChecksumOffload -Name $ap.Name -IpIPv4                                                               \n" +
                                          "        }                                                                                                                          \n" +
                                          "    }                                                                                                                              \n" +
                                          "    #TCP                                                                                                                           \n" +
                                          "    if((Get-Member -inputobject $ap -name 'TcpIPv4Enabled' ) -ne $null)                                                            \n" +
                                          "    {                                                                                                                              \n" +
                                          "        if($ap.TcpIPv4Enabled -eq 'RxTxEnabled' -or $ap.TcpIPv4Enabled -eq 'RxEnabled' -or $ap.TcpIPv4Enabled -eq 'TxEnabled')     \n" +
                                          "        {                                                                                                                          \n" +
                                          "            $ap.Name + ' disable-checksum-offload(TcpIPv4)'                                                                        \n" +
                                          "            Disable-NetAdapterChecksumOffload -Name $ap.Name -TcpIPv4                                                              \n" +
                                          "        }                                                                                                                          \n" +
                                          "    }                                                                                                                              \n" +
                                          "    if((Get-Member -inputobject $ap -name 'TcpIPv6Enabled' ) -ne $null)                                                            \n" +
                                          "    {                                                                                                                              \n" +
                                          "        if($ap.TcpIPv6Enabled -eq 'RxTxEnabled' -or $ap.TcpIPv6Enabled -eq 'RxEnabled' -or $ap.TcpIPv6Enabled -eq 'TxEnabled')     \n" +
                                          "        {                                                                                                                          \n" +
                                          "            $ap.Name + ' disable-checksum-offload(TcpIPv6)'                                                                        \n" +
                                          "            Disable-NetAdapterChecksumOffload -Name $ap.Name -TcpIPv6                                                              \n" +
                                          "        }                                                                                                                          \n" +
                                          "    }                                                                                                                              \n" +
                                          "    #UDP                                                                                                                           \n" +
                                          "    if((Get-Member -inputobject $ap -name 'UdpIPv4Enabled' ) -ne $null)                                                            \n" +
                                          "    {                                                                                                                              \n" +
                                          "        if($ap.UdpIPv4Enabled -eq 'RxTxEnabled' -or $ap.UdpIPv4Enabled -eq 'RxEnabled' -or $ap.UdpIPv4Enabled -eq 'TxEnabled')     \n" +
                                          "        {                                                                                                                          \n" +
                                          "            $ap.Name + ' disable-checksum-offload(UdpIPv4)'                                                                        \n" +
                                          "            Disable-NetAdapterChecksumOffload -Name $ap.Name -UdpIPv4                                                              \n" +
                                          "        }                                                                                                                          \n" +
                                          "    }                                                                                                                              \n" +
                                          "    if((Get-Member -inputobject $ap -name 'UdpIPv6Enabled' ) -ne $null)                                                            \n" +
                                          "    {                                                                                                                              \n" +
                                          "        if($ap.UdpIPv6Enabled -eq 'RxTxEnabled' -or $ap.UdpIPv6Enabled -eq 'RxEnabled' -or $ap.UdpIPv6Enabled -eq 'TxEnabled')     \n" +
                                          "        {                                                                                                                          \n" +
                                          "            $ap.Name + ' disable-checksum-offload(UdpIPv6)'                                                                        \n" +
                                          "            Disable-NetAdapterChecksumOffload -Name $ap.Name -UdpIPv6                                                              \n" +
                                          "        }                                                                                                                          \n" +
                                          "    }                                                                                                                              \n" +
                                          "}                                                                                                                                  \n" +
                                          "                                                                                                                                   \n" +
                                          "$adpter_lso_list = Get-NetAdapterLso -Name *                                                                                       \n" +
                                          "foreach($ap in $adpter_lso_list)                                                                                                   \n" +
                                          "{                                                                                                                                  \n" +
                                          "    if((Get-Member -inputobject $ap -name 'IPv4Enabled' ) -ne $null)                                                               \n" +
                                          "    {                                                                                                                              \n" +
                                          "        if($ap.IPv4Enabled -eq 1)                                                                                                  \n" +
                                          "        {                                                                                                                          \n" +
                                          "            Disable-NetAdapterLso –Name $ap.Name -IPv4                                                                             \n" +
                                          "        }                                                                                                                          \n" +
                                          "    }                                                                                                                              \n" +
                                          "    if((Get-Member -inputobject $ap -name 'IPv6Enabled' ) -ne $null)                                                               \n" +
                                          "    {                                                                                                                              \n" +
                                          "        if($ap.IPv6Enabled -eq 1)                                                                                                  \n" +
                                          "        {                                                                                                                          \n" +
                                          "            Disable-NetAdapterLso –Name $ap.Name -IPv6                                                                             \n" +
                                          "        }                                                                                                                          \n" +
                                          "    }                                                                                                                              \n" +
                                          "}                                                                                                                                  \n" +
                                          "                                                                                                                                   \n" +
                                          "$adpter_rsc_list = Get-NetAdapterRsc -Name *                                                                                       \n" +
                                          "foreach($ap in $adpter_rsc_list)                                                                                                   \n" +
                                          "{                                                                                                                                  \n" +
                                          "    if((Get-Member -inputobject $ap -name 'IPv4Enabled' ) -ne $null)                                                               \n" +
                                          "    {                                                                                                                              \n" +
                                          "        if($ap.IPv4Enabled -eq 1)                                                                                                  \n" +
                                          "        {                                                                                                                          \n" +
                                          "            Disable-NetAdapterRsc –Name $ap.Name -IPv4                                                                             \n" +
                                          "        }                                                                                                                          \n" +
                                          "    }                                                                                                                              \n" +
                                          "    if((Get-Member -inputobject $ap -name 'IPv6Enabled' ) -ne $null)                                                               \n" +
                                          "    {                                                                                                                              \n" +
                                          "        if($ap.IPv6Enabled -eq 1)                                                                                                  \n" +
                                          "        {                                                                                                                          \n" +
                                          "            Disable-NetAdapterRsc –Name $ap.Name -IPv6                                                                             \n" +
                                          "        }                                                                                                                          \n" +
                                          "    }                                                                                                                              \n" +
                                          "}                                                                                                                                  \n" +
                                          "                                                                                                                                   \n" +
                                          "$adpter_rss_list = Get-NetAdapterRss -Name *                                                                                       \n" +
                                          "foreach($ap in $adpter_rss_list)                                                                                                   \n" +
                                          "{                                                                                                                                  \n" +
                                          "    if((Get-Member -inputobject $ap -name 'Enabled' ) -ne $null)                                                                   \n" +
                                          "    {                                                                                                                              \n" +
                                          "        if($ap.Enabled -eq 1)                                                                                                      \n" +
                                          "        {                                                                                                                          \n" +
                                          "            Disable-NetAdapterRss –Name $ap.Name                                                                                   \n" +
                                          "        }                                                                                                                          \n" +
                                          "    }                                                                                                                              \n" +
                                          "}                                                                                                                                  \n" +
                                          "                                                                                                                                   \n" +
                                          "$adpter_tcpipv6_list = Get-NetAdapterBinding -Name * -ComponentID ms_tcpip6                                                        \n" +
                                          "foreach($ap in $adpter_tcpipv6_list)                                                                                               \n" +
                                          "{                                                                                                                                  \n" +
                                          "    if((Get-Member -inputobject $ap -name 'Enabled' ) -ne $null)                                                                   \n" +
                                          "    {                                                                                                                              \n" +
                                          "        if($ap.Enabled -eq 1)                                                                                                      \n" +
                                          "        {                                                                                                                          \n" +
                                          "            Disable-NetAdapterBinding -Name $ap.Name -ComponentID ms_tcpip6 -PassThru                                              \n" +
                                          "        }                                                                                                                          \n" +
                                          "    }                                                                                                                              \n" +
                                          "}                                                                                                                                  \n" +
                                          "                                                                                                                                   \n";
            // The third argument is a label for this run; completion is reported through
            // AllIncConfigSet_PsCallback, not through a return value.
            PsCmdRun.ExecutePsCmd(v_cmd, AllIncConfigSet_PsCallback, "all inc config set");
        }

        /// <summary>
        /// Only the success flag is used. The lines the script prints for each disabled offload are
        /// discarded, so a run that changed nothing and one that disabled everything store the same
        /// success text.
        /// </summary>
        private static void AllIncConfigSet_PsCallback(bool isSuccess, object input_obj, object output_obj, string errstr)
        {
            if (false == isSuccess)
            {
                NetDrvMng.att_lastRes = "execute ps for [AllIncConfigSet] -- fail, err : " + errstr;
                return;
            }

            NetDrvMng.att_lastRes = "execute ps for [AllIncConfigSet] -- successed";
        }

        /// <summary>
        /// Runs ipconfig /flushdns through the PowerShell runner. Unlike most methods it does not
        /// clear att_lastRes first, and its callback writes att_lastRes only on failure, so after a
        /// successful flush the property still holds whatever an earlier operation left.
        /// </summary>
        public static void FlushDnsCache_CanNotCheck_LastRes()
        {
            PsCmdRun.ExecutePsCmd("ipconfig /flushdns", FlushDnsCache_PsCallback, "flush dns cache");
        }

        private static void FlushDnsCache_PsCallback(bool isSuccess, object input_obj, object output_obj, string errstr)
        {
            if (false == isSuccess)
            {
                NetDrvMng.att_lastRes = "execute ps for [FlushDnsCache] -- fail, err : " + errstr;
                return;
            }

            // On success the outcome goes only to the console log, not to att_lastRes.
            ConsoleLog.Log("execute ps for [FlushDnsCache] -- successed");
        }

        /// <summary>
        /// Reads the version of the MS_mugencmp component from the netcfg component listing. The
        /// callback stores the version text, an empty string when no line matches, or a failure
        /// message.
        /// </summary>
        public static void GetDordelixCmpVersion()
        {
            NetDrvMng.att_lastRes = null;
            // netcfg /s n lists the installed network components one per line, and the callback
            // below reads those lines as string objects.
            string v_cmd = "netcfg /s n\n";
            PsCmdRun.ExecutePsCmd(v_cmd, GetDordelixCmpVersion_PsCallback, "get dordelix cmp version");
        }

        private static void GetDordelixCmpVersion_PsCallback(bool isSuccess, object input_obj, object output_obj, string errstr)
        {
            if (false == isSuccess)
            {
                NetDrvMng.att_lastRes = "execute ps for [GetDordelixCmpVersion] -- fail, err : " + errstr;
                return;
            }

            // The callback assumes output_obj is a Collection<PSObject>; the cast throws on any
            // other type, so the runner must deliver that type whenever it reports success.
            Collection<PSObject> ret_obj = (Collection<PSObject>)output_obj;

            string get_cmp_info = string.Empty;
            foreach (PSObject obj in ret_obj)
            {
                // Output items whose base object is not a string, or is an empty string, are
                // skipped. The callbacks below that read output use the same filter.
                string v_str = obj.BaseObject as string;
                if (null == v_str || 0 >= v_str.Length)
                {
                    continue;
                }

                // A line counts only if it contains both the lowercase component ID and the
                // version label; a line with just one of them is ignored.
                if (v_str.Contains("ms_mugencmp") && v_str.Contains("Dordelix Network Ver:"))
                {
                    get_cmp_info = v_str;
                }
            }

            // Takes the version as the last space-separated word of the last netcfg line that
            // names ms_mugencmp and carries the version label. For example, a line ending "Dordelix
            // Network Ver: 1.2.3" yields "1.2.3". When no line matches, the result is an empty
            // string.
            string dordelix_cmp_ver = string.Empty;
            if (string.Empty != get_cmp_info)
            {
                char[] sep = { ' ' };
                string[] segs = get_cmp_info.Split(sep);
                if (null == segs || 0 == segs.Length)
                {
                    ConsoleLog.LogWarning("segs == null || segs.Length == 0");
                }
                else
                {
                    dordelix_cmp_ver = segs[segs.Length - 1];
                }
            }

            NetDrvMng.att_lastRes = dordelix_cmp_ver;
        }

        /// <summary>
        /// Finds the netcfg listing line for the nt_cnnctfy4 component and stores that whole line
        /// in att_lastRes, without parsing any field out of it.
        /// </summary>
        public static void GetConnectifyInfo()
        {
            NetDrvMng.att_lastRes = null;
            string v_cmd = "netcfg /s n\n";
            PsCmdRun.ExecutePsCmd(v_cmd, GetConnectifyInfo_PsCallback, "get connectify cmp info");
        }

        private static void GetConnectifyInfo_PsCallback(bool isSuccess, object input_obj, object output_obj, string errstr)
        {
            if (false == isSuccess)
            {
                NetDrvMng.att_lastRes = "execute ps for [GetConnectifyInfo] -- fail, err : " + errstr;
                return;
            }

            Collection<PSObject> ret_obj = (Collection<PSObject>)output_obj;
            string get_connect_info = string.Empty;
            foreach (PSObject obj in ret_obj)
            {
                string v_str = obj.BaseObject as string;
                if (null == v_str || 0 >= v_str.Length)
                {
                    continue;
                }

                // The match is a case-sensitive substring test. If several lines contain the ID
                // the last one wins, and if none does, att_lastRes ends up as an empty string
                // rather than null.
                if (v_str.Contains("nt_cnnctfy4"))
                {
                    get_connect_info = v_str;
                }
            }

            NetDrvMng.att_lastRes = get_connect_info;
        }

        /// <summary>
        /// Counts driver store packages whose INF name is yhxcmp.inf and returns the count
        /// directly, so unlike the script-based methods this one finishes before it returns.
        /// att_lastRes then gets a fixed success text whatever the count, including zero.
        /// </summary>
        public static int GetDordelixCmpInfInDrvLibCount()
        {
            NetDrvMng.att_lastRes = null;
            int cmp_cnt = 0;
            // DismUtil enumerates the packages in the Windows driver store, and each entry exposes
            // the INF name compared below.
            Rapr.Utils.DismUtil DismUtilObj = new Rapr.Utils.DismUtil();
            foreach (Rapr.Utils.DriverStoreEntry DriverStoreObj in DismUtilObj.EnumeratePackages())
            {
                // String == is an ordinal, case-sensitive comparison, so an entry reported as
                // YHXCMP.INF would not be counted.
                if (DriverStoreObj.DriverInfName == "yhxcmp.inf")
                {
                    ++cmp_cnt;
                }
            }
            NetDrvMng.att_lastRes = "get dordelix cmp inf count successed";
            return cmp_cnt;
        }

        /// <summary>
        /// Deletes every driver store package named "yhxcmp.inf". Success needs every matching
        /// package deleted; a failed delete, or no match at all, reports fail.
        /// </summary>
        public static void DeleteDordelixCmp()
        {
            NetDrvMng.att_lastRes = null;
            bool isDriverRemove = false;
            bool isAnyRemoveFail = false;
            Rapr.Utils.DismUtil DismUtilObj = new Rapr.Utils.DismUtil();
            foreach (Rapr.Utils.DriverStoreEntry DriverStoreObj in DismUtilObj.EnumeratePackages())
            {
                if (DriverStoreObj.DriverInfName == "yhxcmp.inf")
                {
                    isDriverRemove = DismUtilObj.DeleteDriver(DriverStoreObj, false);
                    // isDriverRemove keeps only the outcome of the latest delete, while
                    // isAnyRemoveFail uses OR to remember any failure across the whole loop.
                    isAnyRemoveFail |= !isDriverRemove;
                }
            }

            // Worked cases: with two matches where the first delete fails and the second succeeds,
            // isDriverRemove is true but isAnyRemoveFail is also true, so the result is fail. Zero
            // matches leave isDriverRemove false, which is also fail. Two successful deletes give
            // success.
            if (true == isDriverRemove && false == isAnyRemoveFail)
            {
                NetDrvMng.att_lastRes = "delete dordelix cmp [yhxcmp.inf] -- successed";
            }
            else
            {
                NetDrvMng.att_lastRes = "delete dordelix cmp [yhxcmp.inf] -- fail";
            }
        }

        /// <summary>
        /// Same pattern as DeleteDordelixCmp for "cnnctfy4_lwf.inf": every matching package must be
        /// deleted for success, and no match reports fail.
        /// </summary>
        public static void DeleteConnectifyCmp()
        {
            NetDrvMng.att_lastRes = null;
            bool isDriverRemove = false;
            bool isAnyRemoveFail = false;
            Rapr.Utils.DismUtil DismUtilObj = new Rapr.Utils.DismUtil();
            foreach (Rapr.Utils.DriverStoreEntry DriverStoreObj in DismUtilObj.EnumeratePackages())
            {
                // Matched in the same ordinal, case-sensitive way as yhxcmp.inf above.
                if (DriverStoreObj.DriverInfName == "cnnctfy4_lwf.inf")
                {
                    isDriverRemove = DismUtilObj.DeleteDriver(DriverStoreObj, false);
                    isAnyRemoveFail |= !isDriverRemove;
                }
            }

            if (true == isDriverRemove && false == isAnyRemoveFail)
            {
                NetDrvMng.att_lastRes = "delete connecitfy cmp [cnnctfy4_lwf.inf] -- successed";
            }
            else
            {
                NetDrvMng.att_lastRes = "delete connecitfy cmp [cnnctfy4_lwf.inf] -- fail";
            }
        }

        /// <summary>
        /// Installs the nt_cnnctfy4 network service from an INF at cmpPath using netcfg, where /l
        /// gives the INF location, /c s the service class and /i the component ID. The path is
        /// logged at warning level before anything runs.
        /// </summary>
        public static void InstallConnectifyCmp(string cmpPath)
        {
            ConsoleLog.LogWarning("confy cmp install, path: " + cmpPath);
            NetDrvMng.att_lastRes = null;
            string v_cmd = "netcfg /l xxx /c s /i nt_cnnctfy4\n";
            // The placeholder xxx is replaced with the escaped path in single quotes, so spaces in
            // the path stay within one argument. For example, C:\drv\a b.inf yields netcfg /l
            // 'C:\drv\a b.inf' /c s /i nt_cnnctfy4.
            v_cmd = v_cmd.Replace("xxx", "'" + EscapePsSingleQuoted(cmpPath) + "'");
            PsCmdRun.ExecutePsCmd(v_cmd, InstallConnectifyCmp_PsCallback, "install connectify cmp");
        }

        /// <summary>
        /// Besides the runner's success flag, success here also requires that netcfg's printed
        /// output contain neither of the words checked below.
        /// </summary>
        private static void InstallConnectifyCmp_PsCallback(bool isSuccess, object input_obj, object output_obj, string errstr)
        {
            if (false == isSuccess)
            {
                NetDrvMng.att_lastRes = "execute ps for [InstallConnectifyCmp] -- fail, err : " + errstr;
                return;
            }

            Collection<PSObject> ret_obj = (Collection<PSObject>)output_obj;

            string get_ret_log = "install connectify cmp ps return : \n";
            foreach (PSObject obj in ret_obj)
            {
                string v_str = obj.BaseObject as string;
                if (null == v_str || 0 >= v_str.Length)
                {
                    continue;
                }
                get_ret_log += v_str + "\n";
            }

            // The test is case-sensitive, so "failed" and "Error" count but "Failed" and "error"
            // do not. The header at the start of get_ret_log contains neither word, and it must
            // stay that way or every install would read as failed.
            if (get_ret_log.Contains("failed") || get_ret_log.Contains("Error"))
            {
                NetDrvMng.att_lastRes = "install connectify cmp failed";
                return;
            }

            NetDrvMng.att_lastRes = "install connectify cmp successed";
        }

        /// <summary>
        /// Same as the nt_cnnctfy4 install but for the MS_mugencmp component, and it logs the path
        /// at normal level.
        /// </summary>
        public static void InstallDordelixCmp(string cmpPath)
        {
            ConsoleLog.Log("install dordelix cmp, path: " + cmpPath);
            NetDrvMng.att_lastRes = null;
            string v_cmd = "netcfg /l xxx /c s /i MS_mugencmp\n";
            // The path is inserted in the same escaped, single-quoted form as in
            // InstallConnectifyCmp.
            v_cmd = v_cmd.Replace("xxx", "'" + EscapePsSingleQuoted(cmpPath) + "'");
            PsCmdRun.ExecutePsCmd(v_cmd, InstallDordelixCmp_PsCallback, "install dordelix cmp");
        }

        private static void InstallDordelixCmp_PsCallback(bool isSuccess, object input_obj, object output_obj, string errstr)
        {
            if (false == isSuccess)
            {
                NetDrvMng.att_lastRes = "execute ps for [InstallDordelixCmp] -- fail, err : " + errstr;
                return;
            }

            Collection<PSObject> ret_obj = (Collection<PSObject>)output_obj;

            string get_ret_log = "install dordelix cmp ps return : \n";
            foreach (PSObject obj in ret_obj)
            {
                string v_str = obj.BaseObject as string;
                if (null == v_str || 0 >= v_str.Length)
                {
                    continue;
                }
                get_ret_log += v_str + "\n";
            }

            // Same case-sensitive word test as the nt_cnnctfy4 install; this header also contains
            // neither word.
            if (get_ret_log.Contains("failed") || get_ret_log.Contains("Error"))
            {
                NetDrvMng.att_lastRes = "install dordelix cmp failed";
                return;
            }

            NetDrvMng.att_lastRes = "install dordelix cmp successed";
        }

        /// <summary>
        /// Removes the nt_cnnctfy4 component with netcfg /u.
        /// </summary>
        public static void UninstallConnectifyCmp()
        {
            NetDrvMng.att_lastRes = null;
            string v_cmd = "netcfg /u nt_cnnctfy4\n";
            PsCmdRun.ExecutePsCmd(v_cmd, UninstallConnectifyCmp_PsCallback, "uninstall connectify cmp");
        }

        private static void UninstallConnectifyCmp_PsCallback(bool isSuccess, object input_obj, object output_obj, string errstr)
        {
            if (false == isSuccess)
            {
                NetDrvMng.att_lastRes = "execute ps for [UninstallConnectifyCmp] -- fail, err : " + errstr;
                return;
            }

            Collection<PSObject> ret_obj = (Collection<PSObject>)output_obj;

            string get_ret_log = "uninstall connectify cmp ps return : \n";
            foreach (PSObject obj in ret_obj)
            {
                string v_str = obj.BaseObject as string;
                if (null == v_str || 0 >= v_str.Length)
                {
                    continue;
                }
                get_ret_log += v_str + "\n";
            }

            // Whenever the runner reports success, the stored log ends with the success line,
            // whatever netcfg printed. A reader who needs the real outcome must look at the netcfg
            // lines above it.
            get_ret_log += "uninstall connectify cmp successed";
            NetDrvMng.att_lastRes = get_ret_log;
        }

        /// <summary>
        /// Removes MS_mugencmp with netcfg /u. Its callback builds the same kind of log, so the
        /// trailing success line again does not reflect netcfg's own messages.
        /// </summary>
        public static void UninstallDordelixCmp()
        {
            NetDrvMng.att_lastRes = null;
            string v_cmd = "netcfg /u MS_mugencmp\n";
            PsCmdRun.ExecutePsCmd(v_cmd, UninstallDordelixCmp_PsCallback, "uninstall dordelix cmp");
        }

        private static void UninstallDordelixCmp_PsCallback(bool isSuccess, object input_obj, object output_obj, string errstr)
        {
            if (false == isSuccess)
            {
                NetDrvMng.att_lastRes = "execute ps for [UninstallDordelixCmp] -- fail, err : " + errstr;
                return;
            }

            Collection<PSObject> ret_obj = (Collection<PSObject>)output_obj;

            string get_ret_log = "uninstall dordelix cmp ps return : \n";
            foreach (PSObject obj in ret_obj)
            {
                string v_str = obj.BaseObject as string;
                if (null == v_str || 0 >= v_str.Length)
                {
                    continue;
                }
                get_ret_log += v_str + "\n";
            }

            get_ret_log += "uninstall dordelix cmp successed";
            NetDrvMng.att_lastRes = get_ret_log;
        }

        /// <summary>
        /// Enables or disables the nt_cnnctfy4 binding on every adapter at once, because -name *
        /// matches all adapter names; -Enabled is 1 or 0 according to isEnabled. The label passed
        /// to the runner also names the chosen value.
        /// </summary>
        public static void SetIsEnabledConnectifyCmp(bool isEnabled)
        {
            NetDrvMng.att_lastRes = null;
            string v_cmd = string.Empty;
            if (isEnabled)
            {
                v_cmd += "set-netadapterbinding -name * -ComponentID nt_cnnctfy4 -Enabled 1\n";
                PsCmdRun.ExecutePsCmd(v_cmd, SetIsEnabledConnectifyCmp_PsCallback, "set is enabled connectify cmp: enabled is 1");
            }
            else
            {
                v_cmd += "set-netadapterbinding -name * -ComponentID nt_cnnctfy4 -Enabled 0\n";
                PsCmdRun.ExecutePsCmd(v_cmd, SetIsEnabledConnectifyCmp_PsCallback, "set is enabled connectify cmp: enabled is 0");
            }
        }

        private static void SetIsEnabledConnectifyCmp_PsCallback(bool isSuccess, object input_obj, object output_obj, string errstr)
        {
            if (false == isSuccess)
            {
                NetDrvMng.att_lastRes = "execute ps for [SetIsEnabledConnectifyCmp] -- fail, err : " + errstr;
                return;
            }

            Collection<PSObject> ret_obj = (Collection<PSObject>)output_obj;

            // The heading is input_obj cast to string. A null gives a heading of just " : ", and a
            // non-string would make the cast throw. The cmdlet's printed lines follow, then a
            // closing "complete" line that is written whenever the run succeeded.
            string ret_log = (string)input_obj + " : \n";
            foreach (PSObject obj in ret_obj)
            {
                string v_str = obj.BaseObject as string;
                if (null == v_str || 0 >= v_str.Length)
                {
                    continue;
                }
                ret_log += v_str + "\n";
            }

            ret_log += "set is enabled connectify cmp complete";
            NetDrvMng.att_lastRes = ret_log;
        }

        /// <summary>
        /// Same as SetIsEnabledConnectifyCmp, but for the MS_mugencmp binding on all adapters.
        /// </summary>
        public static void SetIsEnabledDordelixCmp(bool isEnabled)
        {
            NetDrvMng.att_lastRes = null;
            string v_cmd = string.Empty;
            if (isEnabled)
            {
                v_cmd += "set-netadapterbinding -name * -ComponentID MS_mugencmp -Enabled 1\n";
                PsCmdRun.ExecutePsCmd(v_cmd, SetIsEnabledDordelixCmp_PsCallback, "set is enabled dordelix cmp: enabled is 1");
            }
            else
            {
                v_cmd += "set-netadapterbinding -name * -ComponentID MS_mugencmp -Enabled 0\n";
                PsCmdRun.ExecutePsCmd(v_cmd, SetIsEnabledDordelixCmp_PsCallback, "set is enabled dordelix cmp: enabled is 0");
            }
        }

        private static void SetIsEnabledDordelixCmp_PsCallback(bool isSuccess, object input_obj, object output_obj, string errstr)
        {
            if (false == isSuccess)
            {
                NetDrvMng.att_lastRes = "execute ps for [SetIsEnabledDordelixCmp] -- fail, err : " + errstr;
                return;
            }

            Collection<PSObject> ret_obj = (Collection<PSObject>)output_obj;

            // Heading built from input_obj exactly as in the nt_cnnctfy4 callback.
            string ret_log = (string)input_obj + " : \n";
            foreach (PSObject obj in ret_obj)
            {
                string v_str = obj.BaseObject as string;
                if (null == v_str || 0 >= v_str.Length)
                {
                    continue;
                }
                ret_log += v_str + "\n";
            }

            ret_log += "set is enabled dordelix cmp complete";
            NetDrvMng.att_lastRes = ret_log;
        }

        /// <summary>
        /// Issues Restart-Computer. The callback stores a log ending in a success line whenever the
        /// runner reports success.
        /// </summary>
        public static void RestartOs()
        {
            NetDrvMng.att_lastRes = null;
            string v_cmd = "Restart-Computer\n";
            PsCmdRun.ExecutePsCmd(v_cmd, RestartOs_PsCallback, "Restart-Computer");
        }

        private static void RestartOs_PsCallback(bool isSuccess, object input_obj, object output_obj, string errstr)
        {
            if (false == isSuccess)
            {
                NetDrvMng.att_lastRes = "execute ps for [RestartOs] -- fail, err : " + errstr;
                return;
            }

            Collection<PSObject> ret_obj = (Collection<PSObject>)output_obj;

            string get_ret_log = "restart os ps return : \n";
            foreach (PSObject obj in ret_obj)
            {
                string v_str = obj.BaseObject as string;
                if (null == v_str || 0 >= v_str.Length)
                {
                    continue;
                }
                get_ret_log += v_str + "\n";
            }

            get_ret_log += "restart os successed";
            NetDrvMng.att_lastRes = get_ret_log;
        }

        /// <summary>
        /// Stores "64" or "32" in att_lastRes, decided inside the script by
        /// [Environment]::Is64BitOperatingSystem.
        /// </summary>
        public static void GetWinOsBit()
        {
            NetDrvMng.att_lastRes = null;
            string v_cmd = "if ([Environment]::Is64BitOperatingSystem)\n" +
                                          "{              \n" +
                                          "    '64'       \n" +
                                          "}              \n" +
                                          "else           \n" +
                                          "{              \n" +
                                          "    '32'       \n" +
                                          "} \n";
            PsCmdRun.ExecutePsCmd(v_cmd, GetWinOsBit_PsCallback, "get winos bit");
        }

        private static void GetWinOsBit_PsCallback(bool isSuccess, object input_obj, object output_obj, string errstr)
        {
            if (false == isSuccess)
            {
                NetDrvMng.att_lastRes = "execute ps for [GetWinOsBit] -- fail, err : " + errstr;
                return;
            }

            Collection<PSObject> ret_obj = (Collection<PSObject>)output_obj;

            string get_ret_log = string.Empty;
            foreach (PSObject obj in ret_obj)
            {
                string v_str = obj.BaseObject as string;
                if (null == v_str || 0 >= v_str.Length)
                {
                    continue;
                }
                // The last non-empty string line wins. The script prints exactly one word, so that
                // word is the result; with no such line the result is an empty string.
                get_ret_log = v_str;
            }

            NetDrvMng.att_lastRes = get_ret_log;
        }

        /// <summary>
        /// Stores the Caption of Win32_OperatingSystem read through WMI, such as "Windows 10 Pro".
        /// GetWinOsVersionNumber can pick the version word out of such a string.
        /// </summary>
        public static void GetWinOsVersionDesc()
        {
            NetDrvMng.att_lastRes = null;
            string v_cmd = "(Get-WmiObject -class Win32_OperatingSystem).Caption\n";
            PsCmdRun.ExecutePsCmd(v_cmd, GetWinOsVersionDesc_PsCallback, "get winos version desc");
        }

        private static void GetWinOsVersionDesc_PsCallback(bool isSuccess, object input_obj, object output_obj, string errstr)
        {
            if (false == isSuccess)
            {
                NetDrvMng.att_lastRes = "execute ps for [GetWinOsVerionDesc] -- fail, err : " + errstr;
                return;
            }

            Collection<PSObject> ret_obj = (Collection<PSObject>)output_obj;

            // Starts as the literal "unkonwn", so a run that prints nothing still yields a
            // non-empty value. The first non-empty string line replaces it and the loop stops
            // there.
            string get_ret_log = "unkonwn";
            foreach (PSObject obj in ret_obj)
            {
                string v_str = obj.BaseObject as string;
                if (null == v_str || 0 >= v_str.Length)
                {
                    continue;
                }
                get_ret_log = v_str;
                break;
            }

            NetDrvMng.att_lastRes = get_ret_log;
        }

        /// <summary>
        /// Runs [System.Environment]::OSVersion.Version, but the callback keeps none of the output:
        /// att_lastRes becomes "success" or a failure message.
        /// </summary>
        public static void GetWinOsVersionInfo()
        {
            NetDrvMng.att_lastRes = null;
            string v_cmd = "[System.Environment]::OSVersion.Version\n";
            PsCmdRun.ExecutePsCmd(v_cmd, GetWinOsVersionInfo_PsCallback, "get winos version info");
        }

        private static void GetWinOsVersionInfo_PsCallback(bool isSuccess, object input_obj, object output_obj, string errstr)
        {
            if (false == isSuccess)
            {
                NetDrvMng.att_lastRes = "execute ps for [GetWinOsVerionDesc] -- fail, err : " + errstr;
                return;
            }

            NetDrvMng.att_lastRes = "success";
        }

        /// <summary>
        /// Scans a description, such as the Caption from GetWinOsVersionDesc, for a bare version
        /// word by splitting on single spaces and comparing each word exactly. The last matching
        /// word wins: "Windows 10 Pro" gives "10", "Windows Server 2016 Datacenter" gives "2016",
        /// and "Windows 8.1" gives an empty string because "8.1" matches none of the listed words.
        /// It runs synchronously and does not touch att_lastRes.
        /// </summary>
        public static string GetWinOsVersionNumber(string winOsVersionDesc)
        {
            string winOsVersion = string.Empty;
            if (false == string.IsNullOrEmpty(winOsVersionDesc))
            {
                char[] sep = { ' ' };
                string[] segs = winOsVersionDesc.Split(sep);
                if (null != segs && 0 < segs.Length)
                {
                    foreach (string v_seg in segs)
                    {
                        // "08" is folded into "8"; every other accepted word is returned as
                        // written.
                        if (v_seg == "8" || v_seg == "08")
                        {
                            winOsVersion = "8";
                        }
                        else if (v_seg == "10")
                        {
                            winOsVersion = "10";
                        }
                        else if (v_seg == "11")
                        {
                            winOsVersion = "11";
                        }
                        else if (v_seg == "12")
                        {
                            winOsVersion = "12";
                        }
                        else if (v_seg == "2012")
                        {
                            winOsVersion = "2012";
                        }
                        else if (v_seg == "2016")
                        {
                            winOsVersion = "2016";
                        }
                        else if (v_seg == "2022")
                        {
                            winOsVersion = "2022";
                        }
                        else if (v_seg == "2023")
                        {
                            winOsVersion = "2023";
                        }
                    }
                }
            }

            // An empty result is only logged as a warning with no text, and the empty string is
            // still returned to the caller.
            if (winOsVersion == string.Empty)
            {
                ConsoleLog.LogWarning(string.Empty);
            }

            return winOsVersion;
        }

        /// <summary>
        /// Uses netsh to set the TCP supplemental template named internet to the CTCP congestion
        /// provider. The callback stores "ok" or a failure message and ignores netsh's printed
        /// output.
        /// </summary>
        public static void OptimalWorkStationOsTcpSettings()
        {
            NetDrvMng.att_lastRes = null;
            string v_cmd = "netsh int tcp set supplemental template=internet congestionprovider=ctcp\n";
            PsCmdRun.ExecutePsCmd(v_cmd, OptimalWorkStationOsTcpSettings_PsCallback, "optimal workstation os tcp settings");
        }

        private static void OptimalWorkStationOsTcpSettings_PsCallback(bool isSuccess, object input_obj, object output_obj, string errstr)
        {
            if (false == isSuccess)
            {
                NetDrvMng.att_lastRes = "execute ps for [OptimalWorkStationOsTcpSettings] -- fail, err : " + errstr;
                return;
            }
            NetDrvMng.att_lastRes = "ok";
        }

        /// <summary>
        /// Reports whether a wireless interface exists, as a bool in att_lastRes, based on the line
        /// count of netsh wlan show interface.
        /// </summary>
        public static void IsHaveWifiNet()
        {
            NetDrvMng.att_lastRes = null;
            string v_cmd = "netsh wlan show interface\n";
            PsCmdRun.ExecutePsCmd(v_cmd, IsHaveWifiNet_PsCallback, "is have wifi net");
        }

        private static void IsHaveWifiNet_PsCallback(bool isSuccess, object input_obj, object output_obj, string errstr)
        {
            if (false == isSuccess)
            {
                // A failed run is stored as false, the same value as "no wireless interface", so a
                // reader cannot tell the two apart.
                NetDrvMng.att_lastRes = false;
                return;
            }

            Collection<PSObject> ret_obj = (Collection<PSObject>)output_obj;
            // Each non-empty line is counted and logged; empty lines and non-string items are left
            // out of the count.
            int v_lineCount = 0;
            foreach (PSObject obj in ret_obj)
            {
                string v_str = obj.BaseObject as string;
                if (null == v_str || 0 >= v_str.Length)
                {
                    continue;
                }
                ++v_lineCount;
                ConsoleLog.Log("IsHaveWifiNet->infostr: " + v_str);
            }

            // Counts the non-empty lines only. A result of zero or one line (such as netsh's
            // no-interface message after a blank line) is taken to mean netsh found no wireless
            // interface, while any longer listing counts as present.
            if (1 >= v_lineCount)
            {
                NetDrvMng.att_lastRes = false;
                return;
            }
            NetDrvMng.att_lastRes = true;
        }

        /// <summary>
        /// Delegate type for a callback that receives only whether a task exists.
        /// </summary>
        public delegate void DlgIsTaskExist(bool isExist);

        /// <summary>
        /// Stores in att_lastRes a bool saying whether the wireless driver reports hosted network
        /// support, parsed from netsh wlan show drivers.
        /// </summary>
        public static void IsSupportHostedNetwork()
        {
            NetDrvMng.att_lastRes = null;
            string v_cmd = "netsh wlan show drivers\n";
            PsCmdRun.ExecutePsCmd(v_cmd, IsSupportHostedNetwork_PsCallback, "is support hosted network");
        }

        private static void IsSupportHostedNetwork_PsCallback(bool isSuccess, object input_obj, object output_obj, string errstr)
        {
            if (false == isSuccess)
            {
                NetDrvMng.att_lastRes = false;
                return;
            }

            bool isSupport = false;
            Collection<PSObject> ret_obj = (Collection<PSObject>)output_obj;
            foreach (PSObject obj in ret_obj)
            {
                string v_str = obj.BaseObject as string;
                if (null == v_str || 0 >= v_str.Length)
                {
                    continue;
                }
                ConsoleLog.Log("IsSupportHostedNetwork->infostr: " + v_str);
                // netsh prints its labels in the system language, so the support line is matched
                // by two localized labels as well as by the English word Hosted. For the localized
                // labels, the trimmed value must equal a fixed localized string exactly.
                if (v_str.Contains("承载网络"))
                {
                    // Splitting on ':' must give exactly two parts, so a line whose label or value
                    // contains another colon is skipped.
                    string[] sepInfo = v_str.Split(':');
                    if (2 == sepInfo.Length)
                    {
                        if ("是" == sepInfo[1].Trim())
                        {
                            isSupport = true;
                            break;
                        }
                    }
                }

                if (v_str.Contains("主控網路"))
                {
                    string[] sepInfo = v_str.Split(':');
                    if (2 == sepInfo.Length)
                    {
                        if ("是" == sepInfo[1].Trim())
                        {
                            isSupport = true;
                            break;
                        }
                    }
                }

                // Hosted is matched case-sensitively, but its value is trimmed and lowercased, so
                // Yes and YES both count. The first line showing support ends the loop.
                if (v_str.Contains("Hosted"))
                {
                    string[] sepInfo = v_str.Split(':');
                    if (2 == sepInfo.Length)
                    {
                        if ("yes" == (sepInfo[1]).Trim().ToLower())
                        {
                            isSupport = true;
                            break;
                        }
                    }
                }
            }
            // Stays false when no line matched, which is also the value stored when the run
            // failed.
            NetDrvMng.att_lastRes = isSupport;
        }

        /// <summary>
        /// Prints each network interface's identity, type, speed, MAC address and IPv4 unicast
        /// addresses to the console. It runs synchronously through NetworkInterface and neither
        /// calls PowerShell nor sets att_lastRes.
        /// </summary>
        public static void ScanAllInc()
        {
            var interfaces = NetworkInterface.GetAllNetworkInterfaces();

            foreach (var i in interfaces)
            {
                Console.WriteLine("<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<");
                Console.WriteLine("Id .................. : {0}", i.Id);
                Console.WriteLine("Name ................ : {0}", i.Name);
                Console.WriteLine("Description ......... : {0}", i.Description);
                Console.WriteLine("Interface type ...... : {0}", i.NetworkInterfaceType);
                Console.WriteLine("Is receive only...... : {0}", i.IsReceiveOnly);
                Console.WriteLine("Multicast............ : {0}", i.SupportsMulticast);
                Console.WriteLine("Speed ............... : {0}", i.Speed);

                // Get MAC address
                Console.WriteLine("Physical Address .... : {0}", i.GetPhysicalAddress().ToString());

                // Get unicast IP information
                foreach (var u in i.GetIPProperties().UnicastAddresses)
                {
                    // Only InterNetwork addresses are printed, so IPv6 unicast addresses are
                    // skipped.
                    if (u.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        // IPv4
                        Console.WriteLine("Ip Address .......... : {0}", u.Address);
                    }
                }
                Console.WriteLine();
            }
        }

        /// <summary>
        /// Turns the mobile hotspot on if it is not already on, using the Windows Runtime tethering
        /// manager created from the current internet connection profile. OpenKeepHotspot calls it
        /// after confirming that a wireless interface exists.
        /// </summary>
        private static void KeepHotspot()
        {
            NetDrvMng.att_lastRes = null;
            // Add-Type loads the WindowsRuntime extensions whose AsTask methods turn Windows
            // Runtime async operations into .NET tasks. Await picks the single-parameter AsTask
            // overload for IAsyncOperation`1, makes it generic for the result type, invokes it,
            // waits with timeout -1 (no limit) and outputs Result. Out-Null keeps Wait's own
            // return value out of the output. A TetheringOperationalState of 1 means On, in which
            // case only a message line is printed.
            string v_cmd = "Add-Type -AssemblyName System.Runtime.WindowsRuntime\n" +
                           "$asTaskGeneric = ([System.WindowsRuntimeSystemExtensions].GetMethods() | ? { $_.Name -eq 'AsTask' -and $_.GetParameters().Count -eq 1 -and $_.GetParameters()[0].ParameterType.Name -eq 'IAsyncOperation`1' })[0]\n" +
                           "Function Await($WinRtTask, $ResultType)\n" +
                           "{\n" +
                               "$asTask = $asTaskGeneric.MakeGenericMethod($ResultType)\n" +
                               "$netTask = $asTask.Invoke($null, @($WinRtTask))\n" +
                               "$netTask.Wait(-1) | Out-Null\n" +
                               "$netTask.Result\n" +
                           "}\n" +
                           "Function AwaitAction($WinRtAction)\n" +
                           "{\n" +
                               "$asTask = ([System.WindowsRuntimeSystemExtensions].GetMethods() | ? { $_.Name -eq 'AsTask' -and $_.GetParameters().Count -eq 1 -and!$_.IsGenericMethod })[0]\n" +
                               "$netTask = $asTask.Invoke($null, @($WinRtAction))\n" +
                               "$netTask.Wait(-1) | Out-Null\n" +
                           "}\n" +
                           "$connectionProfile = [Windows.Networking.Connectivity.NetworkInformation, Windows.Networking.Connectivity, ContentType = WindowsRuntime]::GetInternetConnectionProfile()\n" +
                           "$tetheringManager = [Windows.Networking.NetworkOperators.NetworkOperatorTetheringManager, Windows.Networking.NetworkOperators, ContentType = WindowsRuntime]::CreateFromConnectionProfile($connectionProfile)\n" +
                           "if ($tetheringManager.TetheringOperationalState -eq 1)\n" +
                           "{\n" +
                           "'Hotspot is already On!'\n" +
                           "}\n" +
                           "else\n" +
                           "{\n" +
                           "'Hotspot is off! Turning it on'\n" +
                           "$result = Await($tetheringManager.StartTetheringAsync())([Windows.Networking.NetworkOperators.NetworkOperatorTetheringOperationResult])\n" +
                           "if ($result.Status -ne 'Success') { Write-Error ('start tethering failed, status : ' + $result.Status) }\n" +
                           "}\n";

            PsCmdRun.ExecutePsCmd(v_cmd, KeepHotspot_PsCallback, "is have wifi net");
        }

        /// <summary>
        /// Stores only bool true or false, based on whether the script ran without errors. The
        /// script writes an error when the tethering result is not Success; the printed state
        /// lines are not examined.
        /// </summary>
        private static void KeepHotspot_PsCallback(bool isSuccess, object input_obj, object output_obj, string errstr)
        {
            if (false == isSuccess)
            {
                NetDrvMng.att_lastRes = false;
                return;
            }

            NetDrvMng.att_lastRes = true;
        }

        /// <summary>
        /// Returns a ConstEnums.EnumHotspotErrCode value as an int: no wireless interface found,
        /// hotspot start failed, or success. The wireless check comes first, and KeepHotspot is not
        /// attempted when that check fails.
        /// </summary>
        public static int OpenKeepHotspot()
        {
            // The bool cast reads att_lastRes right after the call, so IsHaveWifiNet_PsCallback
            // must already have stored a bool by the time ExecutePsCmd returns; a null there would
            // make the unboxing cast throw.
            NetDrvMng.IsHaveWifiNet();
            if (false == (bool)NetDrvMng.att_lastRes)
            {
                ConsoleLog.Log("this sys can not find wifi net");
                return (int)ConstEnums.EnumHotspotErrCode._CAN_NOT_FIND_WIFI_NET;
            }

            // KeepHotspot's callback stores only true or false, depending on whether the script
            // ran without errors; a tethering start that fails is written as an error.
            NetDrvMng.KeepHotspot();
            if (false == (bool)NetDrvMng.att_lastRes)
            {
                ConsoleLog.Log("open wifi hotspot failed");
                return (int)ConstEnums.EnumHotspotErrCode._OPEN_WIFI_HOTSPOT_FAILED;
            }
            return (int)ConstEnums.EnumHotspotErrCode._OPEN_WIFI_HOTSPOT_SUCCESSED;
        }

        /// <summary>
        /// Checks only that a wireless interface exists, returning _OPERATION_SUCCESSED or
        /// _CAN_NOT_FIND_WIFI_NET, without querying the tethering state. Afterwards att_lastRes
        /// holds the bool left by IsHaveWifiNet.
        /// </summary>
        public static int IsAbleHotspot()
        {
            NetDrvMng.IsHaveWifiNet();
            if (false == (bool)NetDrvMng.att_lastRes)
            {
                ConsoleLog.Log("this sys can not find wifi net");
                return (int)ConstEnums.EnumHotspotErrCode._CAN_NOT_FIND_WIFI_NET;
            }
            return (int)ConstEnums.EnumHotspotErrCode._OPERATION_SUCCESSED;
        }

        /// <summary>
        /// Stores "open" or "close" in att_lastRes for the current hotspot state. With no wireless
        /// interface it stores "close" at once and runs no script. A failed run stores an error
        /// message instead.
        /// </summary>
        public static void GetIsOpenHotspot()
        {
            NetDrvMng.att_lastRes = null;
            // IsAbleHotspot overwrites att_lastRes with its own bool, so the value is set again
            // right after this check.
            if ((int)ConstEnums.EnumHotspotErrCode._OPERATION_SUCCESSED != IsAbleHotspot())
            {
                NetDrvMng.att_lastRes = "close";
                return;
            }

            // Prints 'open' when TetheringOperationalState is 1 (On) and 'close' for every other
            // state, including the transitional one.
            string v_cmd = "Add-Type -AssemblyName System.Runtime.WindowsRuntime\n" +
                "$asTaskGeneric = ([System.WindowsRuntimeSystemExtensions].GetMethods() | ? { $_.Name -eq 'AsTask' -and $_.GetParameters().Count -eq 1 -and $_.GetParameters()[0].ParameterType.Name -eq 'IAsyncOperation`1' })[0]\n" +
                "Function Await($WinRtTask, $ResultType)\n" +
                "{\n" +
                    "$asTask = $asTaskGeneric.MakeGenericMethod($ResultType)\n" +
                    "$netTask = $asTask.Invoke($null, @($WinRtTask))\n" +
                    "$netTask.Wait(-1) | Out-Null\n" +
                    "$netTask.Result\n" +
                "}\n" +
                "$connectionProfile = [Windows.Networking.Connectivity.NetworkInformation, Windows.Networking.Connectivity, ContentType = WindowsRuntime]::GetInternetConnectionProfile()\n" +
                "$tetheringManager = [Windows.Networking.NetworkOperators.NetworkOperatorTetheringManager, Windows.Networking.NetworkOperators, ContentType = WindowsRuntime]::CreateFromConnectionProfile($connectionProfile)\n" +
                "if ($tetheringManager.TetheringOperationalState -eq 1){\n" +
                    "'open'\n" +
                "}\n" +
                "else {\n" +
                    "'close'\n" +
                "}\n";
            PsCmdRun.ExecutePsCmd(v_cmd, GetIsOpenHotspot_PsCallback, "is open hotspot ?");
        }

        private static void GetIsOpenHotspot_PsCallback(bool isSuccess, object input_obj, object output_obj, string errstr)
        {
            if (false == isSuccess)
            {
                NetDrvMng.att_lastRes = "execute ps for [GetIsOpenHotspot] -- fail, err : " + errstr;
                return;
            }

            Collection<PSObject> ret_obj = (Collection<PSObject>)output_obj;
            string ret_log = string.Empty;
            foreach (PSObject obj in ret_obj)
            {
                string v_str = obj.BaseObject as string;
                if (null == v_str || 0 >= v_str.Length)
                {
                    continue;
                }
                // Keeps the last non-empty line, which is the single open or close word the script
                // prints.
                ret_log = v_str;
            }

            NetDrvMng.att_lastRes = ret_log;
        }

        /// <summary>
        /// Builds one script that either stops or starts the mobile hotspot, with the same loading
        /// and Await preamble for both. A stop is only tried when the state is 1 (On), so closing a
        /// hotspot that is already closed goes straight to the success line.
        /// </summary>
        public static void OpenOrCloseHotspot(bool isOpen)
        {
            NetDrvMng.att_lastRes = null;
            string v_cmd = string.Empty;
            v_cmd += "Add-Type -AssemblyName System.Runtime.WindowsRuntime\n";
            v_cmd += "$asTaskGeneric = ([System.WindowsRuntimeSystemExtensions].GetMethods() | ? { $_.Name -eq 'AsTask' -and $_.GetParameters().Count -eq 1 -and $_.GetParameters()[0].ParameterType.Name -eq 'IAsyncOperation`1' })[0]\n";
            v_cmd += "Function Await($WinRtTask, $ResultType)\n";
            v_cmd += "{\n";
            v_cmd += "$asTask = $asTaskGeneric.MakeGenericMethod($ResultType)\n";
            v_cmd += "$netTask = $asTask.Invoke($null, @($WinRtTask))\n";
            v_cmd += "$netTask.Wait(-1) | Out-Null\n";
            v_cmd += "$netTask.Result\n";
            v_cmd += "}\n";
            v_cmd += "$connectionProfile = [Windows.Networking.Connectivity.NetworkInformation, Windows.Networking.Connectivity, ContentType = WindowsRuntime]::GetInternetConnectionProfile()\n";
            v_cmd += "$tetheringManager = [Windows.Networking.NetworkOperators.NetworkOperatorTetheringManager, Windows.Networking.NetworkOperators, ContentType = WindowsRuntime]::CreateFromConnectionProfile($connectionProfile)\n";
            if (false == isOpen)
            {
                // Close path: StopTetheringAsync is awaited so its result status can be checked
                // before the script goes on.
                v_cmd += "if ($tetheringManager.TetheringOperationalState -eq 1){\n";
                v_cmd += "$result = Await ($tetheringManager.StopTetheringAsync()) ([Windows.Networking.NetworkOperators.NetworkOperatorTetheringOperationResult])\n";
                v_cmd += "if ($result.Status -ne 'Success') { Write-Error ('stop tethering failed, status : ' + $result.Status) }\n";
                v_cmd += "}\n";
            }
            else
            {
                // Open path: the same script body as in KeepHotspot. The \r\n line endings and
                // leading spaces do not change how PowerShell parses it. It prints one of two
                // state messages before any start attempt.
                v_cmd += "\r\n" +
                    "                    if ($tetheringManager.TetheringOperationalState -eq 1)\r\n" +
                    "                    {\r\n" +
                    "                        'Hotspot is already On!'\r\n" +
                    "                    }\r\n" +
                    "                    else\r\n" +
                    "                    {\r\n" +
                    "                        'Hotspot is off! Turning it on'\r\n" +
                    "                        $result = Await($tetheringManager.StartTetheringAsync())([Windows.Networking.NetworkOperators.NetworkOperatorTetheringOperationResult])\r\n" +
                    "                        if ($result.Status -ne 'Success') { Write-Error ('start tethering failed, status : ' + $result.Status) }\r\n" +
                    "                    }\r\n" +
                    "                ";
            }
            // The callback keeps the last non-empty line, so a run without errors stores "success".
            // A start or stop whose result is not Success writes an error, so the callback stores
            // the failure instead.
            v_cmd += "'success'\n";
            PsCmdRun.ExecutePsCmd(v_cmd, OpenOrCloseHotspot_PsCallback, "open or close hotspot");
        }

        private static void OpenOrCloseHotspot_PsCallback(bool isSuccess, object input_obj, object output_obj, string errstr)
        {
            if (false == isSuccess)
            {
                NetDrvMng.att_lastRes = "execute ps for [OpenOrCloseHotspot_PsCallback] -- fail, err : " + errstr;
                return;
            }
            Collection<PSObject> ret_obj = (Collection<PSObject>)output_obj;
            string ret_log = string.Empty;
            foreach (PSObject obj in ret_obj)
            {
                string v_str = obj.BaseObject as string;
                if (null == v_str || 0 >= v_str.Length)
                {
                    continue;
                }
                // On the open path the script prints a state message and then success, so keeping
                // only the last non-empty line drops the state message and leaves "success".
                ret_log = v_str;
            }
            NetDrvMng.att_lastRes = ret_log;
        }

        /// <summary>
        /// Launches an elevated cmd through Start-Process -Verb runAs that stops the icssvc
        /// service, sets its PeerlessTimeoutEnabled registry value to 0 and starts the service
        /// again. The inner \" sequences reach cmd as plain quotes around the service name and the
        /// registry key.
        /// </summary>
        public static void TureOffHotspotPowerSaving()
        {
            NetDrvMng.att_lastRes = null;
            string v_cmd = string.Empty;

            v_cmd += "\r\n" +
                    "                    Start-Process cmd -ArgumentList '/s,/c,net stop \\\"icssvc\\\" & REG ADD \\\"HKLM\\SYSTEM\\CurrentControlSet\\Services\\icssvc\\Settings\\\" /V PeerlessTimeoutEnabled /T REG_DWORD /D 0 /F & net start \\\"icssvc\\\"' -Verb runAs\r\n" +
                    "                ";
            PsCmdRun.ExecutePsCmd(v_cmd, TureOffHotspotPowerSaving_PsCallback, "ture off hotspot power saving");
        }

        private static void TureOffHotspotPowerSaving_PsCallback(bool isSuccess, object input_obj, object output_obj, string errstr)
        {
            if (false == isSuccess)
            {
                NetDrvMng.att_lastRes = "execute ps for [TureOffHotspotPowerSaving_PsCallback] -- fail, err : " + errstr;
                return;
            }
            // "success" only means Start-Process launched the process. Without -Wait it does not
            // wait for the elevated cmd, and cmd's & runs each command whatever the previous one
            // returned, so neither the service restart nor the registry write is confirmed here.
            NetDrvMng.att_lastRes = "success";
        }

        /// <summary>
        /// Reads the current hotspot SSID and passphrase from the tethering manager and stores them
        /// joined by '#'; for example, SSID home and passphrase abc12345 give "home#abc12345". A
        /// consumer splitting on '#' must allow for an SSID or passphrase that itself contains '#'.
        /// </summary>
        public static void GetHotspotCfg()
        {
            NetDrvMng.att_lastRes = null;
            string v_cmd = string.Empty;
            v_cmd += "Add-Type -AssemblyName System.Runtime.WindowsRuntime\n";
            v_cmd += "$asTaskGeneric = ([System.WindowsRuntimeSystemExtensions].GetMethods() | ? { $_.Name -eq 'AsTask' -and $_.GetParameters().Count -eq 1 -and $_.GetParameters()[0].ParameterType.Name -eq 'IAsyncOperation`1' })[0]\n";
            v_cmd += "Function Await($WinRtTask, $ResultType)\n";
            v_cmd += "{\n";
            v_cmd += "$asTask = $asTaskGeneric.MakeGenericMethod($ResultType)\n";
            v_cmd += "$netTask = $asTask.Invoke($null, @($WinRtTask))\n";
            v_cmd += "$netTask.Wait(-1) | Out-Null\n";
            v_cmd += "$netTask.Result\n";
            v_cmd += "}\n";
            v_cmd += "$connectionProfile = [Windows.Networking.Connectivity.NetworkInformation, Windows.Networking.Connectivity, ContentType = WindowsRuntime]::GetInternetConnectionProfile()\n";
            v_cmd += "$tetheringManager = [Windows.Networking.NetworkOperators.NetworkOperatorTetheringManager, Windows.Networking.NetworkOperators, ContentType = WindowsRuntime]::CreateFromConnectionProfile($connectionProfile)\n";
            v_cmd += "$accessPoint = $tetheringManager.GetCurrentAccessPointConfiguration()\n";
            // The passphrase is placed in att_lastRes as plain text, next to the SSID.
            v_cmd += "$cfg = $accessPoint.Ssid + '#' + $accessPoint.Passphrase\n";
            v_cmd += "$cfg\n";
            PsCmdRun.ExecutePsCmd(v_cmd, GetHotspotInfo_PsCallback, "get hotspot cfg");
        }

        /// <summary>
        /// Keeps the last non-empty string line, which is the ssid#passphrase line the script
        /// prints last.
        /// </summary>
        private static void GetHotspotInfo_PsCallback(bool isSuccess, object input_obj, object output_obj, string errstr)
        {
            if (false == isSuccess)
            {
                NetDrvMng.att_lastRes = "execute ps for [GetHotspotInfo_PsCallback] -- fail, err : " + errstr;
                return;
            }
            Collection<PSObject> ret_obj = (Collection<PSObject>)output_obj;
            string ret_log = string.Empty;
            foreach (PSObject obj in ret_obj)
            {
                string v_str = obj.BaseObject as string;
                if (null == v_str || 0 >= v_str.Length)
                {
                    continue;
                }
                ret_log = v_str;
            }
            NetDrvMng.att_lastRes = ret_log;
        }

        /// <summary>
        /// Writes a new SSID and passphrase into the current access point configuration and then
        /// starts tethering. Both values are escaped and placed in single-quoted literals, so any
        /// quote characters in them reach the configuration unchanged.
        /// </summary>
        public static void SetHotsoptCfg(string ssid, string password)
        {
            NetDrvMng.att_lastRes = null;
            string v_cmd = string.Empty;
            v_cmd += "Add-Type -AssemblyName System.Runtime.WindowsRuntime\n";
            v_cmd += "$asTaskGeneric = ([System.WindowsRuntimeSystemExtensions].GetMethods() | ? { $_.Name -eq 'AsTask' -and $_.GetParameters().Count -eq 1 -and $_.GetParameters()[0].ParameterType.Name -eq 'IAsyncOperation`1' })[0]\n";
            v_cmd += "Function Await($WinRtTask, $ResultType)\n";
            v_cmd += "{\n";
            v_cmd += "$asTask = $asTaskGeneric.MakeGenericMethod($ResultType)\n";
            v_cmd += "$netTask = $asTask.Invoke($null, @($WinRtTask))\n";
            v_cmd += "$netTask.Wait(-1) | Out-Null\n";
            v_cmd += "$netTask.Result\n";
            v_cmd += "}\n";
            v_cmd += "Function AwaitAction($WinRtAction)\n";
            v_cmd += "{\n";
            // AwaitAction uses the non-generic single-parameter AsTask, the overload for an
            // IAsyncAction that has no result, and waits with no time limit.
            v_cmd += "$asTask = ([System.WindowsRuntimeSystemExtensions].GetMethods() | ? { $_.Name -eq 'AsTask' -and $_.GetParameters().Count -eq 1 -and !$_.IsGenericMethod })[0]\n";
            v_cmd += "$netTask = $asTask.Invoke($null, @($WinRtAction))\n";
            v_cmd += "$netTask.Wait(-1) | Out-Null\n";
            v_cmd += "}\n";
            v_cmd += "$connectionProfile = [Windows.Networking.Connectivity.NetworkInformation, Windows.Networking.Connectivity, ContentType = WindowsRuntime]::GetInternetConnectionProfile()\n";
            v_cmd += "$tetheringManager = [Windows.Networking.NetworkOperators.NetworkOperatorTetheringManager, Windows.Networking.NetworkOperators, ContentType = WindowsRuntime]::CreateFromConnectionProfile($connectionProfile)\n";
            // The current configuration object is fetched and edited in place, so fields other
            // than Ssid and Passphrase keep their present values.
            v_cmd += "$accessPoint = $tetheringManager.GetCurrentAccessPointConfiguration()\n";
            v_cmd += "$accessPoint.Ssid = '" + EscapePsSingleQuoted(ssid) + "'\n";
            v_cmd += "$accessPoint.Passphrase = '" + EscapePsSingleQuoted(password) + "'\n";
            // ConfigureAccessPointAsync is awaited, so StartTetheringAsync begins only after the
            // new configuration is applied.
            v_cmd += "AwaitAction ($tetheringManager.ConfigureAccessPointAsync($accessPoint))\n";
            v_cmd += "$result = Await ($tetheringManager.StartTetheringAsync()) ([Windows.Networking.NetworkOperators.NetworkOperatorTetheringOperationResult])\n";
            v_cmd += "if ($result.Status -ne 'Success') { Write-Error ('start tethering failed, status : ' + $result.Status) }\n";
            // The callback keeps the last non-empty line, so completion stores "success"; a start
            // that fails writes an error, so the callback stores the failure instead.
            v_cmd += "'success'\n";
            PsCmdRun.ExecutePsCmd(v_cmd, SetHotsoptCfg_PsCallback, "set hotspot cfg");
        }

        private static void SetHotsoptCfg_PsCallback(bool isSuccess, object input_obj, object output_obj, string errstr)
        {
            if (false == isSuccess)
            {
                NetDrvMng.att_lastRes = "execute ps for [GetHotspotInfo_PsCallback] -- fail, err : " + errstr;
                return;
            }
            Collection<PSObject> ret_obj = (Collection<PSObject>)output_obj;
            string ret_log = string.Empty;
            foreach (PSObject obj in ret_obj)
            {
                string v_str = obj.BaseObject as string;
                if (null == v_str || 0 >= v_str.Length)
                {
                    continue;
                }
                ret_log = v_str;
            }
            NetDrvMng.att_lastRes = ret_log;
        }

        /// <summary>
        /// Registers a scheduled task that runs appPath with appParam at user logon, under the
        /// current user's SID with the highest run level. The SID is read from whoami /all inside
        /// the script. att_lastRes is not reset, and only a failed run writes to it.
        /// </summary>
        public static void AddLogOnAppLaunchTask(string taskName, string appPath, string appParam)
        {
            string v_cmd = string.Empty;
            // whoami /all prints several sections. The user section has a header line containing
            // SID and a line of = signs under it, so the entry holding the SID is two lines below
            // the header.
            v_cmd += "$data = whoami /all\n";
            v_cmd += "foreach ($line in $data){\n";
            v_cmd += "if ($line -match \"SID\"){ #search for the first occurence of \"SID\"\n";
            // -match is a case-insensitive regular expression test, and the first line containing
            // SID ends the loop. IndexOf then finds that line's position in $data.
            v_cmd += "[int]$index = $data.indexof($line) + 2 #skip title + delimiter\n";
            v_cmd += "break\n";
            v_cmd += " }\n";
            v_cmd += "}\n";
            // The line is split on single spaces and the second piece is taken as the SID, which
            // assumes exactly one space between the user name and the SID. This first of the two
            // lines also writes the SID to the output, which the callback does not read.
            v_cmd += "$data[$index].split(' ')[1]\n";
            v_cmd += "$sid = $data[$index].split(' ')[1]\n";
            v_cmd += "$taskname = 'TASK_NAME'\n";
            v_cmd += "$taskdescription = \"open app with user log on.\"\n";
            v_cmd += "$action = New-ScheduledTaskAction -Execute APP_PATH -Argument APP_PARAM\n";
            v_cmd += "$trigger = New-ScheduledTaskTrigger -AtLogOn\n";
            // PT10S is an ISO 8601 duration, so the task starts ten seconds after logon.
            v_cmd += "$trigger.Delay = 'PT10S'\n";
            // The task may start on battery power and as soon as possible after a missed start,
            // may run for up to 365 days, and after a failure is restarted every minute, at most
            // 100 times.
            v_cmd += "$settings = New-ScheduledTaskSettingsSet -AllowStartIfOnBatteries -StartWhenAvailable -ExecutionTimeLimit (New-TimeSpan -Days 365) -RestartInterval (New-TimeSpan -Minutes 1) -RestartCount 100\n";
            // The Interactive logon type with RunLevel Highest runs the task in the user's
            // session, with elevated rights when the account has them.
            v_cmd += "$principal = New-ScheduledTaskPrincipal -LogonType Interactive -RunLevel Highest -UserId $sid\n";
            v_cmd += "Register-ScheduledTask -Action $action -Principal $principal -Trigger $trigger -TaskName $taskname -Description $taskdescription -Settings $settings\n";
            // TASK_NAME already sits inside quotes in the template, so only the escaped name is
            // inserted. APP_PATH and APP_PARAM have no quotes in the template and get wrapped
            // here; for example, C:\A B\x.exe becomes 'C:\A B\x.exe' in the
            // New-ScheduledTaskAction line.
            v_cmd = v_cmd.Replace("TASK_NAME", EscapePsSingleQuoted(taskName)).Replace("APP_PATH", "\'" + EscapePsSingleQuoted(appPath) + "\'").Replace("APP_PARAM", "\'" + EscapePsSingleQuoted(appParam) + "\'");
            PsCmdRun.ExecutePsCmd(v_cmd, AddLogOnAppLaunchTask_PsCallback, "add app launch task when user log on");
        }

        /// <summary>
        /// Writes att_lastRes only on failure; after success it keeps whatever value it had before.
        /// </summary>
        private static void AddLogOnAppLaunchTask_PsCallback(bool isSuccess, object input_obj, object output_obj, string errstr)
        {
            if (false == isSuccess)
            {
                NetDrvMng.att_lastRes = "execute ps for [AddLogOnAppLaunchTask] -- fail, err : " + errstr;
                return;
            }
        }

        /// <summary>
        /// Deletes the scheduled task with the given name. -Confirm:$false stops
        /// Unregister-ScheduledTask from prompting, since a non-interactive run could not answer a
        /// prompt. As with the add, only a failure is written to att_lastRes.
        /// </summary>
        public static void RemoteLogOnAppLaunchTask(string taskName)
        {
            string v_cmd = "Unregister-ScheduledTask -TaskName '" + EscapePsSingleQuoted(taskName) + "' -Confirm:$false";
            PsCmdRun.ExecutePsCmd(v_cmd, RemoteLogOnAppLaunchTask_PsCallback, "remote app launch task when user log on");
        }

        private static void RemoteLogOnAppLaunchTask_PsCallback(bool isSuccess, object input_obj, object output_obj, string errstr)
        {
            if (false == isSuccess)
            {
                NetDrvMng.att_lastRes = "execute ps for [RemoteLogOnAppLaunchTask] -- fail, err : " + errstr;
                return;
            }
        }

        /// <summary>
        /// Looks up a scheduled task by name and passes the caller's own callback straight to the
        /// runner, so the outcome reaches dlgIsTaskExist and not att_lastRes. That callback has to
        /// judge whether the task exists from the success flag or the returned objects.
        /// </summary>
        public static void IsExistLogOnAppLaunchTask(string taskName, PsCmdRun.RunPsCallback dlgIsTaskExist)
        {
            string v_cmd = "Get-ScheduledTask -TaskName '" + EscapePsSingleQuoted(taskName) + "'";
            PsCmdRun.ExecutePsCmd(v_cmd, dlgIsTaskExist, "is exist app launch task when user log on");
        }
    }
}
