/*
 * Checks four ConsoleLog behaviors: the daily log file, forwarding warnings to a gather URL, day
 * rollover, and closing with lines still queued. It also checks the FileIo helpers and the
 * ShBase64 encoders and MD5 hashing. ConsoleLog is static, so the log test sets the file and the
 * gather server first, writes, then calls UpdateLogToLogFile to drain the queue before reading.
 * The rollover is forced by writing the private static sm_lastDateStr through reflection. Each
 * test works in its own directory from Wait.TempDir.
 */
using System;
using System.IO;
using System.Text;
using CsUtility_ns;
using Xunit;

namespace Dordelix.Tests.CsUtility
{
    public class LogAndFileTests
    {
        [Fact]
        public void LogLinesGoToTheDailyFileAndWarningsToTheGatherServer()
        {
            using (var server = new LocalHttp(ctx => LocalHttp.Reply(ctx, Encoding.UTF8.GetBytes("ok"))))
            {
                string dir = Wait.TempDir();
                // Named with a past date, so the forced rollover below treats it as older than the
                // kept days and deletes it.
                string oldFile = Path.Combine(dir, "applog_2001-01-01.log");
                File.WriteAllText(oldFile, "old");
                ConsoleLog.SetLogFile(dir + "/applog");
                // LocalHttp records the last request body, which the test polls to see what was
                // forwarded.
                ConsoleLog.SetLogGatherServerUrl(server.m_prefix + "gather");
                ConsoleLog.Log("plain line");
                ConsoleLog.LogWarning("warning line");
                // Log lines are queued; this call drains the queue into the file before the file
                // is read.
                ConsoleLog.UpdateLogToLogFile();

                // The file name is built as prefix + "_" + local date as yyyy-MM-dd + ".log".
                string today = Path.Combine(dir, "applog_" + DateTime.Now.ToString("yyyy-MM-dd") + ".log");
                // The logger still holds the file open, so ReadShared opens it with
                // FileShare.ReadWrite.
                string text = ReadShared(today);
                Assert.Contains("plain line", text);
                Assert.Contains("[warning] warning line", text);
                // Forwarding happens on another thread, hence the wait. The plain line must not
                // have been sent.
                Assert.True(Wait.Until(() => server.m_lastBody.Contains("warning line")));
                Assert.DoesNotContain("plain line", server.m_lastBody);

                // a day change reopens the file and removes files older than the kept days
                typeof(ConsoleLog).GetField("sm_lastDateStr", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, "2001-01-02");
                ConsoleLog.Log("after rollover");
                ConsoleLog.UpdateLogToLogFile();
                Assert.False(File.Exists(oldFile));
                Assert.True(File.Exists(today));

                // lines still queued when the file is closed are dropped without a failing task
                var log = new StringWriter();
                TextWriter console = Console.Out;
                Console.SetOut(log);
                try
                {
                    ConsoleLog.Log("queued line");
                    // Closes the file with a line still queued, then drains the queue. The
                    // captured console must not show a failed task.
                    ConsoleLog.CloseLogFile();
                    ConsoleLog.UpdateLogToLogFile();
                }
                finally { Console.SetOut(console); }
                Assert.DoesNotContain("task execute fail", log.ToString());
            }
        }

