// Stand-in for Microsoft Edge's WebView2 WinForms control, whose runtime
// exists only on Windows; only the members Program.cs uses. It draws nothing.
// Navigating fetches the page over HTTP for its <title>. The page's script is
// played by standard input, a line at a time: "go URL" follows a link,
// "new URL" is a window.open (opened in this view unless handled), any other
// line is a message the page posts.
// Messages to the page go to standard output, zoom changes to standard error.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core {
    public class CoreWebView2Environment {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder) {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    /// <summary>
    /// Both settings start false in this stub, whereas in WebView2 the status bar and the default
    /// context menus are enabled unless turned off.
    /// </summary>
    public class CoreWebView2Settings {
        public bool IsStatusBarEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
        readonly string message;
        internal CoreWebView2WebMessageReceivedEventArgs(string message) { this.message = message; }
        public string TryGetWebMessageAsString() { return message; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2 {
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string DocumentTitle { get; private set; }
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<object> NavigationCompleted;

        public void PostWebMessageAsString(string message) { Console.WriteLine(message); }

        internal async void Navigate(string uri) {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) return;
            string page;
            try { page = await new WebClient().DownloadStringTaskAsync(uri); } catch (WebException) { page = ""; }
            Match title = Regex.Match(page, "<title>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            DocumentTitle = WebUtility.HtmlDecode(title.Groups[1].Value.Trim());
            DocumentTitleChanged?.Invoke(this, null);
            NavigationCompleted?.Invoke(this, null);
        }

        internal void Play(string line) {
            if (line.StartsWith("go ")) Navigate(line.Substring(3));
            else if (line.StartsWith("new ")) {
                var window = new CoreWebView2NewWindowRequestedEventArgs { Uri = line.Substring(4) };
                NewWindowRequested?.Invoke(this, window);
                if (!window.Handled) Navigate(window.Uri);
            }
            else WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(line));
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms {
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control {
        double zoomFactor = 1.0;
        Uri source;

        public CoreWebView2 CoreWebView2 { get; private set; }

        public double ZoomFactor {
            get { return zoomFactor; }
            set { zoomFactor = value; Console.Error.WriteLine("zoom " + value.ToString("0.##", CultureInfo.InvariantCulture)); }
        }

        public Uri Source {
            get { return source; }
            // Setting Source before EnsureCoreWebView2Async has run throws here, because
            // CoreWebView2 is still null, unlike WebView2, which starts initialization on its own.
            set { source = value; CoreWebView2.Navigate(value.AbsoluteUri); }
        }

        /// <summary>
        /// The environment argument is ignored and the returned task is already complete, whereas
        /// WebView2 initializes with the given environment and completes later.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
            CoreWebView2 = new CoreWebView2();
            Thread script = new Thread(() => {
                string line;
                while ((line = Console.In.ReadLine()) != null) {
                    string played = line;
                    BeginInvoke((Action)(() => CoreWebView2.Play(played)));
                }
            });
            script.IsBackground = true;
            script.Start();
            return Task.CompletedTask;
        }
    }
}
