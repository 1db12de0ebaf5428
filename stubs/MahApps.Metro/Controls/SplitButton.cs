// Stand-in for the MahApps.Metro package: SplitButton, a button face showing the selected item with a
// drop-down list of the items (Items, SelectedIndex, SelectionChanged). The plain WPF ComboBox does
// exactly this, so the stand-in is one.
using System.Windows.Controls;

namespace MahApps.Metro.Controls
{
    public class SplitButton : ComboBox
    {
    }
}
