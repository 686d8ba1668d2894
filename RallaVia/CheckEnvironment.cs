/*
 * Decides whether a Java home is usable by running its java.exe with -version, taking the quoted
 * version from the output and comparing it with a minimum, part by part. Each outcome maps to one
 * JavaErrorCode, and a process that fails to start is logged rather than thrown.
 */
using log4net;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace RallaVia
{
    public class CheckEnvironment
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// NotInstalled means a blank home or no bin\java.exe. JavaPathFail means java could not
        /// run or printed no quoted version.
        /// </summary>
        public enum JavaErrorCode
        {
            Success,
            NotInstalled,
            JavaPathFail,
            VersionTooLow,
        }

        /// <summary>
        /// Runs bin\java.exe -version under jreHome and compares its version with minVersion number
        /// by number, so "1.8.0_301" and "17.0.2" both reach "1.8.0".
        /// </summary>
        public static JavaErrorCode CheckJREInstalledByJREHome(string jreHome, string minVersion)
        {
            if (string.IsNullOrWhiteSpace(jreHome))
                return JavaErrorCode.NotInstalled;

            string javaPath = Path.Combine(jreHome, "bin", "java.exe");
            if (!File.Exists(javaPath))
                return JavaErrorCode.NotInstalled;

            string output;
            try
            {
                Process p = new Process();
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.RedirectStandardError = true;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.FileName = javaPath;
                p.StartInfo.Arguments = "-version";
                p.Start();
                // java prints its version on standard error.
                output = p.StandardError.ReadToEnd() + p.StandardOutput.ReadToEnd();
                p.WaitForExit();
            }
            catch (Exception ex)
            {
                log.Error("Failed to run java, " + ex.Message);
                return JavaErrorCode.JavaPathFail;
            }

            // The version must start with a digit, so output such as openjdk version "17.0.2" puts
            // 17.0.2 in group 1.
            Match m = Regex.Match(output, "version \"([0-9][^\"]*)\"");
            if (!m.Success)
                return JavaErrorCode.JavaPathFail;

            int[] version = VersionNumbers(m.Groups[1].Value);
            int[] min = VersionNumbers(minVersion);
            for (int i = 0; i < min.Length; i++)
            {
                // The first unequal part decides. A part missing from the installed version counts
                // as 0: version 9 against minimum 9.0.1 compares 9=9, then 0=0, then 0<1, and
                // gives VersionTooLow.
                int part = i < version.Length ? version[i] : 0;
                if (part != min[i])
                    return part > min[i] ? JavaErrorCode.Success : JavaErrorCode.VersionTooLow;
            }
            return JavaErrorCode.Success;
        }

        /// <summary>
        /// Each run of digits becomes one number. A minimum with no digits gives an empty array,
        /// and the loop above then returns Success.
        /// </summary>
        private static int[] VersionNumbers(string version)
        {
            return Regex.Matches(version, "[0-9]+").Cast<Match>().Select(n => int.Parse(n.Value)).ToArray();
        }
    }
}
