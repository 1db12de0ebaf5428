// Stand-in for Ookii.Dialogs.Wpf.VistaOpenFileDialog (Ookii.Dialogs.Wpf package): a file picker
// shown through WPF's own open-file dialog.
using Microsoft.Win32;

namespace Ookii.Dialogs.Wpf
{
    public class VistaOpenFileDialog
    {
        /// <summary>Whether more than one file may be picked.</summary>
        public bool Multiselect { get; set; }

        /// <summary>Filter in the "Label|*.a;*.b" form.</summary>
        public string Filter { get; set; } = "";

        /// <summary>Full paths of the files picked; empty until a dialog is accepted.</summary>
        public string[] FileNames { get; private set; } = new string[0];

        /// <summary>True when files were picked, false when the dialog was cancelled.</summary>
        public bool? ShowDialog()
        {
            var dialog = new OpenFileDialog
            {
                Multiselect = Multiselect,
                Filter = Filter,
                CheckFileExists = true
            };
            var result = dialog.ShowDialog();
            if (result == true)
                FileNames = dialog.FileNames;
            return result;
        }
    }
}
