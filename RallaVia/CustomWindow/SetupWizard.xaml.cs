/*
 * Shows the server details that UpdateServerInfo pushes in, and opens the site in the default
 * browser. It also offers a static search of the machine's registry for a Java home, which is
 * checked through CheckEnvironment. Owner must be a MainWindow before either server button is
 * pressed, or the cast throws.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace RallaVia.CustomWindow
{
    /// <summary>
    /// First-run wizard. MainWindow.changeServerStateLights mirrors the server state into it, and
    /// its Start and Stop buttons run the owner MainWindow's own Start and Stop.
    /// </summary>
    public partial class SetupWizard : Window
    {
        public bool IsServerStarted { get; set; }

        /// <summary>
        /// Empty until UpdateServerInfo builds it.
        /// </summary>
        private string websiteUrl = "";

        public SetupWizard()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Finds the Java runtime that Windows records under the JavaSoft registry keys and checks
        /// it; jreHome and jreVersion receive the last one found.
        /// </summary>
        public static CheckEnvironment.JavaErrorCode detectJREInstalled(ref string jreHome, string minVersion, ref string jreVersion)
        {
            CheckEnvironment.JavaErrorCode result = CheckEnvironment.JavaErrorCode.NotInstalled;
            // The keys are tried in this order, JRE names before JDK names.
            string[] javaSoftKeys = { @"SOFTWARE\JavaSoft\Java Runtime Environment", @"SOFTWARE\JavaSoft\JRE", @"SOFTWARE\JavaSoft\Java Development Kit", @"SOFTWARE\JavaSoft\JDK" };
            foreach (string keyName in javaSoftKeys)
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyName))
                {
                    // A missing key or CurrentVersion value skips to the next key. The version
                    // names the subkey that holds JavaHome: a CurrentVersion of 1.8 reads JavaHome
                    // under the subkey 1.8.
                    string version = key?.GetValue("CurrentVersion") as string;
                    if (version == null)
                        continue;
                    using (RegistryKey versionKey = key.OpenSubKey(version))
                    {
                        string home = versionKey?.GetValue("JavaHome") as string;
                        if (home == null)
                            continue;
                        // The first home that passes returns at once. Otherwise later keys
                        // overwrite the refs and the result, so a failure reports the last home
                        // tried. If no home is found at all, the result stays NotInstalled and the
                        // refs are left as passed.
                        jreHome = home;
                        jreVersion = version;
                        result = CheckEnvironment.CheckJREInstalledByJREHome(home, minVersion);
                        if (result == CheckEnvironment.JavaErrorCode.Success)
                            return result;
                    }
                }
            }
            return result;
        }

        public void UpdateServerInfo(string ip, string httpPort, string httpsPort, string sslInfo, bool isWebsiteReady)
        {
            ipLabel.Content = ip;
            httpPortLabel.Content = httpPort;
            httpsPortLabel.Content = httpsPort;
            sslInfoLabel.Content = sslInfo;
            websiteUrl = "http://" + ip + ":" + httpPort;
            goToWebButton.IsEnabled = isWebsiteReady;
        }

        private void startServerButton_Click(object sender, RoutedEventArgs e)
        {
            ((MainWindow)Owner).startServerButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }

        private void stopServerButton_Click(object sender, RoutedEventArgs e)
        {
            ((MainWindow)Owner).stopServerButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }

        private void goToWebButton_Click(object sender, RoutedEventArgs e)
        {
            // Process.Start with a URL hands it to the shell, which opens the default browser.
            Process.Start(websiteUrl);
        }
    }
}
