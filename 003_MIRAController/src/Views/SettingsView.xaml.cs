using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MIRAController.ViewModels;

namespace MIRAController.Views
{
    /// <summary>
    ///     Interaction logic for SettingsView.xaml
    /// </summary>
    public partial class SettingsView
    {
        private static readonly Regex Regex = new Regex("[^-+0-9.eE]"); // regex that matches disallowed text

        public SettingsView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Marking the event handled drops the typed text, so a keystroke gets through only when
        /// IsTextAllowed accepts it.
        /// </summary>
        private void TextBoxPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !IsTextAllowed(e.Text);
        }

        /// <summary>
        /// Text is accepted only when the regex finds no match.
        /// </summary>
        private static bool IsTextAllowed(string text)
        {
            return !Regex.IsMatch(
                text);
        }

        private void TextBoxPasting(object sender, DataObjectPastingEventArgs e)
        {
            // Only string data is checked; any other clipboard format is refused outright.
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                var text = e.DataObject.GetData(typeof(string)) as string;
                if (!IsTextAllowed(text))
                    e.CancelCommand();
            }
            else
            {
                e.CancelCommand();
            }
        }

        /// <summary>
        /// Only the page on the selected tab is set up; with nothing selected (-1), or a tab
        /// without a page view model (a plain Grid), no page is touched.
        /// </summary>
        private void TabControl_Loaded(object sender, RoutedEventArgs e)
        {
            var tabControl = e.Source as TabControl;
            var selectedIndex = tabControl.SelectedIndex;
            if (selectedIndex == -1)
                return;
            var tabItem = tabControl.Items[selectedIndex] as TabItem;
            var viewModel = (tabItem.Content as UserControl)?.DataContext as IPageViewModel;
            viewModel?.Setup();
        }

        private void TabControl_Unloaded(object sender, RoutedEventArgs e)
        {
            var tabControl = e.Source as TabControl;
            var selectedIndex = tabControl.SelectedIndex;
            if (selectedIndex == -1)
                return;
            var tabItem = tabControl.Items[selectedIndex] as TabItem;
            var viewModel = (tabItem.Content as UserControl)?.DataContext as IPageViewModel;
            viewModel?.TearDown();
        }

        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles, so changes from lists or combo boxes inside a tab arrive
            // here too and are ignored.
            if (e.Source.GetType().Name != "TabControl")
                return;
            // Selections made while the XAML is still loading are skipped.
            if (!IsInitialized)
                return;
            // Tabs whose content is a plain Grid have no page view model and are neither set up
            // nor torn down.
            var addedTab = e.AddedItems.Count > 0
                ? (e.AddedItems[0] as TabItem).Content.GetType().Name
                : null;
            var removedTab = e.RemovedItems.Count > 0
                ? (e.RemovedItems[0] as TabItem).Content.GetType().Name
                : null;
            if (addedTab == null && removedTab == null)
                return;

            // if the tab control is unloaded and reloaded, don't call teardown as it will have been handled by the unload event
            if (removedTab != "Grid" && removedTab != null)
            {
                var removedControl = (e.RemovedItems[0] as TabItem).Content as UserControl;
                if (!removedControl.IsLoaded) //this means the page is being unloaded, so no need to carry on
                    return;
                (removedControl.DataContext as IPageViewModel).TearDown();
            }

            // if the tab control is unloaded and reloaded, don't call setup as it will have been handled by the load event
            if (addedTab != "Grid" && addedTab != null)
                (((e.AddedItems[0] as TabItem).Content as UserControl).DataContext as IPageViewModel).Setup();
        }
    }
}
