using MahApps.Metro.Controls.Dialogs;

namespace MIRAController.Views.Dialogs
{
    /// <summary>
    /// Shows how to let the program through the Windows firewall; its DataContext is a FirewallHelpViewModel set by the caller.
    /// </summary>
    public partial class FirewallHelp : CustomDialog
    {
        public FirewallHelp()
        {
            InitializeComponent();
        }
    }
}
