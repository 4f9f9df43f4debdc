using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using NUnit.Framework;

namespace Zalvarex.Desktop.Tests
{
    // Drives the real main window, as Program builds it, against the stand-in portal in stubs/portal.
    public class MainWindowTests
    {
        private const string Home = "https://localhost:8443/";
        private const string Online = "BriteVan | Online";
        private const string Unavailable = "Connection unavailable | Retry";
        private Process portal;
        private MainWindow window;

        [OneTimeSetUp]
        public void StartPortal()
        {
            Environment.SetEnvironmentVariable("BRITEVAN_URL", Home);
            string script = Path.Combine(TestContext.CurrentContext.TestDirectory, "../../../../stubs/portal/serve.sh");
            portal = Process.Start(new ProcessStartInfo("bash", "\"" + script + "\"") { UseShellExecute = false });
            Until(() => { try { new TcpClient("127.0.0.1", 8443).Close(); return true; } catch (SocketException) { return false; } });
        }

        [OneTimeTearDown]
        public void StopPortal() => portal.Kill();

        [SetUp]
        public void ShowWindow()
        {
            window = new MainWindow(false);
            window.Show();
            Until(() => Status != "Connecting securely...");
        }

        [TearDown]
        public void CloseWindow() => window.Close();

        private Control Nav => window.Controls.OfType<FlowLayoutPanel>().Single(c => !(c is WebView2));
        private string Status => Nav.Controls.OfType<Label>().Single().Text;
        private Panel ErrorPanel => window.Controls.OfType<Panel>().Single(c => c.GetType() == typeof(Panel));
        private WebView2 Browser => window.Controls.OfType<WebView2>().Single();
        private string FirstLink => Browser.Controls.OfType<LinkLabel>().FirstOrDefault()?.Text;

        private static void Click(Control parent, string text) => parent.Controls.OfType<Button>().Single(b => b.Text == text).PerformClick();

        private static void Until(Func<bool> done)
        {
            var watch = Stopwatch.StartNew();
            while (!done())
            {
                if (watch.Elapsed.TotalSeconds > 30) Assert.Fail("Timed out");
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
        }

        [Test]
        public void OpensPortalOnline()
        {
            Assert.That(Status, Is.EqualTo(Online));
            Assert.That(ErrorPanel.Visible, Is.False);
        }

        [TestCase(Home + "missing.html")]
        [TestCase("blob:" + Home + "file")]
        public void FailedPageShowsErrorPanelUntilRetry(string address)
        {
            Browser.CoreWebView2.Navigate(address);
            Until(() => Status == Unavailable);
            Assert.That(ErrorPanel.Visible, Is.True);
            Click(ErrorPanel, "Retry connection");
            Until(() => Status == Online);
            Assert.That(ErrorPanel.Visible, Is.False);
        }

        [Test]
        public void BackReturnsToHomePage()
        {
            Browser.CoreWebView2.Navigate(Home + "second.html");
            Until(() => FirstLink == "Home page");
            Click(Nav, "Back");
            Until(() => FirstLink == "Second page");
        }

        [Test]
        public void NavigationStaysOnHomeOrigin()
        {
            var cancelled = new Dictionary<string, bool>();
            Browser.CoreWebView2.NavigationStarting += (sender, e) => cancelled[e.Uri] = e.Cancel;
            string[] addresses = { Home + "second.html", "blob:" + Home + "file", "http://localhost:8443/",
                "https://localhost:8444/", "https://outside.example:8443/", "blob:https://localhost:84430/file" };
            foreach (string address in addresses) Browser.CoreWebView2.Navigate(address);
            Assert.That(addresses.Select(a => cancelled[a]), Is.EqualTo(new[] { false, false, true, true, true, true }));
        }
    }
}
