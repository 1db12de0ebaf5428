/*
 * Code-behind for a swath picker: the constructor caches the MeasurementViewModel from
 * DataContext, the key handler moves the SwathList selection one step within the list's bounds,
 * and selection changes reach the view model only while mouse capture is within the split button.
 */
using MIRAController.ViewModels;
using System.Windows.Controls;
using System.Windows.Input;

namespace MIRAController.Views.MainLayout
{
    /// <summary>
    /// Interaction logic for SwathSelector.xaml
    /// </summary>
    public partial class SwathSelector
    {
        private readonly MeasurementViewModel _measureViewModel;
        public SwathSelector()
        {
            InitializeComponent();
            _measureViewModel = (MeasurementViewModel)DataContext;
        }

        private void SwathList_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // With 3 items, Down at index 2 stays at 2; with nothing selected (-1), Up keeps -1
            // and Down selects 0.
            int itemCount = SwathList.Items.Count;
            int selectedIndex = SwathList.SelectedIndex;
            if (e.Key == Key.Up)
            {
                if (selectedIndex > 0)
                {
                    selectedIndex--;
                }
                SwathList.SelectedIndex = selectedIndex;
            }
            else if (e.Key == Key.Down)
            {
                if (selectedIndex < itemCount - 1)
                {
                    selectedIndex++;
                }
                SwathList.SelectedIndex = selectedIndex;
            }
        }

        private void SwathList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // To make sure that this is an event user-triggered and not code triggered
            if(((MahApps.Metro.Controls.SplitButton)sender).IsMouseCaptureWithin)
            {
                // Selections set by the key handler also raise this event, but only reach the view
                // model when mouse capture is within the button.
                _measureViewModel.TriggerSelectedSwathUpdate();
            }
        }
    }
}
