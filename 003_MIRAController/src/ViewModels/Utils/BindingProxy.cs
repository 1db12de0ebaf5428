/*
 * A Freezable that holds one bindable Data value. As a Freezable, it can sit in resources and take
 * part in data binding, so elements that cannot reach the binding source directly can bind through
 * it.
 */
using System.Windows;

namespace MIRAController.ViewModels.Utils
{
    public class BindingProxy : Freezable
    {
        public static readonly DependencyProperty DataProperty =
            DependencyProperty.Register("Data", typeof(object), typeof(BindingProxy), new PropertyMetadata(null));

        /// <summary>
        /// Freezable requires this override so WPF can create copies of the proxy.
        /// </summary>
        protected override Freezable CreateInstanceCore()
        {
            return new BindingProxy();
        }

        public object Data
        {
            get { return GetValue(DataProperty); }
            set { SetValue(DataProperty, value); }
        }
    }
}
