/*
 * Runs the built ServerHelper.exe as a child process inside a TomcatLayout, captures its standard
 * output and checks the messages printed and the bin/service.bat it writes or leaves out. Every
 * run here must exit with code 0, including failing ones, so errors show only in the output.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace RallaVia.Tests
{
    public class ServerHelperTests
    {
        /// <summary>
        /// Standard output is read to the end before WaitForExit, so a full output pipe cannot
        /// block the child while the test waits; the working folder is the layout's WorkDir.
        /// </summary>
        private static string Run(TomcatLayout layout, string arguments)
        {
            Process p = new Process();
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.WorkingDirectory = layout.WorkDir;
            p.StartInfo.FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServerHelper.exe");
            p.StartInfo.Arguments = arguments;
            p.Start();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
            return output;
        }

        [Fact]
        public void InstallBuildsServiceBatFromTheTemplate()
        {
            using (TomcatLayout layout = new TomcatLayout())
            {
                // The quotes keep the JAVAOPT value as one argument, and its text after "=" is
                // appended to the catalina.home option; MEMORY=4096 fills both JvmMs and JvmMx in
                // place of the template's #memorysize# placeholder.
                string output = Run(layout, "install \"JAVAOPT=;-DAdminCanViewAll=TRUE\" MEMORY=4096");

                Assert.Contains("Restore Environment variable...done", output);
                string bat = File.ReadAllText(layout.Tomcat("bin/service.bat"));
                Assert.Contains("-Dcatalina.home=%CATALINA_HOME%;-DAdminCanViewAll=TRUE\"", bat);
                Assert.Contains("--JvmMs 4096 --JvmMx 4096", bat);
                Assert.DoesNotContain("Custitem", bat);
                Assert.DoesNotContain("#memorysize#", bat);
            }
        }

        [Fact]
        public void InstallThatCannotWriteServiceBatStillRestoresTheEnvironment()
        {
            using (TomcatLayout layout = new TomcatLayout())
            {
                // A directory at the service.bat path makes writing the file fail; the helper
                // names the file in its output and still restores the environment.
                Directory.CreateDirectory(layout.Tomcat("bin/service.bat"));

                string output = Run(layout, "install MEMORY=4096");

                Assert.Contains("service.bat", output);
                Assert.Contains("Restore Environment variable...done", output);
            }
        }

        [Fact]
        public void UninstallHandlesTheEnvironmentAndWritesNothing()
        {
            using (TomcatLayout layout = new TomcatLayout())
            {
                string output = Run(layout, "uninstall");

                Assert.Contains("Handle Environment variable...done", output);
                Assert.Contains("Restore Environment variable...done", output);
                Assert.False(File.Exists(layout.Tomcat("bin/service.bat")));
            }
        }

        [Fact]
        public void MissingOrUnknownCommandDoesNothing()
        {
            using (TomcatLayout layout = new TomcatLayout())
            {
                // Command names are case-sensitive, so "Install" is unknown, and an empty argument
                // list prints nothing and still exits 0.
                Assert.Equal("Unknown Command", Run(layout, "Install MEMORY=4096").Trim());
                Assert.Equal("", Run(layout, ""));
                Assert.False(File.Exists(layout.Tomcat("bin/service.bat")));
            }
        }
    }
}
