/*
 * Tests and applies server parameters on a background task and reports each stage as a checkbox
 * tick in this window. DoWork gives the user model to a ConfigModifier and calls
 * ServerParametersTesting. Only if that returns Success does it call ServerParametersApply, and
 * both calls get UpdateProgress so they can tick stages themselves. On success it sets
 * HttpSetting, saves with UserModel.SaveToGlobal and closes the window through DialogResult, while
 * ErrorHandle shows any non-success code.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace RallaVia
{
    /// <summary>
    /// VServerUpdateConfig.xaml 的交互逻辑
    /// </summary>
    public partial class VServerUpdateConfig : Window
    {
        public VServerUpdateConfig()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Maps each failure code to its resource message and shows it on the UI thread, blocking
        /// the worker until the box is dismissed. Success shows nothing, and codes with no case of
        /// their own fall to the undefined-error text.
        /// </summary>
        private void ErrorHandle(RetCode rc)
        {
            if (rc == RetCode.Success)
                return;

            this.Dispatcher.Invoke(()=>
            {
                switch(rc)
                {
                    case RetCode.Error_Failed_Exec_Java:
                        Xceed.Wpf.Toolkit.MessageBox.Show(this, RallaVia.Properties.Resources.IDC_JAVA_PATH_NOT_FIND, "", MessageBoxButton.OK, MessageBoxImage.Error);
                        break;
                    case RetCode.Error_InvalidParameters:
                        Xceed.Wpf.Toolkit.MessageBox.Show(this, RallaVia.Properties.Resources.IDC_ERRMSG_INVALID_CONFIGURATION, "", MessageBoxButton.OK, MessageBoxImage.Error);
                        break;
                    case RetCode.Error_Failed_Test_Server_Port:
                        Xceed.Wpf.Toolkit.MessageBox.Show(this, RallaVia.Properties.Resources.IDC_ERRMSG_INVALID_SERVER_PORT, "", MessageBoxButton.OK, MessageBoxImage.Error);
                        break;
                    case RetCode.Error_Failed_Test_Certificate:
                        Xceed.Wpf.Toolkit.MessageBox.Show(this, RallaVia.Properties.Resources.IDC_ERRMSG_INVALID_CERTIFICATE, "", MessageBoxButton.OK, MessageBoxImage.Error);
                        break;
                    case RetCode.Error_FileNotFound:
                        Xceed.Wpf.Toolkit.MessageBox.Show(this, RallaVia.Properties.Resources.IDC_ERRMSG_CONFIG_FILE_NOT_FOUND, "", MessageBoxButton.OK, MessageBoxImage.Error);
                        break;
                    case RetCode.Error_Failed_Update_Config:
                        Xceed.Wpf.Toolkit.MessageBox.Show(this, RallaVia.Properties.Resources.IDC_ERRMSG_UPDATA_CONFIG_FILE_FAIL, "", MessageBoxButton.OK, MessageBoxImage.Error);
                        break;
                    case RetCode.Error_Failed_Restart_Server:
                        Xceed.Wpf.Toolkit.MessageBox.Show(this, RallaVia.Properties.Resources.IDC_ERRMSG_RESTART_SERVER_FAIL, "", MessageBoxButton.OK, MessageBoxImage.Error);
                        break;
                    default:
                        Xceed.Wpf.Toolkit.MessageBox.Show(this, RallaVia.Properties.Resources.IDC_ERRMSG_UNDEFINED_ERROR, "", MessageBoxButton.OK, MessageBoxImage.Error);
                        break;
                }
            });
        }

        /// <summary>
        /// Called here and, as a callback, by ConfigModifier on the worker thread, so each tick is
        /// marshalled through the dispatcher. Unknown codes do nothing.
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
        /// Returns at once. The window must be shown with ShowDialog, because setting DialogResult
        /// on a window that was not shown modally throws.
        /// </summary>
        internal void DoWork(UserModel model)
        {
            Task.Run(() =>
            {
                UpdateProgress(ProgressCode.Start);

                ConfigModifier configModifier = new ConfigModifier(model);
                bool done = false;
                RetCode rc;

                // A non-success code from testing is shown and applying is skipped, which leaves
                // done false.
                rc = configModifier.ServerParametersTesting(UpdateProgress, true);
                if (rc != RetCode.Success)
                {
                    ErrorHandle(rc);
                }
                else
                {
                    // Reached only after testing returned Success. Any failure code from applying
                    // goes to ErrorHandle unchanged.
                    rc = configModifier.ServerParametersApply(UpdateProgress);
                    if (rc != RetCode.Success)
                    {
                        ErrorHandle(rc);
                    }
                    else
                    {
                        done = true;
                        Thread.Sleep(2000);

                        model.HttpSetting = true;
                        UserModel.WriteLog("Save _mode DoWork 3");
                        // The save result overrides the true set above, so a failed save closes
                        // the dialog with false.
                        done = UserModel.SaveToGlobal(model);
                        if (!done) ErrorHandle(RetCode.Error_Failed_Update_Config);
                    }
                }

                this.Dispatcher.Invoke(() =>
                {
                    // Closes the window and returns done to the caller as the ShowDialog result.
                    DialogResult = done;
                });

            });
        }
    }
}
