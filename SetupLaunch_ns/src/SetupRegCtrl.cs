/*
 * Reads HKLM registry values to decide whether prerequisites are already installed. FindValue
 * opens a key and returns the named value, or null when the key or the value is missing. The
 * runtime check relies on that null, while the .NET check opens its key directly and compares the
 * Release number with 461808.
 */
using System;
using Microsoft.Win32;

namespace SetupLaunch_ns
{
    public static class SetupRegCtrl
    {
        public static object FindValue(RegistryHive mainRoot, string fullDir, string valueName)
        {
            // RegistryView.Default follows the process bitness, so a 32-bit process reads the
            // redirected 32-bit view of SOFTWARE.
            using (RegistryKey root = RegistryKey.OpenBaseKey(mainRoot, RegistryView.Default))
            using (RegistryKey rkMachine = root.OpenSubKey(fullDir))
            {
                if (rkMachine != null && rkMachine.GetValue(valueName) != null)
                {
                    return rkMachine.GetValue(valueName);
                }
                return null;
            }
        }

        public static bool IsNeedSetupNetFramework4_7_2()
        {
            bool isNeededSetup = false;
            using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
            using (RegistryKey rkMachine = root.OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full\\"))
            {
                if (rkMachine != null && rkMachine.GetValue("Release") != null)
                {
                    // The cast expects Release to be stored as a DWORD; for example, 528040
                    // returns false and 460805 returns true.
                    int releaseKey = (int)rkMachine.GetValue("Release");

                    //4.7.2 461808
                    if (releaseKey >= 461808)
                        return false;
                    else
                        return true;
                }
                else
                {
                    //.NET Framework Version 4.5 or later is not detected.
                    Console.WriteLine(".NET Framework Version 4.5 or later is not detected.");
                    isNeededSetup = true;
                }
            }

            return isNeededSetup;
        }

        //"14.0" = vcredist_2017_x64
        public static bool IsNeedSetupVcRedistX64()
        {
            // Only the presence of Version is checked, not its content, so any value under the
            // 14.0 x64 key counts as installed.
            if (SetupRegCtrl.FindValue(RegistryHive.LocalMachine, "SOFTWARE\\Microsoft\\VisualStudio\\14.0\\VC\\Runtimes\\X64\\", "Version") == null)
            {
                return true;
            }
            return false;
        }
    }
}
