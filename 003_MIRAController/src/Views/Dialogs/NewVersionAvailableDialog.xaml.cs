using MahApps.Metro.Controls.Dialogs;

namespace MIRAController.Views.Dialogs
{
    /// <summary>
    /// Tells that a newer version of the program can be downloaded; its DataContext is a NewVersionAvailableViewModel.
    /// </summary>
    public partial class NewVersionAvailableDialog : CustomDialog
    {
        public NewVersionAvailableDialog()
        {
            InitializeComponent();
        }
    }
}
