using MahApps.Metro.Controls.Dialogs;

namespace MIRAController.Views.Dialogs
{
    /// <summary>
    /// Shows how to connect the computer to the MIRA system; its DataContext is a ConnectionHelpViewModel set by the caller.
    /// </summary>
    public partial class ConnectionHelp : CustomDialog
    {
        public ConnectionHelp()
        {
            InitializeComponent();
        }
    }
}
