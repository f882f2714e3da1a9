// Stand-in for System.Management.Automation's PowerShell, which has no net48 build that runs here.
// Only what CsUtility_ns.PsCmdRun calls: the script runs in the pwsh program (PATH, else
// ~/.dotnet/tools/pwsh), each output line comes back as a PSObject, each error line as an ErrorRecord
// in Streams.Error, and HadErrors is set when pwsh wrote to its error stream or ended with a non-zero code.
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace System.Management.Automation
{
    public class PSObject
    {
        public PSObject(object obj) { BaseObject = obj; }
        public object BaseObject { get; private set; }
        public override string ToString() { return BaseObject == null ? "" : BaseObject.ToString(); }
    }

    public sealed class ErrorRecord
    {
        private readonly string m_text;
        internal ErrorRecord(string text) { m_text = text; }
        public override string ToString() { return m_text; }
    }

    public sealed class PSDataStreams
    {
        public Collection<ErrorRecord> Error { get; } = new Collection<ErrorRecord>();
    }

    public sealed class PowerShell : IDisposable
    {
        private readonly StringBuilder m_script = new StringBuilder();

        public bool HadErrors { get; private set; }
        public PSDataStreams Streams { get; } = new PSDataStreams();

        public static PowerShell Create() { return new PowerShell(); }

        public PowerShell AddScript(string script)
        {
            m_script.AppendLine(script);
            return this;
        }

        public Collection<PSObject> Invoke()
        {
            string scriptFile = Path.Combine(Path.GetTempPath(), "ps_" + Guid.NewGuid().ToString("N") + ".ps1");
            File.WriteAllText(scriptFile, m_script.ToString(), new UTF8Encoding(true));
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(FindPwsh(), "-NoProfile -NonInteractive -File \"" + scriptFile + "\"");
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.StandardOutputEncoding = Encoding.UTF8;
                psi.StandardErrorEncoding = Encoding.UTF8;
                psi.EnvironmentVariables["NO_COLOR"] = "1";
                psi.EnvironmentVariables["TERM"] = "dumb";
                using (Process p = Process.Start(psi))
                {
                    var errTask = p.StandardError.ReadToEndAsync();
                    Collection<PSObject> output = new Collection<PSObject>();
                    string line;
                    while ((line = p.StandardOutput.ReadLine()) != null)
                    {
                        // Each output line becomes a PSObject wrapping a string, whereas
                        // PowerShell returns the objects the script emits, of whatever type.
                        output.Add(new PSObject(line));
                    }
                    p.WaitForExit();
                    foreach (string err in errTask.Result.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        Streams.Error.Add(new ErrorRecord(err.TrimEnd('\r')));
                    }
                    HadErrors = Streams.Error.Count > 0 || p.ExitCode != 0;
                    return output;
                }
            }
            finally
            {
                File.Delete(scriptFile);
            }
        }

        private static string FindPwsh()
        {
            foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            {
                if (dir.Length > 0 && File.Exists(Path.Combine(dir, "pwsh")))
                {
                    return Path.Combine(dir, "pwsh");
                }
            }
            return Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "", ".dotnet", "tools", "pwsh");
        }

        /// <summary>
        /// Does nothing here; PowerShell's own Dispose releases its runspace.
        /// </summary>
        public void Dispose() { }
    }
}
