using MahApps.Metro.Controls.Dialogs;

namespace MIRAController.Views.Dialogs
{
    /// <summary>
    /// Asks for the name and template of a new project; its DataContext is a NewProjectDialogViewModel.
    /// </summary>
    public partial class NewProjectDialog : CustomDialog
    {
        public NewProjectDialog()
        {
            InitializeComponent();
        }
    }
}
