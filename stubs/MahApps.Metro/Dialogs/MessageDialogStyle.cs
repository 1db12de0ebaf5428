// Stand-in for the MahApps.Metro package: which buttons a message dialog offers.
namespace MahApps.Metro.Controls.Dialogs
{
    public enum MessageDialogStyle
    {
        /// <summary>One button: the affirmative one.</summary>
        Affirmative,

        /// <summary>Two buttons: affirmative and negative.</summary>
        AffirmativeAndNegative
    }
}
