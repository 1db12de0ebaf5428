/*
 * Backs a dialog that announces a new software version and offers a download link. Both commands
 * complete Task, which lets the dialog manager close the dialog. The download command also opens
 * SoftwareDownloadUrl, but only on the call that actually completes Task, so repeated clicks open
 * it at most once.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using MahApps.Metro.Controls.Dialogs;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Input;

namespace MIRAController.ViewModels.Dialogs
{
    public class NewVersionAvailableViewModel : ViewModelBase, IDialogViewModel
    {
        public Task Task => _tcs.Task;
        private readonly TaskCompletionSource<bool> _tcs = new TaskCompletionSource<bool>();

        public ICommand DialogCommandClose { get; }
        public ICommand DialogCommandDownload { get; }
        public string SoftwareVersionName { get; set; } = "";
        public string SoftwareDownloadUrl { get; set; } = "";
        
        public NewVersionAvailableViewModel()
        {
            DialogCommandClose = new RelayCommand(() =>
            {
                _tcs.TrySetResult(true);
            });

            DialogCommandDownload = new RelayCommand(() =>
            {
                if (!_tcs.TrySetResult(true))
                {
                    return;
                }

                Process.Start(SoftwareDownloadUrl);
            });
        }

        public void Setup()
        {
        }


        /// <summary>
        /// Computed on each read with no change notification, so SoftwareVersionName must be set
        /// before the dialog binds.
        /// </summary>
        public string SoftwareVersionInfo => $"We're happy to inform you that version {SoftwareVersionName} is available for download.";
    }
}
