// Stand-in for the MahApps.Metro package: the colours of a dialog. Theme: the window's own background
// and foreground.
namespace MahApps.Metro.Controls.Dialogs
{
    public enum MetroDialogColorScheme
    {
        Theme
    }
}
