/*
 * Backs a dialog that offers a download link for the vision desktop software and tells the user
 * where an existing install must be located. Both commands complete Task, which closes the dialog
 * through the dialog manager. The download command also opens ObnevanVisionDownloadUrl when one is
 * set, or otherwise the URL stored under the OBNEVANVisionDownloadInfoUrl app setting.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using MahApps.Metro.Controls.Dialogs;
using System.Configuration;
using System.Diagnostics;
using System.Management;
using System.Threading.Tasks;
using System.Windows.Input;

namespace MIRAController.ViewModels.Dialogs
{
    public class DownloadObnevanVisionDesktopViewModel : ViewModelBase, IDialogViewModel
    {
        public Task Task => _tcs.Task;
        private readonly TaskCompletionSource<bool> _tcs = new TaskCompletionSource<bool>();

        public ICommand DialogCommandClose { get; }
        public ICommand DialogCommandDownload { get; }
        public string ExpectedObnevanVisionExePath { get; set; } = "";
        public string ObnevanVisionDownloadUrl { get; set; } = "";
        /// <summary>
        /// A null, empty or whitespace-only URL counts as unknown. This switches the confirm button
        /// label and the target that the download command opens.
        /// </summary>
        public bool DownloadUrlIsKnown => !string.IsNullOrWhiteSpace(ObnevanVisionDownloadUrl);

        public DownloadObnevanVisionDesktopViewModel()
        {
            DialogCommandClose = new RelayCommand(() =>
            {
                _tcs.TrySetResult(true);
            });

            DialogCommandDownload = new RelayCommand(() =>
            {
                // Only the call that actually completes Task goes on to open a page, so repeated
                // clicks open at most one.
                if (!_tcs.TrySetResult(true))
                {
                    return;
                }

                if (DownloadUrlIsKnown)
                {
                    Process.Start(ObnevanVisionDownloadUrl);
                }
                else
                {
                    Process.Start(ConfigurationManager.AppSettings["OBNEVANVisionDownloadInfoUrl"]?.ToString());
                }
            });
        }

        public void Setup()
        {
        }


        /// <summary>
        /// Computed on each read and raises no change notification, so ExpectedObnevanVisionExePath
        /// must be set before the dialog binds.
        /// </summary>
        public string NoticeText => $"Please note that if you've already installed MALÅ Vision Desktop, it must have the default path inorder for MIRA Controller to open the software (" + ExpectedObnevanVisionExePath + ")";

        /// <summary>
        /// Computed on each read with no change notification, so ObnevanVisionDownloadUrl must be
        /// set before the dialog binds.
        /// </summary>
        public string ConfirmButtonText => DownloadUrlIsKnown ? "Download" : "Go to radar-vendor.example";
    }
}
