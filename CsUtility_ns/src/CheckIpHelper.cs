/*
 * Picks a reachable server address from a list of main IPs and keeps that list in a local file.
 * The file holds JSON scrambled with ShBase64.InternalEncode_v2. init must run first: it loads the
 * saved list, or keeps two built-in defaults. checkAndSelectionkUsableMainIp probes the list, and
 * if no address answers it fetches a new list from a fallback URL and probes again. It then saves
 * the list. A probe posts a JSON check request to each address in random order and stops at the
 * first one that answers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CsUtility_ns
{
    /// <summary>
    /// Form of the list as stored on disk; m_genDateTime is the local time at which the file was
    /// written.
    /// </summary>
    public class MainIpList_St
    {
        public List<string> m_mainIpList = new List<string>();
        public string m_genDateTime = "";
    }

    public class CheckIpHelper_httpReq
    {
        /// <summary>
        /// Reply envelope; when code is 200, msg holds a serialized WarriorMonkCheckRes.
        /// </summary>
        public class HttpGoSerReply_st
        {
            public Int32 code = 0;
            public string msg = "";
        }
        public class WarriorMonkCheckReq : MsgBaseReq
        {
            public string m_checkGreeting = "";

            /// <summary>
            /// The request and the reply both set the base-class type id to 4001.
            /// </summary>
            public WarriorMonkCheckReq()
            {
                m_typeid = 4001;
            }
        }
        public class WarriorMonkCheckRes : MsgBaseRes
        {
            public string m_checkAnswer = "";

            public WarriorMonkCheckRes()
            {
                m_typeid = 4001;
            }

        }

        /// <summary>
        /// Returns false only when the save file exists but cannot be read or parsed. The file is
        /// then deleted, so the next run starts from the defaults. With no file, the defaults stay
        /// and the result is true. A list that loads replaces the defaults entirely.
        /// </summary>
        public bool init(string localSaveFn, string warrior_monk_url)
        {
            m_localSaveFn = localSaveFn;
            m_warrior_monk_url = warrior_monk_url;
            m_defaultMainIpList.Add("203.0.113.10");
            m_defaultMainIpList.Add("203.0.113.11");

            bool loadSucc = false;
            if (FileIo.FileIsExist(m_localSaveFn))
            {
                byte[] orgbs = null;
                if (FileIo.LoadFileToBs(m_localSaveFn, ref orgbs))
                {
                    // Undoes the bit rotation applied before saving; the decoded bytes are
                    // expected to be UTF-8 JSON.
                    byte[] decodebs = ShBase64.InternalDecode_v2(orgbs);
                    string orgJsonStr = Encoding.UTF8.GetString(decodebs);
                    try
                    {
                        MainIpList_St res = LitJson.JsonMapper.ToObject<MainIpList_St>(orgJsonStr);
                        m_defaultMainIpList = res.m_mainIpList;
                        loadSucc = true;
                    }
                    catch (Exception e)
                    {
                        ConsoleLog.LogWarning("orgJsonStr to mainIpList faild, exp: " + e.Message);
                    }
                }
                else
                {
                    ConsoleLog.LogWarning("load mainIpList bs file failed");
                }

                if (!loadSucc)
                {
                    FileIo.DeleteFile(m_localSaveFn);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the first address that answered, or "" if none answered even after the refresh.
        /// </summary>
        public string checkAndSelectionkUsableMainIp()
        {
            string ip = MainIpListHttpReq_ForCheck(m_defaultMainIpList);
            bool isSaveIp = false;
            if (ip == "")
            {
                ConsoleLog.LogWarning("warrior monk be confined");
                HttpHelperRes hhr = new HttpHelperRes();
                // Up to three fetches, 100 ms apart. The first successful HTTP response ends the
                // loop, whether or not its body then parses.
                for (int i = 0; i < 3; i++)
                {
                    hhr = HttpHelper.SyncHttpRequest("GET", m_warrior_monk_url, null, "", 5000);
                    if (hhr.m_isReqOk)
                    {
                        byte[] decodebs = ShBase64.InternalDecode_v2(hhr.m_resBs);
                        string orgJsonStr = Encoding.UTF8.GetString(decodebs);
                        try
                        {
                            MainIpList_St res = LitJson.JsonMapper.ToObject<MainIpList_St>(orgJsonStr);
                            m_defaultMainIpList = res.m_mainIpList;
                            if (FileIo.FileIsExist(m_localSaveFn))
                            {
                                FileIo.DeleteFile(m_localSaveFn);
                            }
                            // The fetched bytes are saved still encoded, exactly as received, so
                            // init decodes them the same way as files written further down.
                            if (!FileIo.SaveFile_bs(m_localSaveFn, hhr.m_resBs))
                            {
                                ConsoleLog.LogWarning("save bs file faild, fn: " + m_localSaveFn);
                            }
                            else
                            {
                                isSaveIp = true;
                            }
                        }
                        catch (Exception e)
                        {
                            ConsoleLog.LogWarning("orgJsonStr to mainIpList faild, exp: " + e.Message);
                        }
                        break;
                    }
                    System.Threading.Thread.Sleep(100);
                }
                ip = MainIpListHttpReq_ForCheck(m_defaultMainIpList);
                if (ip == "")
                {
                    ConsoleLog.LogWarning("still [warrior_monk] can not able");
                }
            }
            // Re-saves the current list with a fresh timestamp whenever an address answered and
            // the list was not just saved. This also happens on every run where the first probe
            // succeeds.
            if(ip != "" && (!isSaveIp))
            {
                MainIpList_St org = new MainIpList_St();
                org.m_mainIpList = m_defaultMainIpList;
                org.m_genDateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                string jsonStr;
                try
                {
                    jsonStr = LitJson.JsonMapper.ToJson(org);
                    byte[] newbs = ShBase64.InternalEncode_v2(Encoding.UTF8.GetBytes(jsonStr));
                    if (FileIo.FileIsExist(m_localSaveFn))
                    {
                        FileIo.DeleteFile(m_localSaveFn);
                    }
                    if (!FileIo.SaveFile_bs(m_localSaveFn, newbs))
                    {
                        ConsoleLog.LogWarning("save bs file faild, fn: " + m_localSaveFn);
                    }
                }
                catch (Exception e)
                {
                    ConsoleLog.LogWarning("MainIpList_St obj to jsonstr and save to loacal faild, exp: " + e.Message);
                }
            }
            return ip;
        }

        /// <summary>
        /// Shuffles a copy by repeatedly removing a random element. For [a,b,c] it picks an index
        /// from 3, then 2, then 1, so each address lands in a random position and the caller's list
        /// is untouched.
        /// </summary>
        static string MainIpListHttpReq_ForCheck(List<string> ipList)
        {
            if (ipList == null || ipList.Count == 0)
            {
                ConsoleLog.LogWarning("ipList is null or empty");
                return "";
            }
            List<string> ipList_org = new List<string>(ipList);
            Random rd = new Random();
            List<string> ipList_shuffled = new List<string>();
            while (ipList_org.Count > 0)
            {
                int rd_index = rd.Next(0, ipList_org.Count);
                ipList_shuffled.Add(ipList_org[rd_index]);
                ipList_org.RemoveAt(rd_index);
            }
            bool isChecked = false;
            string checkIpSucc = "";
            foreach (string ip in ipList_shuffled)
            {
                CheckIpHelper_httpReq.WarriorMonkCheckReq req = new CheckIpHelper_httpReq.WarriorMonkCheckReq();
                req.m_checkGreeting = "GREETING_PLACEHOLDER_WarriorMonk";
                HttpHelperRes hhr = new HttpHelperRes();
                string requestBody = LitJson.JsonMapper.ToJson(req);
                for (int i = 0; i < 3; i++)
                {
                    // HTTPS on port 442: up to three attempts per address, each with a 3000 ms
                    // timeout and 100 ms between attempts.
                    hhr = HttpHelper.SyncHttpRequest("POST", "https://" + ip + ":442" + "/dordelix_warriorMonkCheck", null, requestBody, 3000);
                    if (hhr.m_isReqOk)
                    {
                        // Any successful HTTP response makes the address usable. The reply content
                        // is only logged, and a parse error does not change the choice.
                        isChecked = true;
                        checkIpSucc = ip;
                        try
                        {
                            HttpGoSerReply_st res = LitJson.JsonMapper.ToObject<HttpGoSerReply_st>(hhr.m_resStr);
                            if (res.code == 200)
                            {
                                CheckIpHelper_httpReq.WarriorMonkCheckRes ckRes = LitJson.JsonMapper.ToObject<CheckIpHelper_httpReq.WarriorMonkCheckRes>(res.msg);
                                ConsoleLog.Log("warrior monk reply: " + ckRes.m_checkAnswer);
                            }
                        }
                        catch (Exception e)
                        {
                            ConsoleLog.LogWarning("json to obj fail, err: " + e.Message);
                        }
                        break;
                    }
                    System.Threading.Thread.Sleep(100);
                }
                if (isChecked)
                {
                    break;
                }
            }
            return checkIpSucc;
        }

        List<string> m_defaultMainIpList = new List<string>();
        string m_localSaveFn = "";
        string m_warrior_monk_url = "";
    }
}
