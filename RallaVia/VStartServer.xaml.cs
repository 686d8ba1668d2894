/*
 * Runs the server setup sequence on a background task while this window ticks progress checkboxes,
 * then closes itself with DialogResult true only when every step succeeds. DoWork points the
 * Tomcat service at the chosen JRE and heap size and installs the server batch. It then makes sure
 * the search engine is running, tests the server parameters and the database, and applies the
 * settings through ConfigModifier. The worker reaches the UI only through ErrorHandle and
 * UpdateProgress, which marshal to the dispatcher. The fields ts, IsCanBeAbort and RealClose are
 * shared between that task and Window_Closing, which vetoes closes until RealClose is set.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RallaVia.Properties;
using Xceed.Wpf.Toolkit;
using MessageBox = Xceed.Wpf.Toolkit.MessageBox;

namespace RallaVia
{
    /// <summary>
    /// VStartServer.xaml 的互動邏輯
    /// </summary>
    public partial class VStartServer : Window
    {
        /// <summary>
        /// Its token is handed to Task.Run and to ServerAndDbParametersApply, and Window_Closing
        /// cancels it. The worker polls the token only between steps, so a step already running is
        /// not interrupted here.
        /// </summary>
        CancellationTokenSource ts = new CancellationTokenSource();
        /// <summary>
        /// Passed by ref into ServerAndDbParametersApply, so that method can change whether a close
        /// request turns into a cancellation.
        /// </summary>
        bool IsCanBeAbort = true;
        /// <summary>
        /// Must be set before DialogResult is assigned, because assigning DialogResult closes the
        /// window and Window_Closing vetoes every close while this is false.
        /// </summary>
        bool RealClose = false;
        /// <summary>
        /// The continuation and the outer catch log through MainWindow.log instead of this logger.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public VStartServer()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Called from the worker thread. Dispatcher.Invoke runs the box on the UI thread and
        /// blocks the worker until the user dismisses it, so the dialog cannot close underneath the
        /// message. Success returns at once, and any code without its own case falls to the
        /// undefined-error text.
        /// </summary>
        private void ErrorHandle(RetCode rc)
        {
            if (rc == RetCode.Success) return;

            this.Dispatcher.Invoke(() =>
            {
                switch (rc)
                {
                    case RetCode.Error_InvalidParameters:
                        MessageBox.Show(this, Properties.Resources.IDC_ERRMSG_INVALID_CONFIGURATION, "", MessageBoxButton.OK, MessageBoxImage.Hand); break;
                    case RetCode.Error_Failed_Test_Server_Port:
                        MessageBox.Show(this, Properties.Resources.IDC_ERRMSG_INVALID_SERVER_PORT, "", MessageBoxButton.OK, MessageBoxImage.Hand); break;
                    case RetCode.Error_Failed_Test_Certificate:
                        MessageBox.Show(this, Properties.Resources.IDC_ERRMSG_INVALID_CERTIFICATE, "", MessageBoxButton.OK, MessageBoxImage.Hand); break;
                    case RetCode.Error_InvalidConnectionString:
                        MessageBox.Show(this, Properties.Resources.IDC_ERRMSG_INVALID_CONNECTION_STRING, "", MessageBoxButton.OK, MessageBoxImage.Hand); break;
                    case RetCode.Error_Failed_Update_Config:
                        MessageBox.Show(this, Properties.Resources.IDC_ERRMSG_UPDATA_CONFIG_FILE_FAIL, "", MessageBoxButton.OK, MessageBoxImage.Hand); break;
                    case RetCode.Error_Failed_Restart_Server:
                        MessageBox.Show(this, Properties.Resources.IDC_ERRMSG_RESTART_SERVER_FAIL, "", MessageBoxButton.OK, MessageBoxImage.Hand); break;
                    case RetCode.Error_Failed_ElasticServerNotRun:
                        MessageBox.Show(this, Properties.Resources.IDC_ELASTIC_SEARCH_START_FAIL, "", MessageBoxButton.OK, MessageBoxImage.Hand); break;
                    case RetCode.Error_Failed_ElasticNotInstalled:
                        MessageBox.Show(this, Properties.Resources.IDC_ELASTIC_SEARCH_INSTALL_FAIL, "", MessageBoxButton.OK, MessageBoxImage.Hand); break;
                    // In this file Error_FileNotFound is raised only when jvm.dll is absent, hence
                    // the missing-JVM text.
                    case RetCode.Error_FileNotFound:
                        MessageBox.Show(this, Properties.Resources.IDS_JVM_MISSING, "", MessageBoxButton.OK, MessageBoxImage.Hand); break;
                    case RetCode.Error_Failed_Run_Tomcat8:
                        MessageBox.Show(this, Properties.Resources.IDS_EXEC_TOMCAT8_FAILURE, "", MessageBoxButton.OK, MessageBoxImage.Hand); break;
                    default:
                        MessageBox.Show(this, Properties.Resources.IDC_ERRMSG_UNDEFINED_ERROR, "", MessageBoxButton.OK, MessageBoxImage.Hand); break;
                }
            });
        }

        /// <summary>
        /// Handed as a callback to the ConfigModifier methods as well as called here. Codes other
        /// than the five listed change nothing.
        /// </summary>
        private void UpdateProgress(ProgressCode code)
        {
            this.Dispatcher.Invoke(() =>
            {
                switch (code)
                {
                    case ProgressCode.Start: chkBegin.IsChecked = true; break;
                    case ProgressCode.EndTestServerPort: chkTest.IsChecked = true; break;
                    case ProgressCode.EndTestConnection: chkConnection.IsChecked = true; break;
                    case ProgressCode.UpdateConfig: chkUpdating.IsChecked = true; break;
                    case ProgressCode.RestartServer: chkRestarting.IsChecked = true; break;
                }
            });
        }

        /// <summary>
        /// Returns at once and the work continues on the thread pool. The window closes when the
        /// task sets DialogResult, either at End or in the failure continuation.
        /// </summary>
        internal void DoWork(UserModel model)
        {
            try
            {
                CancellationToken ct = ts.Token;

                IsCanBeAbort = true;

                Task.Run(() =>
                {
                    UpdateProgress(ProgressCode.Start);
                    
                    Debug.WriteLine("start time : " + (System.DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss")));

                    // The Machine-level write persists JRE_HOME beyond this process. If it throws,
                    // the task faults and the continuation closes the dialog with false.
                    Environment.SetEnvironmentVariable("JRE_HOME", model.JREHome, EnvironmentVariableTarget.Process);
                    Environment.SetEnvironmentVariable("JRE_HOME", model.JREHome, EnvironmentVariableTarget.Machine);
                    Debug.WriteLine("1 time : " + (System.DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss")));

                    ConfigModifier configModifier = new ConfigModifier(model);

                    // Stays false on every path that jumps to End, so the dialog result is true
                    // only after the apply step succeeds.
                    bool done = false;

                    {
                        // For example, a JREHome of C:\Java\jre gives
                        // C:\Java\jre\bin\server\jvm.dll.
                        string jvmPath = model.JREHome + "\\bin\\server\\jvm.dll";
                        if (File.Exists(jvmPath))
                        {
                            try
                            {
                                using (Process proc = new Process())
                                {
                                    proc.StartInfo.UseShellExecute = false;
                                    proc.StartInfo.RedirectStandardOutput = true;
                                    proc.StartInfo.CreateNoWindow = true;
                                    proc.StartInfo.FileName = Globals.tomcatPath + "bin\\Tomcat9.exe";
                                    // The procrun //US// command updates the existing service's
                                    // settings, here the JVM it loads. Only a failure to start the
                                    // process is treated as an error; the exit code is not
                                    // examined.
                                    proc.StartInfo.Arguments = " //US//" + Globals.serviceName + " --Jvm=\"" + jvmPath + "\"";
                                    proc.Start();
                                    proc.WaitForExit();
                                }
                            }
                            catch (Exception)
                            {
                                ErrorHandle(RetCode.Error_Failed_Run_Tomcat8);
                                goto End;
                            }

                            // The two service updates run one after the other, with this
                            // one-second pause between them.
                            System.Threading.Thread.Sleep(1000);

                            try
                            {
                                using (Process memProc = new Process())
                                {
                                    memProc.StartInfo.UseShellExecute = false;
                                    memProc.StartInfo.RedirectStandardOutput = true;
                                    memProc.StartInfo.CreateNoWindow = true;
                                    memProc.StartInfo.FileName = Globals.tomcatPath + "bin\\Tomcat9.exe";
                                    // The initial and maximum heap are both set to the same
                                    // figure. For example, MemorySizeMB 2048 yields --JvmMs=2048
                                    // --JvmMx=2048.
                                    memProc.StartInfo.Arguments = " //US//" + Globals.serviceName + " --JvmMs=" + model.MemorySizeMB + " --JvmMx=" + model.MemorySizeMB;
                                    memProc.Start();
                                    memProc.WaitForExit();
                                }
                            }
                            catch (Exception)
                            {
                                ErrorHandle(RetCode.Error_Failed_Run_Tomcat8);
                                goto End;
                            }
                        }
                        else
                        {
                            ErrorHandle(RetCode.Error_FileNotFound);
                            goto End;
                        }
                    }

                    Debug.WriteLine("Install server bat time : " + (System.DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss")));

                    MainWindow.RunServerBatInstall(model);

                    #region Install search engine
                    string sessionKey = "";
                    // If the search server already answers, the whole install-and-start block is
                    // skipped. sessionKey is passed by ref, so the check can fill it in.
                    bool initElasticSearch = InstallElasticSearch.CheckSearchServerIsStart(ref sessionKey);
                    if (initElasticSearch == false)
                    {
                        Debug.WriteLine("very prepare time : " + (System.DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss")));
                        // set java_home
                        bool setSearchEnvJava = InstallElasticSearch.SetJavaHome(model.JREHome);


                        // When setting the Java home fails, control goes straight to End with no
                        // message, and the dialog closes with false.
                        if (setSearchEnvJava)
                        {
                            System.Threading.Thread.Sleep(100);
                            // First to Install SearchENgine Batch   
                            bool installBatUnderStartup = InstallElasticSearch.RunSearchEngineBatInstall(model.JREHome);
                            if (installBatUnderStartup)
                            {
                                //second stage, to start it
                                System.Threading.Thread.Sleep(100);
                                InstallElasticSearch.RunSearchEngineBat(InstallElasticSearch.START);

                                // Polls up to ten times at 500 ms intervals, about five seconds
                                // plus the time each check takes, and stops early once the server
                                // answers.
                                int tryCount = 10, doCount = 0;
                                do
                                {
                                    System.Threading.Thread.Sleep(500);
                                    initElasticSearch = InstallElasticSearch.CheckSearchServerIsStart(ref sessionKey);
                                    doCount++;
                                } while (!initElasticSearch && doCount < tryCount);
                            }

                            // Also reached when the first batch install returned false. The second
                            // attempt removes the service, installs it again, starts it and polls
                            // on the same schedule.
                            if (!initElasticSearch)
                            {
                                System.Threading.Thread.Sleep(100);
                                InstallElasticSearch.RunSearchEngineBat(InstallElasticSearch.REMOVE);

                                System.Threading.Thread.Sleep(100);
                                bool installBatUnderStartupSecond = InstallElasticSearch.RunSearchEngineBatInstall(model.JREHome);
                                if (installBatUnderStartupSecond)
                                {
                                    //second stage, to start it
                                    System.Threading.Thread.Sleep(100);
                                    InstallElasticSearch.RunSearchEngineBat(InstallElasticSearch.START);

                                    int tryCount = 10, doCount = 0;
                                    do
                                    {
                                        System.Threading.Thread.Sleep(500);
                                        initElasticSearch = InstallElasticSearch.CheckSearchServerIsStart(ref sessionKey);
                                        doCount++;
                                    } while (!initElasticSearch && doCount < tryCount);
                                }
                                else
                                {
                                    ErrorHandle(RetCode.Error_Failed_ElasticNotInstalled);
                                    goto End;
                                }
                            }

                            // Still not running after both attempts.
                            if (!initElasticSearch)
                            {
                                ErrorHandle(RetCode.Error_Failed_ElasticServerNotRun);
                                goto End;
                            }
                        }
                        else
                        {
                            goto End;
                        }
                    }

                    Debug.WriteLine("search engine time : " + (System.DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss")));
                    #endregion



                    // Cancellation is honored only at this check and the ones after the test
                    // steps.
                    if (ct.IsCancellationRequested) goto End;

                    RetCode rc;

                    rc = configModifier.ServerParametersTesting(UpdateProgress, true);

                    // Every result is logged at Error level, including Success.
                    log.Error("ServerParametersTesting rtn = " + rc);

                    if (rc != RetCode.Success)
                    {
                        log.Error("ServerParametersTesting exit");

                        ErrorHandle(rc);
                        goto End;
                    }
                    else if (ct.IsCancellationRequested)
                    {
                        log.Error("ServerParametersTesting cancel");
                        goto End;
                    }

                    Debug.WriteLine("localhost port  time : " + (System.DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss")));

                    log.Error("checkserver type " + "ServerType" + model.ServerType);

                    // A plain string value comparison against "MSSQL". Any other value, including
                    // a null server type, takes the PostgreSQL test.
                    if (model.ServerType == ServerType.MSSQL)
                    {
                        rc = configModifier.MSSQLTesting(UpdateProgress);
                    }
                    else
                    {
                        log.Error("checkserver type " + "ServerType start postgres");
                        rc = configModifier.PostgreSQLTest(UpdateProgress);
                    }

                    log.Error("checkserver after post" + rc);

                    Debug.WriteLine("connect db  time : " + (System.DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss")));

                    if (rc != RetCode.Success)
                    {
                        ErrorHandle(rc);
                        goto End;
                    }
                    if (ct.IsCancellationRequested) goto End;

                    log.Error("ServerAndDbParametersApply ");


                    rc = configModifier.ServerAndDbParametersApply(UpdateProgress, ct, ref IsCanBeAbort);
                    // An abort returns without a message box, unlike the other failures.
                    if (rc == RetCode.Error_PPAbort)
                        goto End;
                    if (rc != RetCode.Success)
                    {
                        ErrorHandle(rc);
                        goto End;
                    }

                    Debug.WriteLine("update before change time db para : " + (System.DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss")));

                    Debug.WriteLine("reload time : " + (System.DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss")));

                    done = true;
                    System.Threading.Thread.Sleep(100);
                // Every success and failure path inside the body converges here. RealClose is set
                // first so that the DialogResult assignment is not vetoed by Window_Closing.
                End:
                    RealClose = true;

                    this.Dispatcher.Invoke<bool?>(() =>
                    {
                        this.DialogResult = done;

                        return done;
                    });
                }, ct).ContinueWith(t =>
                {
                    // A body that threw, or a task cancelled before its body ran, never reached
                    // End, so the dialog is closed here with false.
                    RealClose = true;
                    // GetBaseException unwraps the AggregateException to the exception the body
                    // actually threw.
                    if (t.IsFaulted) MainWindow.log.Error("DoWork:" + t.Exception.GetBaseException().Message);
                    this.Dispatcher.Invoke(() => { this.DialogResult = false; });
                }, TaskContinuationOptions.NotOnRanToCompletion);
                 } catch (Exception ex)
            {
                // Only synchronous failures while scheduling the task land here. RealClose is set
                // so the user can close the window, but DialogResult is left unset.
                RealClose = true;
                MainWindow.log.Error("DoWork:" + ex.Message);
            }
        }

        /// <summary>
        /// Until the work ends, every close is vetoed. If abort is allowed, the view switches to
        /// the abort text and the token is cancelled, and the window closes when the task ends.
        /// Otherwise the request is ignored.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!RealClose)
            {
                if (IsCanBeAbort)
                {
                    // Swaps the progress checklist for the abort text. The window stays open until
                    // the worker reaches End and sets DialogResult.
                    ProgressPanel.Visibility = Visibility.Collapsed;
                    AbortTxt.Visibility = Visibility.Visible;
                    ts.Cancel();
                }
                e.Cancel = true;
            }
            else
            {
                // This runs only on the real close, after the worker has stopped reading the
                // token, so the token source is disposed once.
                if (ts != null)
                    ts.Dispose();
            }
        }
    }
}
