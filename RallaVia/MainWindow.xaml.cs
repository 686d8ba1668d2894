/*
 * Configures, starts and monitors a Java-based server that runs as a Windows service and uses a
 * PostgreSQL or SQL Server database. Settings live in a UserModel that is loaded at startup and
 * copied into the controls. Each Set button copies the controls back into the model, saves it, and
 * runs a dialog that reports success through the model's JreSetting, HttpSetting or
 * DatabaseSetting flag; the Start button is enabled from these flags when all three are true. A
 * BackgroundWorker polls the service every ten seconds and turns what it sees into a
 * ServerStateCode. changeServerStateLights applies that code to the status light, the enabled
 * controls and an open setup wizard, and records it in serverState, which the Set buttons check
 * before making changes. A start-timeout timer stops the service if it never becomes ready, and
 * once it is running a three-minute DispatcherTimer refreshes a transfer-status tip.
 */
using log4net;
using log4net.Config;
using log4net.Repository.Hierarchy;
using Microsoft.VisualBasic.Devices;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using RallaVia.CustomWindow;
using Forms = System.Windows.Forms;


namespace RallaVia
{
    public partial class MainWindow : Window
    {
        public Visibility Hidden { get; private set; }

        /// <summary>
        /// Working copy of the settings. The constructor and ReloadModel fill the controls from it,
        /// and the Set handlers write to it and persist it with UserModel.SaveToGlobal.
        /// startServerButton_Click reads only this model, not the text boxes, so values typed but
        /// not applied with a Set button are not used when starting.
        /// </summary>
        private UserModel _model = null;
        /// <summary>
        /// Runs ServerStateBackground_DoWork, the ten-second polling loop. Its progress reports are
        /// the route by which every polled state reaches changeServerStateLights on the UI thread.
        /// </summary>
        private BackgroundWorker bgwWorker = null;
        private ServerControl serverControl = null;
        /// <summary>
        /// Start timeout. It is created here but only started by startServerButton_Click. It is
        /// stopped when the server is found ready or the Stop state is applied, so Timer_Elapsed
        /// runs only when a start takes longer than Globals.ServerStartTimeout.
        /// </summary>
        private System.Timers.Timer timer = null;
        /// <summary>
        /// Last state applied by changeServerStateLights. The Set handlers act only when it is
        /// Stop. Closing and Timer_Elapsed stop and uninstall the service when it is Starting. The
        /// polling thread and the timer thread read it while the UI thread writes it.
        /// </summary>
        private ServerStateCode serverState = ServerStateCode.Init;
        /// <summary>
        /// Follows the database radio buttons through their Checked handlers. It can differ from
        /// _model.ServerType until databaseSetButton_Click copies it into the model.
        /// </summary>
        private string serverType = ServerType.PostgreSQL;
        /// <summary>
        /// Follows the SQL Server connection radio buttons: Default, Port or Instance. It decides
        /// which of the port and instance fields are enabled, copied and required.
        /// </summary>
        private string connectionType = ConnectionType.Port;
        /// <summary>
        /// Follows the certificate radio buttons. When true, the certificate path and password are
        /// not required, and changeServerStateLights leaves their controls alone because the
        /// Default radio handler has already disabled them.
        /// </summary>
        private bool useDefaultCertificate = true;
        /// <summary>
        /// Loop condition of the polling worker, also checked in the constructor before the worker
        /// is started. It begins true and startServerButton_Click sets it true again before
        /// starting the server.
        /// </summary>
        private bool serviceStartupFlag = true;
        /// <summary>
        /// Installed physical memory in MiB, used as the upper limit for the RAM setting. For
        /// example, 17179869184 bytes / 1024 / 1024 = 16384.
        /// </summary>
        private ulong memorySizeMB = 0;
        private CheckEnvironment checkEnv = null;
        /// <summary>
        /// Companion window owned by this one. It is shown at SourceInitialized and closed in
        /// MainWindow_Closing.
        /// </summary>
        private ReceivedMessageWnd MsgWnd = null;
        /// <summary>
        /// Tray icon. It is only made visible in auto-run mode, and it is hidden on closing so that
        /// it does not remain after the process exits.
        /// </summary>
        private Forms.NotifyIcon ni = new Forms.NotifyIcon();
        private Forms.ContextMenu trayMenu = new Forms.ContextMenu();
        /// <summary>
        /// Modal window shown during auto-run. While it is open (non-null), restoring from the tray
        /// closes it instead of showing the main window directly.
        /// </summary>
        private TransWindow TWnd = null;
        /// <summary>
        /// Three-minute poll of the server's transfer status. While it is non-null, the Start case
        /// of changeServerStateLights does not create a second timer. The Stop button stops it and
        /// sets it to null so that the next start creates a new one.
        /// </summary>
        private DispatcherTimer GetServiceStatusTimer = null;
        /// <summary>
        /// Non-null only while a SetupWizard dialog opened from here is showing. While it is set,
        /// changeServerStateLights copies the light, label and button states into the wizard.
        /// </summary>
        private SetupWizard WizardWnd = null;

        /// <summary>
        /// Shared by the static helpers below. Routine trace messages in this class are also
        /// written with log.Error, so they appear at Error level.
        /// </summary>
        public static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        ///  MainWindow Init
        /// </summary>
        public MainWindow()
        {
            // The model is loaded before InitializeComponent creates the controls, and the
            // controls are filled from it further down.
            _model = UserModel.LoadFromGlobal();
            serverControl = new ServerControl();
            InitializeComponent();

            // 多國語言
            // The culture is switched before any resource string is read, so later labels and
            // message boxes use the installed language.
            CulturesHelper.ChangeCulture(InstallLanguage());

            // 設定Port欄位屬性
            DataObject.AddPastingHandler(httpPortTextBox, OnPaste);
            // PreviewTextInput does not see pasted text, so this handler (OnPaste), together with
            // the PreviewTextInput handlers, keeps both port boxes digits-only.
            DataObject.AddPastingHandler(httpsPortTextBox, OnPaste);

            // 偵測是否重複開啟, 是的話出現Error訊息
            if (Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length > 1)
            {
                // Processes are compared by name and the count includes this one, so a count above
                // one means another copy with the same process name is running.
                log.Error("Application has been open!");
                MessageBox.Show(RallaVia.Properties.Resources.IDC_CYLEBEX_APPLICATION_OPENED_ERROR,
                RallaVia.Properties.Resources.IDC_ERROR_DLG_TITLE,
                MessageBoxButton.OK, MessageBoxImage.Hand);
                Close();
            }

            // 管理員可看全部任務
            AdminCanViewAllcheckBox.IsChecked = _model.IsAdminCanViewAll;

            // 系統記憶體
            checkEnv = new CheckEnvironment();
            Computer computer = new Computer();
            // TotalPhysicalMemory is in bytes, and two integer divisions by 1024 give whole MiB,
            // with any remainder dropped.
            memorySizeMB = computer.Info.TotalPhysicalMemory / 1024 / 1024;
            maxRamLabel.Content = string.Format(Properties.Resources.IDC_MAX_MEMORY_SIZE, memorySizeMB);

            // Init disables every editing control and clears the label until the worker's first
            // poll reports the real state.
            changeServerStateLights(ServerStateCode.Init);

            // Same field-to-control mapping as ReloadModel. Password boxes are set through
            // Password rather than Text.
            ramTextBox.Text = _model.MemorySizeMB;
            JREPathTextBox.Text = _model.JREHome;
            httpPortTextBox.Text = _model.HttpPort;
            httpsPortTextBox.Text = _model.HttpsPort;
            certificatePathTextBox.Text = _model.CertificatePath;
            certificatePasswordTextBox.Password = _model.CertificatePassword;
            //postgresql
            databaseServerNameTextBox.Text = _model.ServerName;
            databaseTableNameTextBox.Text = _model.DatabaseName;
            databaseUsernameTextBox.Text = _model.Username;
            databasePasswordTextBox.Password = _model.Password;
            databaseServerPortTextBox.Text = _model.ServerPort;

            dataSourcePathTextBox.Text = _model.DataSourcePath;

            //mssql
            sqlDatabaseServerNameTextBox.Text = _model.SqlServerName;
            sqlDatabaseServerPortTextBox.Text = _model.SqlServerPort;
            // The SQL Server database-name box and the PostgreSQL one both read the single
            // DatabaseName field, so the two database types share one database name.
            sqlDatabaseTableNameTextBox.Text = _model.DatabaseName;
            sqlDatabaseUsernameTextBox.Text = _model.SqlUsername;
            sqlDatabaseServerInstanceTextBox.Text = _model.SqlInstanceName;
            sqlDatabasePasswordTextBox.Password = _model.SqlPassword;

            //serverType
            serverType = _model.ServerType;
            if (_model.ServerType == ServerType.MSSQL)
            {
                databaseTypeMSSQLRadioButton.IsChecked = true;
            }
            else
            {
                databaseTypePostgreSQLRadioButton.IsChecked = true;
            }

            //connectionType
            if (_model.ConnectionType == ConnectionType.Default)
            {
                // Any ConnectionType other than Default or Port falls through to the instance-name
                // radio, and its handler enables the instance box.
                sqlConnectionForDefault.IsChecked = true;
            }
            else if (_model.ConnectionType == ConnectionType.Port)
            {
                sqlConnectionForPort.IsChecked = true;
            }
            else
            {
                sqlConnectionForInstanceName.IsChecked = true;
            }

            // The certificate radio handlers enable or disable the path, password and browse
            // controls and keep this field in step.
            useDefaultCertificate = _model.UseDefaultCertificate;
            if (_model.UseDefaultCertificate)
            {
                certificateDefaultRadioButton.IsChecked = true;
            }
            else
            {
                certificateCustomRadioButton.IsChecked = true;
            }

            timer = new System.Timers.Timer();
            // The interval is in milliseconds. Elapsed runs on a thread-pool thread, and
            // Timer_Elapsed stops the timer so that it fires once per start attempt.
            timer.Interval = Globals.ServerStartTimeout;
            timer.Elapsed += Timer_Elapsed;

            // Progress reporting is what carries each polled state back to the UI thread.
            // Cancellation lets MainWindow_Closing ask the loop to end.
            if (serviceStartupFlag)
            {
                bgwWorker = new BackgroundWorker();
                bgwWorker.DoWork += ServerStateBackground_DoWork;
                bgwWorker.RunWorkerCompleted += ServerStateBackground_RunWorkerCompleted;
                bgwWorker.ProgressChanged += ServerStateBackground_ProgressChanged;
                bgwWorker.WorkerReportsProgress = true;
                bgwWorker.WorkerSupportsCancellation = true;
                bgwWorker.RunWorkerAsync();
            }
        

            // The tray icon is built from the application icon embedded as a WPF resource.
            System.IO.Stream iconStream = Application.GetResourceStream(new Uri("pack://application:,,,/RallaVia;component/app.ico")).Stream;
            //notifyIcon 設定                          
            ni.Icon = new System.Drawing.Icon(iconStream);
            ni.Text = Properties.Resources.IDC_TRAYICON_NAME;
            // The first tray menu item restores the window and the second closes the application
            // through the normal Closing path.
            trayMenu.MenuItems.Add(Properties.Resources.IDC_APPLICATION_TITLE, RestoreMenuItem_Click);
            trayMenu.MenuItems.Add(Properties.Resources.IDC_CLOSE, CloseMenuItem_Click);
            ni.ContextMenu = trayMenu;
            ni.Click += new EventHandler(Ni_Click);
            ni.DoubleClick += new EventHandler(Ni_DoubleClick);
            // Startup dialogs wait for SourceInitialized so that they can be owned by a window
            // whose handle already exists.
            SourceInitialized += MainWindow_SourceInitialized;
        }

