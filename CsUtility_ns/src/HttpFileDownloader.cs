/*
 * startDownload takes a URL, a local file name and HttpFileDownload's progress delegate type, and
 * returns true.
 */
namespace CsUtility_ns
{
    /*
     * 使用方法：
     * HttpFileDownloader d = new HttpFileDownloader();
     * d.startDownload(url,localfn,null);
    */ 
    public class HttpFileDownloader
    {
        public bool startDownload(string url,string localFn,HttpFileDownload.DlgDownloadProgress dlgProgress)
        {

            return true;
        }
    }
}
