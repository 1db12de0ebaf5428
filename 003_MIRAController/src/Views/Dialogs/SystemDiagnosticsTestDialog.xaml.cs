using MahApps.Metro.Controls.Dialogs;

namespace MIRAController.Views.Dialogs
{
    /// <summary>
    /// Runs the full system test and shows each test's progress and result; its DataContext is a SystemDiagnosticsTestViewModel.
    /// </summary>
    public partial class SystemDiagnosticsTestDialog : CustomDialog
    {
        public SystemDiagnosticsTestDialog()
        {
            InitializeComponent();
        }
    }
}
