// Stand-in for the Rapr.Utils driver store (a device), holding only what NetDrvMng calls.
// The store is the folder that the DORDELIX_DRIVER_STORE_DIR setting names: every .inf file under
// it is one package. With the setting unset the store has no packages.
using System;
using System.Collections.Generic;
using System.IO;

namespace Rapr.Utils
{
    public class DriverStoreEntry
    {
        public string DriverInfName { get; set; } = "";
        public string DriverFolderLocation { get; set; } = "";
    }

    public class DismUtil
    {
        public const string cm_storeDirSetting = "DORDELIX_DRIVER_STORE_DIR";

        public List<DriverStoreEntry> EnumeratePackages()
        {
            List<DriverStoreEntry> entries = new List<DriverStoreEntry>();
            string dir = Environment.GetEnvironmentVariable(cm_storeDirSetting);
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
            {
                return entries;
            }
            foreach (string inf in Directory.GetFiles(dir, "*.inf", SearchOption.AllDirectories))
            {
                entries.Add(new DriverStoreEntry { DriverInfName = Path.GetFileName(inf), DriverFolderLocation = inf });
            }
            return entries;
        }

        public bool DeleteDriver(DriverStoreEntry entry, bool forceDelete)
        {
            if (entry == null || !File.Exists(entry.DriverFolderLocation))
            {
                return false;
            }
            File.Delete(entry.DriverFolderLocation);
            return true;
        }
    }
}
