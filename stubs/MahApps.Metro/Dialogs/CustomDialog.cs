// Stand-in for the MahApps.Metro package: CustomDialog, the base of the program's own dialog views.
// Its content is shown in the window's dialog layer by DialogManager.ShowMetroDialogAsync until
// HideMetroDialogAsync takes it away.
using System.Windows.Controls;

namespace MahApps.Metro.Controls.Dialogs
{
    public class CustomDialog : ContentControl
    {
    }
}
