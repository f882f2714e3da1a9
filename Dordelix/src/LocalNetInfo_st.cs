namespace Dordelix
{
    /// <summary>
    /// 本地端口文件 (localnet_info) 的内容
    /// </summary>
    public class LocalNetInfo_st
    {
        public int m_fixexSerListenPort = 0;
        public int m_webUiSerListenPort = 0;
    }
}
