// Stand-in for the Microsoft Edge WebView2 runtime, for builds that are not on Windows, where the real
// runtime's loader can't run. It is no renderer: it fetches a page with a plain GET, shows the page's
// links, and evaluates scripts with Jint, without a page DOM or a separate browser process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception { }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string userDataFolder = null)
        {
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreHostObjectsAllowed { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool IsUserInitiated { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool IsUserInitiated { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public int HttpStatusCode { get; internal set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs { }

    public class CoreWebView2
    {
        private readonly Control view;
        // The addresses of the pages loaded so far, the shown one last.
        internal readonly List<string> History = new List<string>();

        internal CoreWebView2(Control view) { this.view = view; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        // There is no separate browser process that could fail, so this is never raised.
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed { add { } remove { } }

        public void Navigate(string uri) => Go(uri, false, false);

        public Task<string> ExecuteScriptAsync(string script)
        {
            var engine = new Jint.Engine();
            var json = new Jint.Native.Json.JsonSerializer(engine).Serialize(engine.Evaluate(script));
            return Task.FromResult(json.Type == Jint.Runtime.Types.Undefined ? "null" : json.ToString());
        }

        // Going back replaces the shown page with the one before it in the history, instead of adding one.
        internal async void Go(string uri, bool userInitiated, bool back)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri, IsUserInitiated = userInitiated };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) return;
            var completed = new CoreWebView2NavigationCompletedEventArgs();
            string html = await Task.Run(() => Load(uri, completed));
            // A control disposed meanwhile, with its window closed, raises nothing more.
            if (view.IsDisposed) return;
            completed.IsSuccess = html != null;
            if (completed.IsSuccess)
            {
                if (back) History.RemoveAt(History.Count - 1); else History.Add(uri);
                Show(uri, html);
            }
            NavigationCompleted?.Invoke(this, completed);
        }

        // Runs off the UI thread; null when no response came or the scheme can't be loaded.
        private static string Load(string uri, CoreWebView2NavigationCompletedEventArgs completed)
        {
            if (uri == "about:blank") return "";
            if (!Uri.TryCreate(uri, UriKind.Absolute, out Uri address) || (address.Scheme != "http" && address.Scheme != "https")) return null;
            try
            {
                WebResponse response;
                try { response = WebRequest.Create(address).GetResponse(); }
                catch (WebException ex) when (ex.Response != null) { response = ex.Response; }
                using (response)
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    string html = reader.ReadToEnd();
                    completed.HttpStatusCode = (int)((HttpWebResponse)response).StatusCode;
                    return html;
                }
            }
            catch (Exception) { return null; }
        }

        // The page is shown as one link a line; a click on one is the user's own navigation.
        private void Show(string uri, string html)
        {
            while (view.Controls.Count > 0) view.Controls[0].Dispose();
            var page = new Uri(uri);
            foreach (Match a in Regex.Matches(html, "<a\\s([^>]*)>(.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
            {
                string href = Attribute(a.Groups[1].Value, "href");
                if (href == null || !Uri.TryCreate(page, href, out Uri target)) continue;
                bool newWindow = Attribute(a.Groups[1].Value, "target") == "_blank";
                var link = new LinkLabel { AutoSize = true, Text = WebUtility.HtmlDecode(Regex.Replace(a.Groups[2].Value, "<[^>]*>", "")).Trim() };
                link.LinkClicked += (sender, e) =>
                {
                    if (newWindow) NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = target.AbsoluteUri, IsUserInitiated = true });
                    else Go(target.AbsoluteUri, true, false);
                };
                view.Controls.Add(link);
            }
        }

        private static string Attribute(string attributes, string name)
        {
            Match m = Regex.Match(attributes, "(?:^|\\s)" + name + "\\s*=\\s*[\"']([^\"']*)[\"']", RegexOptions.IgnoreCase);
            return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value) : null;
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : FlowLayoutPanel
    {
        public WebView2() { FlowDirection = FlowDirection.TopDown; WrapContents = false; AutoScroll = true; }

        public CoreWebView2 CoreWebView2 { get; private set; }
        public bool CanGoBack => CoreWebView2 != null && CoreWebView2.History.Count > 1;

        public void GoBack()
        {
            if (CanGoBack) CoreWebView2.Go(CoreWebView2.History[CoreWebView2.History.Count - 2], false, true);
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.CompletedTask;
        }
    }
}
