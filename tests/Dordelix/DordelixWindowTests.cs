using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using CsUtility_ns;
using Dordelix;
using Xunit;

namespace Dordelix.Tests.DordelixProgram
{
    public class DordelixWindowTests
    {
        /// <summary>Asks the window to close as its close box does, again while it stays shown
        /// (in one clean run here the window stayed shown after the first request).</summary>
        private static bool CloseBoxHides(int windowId)
        {
            // The outer Wait.Until repeats the whole request. Each pass runs x11close.py for the
            // window id and gives the window up to 2000 ms to stop being viewable, so the result
            // turns true as soon as one request takes effect.
            return Wait.Until(() =>
            {
                DordelixApp.Run("python3", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Dordelix", "x11close.py") + " " + windowId);
                return Wait.Until(() => !DordelixApp.IsViewable(windowId), 2000);
            });
        }

        [Fact]
        public void TrayIconSettingsExitAndTheCloseBox()
        {
            int port = LocalHttp.FreePort();
            var server = DordelixApp.StartServer(port, Wait.TempDir(), "1.0.0");
            // Its output is redirected, and it lives until the kill -9 after the app is disposed.
            Process tray = Process.Start(new ProcessStartInfo("trayer", "--edge top --align right --widthtype pixel --width 100 --heighttype pixel --height 30") { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true });
            using (var app = new DordelixApp("127.0.0.1:" + port))
            {
                // Waits for trayer's panel window before the app is started.
                Assert.True(Wait.Until(() => DordelixApp.FindWindow("panel") != null));
                LocalNetInfo_st info = app.StartLoaded();
                using (var web = new WebUi(info.m_fixexSerListenPort, true))
                {
                    // Assert.NotNull requires WaitFor to hand back a message of type 100 from the
                    // web interface.
                    Assert.NotNull(web.WaitFor(100));
                    int[] main = null;
                    // main is assigned inside the lambda so the id found on the successful poll
                    // stays usable afterwards. The second argument is a regular expression that
                    // accepts either a run of dots or the literal [1.0.21].
                    Assert.True(Wait.Until(() => (main = DordelixApp.FindWindow("Dordelix", "(?:\\.*|\\[1\\.0\\.21\\])")) != null && DordelixApp.IsViewable(main[0])));

                    // the close box only hides the window
                    Assert.True(CloseBoxHides(main[0]));
                    // Gives the program time to exit, in case a close ended it, before IsRunning
                    // is checked.
                    Thread.Sleep(500);
                    Assert.True(app.IsRunning());

                    // clicking the tray icon shows it again
                    int[] panel = DordelixApp.FindWindow("panel");
                    // panel[1] and panel[2] are passed to Click as x and y, with 36 added to x to
                    // reach the icon inside the panel.
                    int iconX = panel[1] + 36, iconY = panel[2];
                    DordelixApp.Click(iconX, iconY);
                    Assert.True(Wait.Until(() => DordelixApp.IsViewable(main[0])));

                    // Settings (first menu item) shows the window and tells the web interface
                    Assert.True(CloseBoxHides(main[0]));
                    // Unlike the plain click above, this click carries a third argument of 3 and
                    // is followed by menu keys. The pause comes before xdotool sends Down and
                    // Return, which pick the first item.
                    DordelixApp.Click(iconX, iconY, 3);
                    Thread.Sleep(700);
                    DordelixApp.Run("xdotool", "key Down");
                    DordelixApp.Run("xdotool", "key Return");
                    // The web interface must receive a type 1011 message before the window is
                    // checked.
                    Assert.NotNull(web.WaitFor(1011));
                    Assert.True(Wait.Until(() => DordelixApp.IsViewable(main[0])));

                    // Exit (second item) tells the web interface and ends the program
                    DordelixApp.Click(iconX, iconY, 3);
                    Thread.Sleep(700);
                    DordelixApp.Run("xdotool", "key Down");
                    DordelixApp.Run("xdotool", "key Down");
                    DordelixApp.Run("xdotool", "key Return");
                    Assert.NotNull(web.WaitFor(1012));
                    // The fixed ws server stop must show in the log first; only after that is the
                    // process given 5000 ms to end.
                    Assert.True(Wait.Until(() => app.Log().Contains("[fixed ws ser] ... stop"), 20000));
                    Assert.True(Wait.Until(() => !app.IsRunning(), 5000));
                }
            }
            // A failing assert throws before these lines, so the cleanup runs only after a test
            // that passed.
            DordelixApp.Run("kill", "-9 " + tray.Id);
            server.Kill();
        }

        [Fact]
        public void WithNoServerTheVersionCheckThenThePageLoadMessageComeUp()
        {
            using (var app = new DordelixApp("127.0.0.1:" + LocalHttp.FreePort()))
            {
                // Nothing listens on the chosen free port. The first Cancel dismisses the
                // version-check message and the second dismisses the page-load message, after
                // which the fixed ws server stops.
                app.Start();
                Assert.True(DordelixApp.ClickButton("Cancel"));
                Assert.True(Wait.Until(() => app.Log().Contains("load main web page fail at loading"), 20000));
                Assert.True(DordelixApp.ClickButton("Cancel"));
                Assert.True(Wait.Until(() => app.Log().Contains("[fixed ws ser] ... stop"), 20000));
            }
        }

        [Fact]
        public void APageThatNeverLoadsQueuesTheRestartMessageAfter20Seconds()
        {
            // The handler answers /webui_version with this encoded body and stalls every other
            // request for 60000 ms, so the version check passes but the main page never arrives.
            byte[] ver = ShBase64.InternalEncode(Encoding.UTF8.GetBytes("{\"m_webui_version\":\"1.0.0\"}"));
            using (var server = new LocalHttp(ctx =>
            {
                if (ctx.Request.Url.AbsolutePath == "/webui_version") LocalHttp.Reply(ctx, ver);
                else Thread.Sleep(60000);
            }))
            using (var app = new DordelixApp("127.0.0.1:" + server.m_port))
            {
                app.Start();
                string problem = Path.Combine(app.m_tempDir, "problem_restart");
                // Sleeping 15000 ms, asserting the file is still absent, then waiting up to 15000
                // ms more bounds its appearance to between 15 and 30 seconds after start.
                Thread.Sleep(15000);
                Assert.False(File.Exists(problem));
                Assert.True(Wait.Until(() => File.Exists(problem), 15000));
                Assert.True(Wait.Until(() => DordelixApp.FindWindow("Dordelix--提示:") != null));
                Assert.True(Wait.Until(() => DordelixApp.FindWindow("Cancel") != null));
            }
        }
    }
}
