using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Dordelix;

namespace Dordelix.Tests.DordelixProgram
{
    /// <summary>
    /// Runs the built Dordelix.exe (and the download server stand-in) as the README starts them,
    /// each run with its own data folder (XDG_DATA_HOME) and its own config pointing at the server.
    /// </summary>
    public sealed class DordelixApp : IDisposable
    {
        public static readonly string sm_config = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;
        public static string BuiltDir(string project) => Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", project, "bin", sm_config, "net48"));

        public readonly string m_home = Wait.TempDir();
        public readonly string m_appDir;
        public readonly List<Process> m_procs = new List<Process>();
        public string m_tempDir => Path.Combine(m_home, "Dordelix");

        public DordelixApp(string goserDomainName)
        {
            m_appDir = Path.Combine(m_home, "app");
            Directory.CreateDirectory(m_appDir);
            foreach (string f in Directory.GetFiles(BuiltDir("Dordelix")))
                File.Copy(f, Path.Combine(m_appDir, Path.GetFileName(f)));
            string cfg = Path.Combine(m_appDir, "Dordelix.exe.config");
            File.WriteAllText(cfg, Regex.Replace(File.ReadAllText(cfg), "key=\"goserDomainName\" value=\"[^\"]*\"", "key=\"goserDomainName\" value=\"" + goserDomainName + "\""));
        }

        public Process Start()
        {
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(m_appDir, "Dordelix.exe") + "\"") { WorkingDirectory = m_appDir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.EnvironmentVariables["XDG_DATA_HOME"] = m_home;
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            var p = Process.Start(psi);
            var output = new StreamWriter(Path.Combine(m_home, "out_" + m_procs.Count + ".txt")) { AutoFlush = true };
            p.OutputDataReceived += (s, e) => { lock (output) output.WriteLine(e.Data); };
            p.ErrorDataReceived += (s, e) => { lock (output) output.WriteLine(e.Data); };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            m_procs.Add(p);
            return p;
        }

        /// <summary>A stand-in program run under mono, with the lines it prints.</summary>
        public sealed class ServerRun
        {
            public readonly Process m_proc;
            public readonly List<string> m_requests = new List<string>();

            public ServerRun(string exe, string args)
            {
                m_proc = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = true });
                m_proc.OutputDataReceived += (s, e) => { if (e.Data != null) lock (m_requests) m_requests.Add(e.Data); };
                m_proc.BeginOutputReadLine();
            }

            public bool Got(string request) { lock (m_requests) return m_requests.Any(r => r.StartsWith(request)); }
            public int Count(string request) { lock (m_requests) return m_requests.Count(r => r.StartsWith(request)); }
            public void Kill() { Run("kill", "-9 " + m_proc.Id); m_proc.WaitForExit(5000); m_proc.Dispose(); }
        }

        /// <summary>The download server stand-in on a port, serving what it makes in folder; it prints each request.</summary>
        public static ServerRun StartServer(int port, string folder, string webuiVersion)
        {
            File.Delete(Path.Combine(folder, "version"));
            var run = new ServerRun(Path.Combine(BuiltDir("stubs/DordelixServer"), "DordelixServer.exe"), "127.0.0.1:" + port + " \"" + folder + "\" " + webuiVersion);
            Wait.Until(() => run.Got("serving"));
            return run;
        }

        /// <summary>Starts it and waits until its main page has loaded.</summary>
        public LocalNetInfo_st StartLoaded()
        {
            int loaded = LoadedCount();
            Start();
            LocalNetInfo_st info = WaitLocalNetInfo();
            Wait.Until(() => LoadedCount() > loaded, 20000);
            return info;
        }

        private int LoadedCount() => Log().Split('\n').Count(l => l.Contains("load main web page successed"));

        public LocalNetInfo_st WaitLocalNetInfo()
        {
            string fn = Path.Combine(m_tempDir, "localnet_info");
            LocalNetInfo_st info = null;
            Wait.Until(() =>
            {
                try { info = LitJson.JsonMapper.ToObject<LocalNetInfo_st>(File.ReadAllText(fn)); return info.m_webUiSerListenPort > 0; }
                catch { return false; }
            }, 20000);
            return info;
        }

        public string Log()
        {
            var sb = new StringBuilder();
            if (Directory.Exists(m_tempDir))
                foreach (string f in Directory.GetFiles(m_tempDir, "Dordelix_*.log"))
                    using (var fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var sr = new StreamReader(fs)) sb.Append(sr.ReadToEnd());
            return sb.ToString();
        }

        public static string Run(string file, string args)
        {
            using (var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                string o = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return o;
            }
        }

        public static string Windows() => Run("xwininfo", "-root -tree");

        /// <summary>The window with this name (more: a regex the rest of the name matches): id and absolute centre, or null.</summary>
        public static int[] FindWindow(string name, string more = "")
        {
            foreach (string line in Windows().Split('\n'))
            {
                var m = Regex.Match(line, "^\\s*(0x[0-9a-f]+) \"" + Regex.Escape(name) + more + "\": \\(.*\\)\\s+(\\d+)x(\\d+)[+-]-?\\d+[+-]-?\\d+\\s+\\+(-?\\d+)\\+(-?\\d+)");
                if (m.Success)
                    return new[] { Convert.ToInt32(m.Groups[1].Value, 16), int.Parse(m.Groups[4].Value) + int.Parse(m.Groups[2].Value) / 2, int.Parse(m.Groups[5].Value) + int.Parse(m.Groups[3].Value) / 2 };
            }
            return null;
        }

        public static bool IsViewable(int id) => Run("xwininfo", "-id " + id).Contains("IsViewable");

        public static void Click(int x, int y, int button = 1)
        {
            Run("xdotool", "mousemove --sync " + x + " " + y + " click " + button);
        }

        /// <summary>Clicks the button with this text in a message box, raised above the other windows first
        /// (there is no window manager), again while the box stays.</summary>
        public static bool ClickButton(string text, string title = "Dordelix--提示:")
        {
            int[] w = null;
            if (!Wait.Until(() => (w = FindWindow(text)) != null, 30000)) return false;
            Func<bool> stays = () => FindWindow(text)?[0] == w[0];
            for (int i = 0; i < 3 && stays(); i++)
            {
                Thread.Sleep(500);
                int[] box = FindWindow(title);
                if (box != null) Run("xdotool", "windowraise " + box[0]);
                w = FindWindow(text) ?? w; // a box is first drawn away from its centred place
                Click(w[1], w[2]);
                if (Wait.Until(() => !stays(), 2000)) break;
                // a click that did not land: the box's key for the same button, with the pointer over it
                Run("xdotool", "key " + (text == "Cancel" ? "Escape" : "Return"));
                Wait.Until(() => !stays(), 2000);
            }
            return true;
        }

        /// <summary>Under Mono every copy is a process named mono-sgen: copies of this run are found by their path.</summary>
        public bool IsRunning() => Run("pgrep", "-f \"" + m_appDir + "\"").Trim() != "";

        public void Dispose()
        {
            Run("pkill", "-9 -f \"" + m_home + "\"");
            Wait.Until(() => !IsRunning(), 5000);
            foreach (var p in m_procs) p.Dispose();
        }
    }
}
