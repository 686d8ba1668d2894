/*
 * Points a Tomcat Windows service at a chosen Java runtime and heap size on a background task,
 * ticking checkboxes in this window as it goes. DoWork checks that jvm.dll exists, runs
 * Tomcat9.exe once for the JVM path and once for memory, then flags the model and saves it with
 * UserModel.SaveToGlobal. All UI changes from the worker go through UpdateProgress or ErrorHandle,
 * which marshal onto the dispatcher, and the job ends by setting DialogResult.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace RallaVia
{
    /// <summary>
    /// VJavaOptionUpdateConfig.xaml 的交互逻辑
    /// </summary>
    public partial class VJavaOptionUpdateConfig : Window
    {
        public VJavaOptionUpdateConfig()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows the message for a failure code on the UI thread. Success returns at once without
        /// showing anything, and any code without its own case gets the undefined-error text.
        /// Dispatcher.Invoke blocks the worker until the user dismisses the box.
        /// </summary>
        private void ErrorHandle(RetCode rc)
        {
            if (rc == RetCode.Success)
                return;

            this.Dispatcher.Invoke(() => {
                switch (rc)
                {
                    case RetCode.Error_InvalidParameters:
                        Xceed.Wpf.Toolkit.MessageBox.Show(this, RallaVia.Properties.Resources.IDC_ERRMSG_INVALID_CONFIGURATION, "", MessageBoxButton.OK, MessageBoxImage.Error);
                        break;
                    case RetCode.Error_FileNotFound:
                        Xceed.Wpf.Toolkit.MessageBox.Show(this, RallaVia.Properties.Resources.IDS_JVM_MISSING, "", MessageBoxButton.OK, MessageBoxImage.Error);
                        break;
                    case RetCode.Error_Failed_Update_Config:
                        Xceed.Wpf.Toolkit.MessageBox.Show(this, RallaVia.Properties.Resources.IDC_ERRMSG_UPDATA_CONFIG_FILE_FAIL, "", MessageBoxButton.OK, MessageBoxImage.Error);
                        break;
                    case RetCode.Error_Failed_Run_Tomcat8:
                        Xceed.Wpf.Toolkit.MessageBox.Show(this, RallaVia.Properties.Resources.IDS_EXEC_TOMCAT8_FAILURE, "", MessageBoxButton.OK, MessageBoxImage.Error);
                        break;
                    default:
                        Xceed.Wpf.Toolkit.MessageBox.Show(this, RallaVia.Properties.Resources.IDC_ERRMSG_UNDEFINED_ERROR, "", MessageBoxButton.OK, MessageBoxImage.Error);
                        break;
                }
            });
        }

        /// <summary>
        /// Ticks one progress checkbox per stage code on the UI thread and ignores any other code.
        /// Ticks are only ever set, never cleared.
        /// </summary>
        private void UpdateProgress(ProgressCode code)
        {
            this.Dispatcher.Invoke(() => {
                switch (code)
                {
                    case ProgressCode.Start:
                        this.chkBegin.IsChecked = true;
                        break;
                    case ProgressCode.EndTestServerPort:
                        this.chkTest.IsChecked = true;
                        break;
                    case ProgressCode.UpdateConfig:
                        this.chkUpdating.IsChecked = true;
                        break;
                    case ProgressCode.EndUpdateConfig:
                        this.chkEnd.IsChecked = true;
                        break;
                    default:
                        break;
                }
            });
        }

        /// <summary>
        /// Starts the update on a thread-pool task and returns immediately. The caller must show
        /// the window with ShowDialog, because WPF throws when DialogResult is set on a window that
        /// was not shown modally.
        /// </summary>
        internal void DoWork(UserModel model)
        {
            Task.Run(() =>
            {
                UpdateProgress(ProgressCode.Start);
                Thread.Sleep(1000);

                // done stays false on every failure path, so DialogResult ends false. failed stops
                // the later stages once any step has reported an error.
                bool done = false;
                bool failed = false;

                // For a JREHome of C:\jre this gives C:\jre\bin\server\jvm.dll, so the runtime
                // needs a server JVM in that folder for the check to pass.
                string jvmPath = model.JREHome + "\\bin\\server\\jvm.dll";

                if (File.Exists(jvmPath))
                {
                    UpdateProgress(ProgressCode.EndTestServerPort);
                    Thread.Sleep(1000);
                    try
                    {
                        using (Process p = new Process())
                        {
                            p.StartInfo.UseShellExecute = false;
                            p.StartInfo.RedirectStandardOutput = true;
                            p.StartInfo.CreateNoWindow = true;
                            // tomcatPath is joined without a separator, so it must end in one:
                            // C:\Tomcat\ gives C:\Tomcat\bin\Tomcat9.exe.
                            p.StartInfo.FileName = Globals.tomcatPath + "bin\\Tomcat9.exe";
                            // //US// updates the named service's settings. The JVM path is quoted
                            // so a folder with spaces stays one argument.
                            p.StartInfo.Arguments = $" //US//{Globals.serviceName} --Jvm=\"{jvmPath}\"";
                            p.Start();
                            p.WaitForExit();
                        }
                    }
                    catch (Exception)
                    {
                        // Reached only when the process cannot be started or waited on. The error
                        // is shown and the memory step is skipped.
                        ErrorHandle(RetCode.Error_Failed_Run_Tomcat8);
                        failed = true;
                    }

                    if (!failed)
                    {
                        Thread.Sleep(1000);

                        try
                        {
                            using (Process p = new Process())
                            {
                                p.StartInfo.UseShellExecute = false;
                                p.StartInfo.RedirectStandardOutput = true;
                                p.StartInfo.CreateNoWindow = true;
                                p.StartInfo.FileName = Globals.tomcatPath + "bin\\Tomcat9.exe";
                                // The initial and maximum heap get the same value, so a
                                // MemorySizeMB of 1024 yields --JvmMs=1024 --JvmMx=1024.
                                p.StartInfo.Arguments = $" //US//{Globals.serviceName} --JvmMs={model.MemorySizeMB} --JvmMx={model.MemorySizeMB}";
                                p.Start();
                                p.WaitForExit();
                            }
                        }
                        catch (Exception)
                        {
                            ErrorHandle(RetCode.Error_Failed_Run_Tomcat8);
                            failed = true;
                        }
                    }
                }
                else
                {
                    ErrorHandle(RetCode.Error_FileNotFound);
                    failed = true;
                }

                if (!failed)
                {
                    // The UpdateConfig and EndUpdateConfig ticks appear back to back, with no work
                    // between them.
                    UpdateProgress(ProgressCode.UpdateConfig);
                    Thread.Sleep(1000);

                    UpdateProgress(ProgressCode.EndUpdateConfig);
                    done = true;
                    Thread.Sleep(2000);

                    model.JreSetting = true;
                    UserModel.WriteLog("Save _mode DoWork 2");
                    // The save result replaces the earlier true, so a failed save shows its
                    // message and still ends the dialog with false.
                    done = UserModel.SaveToGlobal(model);
                    if (!done) ErrorHandle(RetCode.Error_Failed_Update_Config);
                }

                this.Dispatcher.Invoke(() =>
                {
                    // Closes the window and hands done back to the caller as the ShowDialog
                    // result.
                    DialogResult = done;
                });

            });
        }
    }
}
