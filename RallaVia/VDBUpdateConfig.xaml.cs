/*
 * Tests the database connection and then applies the database settings on a background task,
 * ticking progress check boxes as the work advances. DoWork picks the MSSQL or PostgreSQL test by
 * model.ServerType, stops at the first failing RetCode, and otherwise applies the parameters and
 * saves the model. Callbacks arrive on the worker thread, so UpdateProgress and ErrorHandle do
 * their UI work through the Dispatcher.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Toolkit = Xceed.Wpf.Toolkit;

namespace RallaVia
{
    /// <summary>
    /// VDBUpdateConfig.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class VDBUpdateConfig : Window
    {
        public VDBUpdateConfig()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows a localized error box for a failure code; Success is ignored, and codes without a
        /// specific message fall to the generic undefined-error text.
        /// </summary>
        private void ErrorHandle(RetCode rc)
        {
            if(rc == RetCode.Success)
                return;

            // Invoke is synchronous and the message box is modal, so the worker waits until the
            // user dismisses it and the dialog result is not set while the error is still shown.
            this.Dispatcher.Invoke(()=>
            {
                switch(rc)
                {
                    case RetCode.Error_InvalidParameters:
                        Toolkit.MessageBox.Show(this, Properties.Resources.IDC_ERRMSG_INVALID_CONFIGURATION, "", MessageBoxButton.OK, MessageBoxImage.Hand);
                        break;
                    case RetCode.Error_InvalidConnectionString:
                        Toolkit.MessageBox.Show(this, Properties.Resources.IDC_ERRMSG_INVALID_CONNECTION_STRING, "", MessageBoxButton.OK, MessageBoxImage.Hand);
                        break;
                    case RetCode.Error_FileNotFound:
                        Toolkit.MessageBox.Show(this, Properties.Resources.IDC_ERRMSG_CONFIG_FILE_NOT_FOUND, "", MessageBoxButton.OK, MessageBoxImage.Hand);
                        break;
                    case RetCode.Error_Failed_Update_Config:
                        Toolkit.MessageBox.Show(this, Properties.Resources.IDC_ERRMSG_UPDATA_CONFIG_FILE_FAIL, "", MessageBoxButton.OK, MessageBoxImage.Hand);
                        break;
                    case RetCode.Error_Failed_Restart_Server:
                        Toolkit.MessageBox.Show(this, Properties.Resources.IDC_ERRMSG_RESTART_SERVER_FAIL, "", MessageBoxButton.OK, MessageBoxImage.Hand);
                        break;
                    default:
                        Toolkit.MessageBox.Show(this, Properties.Resources.IDC_ERRMSG_UNDEFINED_ERROR, "", MessageBoxButton.OK, MessageBoxImage.Hand);
                        break;
                }
            });
        }

        /// <summary>
        /// Passed to ConfigModifier as a callback, so it runs on the worker thread; codes other
        /// than the four listed leave the check boxes unchanged.
        /// </summary>
        private void UpdateProgress(ProgressCode code)
        {
            this.Dispatcher.Invoke(() =>
            {
                switch(code)
                {
                    case ProgressCode.Start:
                        chkBegin.IsChecked = true;
                        break;
                    case ProgressCode.EndTestConnection:
                        chkConnection.IsChecked = true;
                        break;
                    case ProgressCode.UpdateConfig:
                        chkUpdating.IsChecked = true;
                        break;
                    case ProgressCode.EndUpdateConfig:
                        chkEnd.IsChecked = true;
                        break;
                }
            });
        }
        /// <summary>
        /// Returns at once; the result arrives later as DialogResult, which is true only if
        /// testing, applying and saving all succeed.
        /// </summary>
        internal void DoWork(UserModel model)
        {
            Task.Run(() =>
            {
                UpdateProgress(ProgressCode.Start);

                ConfigModifier configModifier = new ConfigModifier(model);
                bool done = false;
                RetCode rc;
                
                if (model.ServerType == ServerType.MSSQL)
                {
                    rc = configModifier.MSSQLTesting(UpdateProgress);
                }
                else
                {
                    rc = configModifier.PostgreSQLTest(UpdateProgress);
                }
                if (rc != RetCode.Success)
                {
                    ErrorHandle(rc);
                }
                else
                {
                    rc = configModifier.DbParametersApply(UpdateProgress);
                    if (rc != RetCode.Success)
                    {
                        ErrorHandle(rc);
                    }
                    else
                    {
                        done = true;
                        Thread.Sleep(2000);
                        model.DatabaseSetting = true;
                        UserModel.WriteLog("Save _mode DoWork");
                        // The save result replaces done, so a failed save reports
                        // Error_Failed_Update_Config and closes with false even though the
                        // database parameters were applied.
                        done = UserModel.SaveToGlobal(model);
                        if (!done) ErrorHandle(RetCode.Error_Failed_Update_Config);
                    }

                    
                }
                // DialogResult must be set on the UI thread; setting it also closes the window.
                this.Dispatcher.Invoke(() =>
                {
                    this.DialogResult = done;
                    return done;
                });
            });
        }
    }
}
