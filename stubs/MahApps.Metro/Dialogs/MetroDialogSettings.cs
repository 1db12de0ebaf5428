// Stand-in for the MahApps.Metro package: how a dialog is shown (button texts, which button has the
// focus, colours, and whether it fades in and out).
namespace MahApps.Metro.Controls.Dialogs
{
    public class MetroDialogSettings
    {
        public MetroDialogSettings()
        {
            AffirmativeButtonText = "OK";
            NegativeButtonText = "Cancel";
            DefaultButtonFocus = MessageDialogResult.Affirmative;
            ColorScheme = MetroDialogColorScheme.Theme;
            AnimateShow = true;
            AnimateHide = true;
        }

        public string AffirmativeButtonText { get; set; }

        public string NegativeButtonText { get; set; }

        /// <summary>The button that has the keyboard focus when the dialog opens.</summary>
        public MessageDialogResult DefaultButtonFocus { get; set; }

        public MetroDialogColorScheme ColorScheme { get; set; }

        /// <summary>Fade the dialog in.</summary>
        public bool AnimateShow { get; set; }

        /// <summary>Fade the dialog out.</summary>
        public bool AnimateHide { get; set; }
    }
}
