using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace MIRAController.Views.MainLayout
{
    /// <summary>
    /// Interaction logic for controlpanellayout.xaml
    /// </summary>
    public partial class ControlPanelLayout : UserControl
    {
        public ControlPanelLayout()
        {
            InitializeComponent();
        }
        private void ControlPanelLayout_OnGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // GotKeyboardFocus bubbles, so focus reaching any child of this panel also adds the
            // hook.
            SideMenuStartButton.IsEnabledChanged += new System.Windows.DependencyPropertyChangedEventHandler(SideMenuStartButton_IsEnabledChanged);
        }

        private void SideMenuStartButton_IsEnabledChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            // Runs on any change of IsEnabled; disabling is skipped, as a disabled button takes no
            // focus.
            if (!(bool)e.NewValue)
                return;
            Keyboard.Focus(SideMenuStartButton);
            // Removing the handler makes it one-shot until the next focus event.
            SideMenuStartButton.IsEnabledChanged -= new System.Windows.DependencyPropertyChangedEventHandler(SideMenuStartButton_IsEnabledChanged);
        }
    }
}
