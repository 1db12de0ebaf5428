/*
 * Runs a full system test while its dialog is open and shows the results as they come in. Setup
 * creates a new completion source, cancellation token and test, starts the test, and polls its
 * results once a second while it runs. The single button first cancels a running test, and once
 * the test has finished it closes the dialog. Setup must run before Task or the close command is
 * used, because both rely on fields it creates.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using MahApps.Metro.Controls.Dialogs;
using MIRAController.Services.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace MIRAController.ViewModels.Dialogs
{
    public class SystemDiagnosticsTestViewModel : ViewModelBase, IDialogViewModel
    {
        public Task Task => _tcs.Task;
        private readonly IFullSystemTestFactory _fullSystemTestRunnerFactory;
        /// <summary>
        /// Replaced on every Setup, so each showing of the dialog has its own Task.
        /// </summary>
        private TaskCompletionSource<bool> _tcs;
        private CancellationTokenSource _cancelTokenSource;
        private FullSystemTest _fullSystemTest;

        public ICommand DialogCommandClose { get; }
        public string CancelButtonText { get; set; }
        public IEnumerable<Services.Diagnostics.Models.SystemDiagnosticsTestRun> TestResults { get; set; }
        public bool IsCancelButtonEnabled { get; set; } = true;

        public SystemDiagnosticsTestViewModel(IFullSystemTestFactory fullSystemTest)
        {
            _fullSystemTestRunnerFactory = fullSystemTest;

            DialogCommandClose = new RelayCommand(() =>
            {
                // After the test has finished, the button completes Task and closes the dialog.
                if (!_fullSystemTest.IsRunning)
                {
                    _tcs.TrySetResult(true);
                    return;
                }

                // While the test runs, the first press cancels it and disables the button.
                // WhenFinished later turns it back on as "Close".
                if (!_cancelTokenSource.IsCancellationRequested)
                {
                    this._cancelTokenSource.Cancel();
                    this.IsCancelButtonEnabled = false;
                    RaisePropertyChanged("IsCancelButtonEnabled");
                }
            });
        }

        public void Setup()
        {
            _tcs = new TaskCompletionSource<bool>();

            this.CancelButtonText = "Abort";
            this.TestResults = new Services.Diagnostics.Models.SystemDiagnosticsTestRun[0];
            UpdateDialogUI();

            _cancelTokenSource = new CancellationTokenSource();
            _fullSystemTest = this._fullSystemTestRunnerFactory.CreateFullSystemTest(_cancelTokenSource.Token);

            // Switches the button to "Close", takes the final results and turns the button back on
            // in one notification pass.
            _fullSystemTest.WhenFinished = () =>
                {
                    this.CancelButtonText = "Close";
                    this.TestResults = _fullSystemTest.Results.ToList();
                    this.IsCancelButtonEnabled = true;
                    UpdateDialogUI();
                };

            _fullSystemTest.Run();

            // The polling loop is started without being awaited. It copies the current results
            // about once a second while IsRunning is true, and stops after the first check that
            // sees the test has ended.
            _ = Task.Run(async () =>
            {
                while (_fullSystemTest.IsRunning)
                {
                    await Task.Delay(1000);
                    this.TestResults = _fullSystemTest.Results.ToList();
                    RaisePropertyChanged("TestResults");
                }
            });
        }

        private void UpdateDialogUI()
        {
            RaisePropertyChanged("IsCancelButtonEnabled");
            RaisePropertyChanged("CancelButtonText");
            RaisePropertyChanged("TestResults");
        }
    }
}
