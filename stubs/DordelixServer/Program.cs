// Stand-in for the product's download server. It makes the files Dordelix fetches into a folder,
// then serves that folder over HTTP on the loopback address and port it is given, so a run can
// change a file between starts:
//   webui_version  ShBase64.InternalEncode of the UTF-8 JSON of WebUiVersionInfo_st
//   index.html     a plain main page
//   version        InternalEncode of the JSON of VersionDownloadInfo_st (firmware file names, paths
//                  relative to Dordelix's temp folder, MD5 as GetMD5HashCodeFromFile writes it)
//   Package.zip    the firmware files, zipped with the password VersionUpdateMng passes to ZipUtility
// DordelixServer.exe host:port folder webuiVersion
// The firmware files (version 1.0.0) are the built keeper stand-in and the libraries it needs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using CsUtility_ns;
using Dordelix;
using ICSharpCode.SharpZipLib.Zip;

namespace DordelixServer_ns
{
    class Program
    {
        const string cm_packagePassword = "<PACKAGE_PASSWORD>";
        const string cm_firmwareVersion = "1.0.0";

        static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("usage: DordelixServer.exe host:port folder webuiVersion");
                return 2;
            }
            string folder = Path.GetFullPath(args[1]);
            List<string> files = new List<string>();
            foreach (string name in new[] { "DordelixKeeper.exe", "CsUtility.dll", "LitJSON.dll", "websocket-sharp.dll" })
                files.Add(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name));
            MakeFiles(folder, args[2], files);
            Serve(args[0], folder);
            return 0;
        }

        static void MakeFiles(string folder, string webuiVersion, List<string> files)
        {
            Directory.CreateDirectory(folder);
            var webui = new WebUiVersionInfo_st { m_webui_version = webuiVersion };
            File.WriteAllBytes(Path.Combine(folder, "webui_version"), ShBase64.InternalEncode(Encoding.UTF8.GetBytes(LitJson.JsonMapper.ToJson(webui))));
            File.WriteAllText(Path.Combine(folder, "index.html"), "<html><head><title>Dordelix</title></head><body>Dordelix</body></html>");

            var ver = new VersionDownloadInfo_st();
            ver.m_version = cm_firmwareVersion;
            ver.m_drvcmp_version = cm_firmwareVersion;
            ver.m_dordelixAssemblyVersion = typeof(WebUiVersionInfo_st).Assembly.GetName().Version.ToString();
            ver.m_newSetupFileDownloadPageUrl = "http://127.0.0.1/";
            string zipPath = Path.Combine(folder, "Package.zip");
            File.Delete(zipPath);
            using (ZipOutputStream zip = new ZipOutputStream(File.Create(zipPath)))
            {
                zip.Password = cm_packagePassword;
                foreach (string file in files)
                {
                    string name = Path.GetFileName(file);
                    ver.m_firmwareFileCheckInfoList.Add(new FirmwareFileCheckInfo_st { m_fileName = name, m_fileRelativePath = "Package\\" + name, m_fileMd5Value = ShBase64.GetMD5HashCodeFromFile(file) });
                    zip.PutNextEntry(new ZipEntry(name));
                    byte[] bs = File.ReadAllBytes(file);
                    zip.Write(bs, 0, bs.Length);
                }
            }
            File.WriteAllBytes(Path.Combine(folder, "version"), ShBase64.InternalEncode(Encoding.UTF8.GetBytes(LitJson.JsonMapper.ToJson(ver))));
        }

        static void Serve(string hostPort, string folder)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://" + hostPort + "/");
            listener.Start();
            Console.WriteLine("serving " + folder + " at http://" + hostPort + "/");
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                string path = Path.Combine(folder, ctx.Request.Url.AbsolutePath.TrimStart('/'));
                Console.WriteLine(ctx.Request.HttpMethod + " " + ctx.Request.Url.PathAndQuery);
                try
                {
                    if (File.Exists(path))
                    {
                        byte[] bs = File.ReadAllBytes(path);
                        ctx.Response.ContentLength64 = bs.Length;
                        ctx.Response.OutputStream.Write(bs, 0, bs.Length);
                    }
                    else
                    {
                        ctx.Response.StatusCode = 404;
                    }
                    ctx.Response.Close();
                }
                catch (Exception e)
                {
                    Console.WriteLine("reply failed: " + e.Message);
                }
            }
        }
    }
}
