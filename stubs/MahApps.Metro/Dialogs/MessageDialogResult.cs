// Stand-in for the MahApps.Metro package: the answer a dialog gives. Canceled stands for no button
// (as a default-focus setting: focus no button, so Enter answers nothing).
namespace MahApps.Metro.Controls.Dialogs
{
    public enum MessageDialogResult
    {
        Canceled,
        Negative,
        Affirmative
    }
}
