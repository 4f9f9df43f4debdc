using System.Diagnostics;
using System.IO;
using NUnit.Framework;

namespace Zalvarex.Desktop.Tests
{
    // Runs the built BriteVan.exe as its own process under Mono, the way an installer's check does.
    public class StartupTests
    {
        private static int Run(string mode, string url = null)
        {
            string exe = Path.Combine(TestContext.CurrentContext.TestDirectory, "BriteVan.exe");
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + mode) { UseShellExecute = false };
            start.EnvironmentVariables.Remove("BRITEVAN_URL");
            if (url != null) start.EnvironmentVariables["BRITEVAN_URL"] = url;
            using (var process = Process.Start(start))
            {
                Assert.That(process.WaitForExit(60000), "BriteVan did not exit");
                return process.ExitCode;
            }
        }

        [Test]
        public void SelfTestAcceptsOnlyHttpsWithoutUserInfo()
        {
            Assert.That(Run("--self-test"), Is.EqualTo(0));
            Assert.That(Run("--self-test", "http://portal.example/"), Is.EqualTo(2));
            Assert.That(Run("--self-test", "https://user:secret@portal.example/"), Is.EqualTo(2));
        }

        [Test]
        public void RuntimeTestLoadsBlankPageAndRunsScript()
        {
            Assert.That(Run("--runtime-test"), Is.EqualTo(0));
        }
    }
}
