/*
 * Code-behind for a profile image with a floating coordinate tooltip and drag-to-scroll. Pointer
 * movement over the range slider places FloatingTip beside the pointer and turns the pointer
 * position into axis values by interpolating between the start and end axis labels. A mouse or
 * touch press records X in previousStartX and subscribes a move handler that scrolls ProfScroller
 * by the horizontal change. Release or leave unsubscribes it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MIRAController.Views
{
    /// <summary>
    /// Interaction logic for ProfileView.xaml
    /// </summary>
    public partial class ProfileView
    {
        public static readonly DependencyProperty ScrollEndedProperty =
            DependencyProperty.Register("ScrollEnded", typeof(int), typeof(ProfileView), new UIPropertyMetadata(0));

        public int ScrollEnded
        {
            get =>  (int)GetValue(ScrollEndedProperty);
            set => SetValue(ScrollEndedProperty, value);
        }

        /// <summary>
        /// Horizontal gap in pixels so the tooltip sits beside the pointer rather than under it.
        /// </summary>
        private const int MOUSE_OVERLAP_OFFSET = 10;
        /// <summary>
        /// The last pointer X seen; shared by the touch and mouse handlers and updated on every
        /// move so each step uses only the change since the previous event.
        /// </summary>
        double previousStartX;
        
        public ProfileView()
        {
            InitializeComponent();
        }

        #region metric tool tip

        private void RangeSlider_OnMouseMove(object sender, MouseEventArgs e)
        {
            if (!FloatingTip.IsOpen)
                FloatingTip.IsOpen = true;
            Point position = e.GetPosition(ProfileImageEx);
            FloatingTip.HorizontalOffset = position.X + MOUSE_OVERLAP_OFFSET;
            FloatingTip.VerticalOffset = position.Y;

            // Axis label contents are unboxed to double, so the labels must hold double values or
            // the cast throws.
            var vEnd = (double) VerticalAxisEnd.Content;
            var vStart = (double) VerticalAxisStart.Content;

            var hEnd = (double) HorizontalAxisEnd.Content;
            var hStart = (double) HorizontalAxisStart.Content;
            
            // Linear interpolation over the image. With vStart 0, vEnd 50 and the pointer at Y 30
            // of a 120-high image, yVal is 12.5; since Y grows downward, vStart belongs to the top
            // edge.
            var yVal = vStart + (vEnd - vStart) * (Mouse.GetPosition(ProfileImageEx).Y / ProfileImageEx.ActualHeight);
            var xVal = hStart + (hEnd - hStart) * (Mouse.GetPosition(ProfileImageEx).X / ProfileImageEx.ActualWidth);

            vAxisToolTip.Text = "Y: " + yVal.ToString("0.00");
            hAxisToolTip.Text = "X: " + xVal.ToString("0.00");
        }

        private void RangeSlider_OnMouseEnter(object sender, MouseEventArgs e)
        {
            vAxisToolTip.Visibility = Visibility.Visible;
            hAxisToolTip.Visibility = Visibility.Visible;
        }

        private void RangeSlider_OnMouseLeave(object sender, MouseEventArgs e)
        {
            vAxisToolTip.Visibility = Visibility.Collapsed;
            hAxisToolTip.Visibility = Visibility.Collapsed;
        }

        #endregion

        #region Position updater
        
        private void ProfileGrid_TouchDown(object sender, TouchEventArgs e)
        {   
            TouchPoint touchPosition = e.GetTouchPoint(sender as UIElement);
            previousStartX = touchPosition.Position.X;
            ProfileGrid.TouchMove += ProfileGrid_TouchMove;
        }

        private void ProfileGrid_TouchUp(object sender, TouchEventArgs e)
        {
            System.Console.WriteLine("ProfileGrid_TouchUp");
            ProfileGrid.TouchMove -= ProfileGrid_TouchMove;

        }

        private void ProfileGrid_TouchLeave(object sender, TouchEventArgs e)
        {
            System.Console.WriteLine("ProfileGrid_TouchLeave");
            ProfileGrid.TouchMove -= ProfileGrid_TouchMove;

        }

        private void ProfileGrid_TouchMove(object sender, TouchEventArgs e)
        {
            TouchPoint touchPosition = e.GetTouchPoint(sender as UIElement);
            // Moving the finger left raises Value, so the content follows the finger, and the
            // result is clamped to 0..Maximum. For example, Value 100 with previous X 200 and
            // current X 150 gives 150.
            ProfScroller.Value = System.Math.Min(ProfScroller.Maximum, System.Math.Max(0, ProfScroller.Value + previousStartX - touchPosition.Position.X));
            previousStartX = touchPosition.Position.X;
        }


        private void ProfileGrid_MouseDown(object sender, MouseEventArgs e)
        {
            Point mousePosition = e.GetPosition(sender as UIElement);
            previousStartX = mousePosition.X;
            ProfileGrid.MouseMove += ProfileGrid_MouseMove;
        }

        private void ProfileGrid_MouseUp(object sender, MouseEventArgs e)
        {
            ProfileGrid.MouseMove -= ProfileGrid_MouseMove;
        }

        private void ProfileGrid_MouseMove(object sender, MouseEventArgs e)
        {
            Point mousePosition = e.GetPosition(sender as UIElement);
            // Same rule as the touch path: a pointer move of -30 pixels scrolls forward by 30,
            // clamped to 0..Maximum.
            ProfScroller.Value = System.Math.Min(ProfScroller.Maximum, System.Math.Max(0, ProfScroller.Value + previousStartX - mousePosition.X));
            previousStartX = mousePosition.X;
        }

        private void ProfileGrid_MouseLeave(object sender, MouseEventArgs e)
        {
            // Leaving the grid ends the drag, since a release outside the grid would not reach
            // ProfileGrid_MouseUp.
            ProfileGrid.MouseMove -= ProfileGrid_MouseMove; 
        }
        #endregion
    }
}