        private void Ni_Click(Object sender, EventArgs e)
        {
            // A single click and a double click both restore. The sender and arguments are not
            // used by the restore handler.
            RestoreMenuItem_Click(null, null);
        }
        private void Ni_DoubleClick(Object sender, EventArgs e)
        {
            RestoreMenuItem_Click(null, null);
        }

        private void CloseMenuItem_Click(Object sender, EventArgs e)
        {
            // Close raises MainWindow_Closing, which ends the whole process.
            Close();
        }
        private void RestoreMenuItem_Click(Object sender, EventArgs e)
        {
            // In auto-run mode the window stays hidden behind a modal TransWindow. Closing it lets
            // ShowDialog in MainWindow_SourceInitialized return and the startup sequence continue.
            if(TWnd!=null)
            {
                TWnd.Close();
                TWnd = null;
            }
            else
            {
                // A minimized window is also brought back to Normal so that it actually appears.
                Visibility = Visibility.Visible;
                if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            }                        
        }
        private void MainWindow_SourceInitialized(object sender, EventArgs e)
        {
            //以SourceInitialized事件做為MainWindow 初始化的依賴時間點: 當視窗內容尚未載入，但建立 Client Area作業系統資源已經配置之後引發.
            //所以在此等級中可以取得標題欄、框線以及其他chrome 大小...

            MsgWnd = new ReceivedMessageWnd();
            // Giving the message window an owner ties it to this window for minimizing and
            // z-order.
            MsgWnd.Owner = this;
            MsgWnd.Show();

            // In auto-run mode the tray icon becomes the way back in, and this call blocks on the
            // modal TransWindow until the user restores from the tray.
            if (App.IsAutoRun)
            {
                ni.Visible = true;
                TWnd = new TransWindow();
                TWnd.ShowDialog();
                TWnd = null;
            }
            
            // The first-run flow below is offered only while the service is stopped or paused. A
            // running service skips it.
            ServiceControllerStatus s = serverControl.GetServerStatus();
           
            
            if (s == ServiceControllerStatus.Stopped || s == ServiceControllerStatus.Paused)
            {
                // ShowWizard is set to false and saved the first time the server reaches the Start
                // state, so this flow keeps appearing until the server has run once.
                if (_model.ShowWizard)
                {
                    StartWindow startWindow = new StartWindow();
                    if (startWindow.ShowDialog() == true)
                    {
                        // Mode 1 runs the setup wizard, and the main window closes whatever the
                        // wizard returns. Because Closing calls Environment.Exit, that ends the
                        // application. Any other mode only checks for a usable JRE.
                        if (startWindow.SelectedMode == 1)
                        {
                            WizardWnd = new SetupWizard();
                            WizardWnd.Owner = this;
                            // Dashes fill the wizard's server info until a Start state supplies
                            // the IP address and ports.
                            if (WizardWnd != null) WizardWnd.UpdateServerInfo("------", "------", "------", "------", false);
                            if (WizardWnd.ShowDialog() == true)
                            {
                                WizardWnd = null;
                                Close();
                            }
                            else
                            {
                                WizardWnd = null;
                                Close();
                            }
                        }
                        else
                        {
                            string jreHome = "";
                            string minJreVersion = Globals.minJREVersion;
                            string jreVersion = "";

                            // detectJREInstalled can fill jreHome and jreVersion through ref. Only
                            // its success code is used here, to decide whether to show the JRE
                            // alarm.
                            CheckEnvironment.JavaErrorCode jreInstalledResult = SetupWizard.detectJREInstalled(ref jreHome, minJreVersion, ref jreVersion);
                            if (jreInstalledResult!=CheckEnvironment.JavaErrorCode.Success)
                            {
                                log.Error("JRE not installed!");
                                JREAlarmWindow w = new JREAlarmWindow();
                                w.Owner = this;
                                w.ShowDialog();
                            }
                        }
                    }
                    else
                    {
                        // Cancelling the start window closes the application.
                        Close();
                    }
                }
            }
        }
        private System.Globalization.CultureInfo InstallLanguage()
        {
            try
            {
                // The whole file content is compared exactly, so a trailing newline or space falls
                // to the default. A missing or unreadable file throws and is logged, and en-US is
                // returned after the catch. The relative path resolves against the current working
                // directory.
                string language = File.ReadAllText("installinfo.ini");
                switch (language)
                {
                    // Each two-letter code chooses a fixed culture, and anything unrecognised gets
                    // en-US. For example, a file containing exactly "jp" gives ja-JP.
                    case "gb":
                        return new System.Globalization.CultureInfo("zh-CN");
                    case "b5":
                        return new System.Globalization.CultureInfo("zh-TW");
                    case "jp":
                        return new System.Globalization.CultureInfo("ja-JP");
                    case "kr":
                            return new System.Globalization.CultureInfo("ko-KR");
                    case "en":
                            return new System.Globalization.CultureInfo("en-US");
                    default:
                            return new System.Globalization.CultureInfo("en-US");
                }

            }
            catch(Exception ex)
            {
                log.Error("Get InstallLanguage Fail: "+ex.Message);
            }
            return new System.Globalization.CultureInfo("en-US");
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// MainWindow Closing
        /// </summary>
        public void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The auto-run window is closed first so that no modal dialog is left over the
            // shutdown.
            if(TWnd!=null)
            {
                TWnd.Close();
                TWnd = null;
            }
            ni.Visible = false;
            if (MsgWnd!=null)
            {
                MsgWnd.Close();
                MsgWnd = null;
            }


            // CancelAsync only sets CancellationPending. The loop would notice it after its sleep,
            // but Environment.Exit below ends the process before then.
            if (bgwWorker != null)
            {
                try
                {
                    bgwWorker.CancelAsync();
                    bgwWorker.Dispose();
                }
                catch (Exception ex)
                {
                    log.Error("Failed to backgrund worker dispose, " + ex.Message);
                }
            }
            if (timer != null)
            {
                try
                {
                    timer.Stop();
                    timer.Dispose();
                }
                catch (Exception ex)
                {
                    log.Error("Failed to timer dispose, " + ex.Message);
                }
            }

            // A server still starting when the window closes is stopped and its service
            // uninstalled, so it does not keep starting unattended. A running server is left as it
            // is.
            if (serverState == ServerStateCode.Starting)
            {
                serverControl.ServerStop();
                RunServerBatUninstall();
            }

            // Exits the process immediately with its current exit code. Any other windows and the
            // polling thread end with it.
            Environment.Exit(Environment.ExitCode);
        }
        private ServiceStatus GetServiceStatus(ref string ErrorCode, ref string ErrorString)
        {
            try
            {
                
                // Sends a GET to the local server on the configured HTTP port. The reply is a JSON
                // envelope of errorCode, message and data, like the example below. An errorCode of
                // "200" returns data deserialized as a ServiceStatus. Any other errorCode fills
                // the ref strings and returns null. GetResponse throws WebException for HTTP error
                // statuses, and like connection failures this lands in the catch, which clears
                // ErrorCode, stores the exception message and returns null.
                string url = "http://localhost:" + _model.HttpPort + "/WorldCardTeam/system/CheckServiceStatus";
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                httpWebRequest.ContentType = "application/json";
                httpWebRequest.Method = "GET";
                using (HttpWebResponse httpResponse = httpWebRequest.GetResponse() as HttpWebResponse)
                {
                    if (httpResponse.StatusCode == HttpStatusCode.OK)
                    {
                        using (StreamReader streamReader = new StreamReader(httpResponse.GetResponseStream()))
                        {
                            string result = streamReader.ReadToEnd();

                            // e.g.
                            // "{\"errorCode\": \"201\", \"message\": \"Server still in starting stage.\", \"data\": null}"
                            JObject body = (JObject)JsonConvert.DeserializeObject(result);
                            // A missing errorCode or data key makes the indexer return null, and
                            // ToString then throws into the catch below.
                            string errorCode = body["errorCode"].ToString();
                            string data = body["data"].ToString();

                            if (errorCode == "200")
                            {
                                // data holds the nested object serialized back to JSON text, which
                                // is deserialized again into the typed status.
                                return JsonConvert.DeserializeObject<ServiceStatus>(data);
                            }
                            else
                            {
                                log.Error("GetServiceStatus : " + result);
                                string message = body["message"].ToString();

                                ErrorCode = errorCode;
                                ErrorString = message;
                                return null;
                            }
                        }
                    }
                    else
                    {
                        log.Error("GetServiceStatus StatusCode: " + httpResponse.StatusCode.ToString());
                        // Reached only for statuses that GetResponse does not throw on. ErrorCode
                        // then gets the status name, such as "Accepted".
                        ErrorCode = httpResponse.StatusCode.ToString();
                        ErrorString = "";
                    }
                }
                return null;
            }
            catch (Exception e)
            {
                log.Error(e.Message);
                ErrorCode = "";
                ErrorString = e.Message;
                return null;
            }
        }
        /// <summary>
        /// Server State Event
        /// </summary>
        private void ServerStateBackground_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            ServiceControllerStatus serviceControllerStatus;
            // Tracks serverState as it changes. Both branches below copy the new value, whichever
            // state it is.
            ServerStateCode oldServerState = ServerStateCode.Init;

