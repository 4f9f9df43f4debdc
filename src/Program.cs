/*
 * Starts a single-instance Windows Forms window that hosts an embedded WebView2 browser kept to
 * one HTTPS origin, with two command-line test modes. Main reads the flags, takes a per-session
 * named mutex and runs MainWindow. MainWindow builds its controls in the constructor but creates
 * the WebView2 core only after the form is shown. Navigations and new-window requests outside the
 * home origin are cancelled and, if the user started them, offered to the shell after a
 * confirmation. In runtime-test mode the window closes itself and reports the outcome through
 * Environment.ExitCode, which Main returns.
 */
using System;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Zalvarex.Desktop
{
    internal static class Program
    {
        /// <summary>
        /// Windows Forms and the WebView2 control both need a single-threaded apartment on the UI
        /// thread.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            // This must run before any window is created, or Windows Forms throws
            // InvalidOperationException.
            Application.SetCompatibleTextRenderingDefault(false);
            // Flags are matched by exact, case-sensitive comparison anywhere in the argument list.
            bool selfTest = Array.IndexOf(args, "--self-test") >= 0;
            bool runtimeTest = Array.IndexOf(args, "--runtime-test") >= 0;
            if (selfTest)
            {
                // Self-test opens no window: it returns 2 when the configured address is not
                // absolute https or carries user info, and 0 otherwise.
                if (!Uri.TryCreate(ProductInfo.Url, UriKind.Absolute, out Uri parsed) ||
                    parsed.Scheme != "https" || !string.IsNullOrEmpty(parsed.UserInfo)) return 2;
                return 0;
            }

            try
            {
                bool created;
                // The Local\ prefix scopes the mutex to the current logon session, and the -Test
                // suffix lets a runtime test run beside a normal instance; created is false when
                // another process already holds the name.
                using (var single = new System.Threading.Mutex(initiallyOwned: true, "Local\\Zalvarex-" + ProductInfo.Id + (runtimeTest ? "-Test" : ""), out created))
                {
                    if (!created)
                    {
                        MessageBox.Show("BriteVan is already open. Please select it from the taskbar.", ProductInfo.Name);
                        return 0;
                    }
                    Application.Run(new MainWindow(runtimeTest));
                    // This stays 0 unless the runtime-test path set it: 4 for timeout, 5 for a
                    // failed script check, 6 for a missing runtime and 7 for any other start
                    // failure.
                    return Environment.ExitCode;
                }
            }
            catch (Exception ex)
            {
                // This is also reached when the address override cannot be parsed, because the
                // home field's Uri constructor throws while MainWindow is being built.
                if (runtimeTest) return 3;
                MessageBox.Show("The application could not start. Please reopen it.\n\n" + ex.Message, ProductInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }
    }

    internal sealed class MainWindow : Form
    {
        private readonly WebView2 browser = new WebView2();
        private readonly Label status = new Label();
        private readonly Uri home = new Uri(ProductInfo.Url);
        private readonly Panel errorPanel = new Panel();
        /// <summary>
        /// This is a Windows Forms timer, so Tick runs on the UI thread and can close the form
        /// directly.
        /// </summary>
        private readonly System.Windows.Forms.Timer timeout = new System.Windows.Forms.Timer();
        private readonly bool runtimeTest;
        /// <summary>
        /// This is set once closing begins, so that late WebView2 events stop updating controls
        /// that are being torn down.
        /// </summary>
        private bool closing;

        internal MainWindow(bool test)
        {
            runtimeTest = test;
            Text = ProductInfo.Name;
            Width = 1380; Height = 900; MinimumSize = new System.Drawing.Size(900, 620);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = System.Drawing.Color.FromArgb(245, 246, 248);
            // If icon extraction fails, the form keeps the default icon.
            try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}

            var nav = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 42, Padding = new System.Windows.Forms.Padding(8, 5, 8, 4), BackColor = System.Drawing.Color.FromArgb(18, 24, 34) };
            var back = new Button { Text = "Back", Width = 64, Height = 28, TabIndex = 0 };
            var reload = new Button { Text = "Reload", Width = 72, Height = 28, TabIndex = 1 };
            var homeButton = new Button { Text = "Home", Width = 64, Height = 28, TabIndex = 2 };
            status.ForeColor = System.Drawing.Color.White; status.AutoSize = true; status.Padding = new System.Windows.Forms.Padding(12, 6, 0, 0);
            status.Text = "Connecting securely...";
            // CoreWebView2 stays null until Initialize finishes, so each button handler checks it
            // before use.
            back.Click += (sender, e) => { if (browser.CoreWebView2 != null && browser.CanGoBack) browser.GoBack(); };
            reload.Click += (sender, e) => Retry();
            homeButton.Click += (sender, e) => { if (browser.CoreWebView2 != null) { errorPanel.Visible = false; browser.CoreWebView2.Navigate(home.AbsoluteUri); } };
            nav.Controls.AddRange(new System.Windows.Forms.Control[]{back, reload, homeButton, status});
            browser.Dock = DockStyle.Fill;
            errorPanel.Dock = DockStyle.Fill; errorPanel.Visible = false; errorPanel.Padding = new System.Windows.Forms.Padding(60);
            var message = new Label { Dock = DockStyle.Top, Height = 130, Font = new System.Drawing.Font("Segoe UI", 16), Text = "Cannot connect to BriteVan.\nCheck your internet connection, then select Retry.\nYour sign-in session is kept on this computer." };
            var retry = new Button { Dock = DockStyle.Top, Height = 44, Text = "Retry connection" };
            retry.Click += (sender, e) => Retry();
            // Both children dock to the top, and the one added last docks first, so the message
            // appears above the retry button.
            errorPanel.Controls.Add(retry); errorPanel.Controls.Add(message);
            // The navigation bar is added last, so it docks first and takes the top strip. The
            // browser and error panel then both fill the rest, with the browser in front, which is
            // why the error panel is brought to the front whenever it is shown.
            Controls.Add(browser); Controls.Add(errorPanel); Controls.Add(nav);
            Shown += async (sender, e) => await Initialize();
            FormClosing += (sender, e) => { closing = true; timeout.Stop(); };
            // At 45000 ms the timeout is 45 seconds; outside runtime-test mode a tick only stops
            // the timer.
            timeout.Interval = 45000; timeout.Tick += (sender, e) => { timeout.Stop(); if (runtimeTest) { Environment.ExitCode = 4; Close(); }};
        }

        /// <summary>
        /// If the core exists, Retry reloads the home page; otherwise initialisation never
        /// succeeded, so the whole process is restarted.
        /// </summary>
        private void Retry()
        {
            errorPanel.Visible = false;
            if (browser.CoreWebView2 != null) browser.CoreWebView2.Navigate(home.AbsoluteUri);
            else { Close(); Application.Restart(); }
        }

        private bool SameOrigin(Uri target)
        {
            // Scheme, host and port must all match, the host in any case, so an http page on the
            // same host is still treated as external.
            return target.Scheme == "https" && target.Host.Equals(home.Host, StringComparison.OrdinalIgnoreCase) && target.Port == home.Port;
        }

        private void OpenExternal(string address)
        {
            if (!Uri.TryCreate(address, UriKind.Absolute, out Uri parsed)) return;
            // Only https, mailto and tel addresses reach the shell; every other scheme is ignored
            // silently.
            if (parsed.Scheme != "https" && parsed.Scheme != "mailto" && parsed.Scheme != "tel") return;
            // The prompt shows the address only up to its path, without query or fragment, but the
            // full address is what gets launched.
            if (MessageBox.Show("Open this link in your default application?\n\n" + parsed.GetLeftPart(UriPartial.Path), ProductInfo.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(parsed.AbsoluteUri) { UseShellExecute = true });
        }

        private async System.Threading.Tasks.Task Initialize()
        {
            try
            {
                timeout.Start();
                // Each mode uses its own profile folder under LocalApplicationData, so a runtime
                // test never reads or alters the normal sign-in session.
                string profile = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zalvarex", ProductInfo.Id, runtimeTest ? "RuntimeTest" : "Browser");
                var environment = await CoreWebView2Environment.CreateAsync(userDataFolder: profile);
                await browser.EnsureCoreWebView2Async(environment);
                browser.CoreWebView2.Settings.AreDevToolsEnabled = false;
                browser.CoreWebView2.Settings.IsStatusBarEnabled = false;
                browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
                browser.CoreWebView2.Settings.AreHostObjectsAllowed = false;
                browser.CoreWebView2.NavigationStarting += (_, ev) =>
                {
                    if (!Uri.TryCreate(ev.Uri, UriKind.Absolute, out Uri target)) { ev.Cancel = true; return; }
                    // about:blank is allowed only in runtime-test mode, where it is the first page
                    // loaded.
                    if (runtimeTest && ev.Uri == "about:blank") return;
                    // GetLeftPart(Authority) yields scheme, host and any non-default port with no
                    // trailing slash. Appending "/" stops a longer host that merely begins with
                    // the home host from passing as a same-origin blob.
                    if (SameOrigin(target) || (target.Scheme == "blob" && ev.Uri.StartsWith("blob:" + home.GetLeftPart(UriPartial.Authority) + "/", StringComparison.OrdinalIgnoreCase))) return;
                    ev.Cancel = true;
                    if (ev.IsUserInitiated) OpenExternal(ev.Uri);
                };
                browser.CoreWebView2.NewWindowRequested += (_, ev) =>
                {
                    // Setting Handled suppresses the popup window; same-origin targets load in the
                    // main view instead.
                    ev.Handled = true;
                    if (Uri.TryCreate(ev.Uri, UriKind.Absolute, out Uri target) && (SameOrigin(target) || (target.Scheme == "blob" && ev.Uri.StartsWith("blob:" + home.GetLeftPart(UriPartial.Authority) + "/", StringComparison.OrdinalIgnoreCase))))
                        browser.CoreWebView2.Navigate(target.AbsoluteUri);
                    else if (ev.IsUserInitiated) OpenExternal(ev.Uri);
                };
                browser.CoreWebView2.NavigationCompleted += async (_, ev) =>
                {
                    if (closing) return;
                    timeout.Stop();
                    // ExecuteScriptAsync returns a JSON-encoded result, so a working script engine
                    // yields the string "2"; any other outcome sets exit code 5.
                    if (runtimeTest) { string proof = ev.IsSuccess ? await browser.CoreWebView2.ExecuteScriptAsync("1 + 1") : "error"; Environment.ExitCode = proof == "2" ? 0 : 5; Close(); return; }
                    // A page that loads with status 404 still counts as failed here and shows the
                    // error panel.
                    bool failed = !ev.IsSuccess || ev.HttpStatusCode >= 400;
                    status.Text = failed ? "Connection unavailable | Retry" : ProductInfo.Name + " | Online";
                    errorPanel.Visible = failed;
                    if (failed) errorPanel.BringToFront();
                };
                // After a browser process failure the page cannot be trusted to recover, so the
                // error panel stays up and the status asks for a restart.
                browser.CoreWebView2.ProcessFailed += (sender, e) => { if (!closing) { errorPanel.Visible = true; errorPanel.BringToFront(); status.Text = "Please close and reopen the app."; }};
                browser.CoreWebView2.Navigate(runtimeTest ? "about:blank" : home.AbsoluteUri);
            }
            catch (WebView2RuntimeNotFoundException)
            {
                if (runtimeTest) { Environment.ExitCode = 6; Close(); return; }
                timeout.Stop();
                if (MessageBox.Show("Microsoft Edge WebView2 Runtime is required. Open the official Microsoft download page to install it, then reopen this app?", ProductInfo.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://developer.microsoft.com/microsoft-edge/webview2/") { UseShellExecute = true });
                // The window closes whether or not the download page was opened.
                Close();
            }
            catch (Exception) { timeout.Stop(); if (runtimeTest) { Environment.ExitCode = 7; Close(); return; } status.Text = "Unable to start. Close and reopen the app."; errorPanel.Visible = true; errorPanel.BringToFront(); }
        }
    }

    internal static class ProductInfo
    {
        internal const string Id = "ConstructionERP";
        internal const string Name = "BriteVan";
        /// <summary>
        /// An environment variable can override the default address; its value is checked only by
        /// the self-test and by the Uri constructor in MainWindow.
        /// </summary>
        internal static readonly string Url = Environment.GetEnvironmentVariable("BRITEVAN_URL") ?? "https://portal.example/";
    }
}
