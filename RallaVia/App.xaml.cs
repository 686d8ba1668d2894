/*
 * Records at startup whether the process was launched with an -AutoRun argument, and exposes the
 * answer through the static IsAutoRun flag.
 */
using System;
using System.Windows;

namespace RallaVia
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public static bool IsAutoRun = false;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            foreach (var arg in e.Args)
            {
                // The match is exact and case-sensitive, so "-autorun" or "/AutoRun" leave the
                // flag false.
                if (arg.Equals("-AutoRun"))
                {
                    IsAutoRun = true;
                }
            }
        }
    }
}
