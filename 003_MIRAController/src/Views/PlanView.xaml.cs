/*
 * Code-behind for a plan view. It passes layer and extent button clicks to commands on the view
 * model taken from its DataContext, and swaps eye icons after visibility toggles. It also asks the
 * embedded map to zoom to a clicked entry, filters typed text to number characters, and restyles
 * the date picker's inner text box from application resources. Each handler finds the layer it
 * acts on through the sender's DataContext.
 */
using MahApps.Metro.IconPacks;
using MIRAController.Models;
using MIRAController.Services;
using MIRAController.Utils;
using MIRAController.ViewModels;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Text.RegularExpressions;
using System.Windows.Media;
using System.Timers;
using DotSpatial.Projections;
using Microsoft.Win32;
using NLog;

namespace MIRAController.Views
{
    /// <summary>
    /// Interaction logic for PlanView.xaml
    /// </summary>
    public partial class PlanView : UserControl
    {
        /// <summary>
        /// Matches any character that cannot appear in a signed decimal or exponent number. One
        /// match rejects the whole typed chunk, so "1.5e3" passes and "1a" is rejected.
        /// </summary>
        private static readonly Regex Regex = new Regex("[^-+0-9.eE]");
        private readonly PlanViewModel _planViewModel;

        private readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public PlanView()
        {
            InitializeComponent();
            // The view model is read once, right after InitializeComponent, so a DataContext
            // assigned later is not picked up here.
            _planViewModel = (PlanViewModel)DataContext;
        }

        private void TextBoxPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Marking the event handled stops the rejected text from being inserted.
            e.Handled = !IsTextAllowed(e.Text);
        }

        private static bool IsTextAllowed(string text)
        {
            return !Regex.IsMatch(text);
        }

        private void LayersListViewItem_Click(object sender, RoutedEventArgs e)
        {
            var item = (sender as TextBlock).DataContext;

            if (item == null)
                return;

            // MapKml entries fit the map to that layer, and any other entry is treated as an
            // offline area. The entry goes to the map function as JSON.
            var method = item is MapKml
                ? "fitMapToMapLayer"
                : "fitMapToOfflineArea";

            BrowserHelper.CallMap(_planViewModel.Browser, method, JsonConvert.SerializeObject(item));
        }

        private void MapLayerDelete(object sender, RoutedEventArgs e)
        {
            var layer = (sender as Button).DataContext as IMapLayer;

            // The command's CanExecute decides. If it refuses, the click does nothing.
            if (_planViewModel.DeleteMapLayerCommand.CanExecute(layer))
                _planViewModel.DeleteMapLayerCommand.Execute(layer);
        }

        private void DatePicker_Loaded(object sender, RoutedEventArgs e)
        {
            var font = Application.Current.Resources["DefaultFont"] as FontFamily;

            if (font == null)
                return;

            if (!(Application.Current.Resources["SmallTextSize"] is double fontSize))
                return;

            // PART_TextBox exists only once the template is applied, which is why this runs on
            // Loaded. A missing resource or part leaves the styling unchanged.
            if (!(datePicker.Template.FindName("PART_TextBox", datePicker) is DatePickerTextBox datePickerTextBox))
                return;

            datePickerTextBox.FontFamily = font;
            datePickerTextBox.FontWeight = FontWeights.Regular;
            datePickerTextBox.FontSize = fontSize;
        }

        private void MapLayerToggleVisibility(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            var layer = button.DataContext as IMapLayer;

            if (_planViewModel.MapLayerToggleVisibilityCommand.CanExecute(layer))
            {
                var icon = button.Content as PackIconModern;
                _planViewModel.MapLayerToggleVisibilityCommand.Execute(layer);
                // The icon is set after Execute so it shows the state the command left. Active
                // shows Eye, inactive shows EyeHide.
                icon.Kind = layer.Active ? PackIconModernKind.Eye : PackIconModernKind.EyeHide;
            }
        }

        private void MapExtentDelete(object sender, RoutedEventArgs e)
        {
            var layer = (sender as Button).DataContext as IMapLayer;

            if (_planViewModel.DeleteMapExtentCommand.CanExecute(layer))
                _planViewModel.DeleteMapExtentCommand.Execute(layer);
        }

        private void MapExtentToggleVisibility(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            var layer = button.DataContext as IMapLayer;

            // Same flow as layer toggling, but through the extent command.
            if (_planViewModel.MapExtentToggleVisibilityCommand.CanExecute(layer))
            {
                var icon = button.Content as PackIconModern;
                _planViewModel.MapExtentToggleVisibilityCommand.Execute(layer);
                icon.Kind = layer.Active ? PackIconModernKind.Eye : PackIconModernKind.EyeHide;
            }
        }
    }
}
