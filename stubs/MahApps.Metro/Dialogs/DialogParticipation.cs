// Stand-in for the MahApps.Metro package: DialogParticipation.Register, an attached property that a
// view sets to its view model (Register="{Binding}") so that DialogCoordinator knows which window shows
// that view model's dialogs.
using System.Collections.Generic;
using System.Windows;

namespace MahApps.Metro.Controls.Dialogs
{
    public static class DialogParticipation
    {
        private static readonly Dictionary<object, DependencyObject> Views = new Dictionary<object, DependencyObject>();

        public static readonly DependencyProperty RegisterProperty =
            DependencyProperty.RegisterAttached("Register", typeof(object), typeof(DialogParticipation),
                new PropertyMetadata(null, RegisterChanged));

        public static void SetRegister(DependencyObject element, object context)
        {
            element.SetValue(RegisterProperty, context);
        }

        public static object GetRegister(DependencyObject element)
        {
            return element.GetValue(RegisterProperty);
        }

        internal static DependencyObject GetAssociation(object context)
        {
            // An unregistered context gives null here; MahApps throws.
            return Views.TryGetValue(context, out var view) ? view : null;
        }

        private static void RegisterChanged(DependencyObject view, DependencyPropertyChangedEventArgs e)
        {
            // Removed only while it still maps to this view; MahApps removes the old entry
            // regardless.
            if (e.OldValue != null && Views.TryGetValue(e.OldValue, out var registered) && ReferenceEquals(registered, view))
            {
                Views.Remove(e.OldValue);
            }
            if (e.NewValue != null)
            {
                Views[e.NewValue] = view;
            }
        }
    }
}
