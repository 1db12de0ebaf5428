using System.Windows;
using System.Windows.Controls;
using MIRAController.ViewModels;

namespace MIRAController.Views
{
    /// <summary>
    /// The Advanced Settings page. Like SettingsView, it sets up the page view model of the tab
    /// that is shown and tears down the one that is left, or unloaded with the page.
    /// </summary>
    public partial class AdvancedSettingsView : UserControl
    {
        public AdvancedSettingsView()
        {
            InitializeComponent();
        }

        private static IPageViewModel PageOf(object tabItem)
        {
            return ((tabItem as TabItem)?.Content as UserControl)?.DataContext as IPageViewModel;
        }

        private void TabControl_Loaded(object sender, RoutedEventArgs e)
        {
            PageOf(((TabControl)e.Source).SelectedItem)?.Setup();
        }

        private void TabControl_Unloaded(object sender, RoutedEventArgs e)
        {
            PageOf(((TabControl)e.Source).SelectedItem)?.TearDown();
        }

        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes of lists inside a tab bubble up here too; only the tab control's
            // own count. Before the page is loaded, Loaded does the setup.
            if (!(e.Source is TabControl tabControl) || !tabControl.IsLoaded)
                return;
            if (e.RemovedItems.Count > 0)
                PageOf(e.RemovedItems[0])?.TearDown();
            if (e.AddedItems.Count > 0)
                PageOf(e.AddedItems[0])?.Setup();
        }
    }
}
