/*
 * Downloads a URL to a local file in one blocking call, streaming the response body in 1024-byte
 * chunks into a newly created or truncated file. Progress, completion and failure are reported
 * through the optional DlgDownloadProgress callback. The bool result says whether the file was
 * written. A response without a positive Content-Length is refused before any file is touched.
 */
using System;
using System.IO;
using System.Net;

namespace CsUtility_ns
{
    public static class HttpFileDownload
    {
        /// <summary>
        /// isFialed is true only on the exception path. There both lengths are -1 and errstr
        /// carries the exception message; otherwise errstr is "successed".
        /// </summary>
        public delegate void DlgDownloadProgress(bool isFialed,long totalLen, long downloadLen, string errstr);
        public static bool DownloadFile(string url, string localFn, DlgDownloadProgress downloadProgressDlg)
        {
            HttpWebResponse webRes = null;
            try
            {
                HttpWebRequest webReq = (HttpWebRequest)WebRequest.Create(url);
                webRes = (HttpWebResponse)webReq.GetResponse();
                long totalLength = webRes.ContentLength;
                // ContentLength is -1 when the server sends no length, so such responses, like
                // empty ones, return false without ever invoking the callback.
                if (totalLength <= 0)
                {
                    webRes.Close();
                    return false;
                }
                using (Stream srm = webRes.GetResponseStream())
                { 
                    // The parent folder is taken up to the last backslash or slash and created if
                    // missing. A bare file name has no folder to create.
                    int sepIndex = localFn.LastIndexOfAny(new char[] { '\\', '/' });
                    if(sepIndex > 0 && !Directory.Exists(localFn.Substring(0, sepIndex)))
                    {
                        Directory.CreateDirectory(localFn.Substring(0, sepIndex));
                    }
                    using (Stream stm = new FileStream(localFn, FileMode.Create))
                    {
                        long DownloadTotal = 0;
                        byte[] bArr = new byte[1024];
                        int readLen = srm.Read(bArr, 0, bArr.Length);
                        while (readLen > 0)
                        {
                            stm.Write(bArr, 0, readLen);
                            readLen = srm.Read(bArr, 0, bArr.Length);
                            DownloadTotal += readLen;
                            // The reported count is capped at totalLength, so the callback never
                            // sees more downloaded than the header announced.
                            if (DownloadTotal >= totalLength)
                            {
                                DownloadTotal = totalLength;
                            }
                            if (downloadProgressDlg != null)
                            {
                                downloadProgressDlg(false,totalLength, DownloadTotal, "successed");
                            }
                        }
                        stm.Close();
                        // After the loop ends, the callback gets one last report with both lengths
                        // equal to totalLength, marking completion.
                        if (downloadProgressDlg != null)
                        {
                            downloadProgressDlg(false, totalLength, totalLength, "successed");
                        }
                    }
                    srm.Close();
                }
            }
            catch (Exception exp)
            {
                // Any failure here ends with the response closed, a failure report to the callback
                // and false returned, whether it came from the request, the response or file I/O.
                ConsoleLog.LogWarning("DownloadFile() fail -- exp : " + exp.Message);
                if (webRes != null)
                {
                    webRes.Close();
                }
                if (downloadProgressDlg != null)
                {
                    downloadProgressDlg(true, -1, -1, exp.Message);
                }
                return false;
            }
            return true;
        }
    }
}
