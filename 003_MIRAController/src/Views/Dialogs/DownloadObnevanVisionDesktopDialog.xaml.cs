using MahApps.Metro.Controls.Dialogs;

namespace MIRAController.Views.Dialogs
{
    /// <summary>
    /// Offers the download of the viewer program when it is not installed; its DataContext is a DownloadObnevanVisionDesktopViewModel.
    /// </summary>
    public partial class DownloadObnevanVisionDesktopDialog : CustomDialog
    {
        public DownloadObnevanVisionDesktopDialog()
        {
            InitializeComponent();
        }
    }
}