            // Each pass reads the Windows service status, maps it to a ServerStateCode and reports
            // it, then sleeps ten seconds. Cancellation is checked before and after the poll.
            while (serviceStartupFlag)
            {
                if (bgwWorker.CancellationPending)
                {
                    e.Cancel = true;
                    break;
                }
                if (oldServerState != serverState && serverState == ServerStateCode.Starting)
                {
                    oldServerState = serverState;
                }

                if (oldServerState != serverState && serverState != ServerStateCode.Starting)
                {
                    oldServerState = serverState;
                }

                // GetServerStatus is called from this background thread on every pass.
                serviceControllerStatus = serverControl.GetServerStatus();
                log.Error("serverControllerStatus : " + serviceControllerStatus.ToString());
                // StopPending and PausePending both show as Stoping.
                if (serviceControllerStatus == ServiceControllerStatus.StopPending ||
                    serviceControllerStatus == ServiceControllerStatus.PausePending)
                {

                    bgwWorker.ReportProgress(0, ServerStateCode.Stoping);

                }
                else if (serviceControllerStatus == ServiceControllerStatus.StartPending)
                {
                    bgwWorker.ReportProgress(0, ServerStateCode.Starting);
                }
                else if (serviceControllerStatus == ServiceControllerStatus.Running)
                {
                    // A running service is not yet treated as ready. The server's IsAlive endpoint
                    // must answer with errorCode "200" and data other than the exact text "false"
                    // before Start is reported. A refused connection, any other errorCode, a
                    // non-OK status or any exception reports Starting, so the light stays yellow
                    // while the application inside the service boots.
                    try
                    {
                        string url = "http://localhost:" + _model.HttpPort + "/WorldCardTeam/system/IsAlive";
                        HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                        httpWebRequest.ContentType = "application/json";
                        httpWebRequest.Method = "POST";

                        using (HttpWebResponse httpResponse = httpWebRequest.GetResponse() as HttpWebResponse)
                        {
                            if (httpResponse.StatusCode == HttpStatusCode.OK)
                            {
                                using (StreamReader streamReader = new StreamReader(httpResponse.GetResponseStream()))
                                {
                                    string result = streamReader.ReadToEnd();

                                    // e.g.
                                    // "{\"errorCode\": \"201\", \"message\": \"Server still in starting stage.\", \"data\": null}"
                                    JObject body = (JObject)JsonConvert.DeserializeObject(result);
                                    string errorCode = body["errorCode"].ToString();
                                    string data = body["data"].ToString();

                                    if (errorCode == "200")
                                    {
                                        if (data == "false")
                                        {
                                            bgwWorker.ReportProgress(0, ServerStateCode.Starting);
                                        }
                                        else
                                        {
                                            // Stopping the start timeout before reporting Start
                                            // keeps Timer_Elapsed from treating a ready server as
                                            // a failed start.
                                            if (timer != null) timer.Stop();
                                            bgwWorker.ReportProgress(0, ServerStateCode.Start);
                                        }

                                    }
                                    else
                                    {
                                        bgwWorker.ReportProgress(0, ServerStateCode.Starting);
                                    }
                                }
                            }
                            else
                            {
                                bgwWorker.ReportProgress(0, ServerStateCode.Starting);
                            }
                        }
                    }
                    catch (Exception)
                    {

                        bgwWorker.ReportProgress(0, ServerStateCode.Starting);
                    }
                }
                else if (serviceControllerStatus == ServiceControllerStatus.Stopped ||
                        serviceControllerStatus == ServiceControllerStatus.Paused)
                {
                    // Stopped and Paused both show as Stop, which re-enables the settings
                    // controls.
                    bgwWorker.ReportProgress(0, ServerStateCode.Stop);
                }
                else
                {
                    // Any other service status, such as ContinuePending, shows as Init with every
                    // editing control disabled.
                    bgwWorker.ReportProgress(0, ServerStateCode.Init);
                }
                if (bgwWorker.CancellationPending)
                {
                    e.Cancel = true;
                    break;
                }
                // Fixed ten-second poll. A change in the service shows on screen up to ten seconds
                // later, and a cancel request is seen only after this wait.
                Thread.Sleep(10000);

            }
            if (bgwWorker.CancellationPending)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Server State Event
        /// </summary>
        private void ServerStateBackground_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // Releases the worker once its loop ends. Nothing restarts it afterwards.
            bgwWorker.Dispose();
        }

