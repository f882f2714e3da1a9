/*
 * Starts asynchronous HTTP requests and passes each completion to a callback the caller supplies.
 * StartHttpRequest builds the request and writes any POST body synchronously. It then calls
 * BeginGetResponse with a ReqAndOtherObj as the async state; that object carries the request and
 * an extra caller object. A completion callback gets that pair back from AsyncState, then calls
 * EndGetResponse on the request. RequestComplete_DownloadFileBs_Callback is one such callback and
 * reads the whole response body into memory. The user agent is a static field that SetUserAgent
 * changes for every request built after the call.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.IO;

namespace CsUtility_ns
{
    public static class AsyncHttpHelper
    {
        /// <summary>
        /// Completion callbacks passed to StartHttpRequest must match this signature, because
        /// StartHttpRequest wraps them in an AsyncCallback.
        /// </summary>
        public delegate void DlgHttpReqFunc(IAsyncResult ar);
        /// <summary>
        /// Read each time a request is built, so a change affects only requests started later, from
        /// any caller.
        /// </summary>
        public static string sm_ua = "PostmanRuntime/7.22.0";
        public static void SetUserAgent(string ua)
        {
            sm_ua = ua;
        }

        /// <summary>
        /// Returning true only means the request was sent; it does not mean the request succeeded.
        /// An exception while building the request or writing the body is printed and gives false.
        /// Response errors reach reqCompleteFunc, which must cast AsyncState to ReqAndOtherObj to
        /// find the request.
        /// </summary>
        public static bool StartHttpRequest(string url, string method, string contentType, string bodycontent, DlgHttpReqFunc reqCompleteFunc, object otherObj)
        {
            // Each call adds the handler again with +=, and both this callback and the protocol
            // setting apply to the whole process, not just this request.
            ServicePointManager.ServerCertificateValidationCallback += new RemoteCertificateValidationCallback(ValidateRemoteCertificate);
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            try
            {
                HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(url);
                req.Method = method;
                req.ContentType = contentType;
                req.UserAgent = sm_ua;
                req.Timeout = 5000;

                // The body is written only when method is exactly "POST" (case-sensitive) and the
                // body is non-empty; for any other method, bodycontent is ignored.
                if (method == "POST" && bodycontent != null && bodycontent.Length > 0)
                {
                    using (StreamWriter streamWriter = new StreamWriter(req.GetRequestStream(), Encoding.UTF8))
                    {
                        streamWriter.Write(bodycontent);
                    }
                }

                // Bundles the request with the caller's object so the callback can reach both from
                // IAsyncResult.AsyncState.
                ReqAndOtherObj raoo = new ReqAndOtherObj();
                raoo.m_req = req;
                raoo.m_otherObj = otherObj;

                req.BeginGetResponse(new AsyncCallback(reqCompleteFunc), raoo);
            }
            catch (Exception e)
            {
                Console.WriteLine("http request failed, exp : " + e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Accepts a server certificate only when there are no policy errors. Otherwise it prints
        /// the subject and error flags and returns false, which makes the request fail.
        /// </summary>
        private static bool ValidateRemoteCertificate(object sender, X509Certificate cert,
       X509Chain chain, SslPolicyErrors error)
        {
            if (error == SslPolicyErrors.None)
                return true;

            Console.WriteLine("X509Certificate [{0}] Policy Error: '{1}'",
                cert.Subject,
                error.ToString());

            return false;
        }

        /// <summary>
        /// Each failure (wrong state type, failed response, read error) logs a warning and returns
        /// early. m_otherObj is not read here.
        /// </summary>
        public static void RequestComplete_DownloadFileBs_Callback(IAsyncResult asyncResult)
        {
            ReqAndOtherObj raoo = null;
            try
            {
                raoo = (asyncResult.AsyncState as ReqAndOtherObj);
            }
            catch (Exception e)
            {
                ConsoleLog.LogWarning("[check version file] raoo = (asyncResult.AsyncState as ReqAndOtherObj) -- fail, err : " + e?.ToString());
                return;
            }
            if (raoo == null || raoo.m_req == null)
            {
                ConsoleLog.LogWarning("[check version file] raoo == null || raoo.m_req == null");
                return;
            }

            HttpWebRequest req = raoo.m_req;
            HttpWebResponse res = null;

            try
            {
                // HttpWebRequest raises error status codes as WebException, so those cases end up
                // in the catch below, not in the status check.
                res = req.EndGetResponse(asyncResult) as HttpWebResponse;
            }
            catch (Exception e)
            {
                ConsoleLog.LogWarning("[check version file] req.EndGetResponse(asyncResult) -- fail, err : " + e?.ToString());
                return;
            }

            // A non-200 status closes the response and returns here.
            if (res.StatusCode != HttpStatusCode.OK)
            {
                ConsoleLog.LogWarning("[check version file] res.StatusCode != HttpStatusCode.OK : res.StatusCode = " + res.StatusCode.ToString());
                res.Close();
                return;
            }

            // The stream is closed on every path after this point, together with the response.
            Stream respStream = res.GetResponseStream();

            //下载
            byte[] bufferbyte = new byte[20480];
            int allbyte = 0;
            int currentByte = 0;
            List<byte[]> buffeList = new List<byte[]>();
            // Each read is copied into its own exact-size chunk, because the shared 20480-byte
            // buffer is overwritten on the next read. A failed read closes the response and
            // returns.
            try
            {
                while ((currentByte = respStream.Read(bufferbyte, 0, bufferbyte.Length)) > 0)
                {
                    byte[] curbytes = new byte[currentByte];
                    Array.Copy(bufferbyte, 0, curbytes, 0, currentByte);
                    buffeList.Add(curbytes);
                    allbyte += currentByte;
                }
            }
            catch (Exception e)
            {
                ConsoleLog.LogWarning("[check version file] respStream.Read() -- fail, err : " + e?.ToString());
                respStream.Close();
                res.Close();
                return;
            }
            // Example: reads of 20480 and 500 bytes give two chunks. rec is then 20980 bytes, and
            // the second chunk is copied in at offset 20480.
            byte[] rec = new byte[allbyte];
            int offset = 0;
            foreach (byte[] currentbuffer in buffeList)
            {
                Array.Copy(currentbuffer, 0, rec, offset, currentbuffer.Length);
                offset += currentbuffer.Length;
            }

            respStream.Close();
            res.Close();
        }


    }
}
