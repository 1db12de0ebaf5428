// Stand-in for Ookii.Dialogs.Wpf.VistaFolderBrowserDialog (Ookii.Dialogs.Wpf package): a folder
// picker shown through the Windows Forms folder browser.
using System.Windows.Forms;

namespace Ookii.Dialogs.Wpf
{
    public class VistaFolderBrowserDialog
    {
        /// <summary>The folder shown first, and after an accepted dialog the folder picked.</summary>
        public string SelectedPath { get; set; } = "";

        /// <summary>Text shown above the folder tree.</summary>
        public string Description { get; set; } = "";

        /// <summary>True when a folder was picked, false when the dialog was cancelled.</summary>
        public bool? ShowDialog()
        {
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = Description;
                dialog.SelectedPath = SelectedPath ?? "";
                dialog.ShowNewFolderButton = true;
                if (dialog.ShowDialog() != DialogResult.OK)
                    return false;
                SelectedPath = dialog.SelectedPath;
                return true;
            }
        }
    }
}
