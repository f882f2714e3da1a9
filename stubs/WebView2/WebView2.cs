// Stand-in for the WebView2 browser control, a renderer that cannot run here: only the members
// Dordelix and SetupCtrl use. Nothing is drawn. Setting Source navigates: an HTTP GET of the
// address on a pool thread, then ContentLoading (IsErrorPage when it failed) and
// NavigationCompleted (IsSuccess, WebErrorStatus) raised on the control's thread. A page that
// loaded is kept as browsing data in the environment's user data folder (EBWebView/Cache), which
// Profile.ClearBrowsingDataAsync deletes.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebErrorStatus { Unknown = 0, ConnectionAborted = 9, ConnectionReset = 10, Disconnected = 11, CannotConnect = 12, HostNameNotResolved = 13, Timeout = 7 }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null) { AdditionalBrowserArguments = additionalBrowserArguments; }
        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Environment
    {
        public string UserDataFolder { get; private set; }

        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null)
        {
            // Returns a fixed string whatever is installed, whereas WebView2 reports the version
            // of the runtime it finds.
            return "0.0.0.0 (stand-in)";
        }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            // browserExecutableFolder and options are ignored here; WebView2 uses them to choose
            // the runtime and pass extra browser arguments.
            return Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
    }

    public class CoreWebView2Profile
    {
        internal string m_browsingDataDir = "";

        public Task ClearBrowsingDataAsync()
        {
            if (System.IO.Directory.Exists(m_browsingDataDir))
            {
                System.IO.Directory.Delete(m_browsingDataDir, true);
            }
            return Task.FromResult(0);
        }
    }

    public class CoreWebView2
    {
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2Profile Profile { get; } = new CoreWebView2Profile();
    }

    public class CoreWebView2CreationProperties
    {
    }

    public class CoreWebView2ContentLoadingEventArgs : EventArgs
    {
        public bool IsErrorPage { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; set; }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control, ISupportInitialize
    {
        private Uri m_source;

        public bool AllowExternalDrop { get; set; } = true;
        public CoreWebView2CreationProperties CreationProperties { get; set; }
        public Color DefaultBackgroundColor { get; set; } = Color.White;
        public double ZoomFactor { get; set; } = 1.0;
        public CoreWebView2 CoreWebView2 { get; private set; }

        public event EventHandler<CoreWebView2ContentLoadingEventArgs> ContentLoading;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public void BeginInit() { }
        public void EndInit() { }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2();
                string userDataFolder = environment?.UserDataFolder ?? System.IO.Path.GetTempPath();
                CoreWebView2.Profile.m_browsingDataDir = System.IO.Path.Combine(userDataFolder.Replace('\\', '/'), "EBWebView");
            }
            return Task.FromResult(0);
        }

        public Uri Source
        {
            get { return m_source; }
            set
            {
                m_source = value;
                IntPtr handle = Handle;
                Task.Run(() => navigate(value));
            }
        }

        private void navigate(Uri uri)
        {
            bool ok = false;
            CoreWebView2WebErrorStatus status = CoreWebView2WebErrorStatus.Unknown;
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(uri);
                using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
                using (System.IO.Stream body = res.GetResponseStream())
                {
                    ok = res.StatusCode == HttpStatusCode.OK;
                    if (ok && CoreWebView2 != null)
                    {
                        string cacheDir = System.IO.Path.Combine(CoreWebView2.Profile.m_browsingDataDir, "Cache");
                        System.IO.Directory.CreateDirectory(cacheDir);
                        using (var file = System.IO.File.Create(System.IO.Path.Combine(cacheDir, "page_" + uri.AbsolutePath.Trim('/').Replace('/', '_'))))
                        {
                            body.CopyTo(file);
                        }
                    }
                }
            }
            catch (WebException e)
            {
                status = e.Status == WebExceptionStatus.Timeout ? CoreWebView2WebErrorStatus.Timeout
                    : e.Status == WebExceptionStatus.ConnectFailure ? CoreWebView2WebErrorStatus.CannotConnect
                    : e.Status == WebExceptionStatus.NameResolutionFailure ? CoreWebView2WebErrorStatus.HostNameNotResolved
                    : CoreWebView2WebErrorStatus.Unknown;
            }
            if (IsDisposed)
            {
                return;
            }
            BeginInvoke(new Action(() =>
            {
                ContentLoading?.Invoke(this, new CoreWebView2ContentLoadingEventArgs { IsErrorPage = !ok });
                if (IsDisposed)
                {
                    return;
                }
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = ok, WebErrorStatus = status });
            }));
        }
    }
}
