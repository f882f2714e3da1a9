/*
 * Performs blocking HTTP or HTTPS requests and gathers the outcome into an HttpHelperRes instead
 * of throwing on network errors. SyncHttpRequest builds the request, applies extra headers and
 * writes an optional UTF-8 body. It then reads the whole response into one byte array and decodes
 * it as UTF-8. A bind delegate on the request's ServicePoint records the remote address in static
 * fields, which are then copied into the result, so concurrent calls share that state. HTTPS
 * requests also install a process-wide certificate validation callback.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Net;

namespace CsUtility_ns
{
    /// <summary>
    /// Result of one SyncHttpRequest call. m_isReqOk is true only for status 200. m_errStr holds
    /// the exception message on network failure, or the decoded body on other statuses. m_resBs
    /// stays null when no response was received.
    /// </summary>
    public class HttpHelperRes
    {
        public string m_serverIp = "";
        public int m_serverPort = 0;
        public string m_errStr = "";
        public string m_resStr = "";
        public bool m_isReqOk = false;
        public byte[] m_resBs = null;
        public HttpHelperRes()
        {
        }
    }
    public static class HttpHelper
    {
        /// <summary>
        /// Last remote endpoint seen by BindIPEndPointDlg, shared by all requests in the process.
        /// </summary>
        private static string sm_lastBindServerRemoteIpAddr = "";
        private static int sm_lastBindServerRemotePort = 0;

        /// <summary>
        /// 访问
        /// </summary>
        /// <param name="method">请求方式，POST,GET</param>
        /// <param name="url">访问的地址</param>
        /// <param name="addHeaderDict">附加的请求头</param>
        /// <param name="bodys">请求体</param>
        /// <param name="timeoutMs">超时</param>
        /// <returns>请求后服务器返回的值</returns>
        public static HttpHelperRes SyncHttpRequest(string method, string url, Dictionary<string, string> addHeaderDict, string bodys, int timeoutMs = 10000)
        {
            ConsoleLog.Log("http start ------------------------------------------------------------");
            ConsoleLog.Log("url: " + url);

            HttpHelperRes res = new HttpHelperRes();

            HttpWebRequest httpWebRequest = null;
            HttpWebResponse httpWebResponse = null;
            if (url.Contains("https://"))
            {
                // This assignment replaces the global callback for every later request in the
                // process, not just this one.
                System.Net.ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(CheckValidationResult);
                httpWebRequest = (HttpWebRequest)WebRequest.CreateDefault(
                    new Uri(url)
                );
            }
            else
            {
                httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
            }
            // The delegate is called when a connection is opened, so the recorded address belongs
            // to the most recently opened connection.
            httpWebRequest.ServicePoint.BindIPEndPointDelegate = new BindIPEndPoint(BindIPEndPointDlg);
            httpWebRequest.Method = method;
            // The timeout covers both GetRequestStream and GetResponse.
            httpWebRequest.Timeout = timeoutMs;

            if (addHeaderDict != null)
            {
                foreach (KeyValuePair<string, string> kv in addHeaderDict)
                {
                    // Restricted headers such as Content-Type or User-Agent are set through the
                    // request's properties, since the header collection refuses them. Headers
                    // already present are replaced rather than appended as a second value.
                    if (WebHeaderCollection.IsRestricted(kv.Key))
                    {
                        SetRestrictedHeader(httpWebRequest, kv.Key, kv.Value);
                    }
                    else if (string.IsNullOrEmpty(httpWebRequest.Headers.Get(kv.Key)))
                    {
                        httpWebRequest.Headers.Add(kv.Key, kv.Value);
                    }
                    else
                    {
                        httpWebRequest.Headers.Set(kv.Key, kv.Value);
                    }
                }
            }

            // bodys must be non-null; an empty string sends no body at all.
            if (bodys.Length > 0)
            {
                byte[] btBody = Encoding.UTF8.GetBytes(bodys);
                try
                {
                    // Opening the request stream sends the headers, so every header must already
                    // be set before this point.
                    using (Stream stream = httpWebRequest.GetRequestStream())
                    {
                        stream.Write(btBody, 0, btBody.Length);
                    }
                }
                catch (System.Net.WebException e)
                {
                    res.m_errStr = e.Message;
                    ConsoleLog.LogWarning("http failed: url: " + url + "\n" +
                        " http failed err: " + e.Message);
                    ConsoleLog.Log("http end --------------------------------------------------------------");
                    return res;
                }
            }
            //获取服务器返回的资源
            try
            {
                // HttpWebRequest throws WebException for error statuses such as 404 or 500, so
                // those end here with only m_errStr set and no body kept.
                httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            }
            catch (System.Net.WebException e)
            {
                res.m_errStr = e.Message;
                ConsoleLog.LogWarning("http failed: url: " + url + "\n" +
                    " http failed err: " + e.Message);
                ConsoleLog.Log("http end --------------------------------------------------------------");
                return res;
            }

            if (httpWebResponse != null)
            {
                res.m_serverIp = sm_lastBindServerRemoteIpAddr;
                res.m_serverPort = sm_lastBindServerRemotePort;
                Stream responseStream = httpWebResponse.GetResponseStream();
                //读取服务器返回信息
                byte[] bys = new byte[1024];
                // Each read is copied into its own exact-length array because bys is reused, and
                // the pieces are joined afterwards. For example, 2500 bytes read as 1024, 1024 and
                // 452 give totalLen 2500 and copy offsets 0, 1024 and 2048.
                List<byte[]> ls_bufBys = new List<byte[]>();
                int thisreadLen = 0;
                int totalLen = 0;
                while (true)
                {
                    thisreadLen = responseStream.Read(bys, 0, bys.Length);
                    if (thisreadLen <= 0)
                    {
                        break;
                    }
                    byte[] oneBuf = new byte[thisreadLen];
                    Array.Copy(bys, 0, oneBuf, 0, thisreadLen);
                    ls_bufBys.Add(oneBuf);
                    totalLen += thisreadLen;
                }
                byte[] resBs = new byte[totalLen];
                int offset = 0;
                foreach (byte[] item in ls_bufBys)
                {
                    Array.Copy(item, 0, resBs, offset, item.Length);
                    offset += item.Length;
                }
                res.m_resBs = resBs;
                responseStream.Close();
                httpWebResponse.Close();

                // StatusCode stays readable after Close. Only 200 counts as success, so statuses
                // like 201 or 204 that reach here put the decoded body in m_errStr.
                if (httpWebResponse.StatusCode == HttpStatusCode.OK)
                {
                    res.m_isReqOk = true;
                    res.m_resStr = Encoding.UTF8.GetString(resBs);
                    ConsoleLog.Log("http res content: " + res.m_resStr);
                }
                else
                {
                    res.m_isReqOk = false;
                    res.m_errStr = Encoding.UTF8.GetString(resBs);
                    ConsoleLog.Log("http err content: " + res.m_errStr);
                }
            }
            ConsoleLog.Log("http end --------------------------------------------------------------");
            return res;
        }

        /// <summary>
        /// Maps the four restricted headers it knows to request properties; any other restricted
        /// name is logged and dropped.
        /// </summary>
        private static void SetRestrictedHeader(HttpWebRequest httpWebRequest, string name, string value)
        {
            switch (name.ToLowerInvariant())
            {
                case "accept": httpWebRequest.Accept = value; break;
                case "content-type": httpWebRequest.ContentType = value; break;
                case "referer": httpWebRequest.Referer = value; break;
                case "user-agent": httpWebRequest.UserAgent = value; break;
                default: ConsoleLog.LogWarning("header can not be set: " + name); break;
            }
        }

        /// <summary>
        /// Accepts a certificate only when the platform reported no policy errors.
        /// </summary>
        private static bool CheckValidationResult(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        {
            return errors == System.Net.Security.SslPolicyErrors.None;
        }
        public static IPEndPoint BindIPEndPointDlg(ServicePoint servicePoint, IPEndPoint remoteEndPoint, int retryCount)
        {
            sm_lastBindServerRemoteIpAddr = remoteEndPoint.Address.ToString();
            sm_lastBindServerRemotePort = remoteEndPoint.Port;
            // Returning null lets the system pick the local endpoint; the method is used only to
            // record the remote one.
            return null;
        }
    }
}
