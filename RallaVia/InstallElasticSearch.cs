using log4net;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;

namespace RallaVia
{
    /// <summary>
    /// Installs and starts the search engine through its service script under
    /// Globals.searchEnginePath.
    /// </summary>
    static class InstallElasticSearch
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Verbs of the search engine's service script.
        /// </summary>
        public static readonly string START = "start";
        public static readonly string REMOVE = "remove";
        private static readonly string INSTALL = "install";

        private static readonly string searchServerUrl = "http://localhost:9200/";

        /// <summary>
        /// True when the search server answers on this machine; sessionKey receives the cluster id
        /// that it reports.
        /// </summary>
        public static bool CheckSearchServerIsStart(ref string sessionKey)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(searchServerUrl);
                request.Method = "GET";
                request.Timeout = 3000;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    JToken clusterId = JObject.Parse(reader.ReadToEnd())["cluster_uuid"];
                    if (clusterId == null)
                        return false;
                    sessionKey = clusterId.ToString();
                    return true;
                }
            }
            catch (Exception ex)
            {
                log.Error("CheckSearchServerIsStart: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sets JAVA_HOME for this process, so that the service scripts started from it find Java.
        /// </summary>
        public static bool SetJavaHome(string jreHome)
        {
            try
            {
                Environment.SetEnvironmentVariable("JAVA_HOME", jreHome, EnvironmentVariableTarget.Process);
                return true;
            }
            catch (Exception ex)
            {
                log.Error("Failed to set JAVA_HOME, " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// True when the script's install ran with JAVA_HOME set to jreHome and exited with 0.
        /// </summary>
        public static bool RunSearchEngineBatInstall(string jreHome)
        {
            return SetJavaHome(jreHome) && RunSearchEngineBat(INSTALL);
        }

        public static bool RunSearchEngineBat(string verb)
        {
            try
            {
                Process p = new Process();
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.WorkingDirectory = Globals.searchEnginePath + "bin";
                p.StartInfo.FileName = Globals.searchEnginePath + "bin\\elasticsearch-service.bat";
                p.StartInfo.Arguments = " " + verb;
                p.Start();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                log.Info(output);
                return p.ExitCode == 0;
            }
            catch (Exception ex)
            {
                log.Error("Failed to run search engine script " + verb + ", " + ex.Message);
                return false;
            }
        }
    }
}
