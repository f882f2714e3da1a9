/*
 * Runs DordelixCmpMng.StartMaintainCmp from the command line with the inf path, the new version
 * and an optional third path, which is empty when absent. It prints the result and the restart
 * flag, then exits with 0 on success, 1 on failure or 2 when there are too few arguments.
 */
using System;
using CsUtility_ns;

namespace CmpMaintain_ns
{
    /// <summary>
    /// Runs DordelixCmpMng.StartMaintainCmp: CmpMaintain.exe cmpInfFilePath newDrvCmpVersion [connectifyCmpFilePath]
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: CmpMaintain.exe cmpInfFilePath newDrvCmpVersion [connectifyCmpFilePath]");
                return 2;
            }
            bool isNeedRestartOs = false;
            bool ok = DordelixCmpMng.StartMaintainCmp(args[0], args[1], args.Length > 2 ? args[2] : "", ref isNeedRestartOs);
            Console.WriteLine("StartMaintainCmp: " + ok + ", os version: [" + DordelixCmpMng.sm_winOsVersionNumStr + "], need restart os: " + isNeedRestartOs);
            return ok ? 0 : 1;
        }
    }
}