        /// <summary>
        /// Server State Event
        /// </summary>
        private void ServerStateBackground_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            try
            {
                // ProgressChanged runs on the UI thread that started the worker, so
                // changeServerStateLights can touch controls. It is called on every poll, even
                // when the state has not changed, so each Start report repeats the model save and
                // file copy in the Start case.
                changeServerStateLights((ServerStateCode)e.UserState);
            }
            catch (Exception ex)
            {
                log.Error("ServerStateBackground_ProgressChanged : " + ex.Message);
            }

        }

        /// <summary>
        /// Server State TimerEvent
        /// </summary>
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Runs on a thread-pool thread once the start timeout passes. The pattern variable is
            // the timer that fired, and stopping it makes this a one-shot.
            log.Error("Timer_Elapsed");
            if (sender is System.Timers.Timer timer) timer.Stop();

            // Any state other than Start means the server did not become ready in time, so an
            // error box is shown from this thread.
            if (serverState != ServerStateCode.Start)
            {
                MessageBox.Show(Properties.Resources.IDC_CYLEBEX_SERVER_UNKNOW_ERROR,
                            RallaVia.Properties.Resources.IDC_ERROR_DLG_TITLE,
                            MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            // Only a start still in progress is torn down: the service is stopped and uninstalled.
            if (serverState == ServerStateCode.Starting)
            {
                serverControl.ServerStop();
                RunServerBatUninstall();
            }

            // Stop is routed through the worker's ProgressChanged so that the light and controls
            // are updated on the UI thread.
            bgwWorker.ReportProgress(0, ServerStateCode.Stop);
        }

        /// <summary>
        /// Update Model with UI
        /// </summary>
        private void UpdateModel()
        {
            // Copies only the ports, the certificate fields and the PostgreSQL server name and
            // credentials from the controls. All other model fields keep their values and nothing
            // is saved.
            _model.HttpPort = httpPortTextBox.Text;
            _model.HttpsPort = httpsPortTextBox.Text;
            _model.CertificatePath = certificatePathTextBox.Text;
            _model.CertificatePassword = certificatePasswordTextBox.Password;
            _model.ServerName = databaseServerNameTextBox.Text;
            _model.Username = databaseUsernameTextBox.Text;
            _model.Password = databasePasswordTextBox.Password;
        }

        /// <summary>
        /// Reload Global UserModel
        /// </summary>
        public void ReloadModel(UserModel newModel)
        {
            // Replaces the working model with the one passed in and refreshes every control, using
            // the same mapping as the constructor.
            _model = newModel;

            ramTextBox.Text = _model.MemorySizeMB;
            JREPathTextBox.Text = _model.JREHome;
            httpPortTextBox.Text = _model.HttpPort;
            httpsPortTextBox.Text = _model.HttpsPort;
            certificatePathTextBox.Text = _model.CertificatePath;
            certificatePasswordTextBox.Password = _model.CertificatePassword;
            //postgresql
            databaseServerNameTextBox.Text = _model.ServerName;
            databaseTableNameTextBox.Text = _model.DatabaseName;
            databaseUsernameTextBox.Text = _model.Username;
            databasePasswordTextBox.Password = _model.Password;
            databaseServerPortTextBox.Text = _model.ServerPort;

            dataSourcePathTextBox.Text = _model.DataSourcePath;

            //mssql
            sqlDatabaseServerNameTextBox.Text = _model.SqlServerName;
            sqlDatabaseServerPortTextBox.Text = _model.SqlServerPort;
            sqlDatabaseTableNameTextBox.Text = _model.DatabaseName;
            sqlDatabaseUsernameTextBox.Text = _model.SqlUsername;
            sqlDatabaseServerInstanceTextBox.Text = _model.SqlInstanceName;
            sqlDatabasePasswordTextBox.Password = _model.SqlPassword;

            //serverType
            serverType = _model.ServerType;
            if (_model.ServerType == ServerType.MSSQL)
            {
                databaseTypeMSSQLRadioButton.IsChecked = true;
            }
            else
            {
                databaseTypePostgreSQLRadioButton.IsChecked = true;
            }

            //connectionType
            if (_model.ConnectionType == ConnectionType.Default)
            {
                sqlConnectionForDefault.IsChecked = true;
            }
            else if (_model.ConnectionType == ConnectionType.Port)
            {
                sqlConnectionForPort.IsChecked = true;
            }
            else
            {
                sqlConnectionForInstanceName.IsChecked = true;
            }

            useDefaultCertificate = _model.UseDefaultCertificate;
            if (_model.UseDefaultCertificate)
            {
                certificateDefaultRadioButton.IsChecked = true;
            }
            else
            {
                certificateCustomRadioButton.IsChecked = true;
            }


            // Start is enabled only when the JRE, HTTP and database settings have each been
            // applied successfully.
            if (_model.JreSetting && _model.HttpSetting && _model.DatabaseSetting)
            {
                startServerButton.IsEnabled = true;
            }
            else
            {
                startServerButton.IsEnabled = false;
            }

            // The admin-can-view-all box is refreshed last and is not tied to the Start button's
            // enabled state.
            AdminCanViewAllcheckBox.IsChecked = _model.IsAdminCanViewAll;

        }

        /// <summary>
        /// Start Server
        /// </summary>
        private void startServerButton_Click(object sender, RoutedEventArgs e)
        {
            // Works only from the saved model. The model is checked and saved, the server is
            // started through VStartServer's dialog, and then the start timeout and Starting state
            // are set.
            VStartServer vStartServer = new VStartServer();

            string certificatePath = _model.CertificatePath;
            string certificatePassword = _model.CertificatePassword;
            string serverName = _model.ServerName;
            string serverPort = _model.ServerPort;
            string databaseName = _model.DatabaseName;
            string username = _model.Username;
            string password = _model.Password;
            string sqlServerName = _model.SqlServerName;
            string sqlServerPort = _model.SqlServerPort;
            string sqlInstanceName = _model.SqlInstanceName;
            // SQL Server uses the same DatabaseName field as PostgreSQL.
            string sqlDatabaseName = _model.DatabaseName;
            string sqlUsername = _model.SqlUsername;
            string sqlPassword = _model.SqlPassword;


            string dataSourcePath = _model.DataSourcePath;
            string httpPort = _model.HttpPort;
            string httpsPort = _model.HttpsPort;
            string jreHome = _model.JREHome;
            string memorySizeMB = _model.MemorySizeMB;
            //取得伺服器類型及連線類別
            string currentServerType = _model.ServerType;
            string currentConnectionType = _model.ConnectionType;
            Boolean useDefaultCertificate = _model.UseDefaultCertificate;
            bool IsAdminCanViewAll = _model.IsAdminCanViewAll;


            // RAM必須可以轉成乾淨Int, 不可小於4096 (4GB), 不可大於實體安裝大小
            UInt64 parsedMemorySizeMB = 0;
            // The RAM value must parse as an unsigned integer, be above 0 and be no more than
            // installed memory. A value under 4096 only shows a tip and aborts. With 16384 MiB
            // installed, "8192" passes, "2048" shows the tip, and "0", "abc" or "20000" show the
            // size error.
            Boolean memorySizeMBParsed = UInt64.TryParse(memorySizeMB, out parsedMemorySizeMB);
            if ((parsedMemorySizeMB > 0) && (parsedMemorySizeMB <= this.memorySizeMB) && (memorySizeMBParsed))
            {
                if (parsedMemorySizeMB < 4096)
                {
                    MessageBox.Show(RallaVia.Properties.Resources.IDC_MEMORY_TIP,
                                    RallaVia.Properties.Resources.IDC_APPLICATION_TITLE,
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Exclamation);
                    return;
                }
            }
            else
            {
                log.Error("RAM Size error!");
                MessageBox.Show(RallaVia.Properties.Resources.IDC_CYLEBEX_MEMORY_SIZE_SET_ERROR,
                RallaVia.Properties.Resources.IDC_ERROR_DLG_TITLE,
                MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }



            // The JRE is checked at the saved JREHome against Globals.minJREVersion. An empty path
            // or a failed check goes to the error branch at the end.
            CheckEnvironment.JavaErrorCode jreInstalledResult = CheckEnvironment.CheckJREInstalledByJREHome(jreHome, Globals.minJREVersion);
            if (jreHome != "" && jreInstalledResult == CheckEnvironment.JavaErrorCode.Success)
            {

                ServiceControllerStatus s1 = serverControl.GetServerStatus();
                // When the service is in any other state, nothing happens and no message is shown.
                if (s1 == ServiceControllerStatus.Stopped || s1 == ServiceControllerStatus.Paused)
                {
                    //certificate讀值鍵檢查
                    Boolean certificateIsAllParametersSet = false;
                    // The default certificate needs no parameters. A custom one needs both the
                    // path and the password, and the check stops at the first warning.
                    if (useDefaultCertificate)
                    {
                        // use default certificate
                        certificateIsAllParametersSet = true;
                    }
                    else
                    {
                        // use custom certificate
                        if (!string.IsNullOrWhiteSpace(certificatePath) &&
                            !string.IsNullOrWhiteSpace(certificatePassword)
                           )
                        {
                            certificateIsAllParametersSet = true;
                        }
                        else
                        {
                           
                            MessageBox.Show(RallaVia.Properties.Resources.IDS_CERI_PARA_FAIL,
                             RallaVia.Properties.Resources.IDC_WARNING_DLG_TITLE, MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }
                    }



                    //postgresql,mssql SQL讀值鍵檢查
                    Boolean databaseIsAllParametersSet = false;

                    // SQL Server with a Port connection requires a port. Default and Instance
                    // connections pass this step, and the instance name itself is required only in
                    // databaseSetButton_Click. The server name, database name, user and password
                    // are always required.
                    if (currentServerType == ServerType.MSSQL)
                    {
                        Boolean portIsAllParametersSet = false;
                        //mssql
                        if (currentConnectionType == ConnectionType.Default)
                        {
                            portIsAllParametersSet = true;
                        }
                        else if (currentConnectionType == ConnectionType.Port)
                        {
                            if (!string.IsNullOrWhiteSpace(sqlServerPort))
                            {
                                portIsAllParametersSet = true;
                            }
                            else
                            {
                                MessageBox.Show(RallaVia.Properties.Resources.IDS_PORT_PARA_FAIL,
                                RallaVia.Properties.Resources.IDC_WARNING_DLG_TITLE,
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                                return;
                            }

                        }
                        else
                        {
                            portIsAllParametersSet = true;
                        }

                        if (portIsAllParametersSet &&
                            !string.IsNullOrWhiteSpace(sqlServerName) &&
                            !string.IsNullOrWhiteSpace(sqlDatabaseName) &&
                            !string.IsNullOrWhiteSpace(sqlUsername) &&
                            !string.IsNullOrWhiteSpace(sqlPassword))
                        {
                            databaseIsAllParametersSet = true;
                        }
                        else
                        {
                            MessageBox.Show(RallaVia.Properties.Resources.IDS_MSSQL_PARA_FAIL,
                             RallaVia.Properties.Resources.IDC_WARNING_DLG_TITLE, MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }
                    }
                    else
                    {
                        //postgresql
                        if (!string.IsNullOrWhiteSpace(serverName) &&
                            !string.IsNullOrWhiteSpace(serverPort) &&
                            !string.IsNullOrWhiteSpace(databaseName) &&
                            !string.IsNullOrWhiteSpace(username) &&
                            !string.IsNullOrWhiteSpace(password)
                           )
                        {
                            databaseIsAllParametersSet = true;
                        }
                        else
                        {
                            MessageBox.Show(RallaVia.Properties.Resources.IDS_POSTGRESQL_PARA_FAIL,
                                RallaVia.Properties.Resources.IDC_WARNING_DLG_TITLE, MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }
                    }

                    // The HTTP and HTTPS ports are the last requirement. Failing them shows the
                    // port warning.
                    if (certificateIsAllParametersSet && databaseIsAllParametersSet &&
                       !string.IsNullOrWhiteSpace(httpPort) && !string.IsNullOrWhiteSpace(httpsPort)
                      )
                    {
                        UserModel.WriteLog("Save _mode startServerButton_Click");
                        // The model is saved before the start dialog runs, so the server starts
                        // from the persisted settings.
                        UserModel.SaveToGlobal(_model);


                        serviceStartupFlag = true;

                        // DoWork receives the model before ShowDialog. A dialog result of true
                        // means the start was launched.
                        vStartServer.DoWork(_model);
                        if (vStartServer.ShowDialog() == true)
                        {
                            if (timer != null)
                            {
                                timer.Stop();
                                // Stop followed by Start restarts the countdown, so each attempt
                                // gets the full timeout.
                                timer.Start();
                            }


                            // The Starting state is shown at once instead of waiting up to ten
                            // seconds for the next poll. The Stop button is also mirrored into an
                            // open wizard.
                            changeServerStateLights(ServerStateCode.Starting);
                            stopServerButton.IsEnabled = true;
                            if (WizardWnd != null) WizardWnd.stopServerButton.IsEnabled = stopServerButton.IsEnabled;
                        }
                    }
                    else
                    {
                        MessageBox.Show(RallaVia.Properties.Resources.IDS_PORT_PARA_FAIL,
                                RallaVia.Properties.Resources.IDC_WARNING_DLG_TITLE, MessageBoxButton.OK, MessageBoxImage.Warning);
                    }

                }
            }
            else
            {
                // A blank JRE path gets its own message. Otherwise the JRE check failed and the
                // alarm window explains it.
                if (jreHome == "")
                {
                    log.Error("JRE Path not set!");
                    MessageBox.Show(RallaVia.Properties.Resources.IDC_CYLEBEX_JRE_PATH_NOT_SET_ERROR,
                    RallaVia.Properties.Resources.IDC_ERROR_DLG_TITLE,
                    MessageBoxButton.OK, MessageBoxImage.Hand);
                }
                else if (jreInstalledResult != CheckEnvironment.JavaErrorCode.Success)
                {
                    log.Error("JRE not installed!");
                    JREAlarmWindow w = new JREAlarmWindow();
                    w.Owner = this;
                    w.ShowDialog();
                }
            }
        }

        /// <summary>
        /// Stop Server
        /// </summary>
        private void stopServerButton_Click(object sender, RoutedEventArgs e)
        {
            ServiceControllerStatus s = serverControl.GetServerStatus();
            if (s == ServiceControllerStatus.Running || true)
            {
                // Stoping is shown at once. The service is then stopped and uninstalled, and a
                // later poll reports Stop once the service has stopped.
                changeServerStateLights(ServerStateCode.Stoping);
                serverControl.ServerStop();
                RunServerBatUninstall();
            }

          // The transfer-status poll is ended and cleared so that the next Start state creates a
          // fresh one. Its tip is hidden.
          if (GetServiceStatusTimer!=null)
         {
                GetServiceStatusTimer.Stop();
                GetServiceStatusTimer = null;
            }
            serverStartTip.Visibility = Visibility.Hidden;
        }


        /// <summary>
        /// 取得 IP
        /// </summary>
        public static string GetLocalIPAddress()
        {
            try
            {
                // Returns the first IPv4 address of this host's DNS entry, or an empty string when
                // there is none or the lookup throws. The caller falls back to "localhost".
                IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
                foreach (System.Net.IPAddress ip in host.AddressList)
                {
                    if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        return ip.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("GetLocalIPAddress:" + ex.Message);
            }

            return "";
        }

        /// <summary>
        /// 目錄內檔案 COPY
        /// </summary>
        /// <param name="sourcePath">來源</param>
        /// <param name="tarPath">目標</param>
        private void copyFile(string sourcePath, string tarPath)
        {
            //如果目標路徑不存在,則創建
            if (!Directory.Exists(tarPath))
            {
                Directory.CreateDirectory(tarPath);
            }

            //獲取源文件夾當前下的文件
            string[] fileList = Directory.GetFiles(sourcePath);

            foreach (string f in fileList)
            {
                try
                {
                    // A file that cannot be copied is skipped silently and the loop goes on with
                    // the next one. Errors listing the directories themselves are not caught here.
                    string fName = Path.GetFileName(f);

                    //設定文件copy到目標文件夾的路徑
                    string curTarPath = Path.Combine(tarPath, fName);
                    File.Copy(f, curTarPath, true); //直接copy,不提示
                }
                catch (System.Exception)
                {

                }
            }

            //遞歸獲取子文件夾
            string[] fdlist = Directory.GetDirectories(sourcePath);
            // Each subdirectory is copied into the same-named folder under the target, to any
            // depth.
            foreach (string fd in fdlist)
            {
                string fdName = Path.GetFileName(fd);
                string curPath = Path.Combine(tarPath, fdName);

                copyFile(fd, curPath);
            }
        }

        /// <summary>
        /// 服務啟動後，將啟動目錄的檔案複製到部署目錄
        /// </summary>
        private void copyFileWhenStarted()
        {
            // Called on every Start report, so the startup folder is copied over the deploy root
            // again each time.
            string tarPath = Globals.deployPathROOT;
            string sourcePath = Globals.startupPath;
 

            //然後copy
            copyFile(sourcePath, tarPath);
        }

        /// <summary>
        /// Change Server State Event
        /// </summary>
        public void changeServerStateLights(ServerStateCode ServerState)
        {
            // The state is recorded before anything else, so the Set handlers and the polling
            // thread see the new value. Each case sets the light colour, the label and the enabled
            // state of every settings control, and copies these into an open wizard.
            serverState = ServerState;
            switch (ServerState)
            {
                // 停止 燈號
                case ServerStateCode.Stop:
                    log.Error("changeServerStateLights " + ServerStateCode.Stop.ToString());
                    serverStateEllipse.Fill = new SolidColorBrush(Colors.Red);
                    if (WizardWnd != null) WizardWnd.serverStateEllipse.Fill = serverStateEllipse.Fill;
                    serverStateLabel.Content = Properties.Resources.IDC_SERVER_STATE_STOP;
                    if (WizardWnd != null) WizardWnd.serverStateLabel.Content = serverStateLabel.Content;
                    if (WizardWnd != null) WizardWnd.IsServerStarted = false;
                    // Stop is the only state that enables the settings controls. The certificate
                    // path, password and browse controls are enabled only for a custom
                    // certificate.
                    JRESelectButton.IsEnabled = true;
                    JRESetButton.IsEnabled = true;
                    ramTextBox.IsEnabled = true;
                    httpPortTextBox.IsEnabled = true;
                    httpsPortTextBox.IsEnabled = true;
                    certificateDefaultRadioButton.IsEnabled = true;
                    certificateCustomRadioButton.IsEnabled = true;
                    serverPortSetButton.IsEnabled = true;
                    if (!useDefaultCertificate)
                    {
                        certificatePasswordTextBox.IsEnabled = true;
                        certificatePathTextBox.IsEnabled = true;
                        certificateSelectButton.IsEnabled = true;
                    }
                    databaseUsernameTextBox.IsEnabled = true;
                    databasePasswordTextBox.IsEnabled = true;
                    databaseServerNameTextBox.IsEnabled = true;
                    databaseServerPortTextBox.IsEnabled = true;
                    databaseTypeMSSQLRadioButton.IsEnabled = true;
                    databaseTypePostgreSQLRadioButton.IsEnabled = true;
                    // The connection test is offered only after the database settings have been
                    // applied successfully.
                    databaseTestButton.IsEnabled = _model.DatabaseSetting;
                    databaseSetButton.IsEnabled = true;
                    AdminCanViewAllcheckBox.IsEnabled = true;
                    dataSourcePathSelectButton.IsEnabled = true;
                    MSSQLGrid.IsEnabled = true;
                    stopServerButton.IsEnabled = false;
                    if (WizardWnd != null) WizardWnd.stopServerButton.IsEnabled = stopServerButton.IsEnabled;
                    goToWebButton.IsEnabled = false;


                    // The main Start button follows the three settings flags, but an open wizard's
                    // Start button is always enabled in this state.
                    if (_model.JreSetting && _model.HttpSetting && _model.DatabaseSetting)
                    {
                        startServerButton.IsEnabled = true;
                    }
                    else
                    {
                        startServerButton.IsEnabled = false;
                    }
                    if (WizardWnd != null) WizardWnd.startServerButton.IsEnabled = true;

                    // The wizard's server info is reset to dashes, and the start timeout is
                    // stopped because a stopped server ends any start attempt.
                    if (WizardWnd != null) WizardWnd.UpdateServerInfo("------", "------", "------", "------", false);
                    if (timer != null) timer.Stop();

                    break;
                // 啟動中 燈號
                case ServerStateCode.Starting:
                    // Starting locks every setting and leaves only Stop available.
                    serverStateEllipse.Fill = new SolidColorBrush(Colors.Yellow);
                    if (WizardWnd != null) WizardWnd.serverStateEllipse.Fill = serverStateEllipse.Fill;
                    serverStateLabel.Content = Properties.Resources.IDC_SERVER_STATE_ON_STARTING;
                    if (WizardWnd != null) WizardWnd.serverStateLabel.Content = serverStateLabel.Content;
                    if (WizardWnd != null) WizardWnd.IsServerStarted = false;
                    JRESelectButton.IsEnabled = false;
                    JRESetButton.IsEnabled = false;
                    ramTextBox.IsEnabled = false;
                    httpPortTextBox.IsEnabled = false;
                    httpsPortTextBox.IsEnabled = false;
                    certificateDefaultRadioButton.IsEnabled = false;
                    certificateCustomRadioButton.IsEnabled = false;
                    serverPortSetButton.IsEnabled = false;
                    if (!useDefaultCertificate)
                    {
                        certificatePasswordTextBox.IsEnabled = false;
                        certificatePathTextBox.IsEnabled = false;
                        certificateSelectButton.IsEnabled = false;
                    }
                    databaseUsernameTextBox.IsEnabled = false;
                    databasePasswordTextBox.IsEnabled = false;
                    databaseServerNameTextBox.IsEnabled = false;
                    databaseServerPortTextBox.IsEnabled = false;
                    databaseTypeMSSQLRadioButton.IsEnabled = false;
                    databaseTypePostgreSQLRadioButton.IsEnabled = false;
                    databaseTestButton.IsEnabled = false;
                    databaseSetButton.IsEnabled = false;
                    AdminCanViewAllcheckBox.IsEnabled = false;
                    dataSourcePathSelectButton.IsEnabled = false;
                    MSSQLGrid.IsEnabled = false;
                    stopServerButton.IsEnabled = true;
                    if (WizardWnd != null) WizardWnd.stopServerButton.IsEnabled = stopServerButton.IsEnabled;
                    startServerButton.IsEnabled = false;
                    if (WizardWnd != null) WizardWnd.startServerButton.IsEnabled = startServerButton.IsEnabled;
                    goToWebButton.IsEnabled = false;
                    break;
                // 執行中 燈號
                case ServerStateCode.Start:
                    // Reaching Start turns off the first-run flow and saves the model. The startup
                    // folder is then copied into the deploy folder.
                    _model.ShowWizard = false;
                    UserModel.WriteLog("Save _mode changeServerStateLights");
                    UserModel.SaveToGlobal(_model);
                    serverStateEllipse.Fill = new SolidColorBrush(Colors.Green);
                    copyFileWhenStarted();
                    if (WizardWnd != null) WizardWnd.serverStateEllipse.Fill = serverStateEllipse.Fill;
                    serverStateLabel.Content = Properties.Resources.IDC_SERVER_STATE_START;
                    if (WizardWnd != null) WizardWnd.serverStateLabel.Content = serverStateLabel.Content;
                    if (WizardWnd != null) WizardWnd.IsServerStarted = true;
                    JRESelectButton.IsEnabled = false;
                    JRESetButton.IsEnabled = false;
                    ramTextBox.IsEnabled = false;
                    httpPortTextBox.IsEnabled = false;
                    httpsPortTextBox.IsEnabled = false;
                    certificateDefaultRadioButton.IsEnabled = false;
                    certificateCustomRadioButton.IsEnabled = false;
                    serverPortSetButton.IsEnabled = false;
                    AdminCanViewAllcheckBox.IsEnabled = false;
                    if (!useDefaultCertificate)
                    {
                        certificatePasswordTextBox.IsEnabled = false;
                        certificatePathTextBox.IsEnabled = false;
                        certificateSelectButton.IsEnabled = false;
                    }
                    databaseUsernameTextBox.IsEnabled = false;
                    databasePasswordTextBox.IsEnabled = false;
                    databaseServerNameTextBox.IsEnabled = false;
                    databaseServerPortTextBox.IsEnabled = false;
                    databaseTypeMSSQLRadioButton.IsEnabled = false;
                    databaseTypePostgreSQLRadioButton.IsEnabled = false;
                    databaseTestButton.IsEnabled = false;
                    databaseSetButton.IsEnabled = false;
                    dataSourcePathSelectButton.IsEnabled = false;
                    MSSQLGrid.IsEnabled = false;
                    stopServerButton.IsEnabled = true;
                    if (WizardWnd != null) WizardWnd.stopServerButton.IsEnabled = stopServerButton.IsEnabled;
                    startServerButton.IsEnabled = false;
                    if (WizardWnd != null) WizardWnd.startServerButton.IsEnabled = startServerButton.IsEnabled;
                    // Only in this state can the web page be opened.
                    goToWebButton.IsEnabled = true;

                    if (WizardWnd != null)
                    {
                        // The wizard shows the host's IPv4 address, or "localhost" if none is
                        // found, with the configured ports.
                        string ip = GetLocalIPAddress();
                        if (string.IsNullOrEmpty(ip)) ip = "localhost";
                        WizardWnd.UpdateServerInfo(ip, _model.HttpPort, _model.HttpsPort,"", true);
                    }


                    // Only the first Start report while no poll exists queries the transfer status
                    // immediately and creates the timer. Later Start reports leave both alone.
                    if (GetServiceStatusTimer == null)
                    {
                        string ErrorCode = "";
                        string ErrorString = "";
                        ServiceStatus status = GetServiceStatus(ref ErrorCode, ref ErrorString);
                        if (status != null)
                        {
                            string contactImageTransferStatus = status.contactImageTransferStatus;
                            string backUpFolder = status.backUpFolder;

                            // IN_PROGRESS shows the update tip. TRANSFER_ERROR shows the error
                            // text with the backup folder filled in. Any other value, or no
                            // status, hides the tip.
                            if (contactImageTransferStatus.Equals("IN_PROGRESS"))
                            {
                                serverStartTip.Text = Properties.Resources.IDC_SERVER_UPDATE_TIP;
                                serverStartTip.Visibility = Visibility.Visible;
                            }
                            else if (contactImageTransferStatus.Equals("TRANSFER_ERROR"))
                            {
                                serverStartTip.Text = string.Format(Properties.Resources.IDC_TRANSFER_ERROR, backUpFolder);
                                serverStartTip.Visibility = Visibility.Visible;
                            }
                            else
                            {
                                serverStartTip.Visibility = Visibility.Hidden;
                            }
                        }
                        else
                        {
                            serverStartTip.Visibility = Visibility.Hidden;
                        }

                        GetServiceStatusTimer = new DispatcherTimer();
                        // Three minutes: hours 0, minutes 3, seconds 0.
                        GetServiceStatusTimer.Interval = new TimeSpan(0, 3, 0);
                        GetServiceStatusTimer.Tick += GetServiceStatusTimer_Tick;
                        GetServiceStatusTimer.Start();
                    }
                    break;
                // 停止中 燈號
                case ServerStateCode.Stoping:
                    // Stoping locks everything, including Stop, until a poll reports Stop.
                    serverStateEllipse.Fill = new SolidColorBrush(Colors.Yellow);
                    if (WizardWnd != null) WizardWnd.serverStateEllipse.Fill = serverStateEllipse.Fill;
                    serverStateLabel.Content = Properties.Resources.IDC_SERVER_STATE_STOPING;
                    if (WizardWnd != null) WizardWnd.serverStateLabel.Content = serverStateLabel.Content;
                    if (WizardWnd != null) WizardWnd.IsServerStarted = false;
                    JRESelectButton.IsEnabled = false;
                    JRESetButton.IsEnabled = false;
                    ramTextBox.IsEnabled = false;
                    httpPortTextBox.IsEnabled = false;
                    httpsPortTextBox.IsEnabled = false;
                    certificateDefaultRadioButton.IsEnabled = false;
                    certificateCustomRadioButton.IsEnabled = false;
                    serverPortSetButton.IsEnabled = false;
                    AdminCanViewAllcheckBox.IsEnabled = false;
                    if (!useDefaultCertificate)
                    {
                        certificatePasswordTextBox.IsEnabled = false;
                        certificatePathTextBox.IsEnabled = false;
                        certificateSelectButton.IsEnabled = false;
                    }
                    databaseUsernameTextBox.IsEnabled = false;
                    databasePasswordTextBox.IsEnabled = false;
                    databaseServerNameTextBox.IsEnabled = false;
                    databaseServerPortTextBox.IsEnabled = false;
                    databaseTypeMSSQLRadioButton.IsEnabled = false;
                    databaseTypePostgreSQLRadioButton.IsEnabled = false;
                    databaseTestButton.IsEnabled = false;
                    databaseSetButton.IsEnabled = false;
                    dataSourcePathSelectButton.IsEnabled = false;
                    MSSQLGrid.IsEnabled = false;
                    stopServerButton.IsEnabled = false;
                    if (WizardWnd != null) WizardWnd.stopServerButton.IsEnabled = stopServerButton.IsEnabled;
                    startServerButton.IsEnabled = false;
                    if (WizardWnd != null) WizardWnd.startServerButton.IsEnabled = startServerButton.IsEnabled;
                    goToWebButton.IsEnabled = false;
                    break;
                // 初始化 燈號
                case ServerStateCode.Init:
                    // Init shows a white light with no label and disables every control, as before
                    // the first poll.
                    serverStateEllipse.Fill = new SolidColorBrush(Colors.White);
                    if (WizardWnd != null) WizardWnd.serverStateEllipse.Fill = serverStateEllipse.Fill;
                    serverStateLabel.Content = "";
                    if (WizardWnd != null) WizardWnd.serverStateLabel.Content = serverStateLabel.Content;
                    if (WizardWnd != null) WizardWnd.IsServerStarted = false;
                    JRESelectButton.IsEnabled = false;
                    JRESetButton.IsEnabled = false;
                    ramTextBox.IsEnabled = false;
                    httpPortTextBox.IsEnabled = false;
                    httpsPortTextBox.IsEnabled = false;
                    certificateDefaultRadioButton.IsEnabled = false;
                    certificateCustomRadioButton.IsEnabled = false;
                    serverPortSetButton.IsEnabled = false;
                    if (!useDefaultCertificate)
                    {
                        certificatePasswordTextBox.IsEnabled = false;
                        certificatePathTextBox.IsEnabled = false;
                        certificateSelectButton.IsEnabled = false;
                    }
                    databaseUsernameTextBox.IsEnabled = false;
                    databasePasswordTextBox.IsEnabled = false;
                    databaseServerNameTextBox.IsEnabled = false;
                    databaseServerPortTextBox.IsEnabled = false;
                    databaseTypeMSSQLRadioButton.IsEnabled = false;
                    databaseTypePostgreSQLRadioButton.IsEnabled = false;
                    databaseTestButton.IsEnabled = false;
                    databaseSetButton.IsEnabled = false;
                    AdminCanViewAllcheckBox.IsEnabled = false;
                    dataSourcePathSelectButton.IsEnabled = false;
                    MSSQLGrid.IsEnabled = false;
                    stopServerButton.IsEnabled = false;
                    if (WizardWnd != null) WizardWnd.stopServerButton.IsEnabled = stopServerButton.IsEnabled;
                    startServerButton.IsEnabled = false;
                    if (WizardWnd != null) WizardWnd.startServerButton.IsEnabled = startServerButton.IsEnabled;
                    goToWebButton.IsEnabled = false;
                    break;

            }
        }
        private void GetServiceStatusTimer_Tick(object sender, EventArgs e)
        {
            // Ticks run on the UI thread, and GetServiceStatus blocks it for the length of the
            // HTTP call. The timer is paused during the query so that the next three minutes count
            // from the end of this one.
            log.Error("GetServiceStatusTimer_Tick");
            if (GetServiceStatusTimer != null)
            {
                GetServiceStatusTimer.Stop();
            } 
            string ErrorCode = "";
            string ErrorString = "";
            ServiceStatus status = GetServiceStatus(ref ErrorCode, ref ErrorString);
            if (status != null)
            {
                string contactImageTransferStatus = status.contactImageTransferStatus;
                string backUpFolder = status.backUpFolder;

                // Same tip rules as the first query in the Start state.
                if (contactImageTransferStatus.Equals("IN_PROGRESS"))
                {
                    serverStartTip.Text = Properties.Resources.IDC_SERVER_UPDATE_TIP;
                    serverStartTip.Visibility = Visibility.Visible;
                }
                else if (contactImageTransferStatus.Equals("TRANSFER_ERROR"))
                {
                    serverStartTip.Text = string.Format(Properties.Resources.IDC_TRANSFER_ERROR, backUpFolder);
                    serverStartTip.Visibility = Visibility.Visible;
                }
                else
                {
                    serverStartTip.Visibility = Visibility.Hidden;
                }
            }
            else
            {
                log.Error("ServiceStatus obj null");
                serverStartTip.Visibility = Visibility.Hidden;
            }

         

            // It is restarted only if it still exists after the query.
            if (GetServiceStatusTimer != null) GetServiceStatusTimer.Start();

        }
        /// <summary>
        /// Submit SQL Config
        /// </summary>
        private void databaseSetButton_Click(object sender, RoutedEventArgs e)
        {
            // Reads the database controls, validates them for the selected database type and saves
            // them. VDBUpdateConfig then applies them, and its result shows in DatabaseSetting.
            // This works only in the Stop state.
            VDBUpdateConfig vDBUpdateConfig = new VDBUpdateConfig();

            string serverName = databaseServerNameTextBox.Text;
            string databaseName = databaseTableNameTextBox.Text;
            string username = databaseUsernameTextBox.Text;
            string password = databasePasswordTextBox.Password;
            string serverPort = databaseServerPortTextBox.Text;
            string sqlServerName = sqlDatabaseServerNameTextBox.Text;
            string sqlUsername = sqlDatabaseUsernameTextBox.Text;
            string sqlPassword = sqlDatabasePasswordTextBox.Password;
            string sqlServerPort = sqlDatabaseServerPortTextBox.Text;
            string sqlServerInstanceName = sqlDatabaseServerInstanceTextBox.Text;
            string dataSourcePath = dataSourcePathTextBox.Text;
            string errorMessage = "";
            if (serverState == ServerStateCode.Stop)
            {
                if (serverType == ServerType.MSSQL)
                {
                    if (!string.IsNullOrWhiteSpace(sqlServerName) &&
                        !string.IsNullOrWhiteSpace(sqlUsername) &&
                        !string.IsNullOrWhiteSpace(sqlPassword))
                    {
                        // A Default connection leaves the saved SQL Server port unchanged. Port
                        // and Instance connections copy the port box as it is, even when it is
                        // blank. Instance also requires an instance name.
                        if (connectionType == ConnectionType.Default)
                        {

                        }
                        else
                        {
                            if ((connectionType == ConnectionType.Instance) && (string.IsNullOrWhiteSpace(sqlServerInstanceName)))
                            {
                                MessageBox.Show(RallaVia.Properties.Resources.IDS_INSTANCE_PARA_FAIL,
                                RallaVia.Properties.Resources.IDC_WARNING_DLG_TITLE,
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                                return;
                            }
                            _model.SqlServerPort = sqlServerPort;
                        }
                        _model.SqlServerName = sqlServerName;
                        // The database name comes from the SQL Server box and overwrites the
                        // shared DatabaseName.
                        _model.DatabaseName = sqlDatabaseTableNameTextBox.Text;
                        _model.SqlUsername = sqlUsername;
                        _model.SqlPassword = sqlPassword;
                        _model.SqlInstanceName = sqlServerInstanceName;
                        _model.ConnectionType = connectionType;
                        _model.ServerType = serverType;

                        _model.DataSourcePath = dataSourcePath;


                        // The flag is cleared before saving. It stays false unless VDBUpdateConfig
                        // sets it on the shared model, and that is read right after the dialog
                        // closes.
                        _model.DatabaseSetting = false;
                        UserModel.WriteLog("Save _mode databaseSetButton_Click mssql");
                        UserModel.SaveToGlobal(_model);

                        vDBUpdateConfig.DoWork(_model);
                        vDBUpdateConfig.ShowDialog();

                        if (_model.JreSetting && _model.HttpSetting && _model.DatabaseSetting)
                        {
                            startServerButton.IsEnabled = true;
                        }
                        else
                        {
                            startServerButton.IsEnabled = false;
                        }
                        databaseTestButton.IsEnabled = _model.DatabaseSetting;
                    }
                    else
                    {
                        // Names the first blank required field. For example, a label such as "User
                        // Name:" becomes "User Name" once ASCII and full-width colons are removed.
                        string displayTitle = "";
                        if (string.IsNullOrWhiteSpace(sqlServerName)) displayTitle = Properties.Resources.IDC_DATABASE_SERVER_NAME;
                        else if (string.IsNullOrWhiteSpace(sqlUsername)) displayTitle = Properties.Resources.IDC_DATABASE_USERNAME;
                        else if (string.IsNullOrWhiteSpace(sqlPassword)) displayTitle = Properties.Resources.IDC_DATABASE_PASSWORD;
                        displayTitle = displayTitle.Replace(":", "").Replace("：", "");
                        MessageBox.Show(string.Format(Properties.Resources.IDS_PARA_FAIL, displayTitle),
                        RallaVia.Properties.Resources.IDC_WARNING_DLG_TITLE,
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(serverName) &&
                        !string.IsNullOrWhiteSpace(username) &&
                        !string.IsNullOrWhiteSpace(databaseName) &&
                        !string.IsNullOrWhiteSpace(password) &&
                        !string.IsNullOrWhiteSpace(serverPort))
                    {
                        // The PostgreSQL branch also requires the database name and port. It
                        // shares the flag handling and the Start button rule with the SQL Server
                        // branch.
                        _model.ServerName = serverName;
                        _model.DatabaseName = databaseName;
                        _model.Username = username;
                        _model.Password = password;
                        _model.ServerPort = serverPort;
                       
                        _model.ServerType = serverType;

                        _model.DataSourcePath = dataSourcePath;

                        _model.DatabaseSetting = false;
                        UserModel.WriteLog("Save _mode databaseSetButton_Click postgres");
                        UserModel.SaveToGlobal(_model);
                        vDBUpdateConfig.DoWork(_model);
                        vDBUpdateConfig.ShowDialog();

                        if (_model.JreSetting && _model.HttpSetting && _model.DatabaseSetting)
                        {
                            startServerButton.IsEnabled = true;
                        }
                        else
                        {
                            startServerButton.IsEnabled = false;
                        }
                        databaseTestButton.IsEnabled = _model.DatabaseSetting;
                    }
                    else
                    {
                        // Same first-blank-field message as above, checked in the order server,
                        // port, database, user, password.
                        string displayTitle = "";
                        if (string.IsNullOrWhiteSpace(serverName)) displayTitle = Properties.Resources.IDC_DATABASE_SERVER_NAME;
                        else if (string.IsNullOrWhiteSpace(serverPort)) displayTitle = Properties.Resources.IDC_DATABASE_PORT;
                        else if (string.IsNullOrWhiteSpace(databaseName)) displayTitle = Properties.Resources.IDC_CYLEBEX_DATABASE_NAME;
                        else if (string.IsNullOrWhiteSpace(username)) displayTitle = Properties.Resources.IDC_DATABASE_USERNAME;
                        else if (string.IsNullOrWhiteSpace(password)) displayTitle = Properties.Resources.IDC_DATABASE_PASSWORD;
                        displayTitle = displayTitle.Replace(":", "").Replace("：", "");
                        MessageBox.Show(string.Format(Properties.Resources.IDS_PARA_FAIL, displayTitle),
                        RallaVia.Properties.Resources.IDC_WARNING_DLG_TITLE,
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
            else
            {

                // While starting or stopping, the user is told to wait. In other non-Stop states
                // the message text stays empty.
                if (serverState == ServerStateCode.Starting)
                {
                    errorMessage = Properties.Resources.IDC_SERVER_ON_STARTING_NEED_WAITING;
                }
                else if (serverState == ServerStateCode.Stoping)
                {
                    errorMessage = Properties.Resources.IDC_SERVER_ON_STOPING_NEED_WAITING;
                }
                MessageBox.Show(errorMessage,
                RallaVia.Properties.Resources.IDC_WARNING_DLG_TITLE,
                MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // Re-applying the current state refreshes the enabled controls, such as the test and
            // Start buttons, after the flags may have changed.
            changeServerStateLights(serverState);
        }

        /// <summary>
        /// Submit HTTPS Config
        /// </summary>
        private void serverPortSetButton_Click(object sender, RoutedEventArgs e)
        {
            // Applies the HTTP and HTTPS ports, the certificate choice and the admin-view option
            // through VServerUpdateConfig. The result shows in HttpSetting.
            VServerUpdateConfig vServerUpdateConfig = new VServerUpdateConfig();
            string httpPort = httpPortTextBox.Text;
            string httpsPort = httpsPortTextBox.Text;
            string certificatePath = certificatePathTextBox.Text;
            string certificatePassword = certificatePasswordTextBox.Password;

            bool boolIsAdminCanViewAll = false;
            if (AdminCanViewAllcheckBox.IsChecked == true) boolIsAdminCanViewAll = true;
            // The admin option is written to the model before the state check, but it is saved
            // only when the Stop branch saves the model.
            _model.IsAdminCanViewAll = boolIsAdminCanViewAll;

            string errorMessage = "";
            if (serverState == ServerStateCode.Stop)
            {
                // Both ports are always required. The certificate path and password are required
                // only when a custom certificate is selected, yet they are stored in either case.
                if (!string.IsNullOrWhiteSpace(httpPort) &&
                        !string.IsNullOrWhiteSpace(httpsPort) &&
                        (useDefaultCertificate || (!string.IsNullOrWhiteSpace(certificatePath) && !string.IsNullOrWhiteSpace(certificatePassword)))
                    )
                {
                    _model.HttpPort = httpPort;
                    _model.HttpsPort = httpsPort;
                    _model.CertificatePath = certificatePath;
                    _model.CertificatePassword = certificatePassword;
                    _model.UseDefaultCertificate = useDefaultCertificate;
                    // As with the database settings, HttpSetting starts false and only the
                    // dialog's work can set it back to true.
                    _model.HttpSetting = false;
                    UserModel.WriteLog("Save _mode serverPortSetButton_Click");
                    UserModel.SaveToGlobal(_model);
                    vServerUpdateConfig.DoWork(_model);
                    vServerUpdateConfig.ShowDialog();
                    if (_model.JreSetting && _model.HttpSetting && _model.DatabaseSetting)
                    {
                        startServerButton.IsEnabled = true;
                    }
                    else
                    {
                        startServerButton.IsEnabled = false;
                    }
                }
                else
                {
                    // The message names the first blank field, skipping the certificate fields
                    // when the default certificate is in use.
                    string displayTitle = "";
                    if (string.IsNullOrWhiteSpace(httpPort)) displayTitle = Properties.Resources.IDC_SERVER_HTTP_PROT;
                    else if (string.IsNullOrWhiteSpace(httpsPort)) displayTitle = Properties.Resources.IDC_SERVER_HTTPS_PROT;
                    else if ((string.IsNullOrWhiteSpace(certificatePath)) && (!useDefaultCertificate)) displayTitle = Properties.Resources.IDC_CERTIFICATE_PATH;
                    else if ((string.IsNullOrWhiteSpace(certificatePassword)) && (!useDefaultCertificate)) displayTitle = Properties.Resources.IDC_CERTIFICATE_PASSWORD;
                    displayTitle = displayTitle.Replace(":", "").Replace("：", "");
                    MessageBox.Show(string.Format(Properties.Resources.IDS_PARA_FAIL, displayTitle),
                    RallaVia.Properties.Resources.IDC_WARNING_DLG_TITLE,
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            else
            {

                // Same wait messages as the database Set button.
                if (serverState == ServerStateCode.Starting)
                {
                    errorMessage = Properties.Resources.IDC_SERVER_ON_STARTING_NEED_WAITING;
                }
                else if (serverState == ServerStateCode.Stoping)
                {
                    errorMessage = Properties.Resources.IDC_SERVER_ON_STOPING_NEED_WAITING;
                }
                MessageBox.Show(errorMessage,
                RallaVia.Properties.Resources.IDC_WARNING_DLG_TITLE,
                MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Test Connect
        /// </summary>
        private void databaseTestButton_Click(object sender, RoutedEventArgs e)
        {
            // tempModel is a copy of _model, so the values set below are tested without changing
            // or saving the applied settings.
            UserModel tempModel = UserModel.DecodeFrom(_model.EncodeTo());
            // The test always runs against tempModel. When required fields are blank, nothing
            // happens and no message is shown.
            VDBVerifyConnection vDBVerifyConnection = new VDBVerifyConnection();

            string serverName = databaseServerNameTextBox.Text;
            string username = databaseUsernameTextBox.Text;
            string password = databasePasswordTextBox.Password;
            string serverPort = databaseServerPortTextBox.Text;
            string sqlServerName = sqlDatabaseServerNameTextBox.Text;
            string sqlUsername = sqlDatabaseUsernameTextBox.Text;
            string sqlPassword = sqlDatabasePasswordTextBox.Password;
            string sqlServerPort = sqlDatabaseServerPortTextBox.Text;
            string sqlServerInstanceName = sqlDatabaseServerInstanceTextBox.Text;
            string dataSourcePath = dataSourcePathTextBox.Text;
            if (serverType == ServerType.MSSQL)
            {
                if (!string.IsNullOrWhiteSpace(sqlServerName) &&
                        !string.IsNullOrWhiteSpace(sqlUsername) &&
                        !string.IsNullOrWhiteSpace(sqlPassword)
                    )
                {
                    tempModel.SqlServerName = sqlServerName;
                    tempModel.SqlUsername = sqlUsername;
                    tempModel.SqlPassword = sqlPassword;
                    // A Default connection tests with the saved port. Other connection types use
                    // the port box.
                    if (connectionType == ConnectionType.Default)
                    {

                    }
                    else
                    {
                        tempModel.SqlServerPort = sqlServerPort;
                    }
                    tempModel.SqlInstanceName = sqlServerInstanceName;
                    tempModel.ConnectionType = connectionType;
                    tempModel.ServerType = serverType;

                    UserModel.WriteLog("Save _mode serverPortSetButton_Click mssql");
                    // The saved model is written back unchanged; the values typed here reach only
                    // tempModel.
                    UserModel.SaveToGlobal(_model);
                    vDBVerifyConnection.DoWork(tempModel);
                    vDBVerifyConnection.ShowDialog();
                }
            }
            else
            {
                // The PostgreSQL test does not read the database-name box; tempModel keeps
                // _model's DatabaseName.
                if (!string.IsNullOrWhiteSpace(serverName) &&
                        !string.IsNullOrWhiteSpace(username) &&
                         !string.IsNullOrWhiteSpace(password) &&
                        !string.IsNullOrWhiteSpace(serverPort)
                    )
                {
                    tempModel.ServerName = serverName;
                    tempModel.Username = username;
                    tempModel.Password = password;
                    tempModel.ServerPort = serverPort;
                    tempModel.ServerType = serverType;

                    UserModel.WriteLog("Save _mode serverPortSetButton_Click postgres");
                    UserModel.SaveToGlobal(_model);
                    vDBVerifyConnection.DoWork(tempModel);
                    vDBVerifyConnection.ShowDialog();
                }
            }
        }

        /// <summary>
        /// SQL - MSSQL
        /// </summary>
        private void databaseTypeMSSQLRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            serverType = ServerType.MSSQL;
            // The SQL Server parameters are on tab 1 and the PostgreSQL parameters on tab 0.
            sqlParameterTabControl.SelectedIndex = 1;
        }

        /// <summary>
        /// SQL - PostgreSQL
        /// </summary>
        private void databaseTypePostgreSQLRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            serverType = ServerType.PostgreSQL;
            sqlParameterTabControl.SelectedIndex = 0;
        }

        /// <summary>
        /// SQLServer - Default
        /// </summary>
        private void sqlConnectionForDefault_Checked(object sender, RoutedEventArgs e)
        {
            connectionType = ConnectionType.Default;
            // Default needs neither a port nor an instance name, so both boxes are disabled.
            sqlDatabaseServerInstanceTextBox.IsEnabled = false;
            sqlDatabaseServerPortTextBox.IsEnabled = false;
        }

        /// <summary>
        /// SQLServer - Port
        /// </summary>
        private void sqlConnectionForPort_Checked(object sender, RoutedEventArgs e)
        {
            connectionType = ConnectionType.Port;
            sqlDatabaseServerInstanceTextBox.IsEnabled = false;
            sqlDatabaseServerPortTextBox.IsEnabled = true;
        }

        /// <summary>
        /// SQLServer - Instance
        /// </summary>
        private void sqlConnectionForInstanceName_Checked(object sender, RoutedEventArgs e)
        {
            connectionType = ConnectionType.Instance;
            sqlDatabaseServerInstanceTextBox.IsEnabled = true;
            sqlDatabaseServerPortTextBox.IsEnabled = false;
        }

        /// <summary>
        /// ServerWebsiteButton click
        /// </summary>
        private void goToWebButton_Click(object sender, RoutedEventArgs e)
        {
            // Opens the local site on the HTTP port through the shell, so the default browser is
            // used.
            Process.Start("http://localhost:"+_model.HttpPort);
        }

        /// <summary>
        /// certification - Browse 
        /// </summary>
        private void certificateSelectButton_Click(object sender, RoutedEventArgs e)
        {
            // Only one file can be chosen, so the loop sets the path box at most once. The filter
            // offers JKS and PFX keystores.
            OpenFileDialog fileDialog = new OpenFileDialog();
            fileDialog.Multiselect = false;
            fileDialog.Filter = "Java Keystore Format (*.jks)|*.jks|Personal Exchange Format (*.pfx)|*.pfx";
            fileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            if (fileDialog.ShowDialog() == true)
            {
                foreach (string fname in fileDialog.FileNames)
                {
                    certificatePathTextBox.Text = fname;
                }
            }
        }

        /// <summary>
        /// certification default - CheckBox 
        /// </summary>
        private void certificateDefaultRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            // Selecting the default certificate disables the custom certificate fields. The values
            // in them are kept.
            certificatePathTextBox.IsEnabled = false;
            certificatePasswordTextBox.IsEnabled = false;
            certificateSelectButton.IsEnabled = false;
            useDefaultCertificate = true;
        }

        /// <summary>
        /// certification custom - CheckBox
        /// </summary>
        private void certificateCustomRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            certificatePathTextBox.IsEnabled = true;
            certificatePasswordTextBox.IsEnabled = true;
            certificateSelectButton.IsEnabled = true;
            useDefaultCertificate = false;
        }

        /// <summary>
        /// 設定JRE資料夾及記憶體大小
        /// </summary>
        private void JRESetButton_Click(object sender, RoutedEventArgs e)
        {
            // Checks the JRE at the path typed in the box, not the saved one. It then requires
            // bin\java.exe under that path, applies the RAM rules used by Start, and in the Stop
            // state saves the path and size and runs VJavaOptionUpdateConfig. The result shows in
            // JreSetting.
            VJavaOptionUpdateConfig vJavaOptionUpdateConfig = new VJavaOptionUpdateConfig();
            string jREPath = JREPathTextBox.Text;
            string ramsize = ramTextBox.Text;
            string errorMessage = "";
            CheckEnvironment.JavaErrorCode jreInstalledResult = CheckEnvironment.CheckJREInstalledByJREHome(JREPathTextBox.Text, Globals.minJREVersion);
            // check JRE version
            if (jreInstalledResult == CheckEnvironment.JavaErrorCode.Success)
            {
                // For example, "C:\Java\jre" is checked as "C:\Java\jre\bin\java.exe".
                if (System.IO.File.Exists(jREPath + "\\bin\\java.exe"))
                {

                    // RAM必須可以轉成乾淨Int, 不可小於4096 (4GB), 不可大於實體安裝大小
                    UInt64 parsedRAMsize = 0;
                    Boolean ramsizeParsed = UInt64.TryParse(ramsize, out parsedRAMsize);
                    // Same RAM rule as startServerButton_Click: above 0, no more than
                    // memorySizeMB, and at least 4096 or only a tip is shown.
                    if ((parsedRAMsize > 0) && (parsedRAMsize <= memorySizeMB) && (ramsizeParsed))
                    {
                        if (parsedRAMsize < 4096)
                        {
                            MessageBox.Show(RallaVia.Properties.Resources.IDC_MEMORY_TIP,
                                            RallaVia.Properties.Resources.IDC_APPLICATION_TITLE,
                                            MessageBoxButton.OK,
                                            MessageBoxImage.Exclamation);
                            return;
                        }
                        else
                        {
                            if (serverState == ServerStateCode.Stop)
                            {
                                if (!string.IsNullOrWhiteSpace(jREPath) &&
                                     !string.IsNullOrWhiteSpace(ramsize)
                                    )
                                {

                                    _model.JREHome = jREPath;
                                    _model.MemorySizeMB = ramsize;

                                    // JreSetting is cleared before saving and is set again only if
                                    // the update dialog succeeds.
                                    _model.JreSetting = false;
                                    UserModel.WriteLog("Save _mode JRESetButton_Click");
                                    UserModel.SaveToGlobal(_model);
                                    vJavaOptionUpdateConfig.DoWork(_model);
                                    vJavaOptionUpdateConfig.ShowDialog();
                                    if (_model.JreSetting && _model.HttpSetting && _model.DatabaseSetting)
                                    {
                                        startServerButton.IsEnabled = true;
                                    }
                                    else
                                    {
                                        startServerButton.IsEnabled = false;
                                    }
                                }

                            }
                            else
                            {

                                if (serverState == ServerStateCode.Starting)
                                {
                                    errorMessage = Properties.Resources.IDC_SERVER_ON_STARTING_NEED_WAITING;
                                }
                                else if (serverState == ServerStateCode.Stoping)
                                {
                                    errorMessage = Properties.Resources.IDC_SERVER_ON_STOPING_NEED_WAITING;
                                }


                                MessageBox.Show(errorMessage,
                                RallaVia.Properties.Resources.IDC_WARNING_DLG_TITLE,
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                            }
                        }
                    }
                    else
                    {
                        log.Error("RAM Size error!");
                        MessageBox.Show(RallaVia.Properties.Resources.IDC_CYLEBEX_MEMORY_SIZE_SET_ERROR,
                        RallaVia.Properties.Resources.IDC_ERROR_DLG_TITLE,
                        MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                }
                else
                {
                    MessageBox.Show(RallaVia.Properties.Resources.IDC_CYLEBEX_JRE_PATH_ERROR,
                                    RallaVia.Properties.Resources.IDC_ERROR_DLG_TITLE,
                                    MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
            else
            {
                log.Error("JRE not installed!");
                JREAlarmWindow w = new JREAlarmWindow();
                w.Owner = this;
                w.ShowDialog();
            }
        }

        /// <summary>
        /// JRE Browse
        /// </summary>
        private void JRESelectButton_Click(object sender, RoutedEventArgs e)
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                // The dialog result is not checked. Cancelling with no folder chosen leaves
                // SelectedPath blank, so nothing changes. A folder without bin\java.exe is
                // rejected with an error.
                dialog.ShowDialog();
                if (!string.IsNullOrWhiteSpace(dialog.SelectedPath))
                {
                    if (System.IO.File.Exists(dialog.SelectedPath + "\\bin\\java.exe"))
                    {
                        JREPathTextBox.Text = dialog.SelectedPath;
                    }
                    else
                    {
                        MessageBox.Show(RallaVia.Properties.Resources.IDC_CYLEBEX_JRE_PATH_ERROR,
                                        RallaVia.Properties.Resources.IDC_ERROR_DLG_TITLE,
                                        MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                }
            }

        }

        /// <summary>
        /// Setup Wizard
        /// </summary>
        private void SetupWizard_Click(object sender, RoutedEventArgs e)
        {
            // The wizard opens only while the service is stopped or paused. Holding it in
            // WizardWnd lets state changes be mirrored into it until it closes.
            ServiceControllerStatus s = serverControl.GetServerStatus();
            if (s == ServiceControllerStatus.Stopped || s == ServiceControllerStatus.Paused)
            {
                WizardWnd = new SetupWizard();
                WizardWnd.Owner = this;
                if (WizardWnd != null) WizardWnd.UpdateServerInfo("------", "------", "------", "------", false);

                WizardWnd.ShowDialog();

                WizardWnd = null;
            }
            else
            {
                MessageBox.Show("請先停止Server",
                              RallaVia.Properties.Resources.IDC_ERROR_DLG_TITLE,
                             MessageBoxButton.OK, MessageBoxImage.Hand);

            }
        }

        /// <summary>
        /// File Location - Browse
        /// </summary>      
        private void fileSelectButton_Click(object sender, RoutedEventArgs e)
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                // Any chosen folder is accepted as the data source path without further checks.
                dialog.ShowDialog();
                if (!string.IsNullOrWhiteSpace(dialog.SelectedPath))
                {
                    dataSourcePathTextBox.Text = dialog.SelectedPath;
                }
            }
        }

        /// <summary>
        /// Port - To Numbers
        /// </summary>
        private void OnPaste(object sender, DataObjectPastingEventArgs e)
        {
            // Non-text pastes are left alone. A text paste containing any non-digit is cancelled
            // as a whole, so "8080" pastes but "80 80" does not.
            bool isText = e.SourceDataObject.GetDataPresent(System.Windows.DataFormats.UnicodeText, true);
            if (!isText) return;

            string text = e.SourceDataObject.GetData(System.Windows.DataFormats.UnicodeText) as string;
            Regex regex = new Regex("[^0-9]+");
            if (!regex.IsMatch(text))
                return;

            e.CancelCommand();
        }

        /// <summary>
        /// HTTP Port - Check Numbers
        /// </summary>
        private void httpPortTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Marking the input handled drops any typed text that contains a non-digit.
            Regex regex = new Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        /// <summary>
        /// HTTPS Port - Check Numbers
        /// </summary>
        private void httpsPortTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }


        /// <summary>
        /// HTTP Port - Check Numbers Range
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void httpPortTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Clamps the typed port to 0 to 65535, so "70000" becomes "65535". Setting Text raises
            // this handler again, and it then finds the value in range. Digits too long for int
            // fail TryParse and are left as typed.
            string num = httpPortTextBox.Text;
            if (num.Length == 0) return;
            int n = 0;
            if (int.TryParse(num, out n))
            {
                if (n < 0)
                {
                    n = 0;
                    httpPortTextBox.Text = n.ToString();
                }
                else if (n > 65535)
                {
                    n = 65535;
                    httpPortTextBox.Text = n.ToString();
                }
            }
        }

        /// <summary>
        /// HTTPS Port - Check Numbers Range
        /// </summary>
        private void httpsPortTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Same clamping as the HTTP port box, applied to the HTTPS port.
            string num = httpsPortTextBox.Text;
            if (num.Length == 0) return;
            int n = 0;
            if (int.TryParse(num, out n))
            {
                if (n < 0)
                {
                    n = 0;
                    httpsPortTextBox.Text = n.ToString();
                }
                else if (n > 65535)
                {
                    n = 65535;
                    httpsPortTextBox.Text = n.ToString();
                }
            }
        }

        /// <summary>
        /// Runs ServerHelper.exe from the application folder with "install" and a Java option
        /// carrying AdminCanViewAll as TRUE or FALSE. It waits for the helper to finish and logs
        /// what it printed. false is returned only if something throws; the helper's exit code is
        /// not examined.
        /// </summary>
        public static bool RunServerBatInstall(UserModel model)
        {
            try
            {
                Process p = new Process();
                p.StartInfo.UseShellExecute = false;  //是否使用shell執行程式
                p.StartInfo.RedirectStandardOutput = true; //是否輸出
                p.StartInfo.RedirectStandardError = false;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
                p.StartInfo.FileName = "ServerHelper.exe";
                if (model.IsAdminCanViewAll)
                  p.StartInfo.Arguments = " install JAVAOPT=;-DAdminCanViewAll=TRUE ";
               else
                  p.StartInfo.Arguments = " install  JAVAOPT=;-DAdminCanViewAll=FALSE";
            
                p.Start();

                // Standard output is read to the end before WaitForExit, so a helper that fills
                // the pipe cannot block while this call waits for it.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                log.Error(output);

            }
            catch (Exception ex)
            {
                log.Error("Failed to Run Server Bat. " + ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs ServerHelper.exe with "uninstall" in the same way. It is called after ServerStop by
        /// the Stop button, the start timeout and closing during a start.
        /// </summary>
        public static bool RunServerBatUninstall()
        {

            try
            {
                Process p = new Process();
                p.StartInfo.UseShellExecute = false;  //是否使用shell執行程式
                p.StartInfo.RedirectStandardOutput = true; //是否輸出
                p.StartInfo.RedirectStandardError = false;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;

                p.StartInfo.FileName = "ServerHelper.exe";
                p.StartInfo.Arguments = " uninstall";
                p.Start();
     
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                log.Error(output);
            }
            catch (Exception ex)
            {
                log.Error("Failed to Run Server Bat. " + ex.Message);
                return false;
            }


            return true;
        }



        /// <summary>
        /// Writes a settings file holding only a creationTime into a server folder under
        /// Globals.programDataPath, creating the folder if needed and overwriting any existing
        /// file. Success and failure are both reported in a message box.
        /// </summary>
        private void btnNotifyRestore_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string newFolder = Globals.programDataPath + "\\WorldCardTeamServer";
                if (!System.IO.Directory.Exists(newFolder))
                {
                    System.IO.Directory.CreateDirectory(newFolder);
                }
                string file = newFolder + "\\wctsetting.json";
                
                // Local time with milliseconds and the UTC offset, in ISO 8601 style.
                var now= DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz");
                

                // The JSON is built by concatenation. The timestamp holds only digits and
                // punctuation, so no escaping is needed.
                var data = "{\"creationTime\":\"" + now + "\"}"; 

                System.IO.File.WriteAllText(file, data);
                MessageBox.Show(RallaVia.Properties.Resources.IDC_NOTIFY_DONE,
                    RallaVia.Properties.Resources.IDC_APPLICATION_TITLE,
                    MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
                string err = RallaVia.Properties.Resources.IDC_NOTIFY_FAIL + "(" + ex.Message + ")";
                MessageBox.Show(err,
                    RallaVia.Properties.Resources.IDC_ERROR_DLG_TITLE,
                    MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }
    }
}
