/*
 * Tests the setup launcher, the registry checks and the installer class under Mono. The launcher
 * runs as a child mono process with MONO_REGISTRY_PATH pointed at a temp folder, so its registry
 * reads see only the keys SetVcKey writes there. The tests answer its message box by button name
 * and window title. The registry test writes to this process's own LocalMachine and deletes both
 * trees in finally. The installer test first runs installutil, then drives SetupCtrl through
 * Install, Commit and Uninstall in a separate AppDomain with XDG_DATA_HOME pointed at a temp
 * folder, and reads the install log written there.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Dordelix.Tests.DordelixProgram;
using Microsoft.Win32;
using SetupLaunch_ns;
using Xunit;

namespace Dordelix.Tests.Setup
{
    public class SetupTests
    {
        /// <summary>
        /// Keys read by SetupRegCtrl; the registry test creates them and removes them again.
        /// </summary>
        private const string cm_vcKey = "SOFTWARE\\Microsoft\\VisualStudio\\14.0\\VC\\Runtimes\\X64";
        private const string cm_netKey = "SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full";

        /// <summary>Runs DordelixSetup.exe as the README starts it, with its own Mono registry folder.</summary>
        private static Process StartLauncher(string registryDir)
        {
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(DordelixApp.BuiltDir("SetupLaunch_ns"), "DordelixSetup.exe") + "\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = registryDir;
            // MONO_IOMAP=all makes Mono match paths regardless of case and backslashes, so
            // Windows-style paths in the launcher resolve.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(psi);
        }

        /// <summary>A Mono registry folder holding the VC runtime key (Mono keeps each key as a values.xml).</summary>
        private static string SetVcKey()
        {
            string dir = Wait.TempDir();
            // The folder path mirrors cm_vcKey, and the values.xml gives Version the string v14.0.
            string key = Path.Combine(dir, "LocalMachine", "software", "microsoft", "visualstudio", "14.0", "vc", "runtimes", "x64");
            Directory.CreateDirectory(key);
            File.WriteAllText(Path.Combine(key, "values.xml"), "<values>\n<value name=\"Version\"\ntype=\"string\">v14.0</value>\n</values>\n");
            return dir;
        }

        [Fact]
        public void LauncherAsksTheUserAndEndsOnCancel()
        {
            Process p = StartLauncher(SetVcKey());
            // Cancel on the launcher's question must end it with exit code 0.
            Assert.True(DordelixApp.ClickButton("Cancel", "Mugen安裝--提示:"));
            Assert.True(p.WaitForExit(10000));
            Assert.Equal(0, p.ExitCode);
        }

        [Fact]
        public void LauncherOnOkStartsTheBundledSetupWhichUnderMonoIsLookedForBesideTheMonoBinary()
        {
            Process p = StartLauncher(SetVcKey());
            Assert.True(DordelixApp.ClickButton("OK", "Mugen安裝--提示:"));
            Assert.True(p.WaitForExit(10000));
            // After OK, the launcher's output must report that starting the setup process failed.
            Assert.Contains("StartProcess() -- fail", p.StandardOutput.ReadToEnd());
        }

        [Fact]
        public void LauncherRunsTheRuntimeInstallerWhenTheVcKeyIsMissingAndAsksEvenWhenThatFails()
        {
            // An empty registry folder has no VC key, so the launcher first tries the runtime
            // installer. That start fails with Cannot find the specified file, and the launcher
            // still asks.
            Process p = StartLauncher(Wait.TempDir());
            Assert.True(DordelixApp.ClickButton("Cancel", "Mugen安裝--提示:"));
            Assert.True(p.WaitForExit(10000));
            Assert.Equal(0, p.ExitCode);
            Assert.Contains("StartProcess() -- fail, exp : Cannot find the specified file", p.StandardOutput.ReadToEnd());
        }

        [Fact]
        public void RegistryRulesForValuesAndTheFrameworkRelease()
        {
            try
            {
                // Version is null while the key is absent, and still null when the key holds only
                // Other. Once Version is set, the VC runtime is no longer reported as needed.
                Assert.Null(SetupRegCtrl.FindValue(RegistryHive.LocalMachine, cm_vcKey, "Version"));
                Assert.True(SetupRegCtrl.IsNeedSetupVcRedistX64());
                using (var k = Registry.LocalMachine.CreateSubKey(cm_vcKey)) k.SetValue("Other", "x");
                Assert.Null(SetupRegCtrl.FindValue(RegistryHive.LocalMachine, cm_vcKey, "Version"));
                using (var k = Registry.LocalMachine.CreateSubKey(cm_vcKey)) k.SetValue("Version", "v14.0");
                Assert.Equal("v14.0", SetupRegCtrl.FindValue(RegistryHive.LocalMachine, cm_vcKey, "Version"));
                Assert.False(SetupRegCtrl.IsNeedSetupVcRedistX64());

                // For the framework, the Release value decides. A missing key, a key holding only
                // Other, and 461807 all need setup; 461808 does not.
                Assert.True(SetupRegCtrl.IsNeedSetupNetFramework4_7_2());
                using (var k = Registry.LocalMachine.CreateSubKey(cm_netKey)) k.SetValue("Other", 1);
                Assert.True(SetupRegCtrl.IsNeedSetupNetFramework4_7_2());
                using (var k = Registry.LocalMachine.CreateSubKey(cm_netKey)) k.SetValue("Release", 461807);
                Assert.True(SetupRegCtrl.IsNeedSetupNetFramework4_7_2());
                using (var k = Registry.LocalMachine.CreateSubKey(cm_netKey)) k.SetValue("Release", 461808);
                Assert.False(SetupRegCtrl.IsNeedSetupNetFramework4_7_2());
            }
            finally
            {
                // With false, no exception is thrown for an absent tree. Both deletes run even
                // after a failing assert.
                Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\Microsoft\\VisualStudio\\14.0", false);
                Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\Microsoft\\NET Framework Setup", false);
            }
        }

        /// <summary>Installs through SetupCtrl in a domain of its own, with the context an installer host gives.</summary>
        public class Host : MarshalByRefObject
        {
            /// <summary>
            /// Puts only assemblypath, a backslash path, into a fresh InstallContext, then runs
            /// Install, Commit and Uninstall. For each failing step it appends the inner (or outer)
            /// exception's type name as install:Name; or uninstall:Name;. Commit is not caught.
            /// </summary>
            public string Run(string installDir)
            {
                var ctrl = new DordelixSetupCtrl.SetupCtrl();
                ctrl.Context = new InstallContext();
                ctrl.Context.Parameters["assemblypath"] = installDir + "\\DordelixSetupCtrl.dll";
                string result = "";
                try { ctrl.Install(new Hashtable()); } catch (Exception e) { result += "install:" + (e.InnerException ?? e).GetType().Name + ";"; }
                ctrl.Commit(new Hashtable());
                try { ctrl.Uninstall(new Hashtable()); } catch (Exception e) { result += "uninstall:" + (e.InnerException ?? e).GetType().Name + ";"; }
                // Writes the collected log out to its file before returning, so the test can read
                // it.
                CsUtility_ns.ConsoleLog.UpdateLogToLogFile();
                return result;
            }
        }

        [Fact]
        public void InstallerClassLogsItsStepsCreatesTheTempFolderAndStopsAtTheFirewall()
        {
            string home = Wait.TempDir();
            string setupDir = DordelixApp.BuiltDir("DordelixSetupCtrl");

            // in Mono's installutil: the constructor and OnBeforeInstall run; it hands no Context, so Install stops there
            var psi = new ProcessStartInfo("mono", "/usr/lib/mono/4.5/installutil.exe DordelixSetupCtrl.dll") { WorkingDirectory = setupDir, UseShellExecute = false, RedirectStandardOutput = true };
            psi.EnvironmentVariables["XDG_DATA_HOME"] = home;
            var p = Process.Start(psi);
            string output = p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(30000));
            string log = File.ReadAllText(Directory.GetFiles(Path.Combine(home, "Dordelix"), "DordelixInstallLog_*.log").Single());
            Assert.Contains("==== start dordelix install or uninstall ====", log);
            Assert.Contains("... OnBeforeInstall", log);

            // with the context a Windows installer host gives: the missing Dordelix.exe, then the firewall's COM activation
            string installDir = Wait.TempDir();
            string old = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // Set in this process because the new AppDomain runs in the same process; finally
            // restores the old value.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", installDir);
            try
            {
                // Host derives from MarshalByRefObject, so CreateInstanceAndUnwrap returns a proxy
                // and Run executes inside the new domain.
                AppDomain domain = AppDomain.CreateDomain("setup", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory });
                var host = (Host)domain.CreateInstanceAndUnwrap(typeof(Host).Assembly.FullName, typeof(Host).FullName);
                // The first run has no Dordelix.exe, so install fails on the missing file. After
                // an empty Dordelix.exe is written, install gets past that check to the firewall's
                // COM activation, which Mono does not implement. Uninstall stops there both times.
                Assert.Equal("install:FileNotFoundException;uninstall:NotImplementedException;", host.Run(installDir));
                File.WriteAllText(Path.Combine(installDir, "Dordelix.exe"), "");
                Assert.Equal("install:NotImplementedException;uninstall:NotImplementedException;", host.Run(installDir));
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", old);
            }
            string log2 = File.ReadAllText(Directory.GetFiles(Path.Combine(installDir, "Dordelix"), "DordelixInstallLog_*.log").Single());
            // The log must record the path as installDir joined with a backslash, the same form
            // assemblypath used.
            Assert.Contains("dordelixPath: " + installDir + "\\Dordelix.exe", log2);
        }
    }
}
