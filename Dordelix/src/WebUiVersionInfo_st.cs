namespace Dordelix
{
    /// <summary>
    /// 界面版本文件 (webui_version) 的内容
    /// </summary>
    public class WebUiVersionInfo_st
    {
        public string m_webui_version = "";
    }
}
