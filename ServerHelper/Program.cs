/*
 * Installs or uninstalls a Tomcat Windows service by running a batch script in the Tomcat bin
 * folder, chosen by the first command-line argument. For install, it first builds service.bat from
 * the servicesrc.bat template, filling in a Java option string and a memory value taken from
 * JAVAOPT= and MEMORY= arguments. Around either action it blanks JAVA_HOME for this process and
 * the machine, then writes back the values it read. Errors at each stage are printed and do not
 * stop the later stages, so the restore step still runs.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;

namespace ServerHelper
{
    class Program
    {
        /// <summary>
        /// Relative path, so it resolves against the current working directory at run time, not
        /// against where the executable sits.
        /// </summary>
        public static readonly string tomcatPath = @"..\..\TomcatServer\";
        /// <summary>
        /// Unknown starts at 1, so Install is 2 and Uninstall is 3.
        /// </summary>
        enum PPCommand
        {
            Unknown = 1,
            Install,
            Uninstall,
        }
        static void Main(string[] args)
        {
            // Stays Unknown unless the first argument is exactly "install" or "uninstall"; the
            // comparison is case-sensitive.
            PPCommand command = PPCommand.Unknown;
            string option = "";
            string memory = "";

            // With no arguments the program exits silently, before any environment change.
            if (args.Length == 0)
            {
                return;
            }
            else
            {
                string com = args[0];
                if (com.Equals("install"))
                {
                    command = PPCommand.Install;
                    if (args.Length >= 2)
                    {
                        // Every argument is scanned, including args[0]. When a key repeats, the
                        // last match wins. For example, JAVAOPT=-Xmx512m sets option to -Xmx512m.
                        foreach (string s in args)
                        {
                            if (s.Length > 8)
                            {
                                if (s.Substring(0, 8).CompareTo("JAVAOPT=") == 0)
                                {
                                    option = s.Substring(8, s.Length - 8);
                                }
                                else if (s.Substring(0, 7).CompareTo("MEMORY=") == 0)
                                {
                                    memory = s.Substring(7, s.Length - 7);
                                }
                            }
                        }
                    }
                }
                else if (com.Equals("uninstall"))
                {
                    command = PPCommand.Uninstall;
                }
            }
            // Reached for any first argument other than the two commands, and before JAVA_HOME is
            // touched.
            if (command == PPCommand.Unknown)
            {
                Console.WriteLine("Unknown Command");
                return;
            }
            string userHome = "";
            string computerHome = "";
            
            Console.WriteLine("Handle Environment variable...");
            try
            {
                userHome = System.Environment.GetEnvironmentVariable("JAVA_HOME", EnvironmentVariableTarget.Process);
                computerHome = System.Environment.GetEnvironmentVariable("JAVA_HOME", EnvironmentVariableTarget.Machine);
                // An empty value removes the variable from that target. Writing the Machine target
                // can throw without sufficient rights; the message is printed and the command
                // still runs.
                System.Environment.SetEnvironmentVariable("JAVA_HOME", "", EnvironmentVariableTarget.Process);
                System.Environment.SetEnvironmentVariable("JAVA_HOME", "", EnvironmentVariableTarget.Machine);
            }
            catch(Exception e)
            {
                Console.WriteLine(e.Message);
            }
            Console.WriteLine("Handle Environment variable...done");

            // Any exception here is printed, and control falls through to the restore block.
            try
            {
                switch (command)
                {
                    case PPCommand.Install:
                        replaceServicebatchoptCommand(option, memory);
                        RunServerBatInstall();
                        break;
                    case PPCommand.Uninstall:
                        RunServerBatUninstall();
                        break;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }

            // Writes back whatever was read earlier. If a variable was unset, the value read is
            // null, and setting it leaves the variable removed.
            Console.WriteLine("Restore Environment variable...");
            try
            {
                System.Environment.SetEnvironmentVariable("JAVA_HOME", userHome, EnvironmentVariableTarget.Process);
                System.Environment.SetEnvironmentVariable("JAVA_HOME", computerHome, EnvironmentVariableTarget.Machine);
            }
            catch(Exception e)
            {
                Console.WriteLine(e.Message);
            }
            Console.WriteLine("Restore Environment variable...done");
        }
        /// <summary>
        /// Does nothing if servicesrc.bat is missing, leaving any existing service.bat in use by
        /// the install script. An empty option or memory simply deletes its marker from the text.
        /// </summary>
        private static void replaceServicebatchoptCommand(string option, string memory)
        {
            string srv_path = tomcatPath + @"bin\servicesrc.bat";
            string bat_path = tomcatPath + @"bin\service.bat";
            if (File.Exists(srv_path))
            {
                string result = "";
                string line = "";
                using (StreamReader sr = new StreamReader(srv_path))
                {
                    sr.BaseStream.Seek(0, SeekOrigin.Begin);
                    while ((line = sr.ReadLine()) != null)
                    {

                        // The whole marker, including its leading semicolon, is replaced by the
                        // JAVAOPT value as given.
                        line = line.Replace(";-DCustitem=cust", option);
                        line = line.Replace("#memorysize#", memory);
                        // Rebuilds every line with CRLF endings, whatever line endings the
                        // template used.
                        result += line + "\r\n";
                    }
                    sr.Close();
                }
                // UTF-8 with no byte-order mark, so no extra bytes precede the first batch
                // command.
                Encoding enc = new UTF8Encoding(false);
                using (StreamWriter sw = new StreamWriter(bat_path, false, enc))
                {
                    sw.BaseStream.Seek(0, SeekOrigin.Begin);

                    // WriteLine adds one more CRLF after the final line's own, so the output ends
                    // with a blank line.
                    sw.WriteLine(result);
                    sw.Close();
                }
            }
        }
        
        /// <summary>
        /// Returns true once the script has exited, whatever its exit code. It returns false only
        /// if starting or reading the process throws.
        /// </summary>
        private static bool RunServerBatUninstall()
        {
            try
            {
                Process proc = new Process();

                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.RedirectStandardOutput = true;
                proc.StartInfo.RedirectStandardError = false;
                proc.StartInfo.CreateNoWindow = true;
                // The script runs with bin as its current directory, and its captured output is
                // echoed to this console after it finishes.
                proc.StartInfo.WorkingDirectory = tomcatPath + @"bin";
                proc.StartInfo.FileName = tomcatPath + @"bin\cylebex-windows-service_ForCSharp.bat";
                proc.StartInfo.Arguments = " uninstall";
                proc.Start();
                // Output is read fully before WaitForExit so a full pipe cannot block the child.
                // Standard error is not redirected, so it cannot fill an unread pipe.
                string outputStr = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();
                Console.WriteLine(outputStr);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Same process setup and return rule as the uninstall runner; only the argument passed to
        /// the script differs.
        /// </summary>
        private static bool RunServerBatInstall()
        {
            try
            {
                Process proc = new Process();

                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.RedirectStandardOutput = true;
                proc.StartInfo.RedirectStandardError = false;
                proc.StartInfo.CreateNoWindow = true;
                proc.StartInfo.WorkingDirectory = tomcatPath + @"bin";
                proc.StartInfo.FileName = tomcatPath + @"bin\cylebex-windows-service_ForCSharp.bat";
                proc.StartInfo.Arguments = " install";
                proc.Start();
                // Reads to end before waiting, as in the uninstall runner.
                string outputStr = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();
                Console.WriteLine(outputStr);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return false;
            }
            return true;
        }
    }
}
