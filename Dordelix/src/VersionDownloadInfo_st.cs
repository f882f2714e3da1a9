/*
 * Field-only data holders for firmware version records: version strings, a download page address,
 * and a list of per-file entries with name, relative path and MD5 value.
 */
using System.Collections.Generic;

namespace Dordelix
{
    public class FirmwareFileCheckInfo_st
    {
        public string m_fileName = "";
        public string m_fileRelativePath = "";
        public string m_fileMd5Value = "";
    }

    /// <summary>
    /// 固件版本文件 (服务器的 version 与本地的 download_version) 的内容
    /// </summary>
    public class VersionDownloadInfo_st
    {
        public string m_version = "";
        public string m_drvcmp_version = "";
        public string m_dordelixAssemblyVersion = "";
        public string m_newSetupFileDownloadPageUrl = "";
        /// <summary>
        /// Starts as an empty list rather than null.
        /// </summary>
        public List<FirmwareFileCheckInfo_st> m_firmwareFileCheckInfoList = new List<FirmwareFileCheckInfo_st>();
    }
}
