/*
 * Runs the component and driver management code against scripts from the fakes/cmds folder and
 * folders under a temp directory. The constructor makes the scripts executable and puts them first
 * on PATH. It also points environment variables at per-test state files and a driver store folder,
 * which the tests later read to see what the commands did. Results come from captured console
 * output, from those files, and from NetDrvMng.att_lastRes, which each NetDrvMng call sets.
 * Dispose restores PATH and clears the store variable.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using CsUtility_ns;
using Xunit;

namespace Dordelix.Tests.CsUtility
{
    /// <summary>NetDrvMng and DordelixCmpMng run through PsCmdRun and pwsh, with fake netcfg-style
    /// commands (tests/fakes/cmds) on PATH and a driver store folder playing the machine.</summary>
    public class MachineTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own temp directory and
        /// state files.
        /// </summary>
        private readonly string m_dir = Wait.TempDir();
        private readonly string m_oldPath = Environment.GetEnvironmentVariable("PATH");

        public MachineTests()
        {
            string fakes = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fakes", "cmds");
            // Runs chmod +x on the three scripts and waits for it to finish before PATH is
            // changed.
            using (var p = System.Diagnostics.Process.Start("chmod", "+x " + fakes + "/netcfg " + fakes + "/ipconfig " + fakes + "/netsh")) p.WaitForExit();
            // The scripts folder comes first, so its commands are found before any others of the
            // same name. The ':' separator is the Unix form of PATH.
            Environment.SetEnvironmentVariable("PATH", fakes + ":" + m_oldPath + ":" + Environment.GetEnvironmentVariable("HOME") + "/.dotnet/tools");
            Environment.SetEnvironmentVariable("FAKE_NETCFG_STATE", Path.Combine(m_dir, "state"));
            Environment.SetEnvironmentVariable("FAKE_ADAPTER_STATE", Path.Combine(m_dir, "adapter"));
            Directory.CreateDirectory(Path.Combine(m_dir, "store"));
            Environment.SetEnvironmentVariable("DORDELIX_DRIVER_STORE_DIR", Path.Combine(m_dir, "store"));
            Environment.SetEnvironmentVariable("FAKE_OS_CAPTION", "Microsoft Windows 10 Pro");
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("PATH", m_oldPath);
            Environment.SetEnvironmentVariable("DORDELIX_DRIVER_STORE_DIR", null);
        }

        [Fact]
        public void StartMaintainCmpInstallsTheComponentAndReadsTheOsVersion()
        {
            string inf = Path.Combine(m_dir, "yhxcmp.inf");
            // The inf file's only line carries the version text, and the same 1.0.5 is passed as
            // the required version.
            File.WriteAllText(inf, "; Dordelix Network Ver: 1.0.5\n");
            // Starts as true, so the assert below shows that StartMaintainCmp set it to false.
            bool restart = true;
            var log = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(log);
            try { Assert.True(DordelixCmpMng.StartMaintainCmp(inf, "1.0.5", "", ref restart)); }
            finally { Console.SetOut(console); }
            Assert.Contains("execute ps for [AllIncConfigSet] -- successed", log.ToString());
            Assert.Contains("SetIsEnabledDordelixCmp() result: [set is enabled dordelix cmp: enabled is 1 : \nset is enabled dordelix cmp complete]", log.ToString());
            // every offload setting and the IPv6 binding of the fake adapter disabled, the component's binding enabled
            string adapter = File.ReadAllText(Path.Combine(m_dir, "adapter"));
            // Matches every key whose value is true or "RxTxEnabled". The sequence must hold only
            // the component binding, so any offload setting or binding still on fails the
            // comparison.
            Assert.Equal(new[] { "\"MS_mugencmp\": true" }, Regex.Matches(adapter, "\"\\w+\": (true|\"RxTxEnabled\")").Cast<Match>().Select(m => m.Value));
            Assert.False(restart);
            // The state file holds the version the install step recorded.
            Assert.Equal("1.0.5", File.ReadAllText(Path.Combine(m_dir, "state")).Trim());
            Assert.Equal("10", DordelixCmpMng.sm_winOsVersionNumStr);

            // a caption with the version in brackets counts by its major number
            Environment.SetEnvironmentVariable("FAKE_OS_CAPTION", "Microsoft Windows [版本 10.0.22000.160]");
            // Cleared, so the second run must read the OS version again instead of reusing the
            // stored value.
            DordelixCmpMng.sm_winOsVersionNumStr = "";
            Assert.True(DordelixCmpMng.StartMaintainCmp(inf, "1.0.5", "", ref restart));
            Assert.Equal("10", DordelixCmpMng.sm_winOsVersionNumStr);
        }

        [Fact]
        public void NetDrvMngParsesVersionsCountsAndOsNames()
        {
            // With the version file present, its text is the result; once it is deleted, the
            // result is an empty string.
            File.WriteAllText(Path.Combine(m_dir, "state"), "2.3.4");
            NetDrvMng.GetDordelixCmpVersion();
            Assert.Equal("2.3.4", NetDrvMng.att_lastRes);
            File.Delete(Path.Combine(m_dir, "state"));
            NetDrvMng.GetDordelixCmpVersion();
            Assert.Equal("", NetDrvMng.att_lastRes);
            NetDrvMng.GetConnectifyInfo();
            Assert.Equal("", NetDrvMng.att_lastRes);

            Directory.CreateDirectory(Path.Combine(m_dir, "store", "a"));
            File.WriteAllText(Path.Combine(m_dir, "store", "a", "yhxcmp.inf"), "");
            File.WriteAllText(Path.Combine(m_dir, "store", "yhxcmp.inf"), "");
            File.WriteAllText(Path.Combine(m_dir, "store", "YHXCMP.inf"), "");
            Assert.Equal(2, NetDrvMng.GetDordelixCmpInfInDrvLibCount());
            // After the delete the count falls to 0. A second delete reports fail because nothing
            // is left to remove.
            NetDrvMng.DeleteDordelixCmp();
            Assert.Equal("delete dordelix cmp [yhxcmp.inf] -- successed", NetDrvMng.att_lastRes);
            Assert.Equal(0, NetDrvMng.GetDordelixCmpInfInDrvLibCount());
            NetDrvMng.DeleteDordelixCmp();
            Assert.Equal("delete dordelix cmp [yhxcmp.inf] -- fail", NetDrvMng.att_lastRes);

            Environment.SetEnvironmentVariable("FAKE_OS_CAPTION", "Microsoft Windows Server 2016 Datacenter");
            // A caption without brackets comes back whole.
            NetDrvMng.GetWinOsVersionDesc();
            Assert.Equal("Microsoft Windows Server 2016 Datacenter", NetDrvMng.att_lastRes);

            // netsh's blank line before its no-interface message is no wireless interface
            NetDrvMng.IsHaveWifiNet();
            Assert.False((bool)NetDrvMng.att_lastRes);

            // a command pwsh cannot find (no fakes on PATH) is reported as a failed run
            Environment.SetEnvironmentVariable("PATH", m_oldPath);
            NetDrvMng.AllIncConfigSet();
            Assert.StartsWith("execute ps for [AllIncConfigSet] -- fail", (string)NetDrvMng.att_lastRes);
        }

        [Fact]
        public void FirewallHardwareIdAndTimedCloseRunAsFarAsThisMachineAllows()
        {
            // No such executable exists in the temp folder, so the call throws
            // FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => FwRuleMng.AllowAppUseFirewall(Path.Combine(m_dir, "Dordelix.exe")));
            // The device id must equal the MD5 string of the UTF-8 bytes of the CPU id followed by
            // the BIOS serial.
            Assert.Equal(ShBase64.GetMD5_str(System.Text.Encoding.UTF8.GetBytes(HardwareInfo.GetCpuId() + HardwareInfo.GetBIOSSerialNumber())), HardwareInfo.GetDeviceId());
            // No window with that title exists here. After a short sleep, the waiting flag must be
            // clear.
            AutoTimingCloseMsgBoxAndExecuteTask.TimingCloseMsgBoxByWindowNameWithRestartDordelix("Dordelix--提示:", 10);
            Thread.Sleep(300);
            Assert.False(AutoTimingCloseMsgBoxAndExecuteTask.sm_isWaitAtTime);
        }
    }
}
