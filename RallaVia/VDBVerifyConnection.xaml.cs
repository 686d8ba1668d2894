/*
 * Tests a database connection on a background task, checking off progress boxes as the test
 * reports its stages, and closes with a result that says whether it passed. DoWork selects the
 * MSSQL or PostgreSQL test from model.ServerType and applies no settings. UpdateProgress and
 * ErrorHandle are called from the worker thread and use the Dispatcher for all UI changes.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace RallaVia
{
    /// <summary>
    /// VDBVerifyConnection.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class VDBVerifyConnection : Window
    {
        public VDBVerifyConnection()
        {
            InitializeComponent();
        }

        /// <summary>
        /// CreateTable ticks no box, and Start, which DoWork sends first, matches no case here, so
        /// it changes nothing.
        /// </summary>
        private void UpdateProgress(ProgressCode code)
        {
            this.Dispatcher.Invoke(() =>
            {
                switch(code)
                {
                    case ProgressCode.PrepareConnecting:
                        chkStart.IsChecked = true;
                        break;
                    case ProgressCode.CreateTable:
                        break;
                    case ProgressCode.Inserting:
                        chkCreate.IsChecked = true;
                        break;
                    case ProgressCode.Clearing:
                        chkClear.IsChecked = true;
                        break;
                    case ProgressCode.EndTestConnection:
                        chkEnd.IsChecked = true;
                        break;
                }
            });
        }

        /// <summary>
        /// Only the connection-string and parameter errors have their own messages; every other
        /// failure code shows the generic text.
        /// </summary>
        private void ErrorHandle(RetCode rc)
        {
            if(rc == RetCode.Success)
                return;

            this.Dispatcher.Invoke(() =>
            {
                switch (rc)
                {
                    case RetCode.Error_InvalidConnectionString:
                        Xceed.Wpf.Toolkit.MessageBox.Show(this, Properties.Resources.IDC_ERRMSG_INVALID_CONNECTION_STRING, "", MessageBoxButton.OK, MessageBoxImage.Hand);
                        break;
                    case RetCode.Error_InvalidParameters:
                        Xceed.Wpf.Toolkit.MessageBox.Show(this, Properties.Resources.IDC_ERRMSG_INVALID_CONFIGURATION, "", MessageBoxButton.OK, MessageBoxImage.Hand);
                        break;
                    default:
                        Xceed.Wpf.Toolkit.MessageBox.Show(this, Properties.Resources.IDC_ERRMSG_UNDEFINED_ERROR, "", MessageBoxButton.OK, MessageBoxImage.Hand);
                        break;
                }
            });
        }

        internal void DoWork(UserModel model)
        {
            Task.Run(() =>
            {
                // The sleeps run on the worker thread, so they delay the result without freezing
                // the window.
                Thread.Sleep(1000);
                UpdateProgress(ProgressCode.Start);
                ConfigModifier configModifier = new ConfigModifier(model);
                RetCode rc;
                if (model.ServerType == ServerType.MSSQL)
                {
                    rc = configModifier.MSSQLTesting(UpdateProgress);
                }
                else
                {
                    rc = configModifier.PostgreSQLTest(UpdateProgress);
                }
                // Any code other than Success counts as failure, including codes that ErrorHandle
                // shows as undefined.
                bool done = (rc == RetCode.Success);

                if(done == false)
                {
                    ErrorHandle(rc);
                }
                Thread.Sleep(2000);
                // Any error box has already been dismissed when this runs, because ErrorHandle's
                // Invoke blocks the worker.
                this.Dispatcher.Invoke(() =>
                {
                    this.DialogResult = done;
                    return done;
                });
            });
        }
    }
}
