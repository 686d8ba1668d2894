/*
 * Tests CheckJREInstalledByJREHome for each JavaErrorCode, using a temporary TomcatLayout
 * directory and the Java home at TomcatLayout.StubJre. Also tests CheckSearchServerIsStart against
 * an HttpListener that answers on the search server's address.
 */
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace RallaVia.Tests
{
    public class CheckEnvironmentTests
    {
        [Fact]
        public void JreIsCheckedByHomeAndVersion()
        {
            using (TomcatLayout layout = new TomcatLayout())
            {
                Assert.Equal(CheckEnvironment.JavaErrorCode.Success, CheckEnvironment.CheckJREInstalledByJREHome(TomcatLayout.StubJre, Globals.minJREVersion));
                // A first part of 999 is above the version this home reports, so the same home
                // gives VersionTooLow.
                Assert.Equal(CheckEnvironment.JavaErrorCode.VersionTooLow, CheckEnvironment.CheckJREInstalledByJREHome(TomcatLayout.StubJre, "999.1"));
                // The layout root has no bin\java.exe, so it counts as not installed.
                Assert.Equal(CheckEnvironment.JavaErrorCode.NotInstalled, CheckEnvironment.CheckJREInstalledByJREHome(layout.Root, Globals.minJREVersion));
                Assert.Equal(CheckEnvironment.JavaErrorCode.NotInstalled, CheckEnvironment.CheckJREInstalledByJREHome(" ", Globals.minJREVersion));

                // A java.exe that prints no version.
                Directory.CreateDirectory(Path.Combine(layout.Root, "bin"));
                // keytool.exe starts without error, but its output holds no quoted version, so the
                // regex match fails.
                File.Copy(Path.Combine(TomcatLayout.StubJre, "bin", "keytool.exe"), Path.Combine(layout.Root, "bin", "java.exe"));
                Assert.Equal(CheckEnvironment.JavaErrorCode.JavaPathFail, CheckEnvironment.CheckJREInstalledByJREHome(layout.Root, Globals.minJREVersion));
            }
        }

        [Fact]
        public async Task SearchServerIsStartedWhenItAnswers()
        {
            string sessionKey = "";
            // With nothing listening yet, the request fails and the call returns false. This
            // relies on no search server running on the test machine.
            Assert.False(InstallElasticSearch.CheckSearchServerIsStart(ref sessionKey));

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:9200/");
            listener.Start();
            try
            {
                Task serve = Task.Run(() =>
                {
                    // GetContext blocks until the single request arrives, so the task serves
                    // exactly one response.
                    HttpListenerContext context = listener.GetContext();
                    byte[] body = Encoding.UTF8.GetBytes("{\"name\":\"node-1\",\"cluster_name\":\"search\",\"cluster_uuid\":\"Zq3Xk1\",\"tagline\":\"You Know, for Search\"}");
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                });

                Assert.True(InstallElasticSearch.CheckSearchServerIsStart(ref sessionKey));
                Assert.Equal("Zq3Xk1", sessionKey);
                await serve;
            }
            finally
            {
                // Closing in finally frees the prefix even when an assertion fails.
                listener.Close();
            }
        }
    }
}
