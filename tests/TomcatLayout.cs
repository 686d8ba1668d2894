using System;
using System.IO;
using Xunit;

// Tests change the working folder and write the one settings file, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RallaVia.Tests
{
    /// <summary>
    /// A temporary copy of stubs/TomcatServer with the working folder two levels below it, where
    /// Globals.tomcatPath finds it. Dispose restores the working folder and deletes the copy.
    /// </summary>
    sealed class TomcatLayout : IDisposable
    {
        public static readonly string RepoRoot = FindRepoRoot();
        public static readonly string StubJre = Path.Combine(RepoRoot, "stubs", "jre");

        public readonly string Root = Path.Combine(Path.GetTempPath(), "rallavia-" + Guid.NewGuid().ToString("N"));
        public readonly string WorkDir;
        private readonly string oldDir = Environment.CurrentDirectory;

        public TomcatLayout()
        {
            Copy(Path.Combine(RepoRoot, "stubs", "TomcatServer"), Path.Combine(Root, "TomcatServer"));
            // A service.bat that the README's ServerHelper command left is generated, not part of the stand-in.
            File.Delete(Tomcat("bin/service.bat"));
            WorkDir = Directory.CreateDirectory(Path.Combine(Root, "ControlPanel", "bin")).FullName;
            Environment.CurrentDirectory = WorkDir;
        }

        public string Tomcat(string relativePath)
        {
            return Path.Combine(Root, "TomcatServer", relativePath);
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = oldDir;
            Directory.Delete(Root, true);
        }

        private static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string dir in Directory.GetDirectories(from))
                Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
        }

        private static string FindRepoRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs", "TomcatServer")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            return dir;
        }
    }
}
