/*
 * The main shell window. Its InfoUpdated property mirrors the data context's LogEntries, and the
 * code keeps a menu flyout and a tab control in step. It also handles double-clicking and dragging
 * the title bar and asks for confirmation before closing. The flyout closes on Return or Space in
 * the menu, on a menu click, on lost focus, or on a mouse press outside both the flyout and the
 * hamburger button; F2 toggles it. Window size and position are read from a persistent cache under
 * "ClosingWindowDimensions" on Initialized and written back on Closing.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GalaSoft.MvvmLight.Ioc;
using MahApps.Metro.Controls;
using MIRAController.Utils.Navigation;
using MIRAController.ViewModels;

namespace MIRAController.Views
{
    /// <summary>
    ///     Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Holds the log entry collection; it starts as null and is filled by the one-way binding
        /// set up in the constructor.
        /// </summary>
        public static readonly DependencyProperty InfoUpdatedProperty =
            DependencyProperty.Register("InfoUpdated", typeof(ObservableCollection<Models.LogEntry>), typeof(MainWindow), new UIPropertyMetadata(null));

        public ObservableCollection<Models.LogEntry> InfoUpdated
        {
            get => (ObservableCollection<Models.LogEntry>)GetValue(InfoUpdatedProperty);
            set => SetValue(InfoUpdatedProperty, value);
        }

        public MainWindow()
        {
            // Called before InitializeComponent so its Initialized handler is attached before
            // loading the XAML raises Initialized.
            SetWindowDimensionsAndPosition();
            InitializeComponent();

            // A binding with no Source resolves against DataContext, so InfoUpdated follows the
            // view model's LogEntries whenever DataContext is set; OneWay means writes to
            // InfoUpdated are never pushed back.
            var bindingInfoUpdated = new System.Windows.Data.Binding("LogEntries")
            {
                Mode = System.Windows.Data.BindingMode.OneWay
            };
            SetBinding(InfoUpdatedProperty, bindingInfoUpdated);
            // A second Closing handler; the one attached in SetWindowDimensionsAndPosition was
            // registered earlier, so it runs first.
            Closing += Window_Closing;
        }

        #region User actions on flyout with hamburger button, keys, mouse (workflow)

        private void MenuList_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Space) MenuFlyout.IsOpen = false;
        }

        /// <summary>
        /// Handled on the preview (tunneling) pass so presses are seen before child controls handle
        /// them; presses on the hamburger button are left to that button.
        /// </summary>
        private void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!MenuFlyout.IsOpen)
            {
                return;
            }

            if (IsHamburgerBtn(e))
            {
                return;
            }

            if (!IsInsideFlyout(e))
            {
                MenuFlyout.IsOpen = false;
            }
        }

        private bool IsHamburgerBtn(MouseButtonEventArgs e)
        {
            return IsElementDescendantOf(e.OriginalSource as DependencyObject, HamburgerButton);
        }

        /// <summary>
        /// Climbs from element one parent at a time, returning true on reaching parent and false
        /// when the chain runs out; null element gives false at once.
        /// </summary>
        private bool IsElementDescendantOf(DependencyObject element, DependencyObject parent)
        {
            while (element != null)
            {
                if (ReferenceEquals(element, parent)) return true;
                element = GetVisualOrLogicalParent(element);
            }

            return false;
        }

        /// <summary>
        /// VisualTreeHelper.GetParent throws for objects that are not visuals, such as text content
        /// elements; the exception is swallowed and the logical parent is used, which is also the
        /// fallback when the visual parent is null.
        /// </summary>
        private DependencyObject GetVisualOrLogicalParent(DependencyObject obj)
        {
            if (obj == null) return null;
            DependencyObject result = null;
            try
            {
                result = VisualTreeHelper.GetParent(obj);
            }
            catch (Exception)
            {
                // ignored
            }

            return result ?? LogicalTreeHelper.GetParent(obj);
        }

        private bool IsInsideFlyout(MouseButtonEventArgs e)
        {
            // Coordinates are relative to the flyout's top-left corner. Inside means strictly
            // between 0 and ActualWidth/ActualHeight, so with a width of 300, X = 150 is inside
            // while X = 0 or 300 counts as outside.
            var p = e.GetPosition(MenuFlyout);

            return p.X > 0 && p.Y > 0 && p.X < MenuFlyout.ActualWidth && p.Y < MenuFlyout.ActualHeight;
        }

        #endregion


        #region Menu and window

        private void MenuList_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            MenuFlyout.IsOpen = false;
        }

        /// <summary>
        /// Maps the newly selected tab to a page view model type and selects the first page of
        /// exactly that type in the menu. First throws if PageViewModels has none. Setting
        /// MenuList.SelectedItem raises MenuList_SelectionChanged, which writes the tab index back
        /// to the view model.
        /// </summary>
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var tabControl = (TabControl)sender;
            if (tabControl == null)
                return;
            var tabItem = (TabItem)tabControl.SelectedItem;
            if (tabItem == null)
                return;
            var viewModelTypeForTab = WorkflowTabs.GetViewModelTypeByTabItem(tabItem);
            if (viewModelTypeForTab != null)
                MenuList.SelectedItem = ((MainWindowViewModel)DataContext).PageViewModels.First(pvm => pvm.GetType() == viewModelTypeForTab);
        }

        /// <summary>
        /// A left double-click toggles between Maximized and Normal and leaves Minimized alone. Any
        /// other press subscribes MouseMove so a drag starts on the next move, and
        /// TitleBarGrid_MouseUp removes it again.
        /// </summary>
        private void TitleBarGrid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2 && e.ChangedButton == MouseButton.Left)
            {
                if (WindowState == WindowState.Maximized) WindowState = WindowState.Normal;
                else if (WindowState == WindowState.Normal) WindowState = WindowState.Maximized;
            }
            else TitleBarGrid.MouseMove += TitleBarGrid_MouseMove; // else, listen to when the mouse moves after mouse down
        }

        private void TitleBarGrid_MouseUp(object sender, MouseButtonEventArgs e)
        {
            TitleBarGrid.MouseMove -= TitleBarGrid_MouseMove; // after mouse is up, unbind the MouseMove state
        }

        private void TitleBarGrid_MouseMove(object sender, MouseEventArgs e)
        {
            // Dragging a maximized window first restores it centred under the pointer. For
            // example, with the pointer at X = 800 and a restore width of 1000, Left becomes 300;
            // with the pointer at X = 100 it becomes -400 and is clamped to the working area's
            // left edge.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // when window is maximized, first restore the window to normal
                if (WindowState == WindowState.Maximized)
                {
                    // get the horizontal position of mouse on title bar, relative to the left top corner, in pixel
                    var titleBarLeftPosition = e.GetPosition(this).X;

                    // save the restore bounds as we need these later
                    var restoreWidth = RestoreBounds.Width;

                    // get the screen that this window is in
                    var thisScreen = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point((int)Left, (int)Top));

                    // horizontal position of the window after moving
                    var newWindowHorizontalPosition = titleBarLeftPosition - restoreWidth / 2;

                    // left boundary of workspace, all in pixel
                    if (newWindowHorizontalPosition < thisScreen.WorkingArea.Left)
                        newWindowHorizontalPosition = thisScreen.WorkingArea.Left;

                    // right boundary of workspace, all in pixel
                    if (newWindowHorizontalPosition + restoreWidth > thisScreen.WorkingArea.Right)
                        newWindowHorizontalPosition = thisScreen.WorkingArea.Right - restoreWidth;

                    WindowState = WindowState.Normal; // restore the window 
                    Left = newWindowHorizontalPosition; // move window to new position, which is determined by the user's draggin location
                    Top = thisScreen.WorkingArea.Top; // no moving in vertical position, just incase it is in the different position
                }

                try
                {
                    // DragMove runs until the button is released and throws if the left button is
                    // no longer down. In that case the handler stays subscribed and returns; after
                    // a completed drag the subscription is removed below.
                    DragMove();
                }
                catch
                {
                    return;
                }

                TitleBarGrid.MouseMove -= TitleBarGrid_MouseMove;
            }
        }

        /// <summary>
        /// Holding either Shift key skips the dialog. Otherwise the dialog manager is resolved from
        /// SimpleIoc and the close is cancelled when the user does not confirm.
        /// </summary>
        private async void Window_Closing(object sender, CancelEventArgs e)
        {
            // If Shift is pressed, allow application shutdown with no confirmation dialog. Added during development
            if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                return;

            var confirmed = await SimpleIoc.Default.GetInstance<ViewModels.Dialogs.ICustomDialogManager>().ShowConfirmDialogAsync(
                "Application Shutdown",
                "Would you like to shutdown MIRA Controller? \n\n" +
                "Remember to power off the MIRA system and any external positioning device as well.");
            e.Cancel = !confirmed;
        }

        private void MenuList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns while workflow is still null.
            if (workflow == null)
                return;
            var viewModel = DataContext as MainWindowViewModel;
            // Looks up the tab index by the selected page's Name and hands it to the view model,
            // which drives the tab selection.
            var tabIndex = Utils.Navigation.WorkflowTabs.GetTabIndexByTabView((MenuList.SelectedItem as IPageViewModel).Name);
            viewModel.SelectedTabIndex = tabIndex;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // The base handler runs first so other key handling is kept; F2 then flips the flyout
            // open or closed.
            base.OnKeyDown(e);
            if (e.Key == Key.F2)
                MenuFlyout.IsOpen = !MenuFlyout.IsOpen;
        }

        private void MenuFlyout_LostFocus(object sender, RoutedEventArgs e)
        {
            MenuFlyout.IsOpen = false;
        }

        /// <summary>
        /// Saves window dimensions when window closes, attempt to set those dimensions on startup
        /// We can't allow the user to set the position of the window before launch as the screen count and dimensions
        /// can change between program runs making this value unreliable.
        /// </summary>
        private void SetWindowDimensionsAndPosition()
        {
            // Manual startup location lets the cached Left and Top take effect instead of a
            // computed position.
            WindowStartupLocation = WindowStartupLocation.Manual;
            Initialized += async (a, b) =>
                {
                    // The cache read is awaited, so the saved size is applied after Initialized
                    // returns. With no cached entry, or a saved maximized state, the window opens
                    // maximized.
                    var dims = await SimpleIoc.Default.GetInstance<Services.IPersistentCache>()
                        .GetAsync<WindowDimensions>("ClosingWindowDimensions");
                    if (dims == null || dims.IsMaximized)
                        WindowState = WindowState.Maximized;
                    else
                    {
                        Width = dims.Width;
                        Height = dims.Height;
                        Left = dims.Left;
                        Top = dims.Top;
                    }
                };
            // Width, Height, Left and Top are saved even when maximized; the IsMaximized flag
            // makes the next start ignore them.
            Closing += async (a, b) => {
                await SimpleIoc.Default.GetInstance<Services.IPersistentCache>().SetAsync("ClosingWindowDimensions", 
                    new WindowDimensions() {
                        IsMaximized = WindowState == WindowState.Maximized,
                        Width = Width, Height = Height,
                        Left = Left, Top = Top
                });
            };

        }

        /// <summary>
        /// The shape stored in and read back from the persistent cache.
        /// </summary>
        private class WindowDimensions
        {
            public double Width { get; set; }
            public double Height { get; set; }
            public double Left { get; set; }
            public double Top { get; set; }
            public bool IsMaximized { get; set; }
        }

        #endregion
    }
}