        /// <summary>
        /// FileShare.ReadWrite lets this reader open a file that another handle holds open for
        /// writing.
        /// </summary>
        private static string ReadShared(string fn)
        {
            using (var fs = new FileStream(fn, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var sr = new StreamReader(fs)) return sr.ReadToEnd();
        }

        [Fact]
        public void FileIoSavesLoadsAndRefusesToOverwrite()
        {
            string dir = Wait.TempDir();
            string fn = Path.Combine(dir, "a.bin");
            Assert.True(FileIo.SaveFile_bs(fn, new byte[] { 1, 2, 3 }));
            // Saving to an existing name fails, and the load below confirms the first contents are
            // kept. An empty array is refused as well.
            Assert.False(FileIo.SaveFile_bs(fn, new byte[] { 9 }));
            Assert.False(FileIo.SaveFile_bs(Path.Combine(dir, "empty.bin"), new byte[0]));
            byte[] bs = null;
            Assert.True(FileIo.LoadFileToBs(fn, ref bs));
            Assert.Equal(new byte[] { 1, 2, 3 }, bs);

            Assert.True(FileIo.SaveFile_str(Path.Combine(dir, "b.txt"), "line1\nline2"));
            string content = "";
            int lines = 0;
            // The callback runs once per line, and the content comes back with the line breaks
            // dropped: two lines give "line1line2" and a count of 2.
            Assert.True(FileIo.LoadFileToStr(Path.Combine(dir, "b.txt"), ref content, l => lines++));
            Assert.Equal("line1line2", content);
            Assert.Equal(2, lines);
            Assert.False(FileIo.LoadFileToStr(Path.Combine(dir, "none.txt"), ref content, null));

            // Filters by extension and returns bare names without it. Only a.bin exists among the
            // .bin files, because the empty save was refused.
            Assert.Equal(new[] { "b" }, FileIo.GetAllFileNameAtDir_OnlyName_ButExt(dir, "txt").ToArray());
            Assert.Single(FileIo.GetAllFileNameAtDir(dir, "bin"));
            Assert.True(FileIo.DeleteFile(fn));
            // Deleting a file that is already gone returns false.
            Assert.False(FileIo.DeleteFile(fn));

            FileIo.CreateDir(Path.Combine(dir, "sub"));
            File.WriteAllText(Path.Combine(dir, "sub", "c.txt"), "x");
            // Removes the directory together with its non-empty sub folder.
            FileIo.DeleteDir(dir);
            Assert.False(FileIo.IsExistDir(dir));
        }

        [Fact]
        public void ShBase64EncodingsRoundTripAndMd5MatchesTheFile()
        {
            byte[] org = Encoding.UTF8.GetBytes("{\"m_webui_version\":\"1.2.3\"}");
            byte[] enc = ShBase64.InternalEncode(org);
            // Both internal encodings must change the bytes and decode back to the original.
            Assert.NotEqual(org, enc);
            Assert.Equal(org, ShBase64.InternalDecode(enc));
            byte[] enc2 = ShBase64.InternalEncode_v2(org);
            Assert.NotEqual(org, enc2);
            Assert.Equal(org, ShBase64.InternalDecode_v2(enc2));
            Assert.Equal("aGVsbG8=", ShBase64.EncodeBase64("utf-8", "hello"));
            Assert.Equal("hello", ShBase64.DecodeBase64("utf-8", "aGVsbG8="));
            // Invalid Base64 decodes to an empty string instead of throwing.
            Assert.Equal("", ShBase64.DecodeBase64("utf-8", "not base64!"));

            string fn = Path.Combine(Wait.TempDir(), "m.txt");
            File.WriteAllText(fn, "hello");
            // the file is only read, so one another handle holds open for reading alone is hashed too
            using (new FileStream(fn, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The hash is upper-cased before comparing, so the case of the returned string
                // does not matter. The byte form is compared through BitConverter's dashed hex.
                Assert.Equal("5D41402ABC4B2A76B9719D911017C592", ShBase64.GetMD5HashCodeFromFile(fn).ToUpperInvariant());
                Assert.Equal("5D-41-40-2A-BC-4B-2A-76-B9-71-9D-91-10-17-C5-92", BitConverter.ToString(ShBase64.GetMD5HashBytesFromFile(fn)));
            }
            // A missing file surfaces as a plain Exception, the exact type that Assert.Throws
            // requires.
            Assert.Throws<Exception>(() => ShBase64.GetMD5HashCodeFromFile(fn + ".missing"));
        }
    }
}
