/*
 * View model for an advanced-settings page that tracks which of its tabs is selected and whether
 * production mode is on. Both values come from outside. Tab changes arrive as ChangePageMessage
 * through the injected event aggregator, and production mode arrives as ProductionModeMessage
 * through the MvvmLight default Messenger. Each value then reaches the view through
 * property-changed notifications. Setup and TearDown do nothing here.
 */
using System;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using MIRAController.Messages;
using MIRAController.Models;
using MIRAController.Services;
using MIRAController.Utils;
using NLog;
using MahApps.Metro.Controls.Dialogs;
using MahApps.Metro.Controls;

namespace MIRAController.ViewModels
{
    public class AdvancedSettingsViewModel : ViewModelBase, IPageViewModel
    {
        private bool _selected = false;
        public bool _isSelectable;
        private bool _productionModeEnabled = false;
        private int _selectedIndex;

        /// <summary>
        /// Raises a change notification on every set, even when the value is unchanged, unlike
        /// ProductionModeEnabled.
        /// </summary>
        public bool Selected
        {
            get { return _selected; }
            set
            {
                _selected = value;
                RaisePropertyChanged(nameof(Selected));
            }
        }
        public bool IsSelectable
        {
            get { return _isSelectable; }
            set
            {
                _isSelectable = value;
                RaisePropertyChanged(nameof(IsSelectable));
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// 
        public AdvancedSettingsViewModel(IEventAggregator eventAggregator)
        {
            Name = "Advanced Settings";

            // Subscribe to the ChangePageMessage event specifically
            eventAggregator.GetEvent<ChangePageMessage>().Subscribe(OnPageChange);

            // Subscribe to messages
            Messenger.Default.Register<ProductionModeMessage>(this, msg =>
            {
                // Runs for every ProductionModeMessage sent on the default Messenger; the
                // registration is tied to this instance as the recipient.
                this.ProductionModeEnabled = msg.ProductionMode;
            });
        }

        private void OnPageChange(ChangePageMessage msg)
        {
            // Copies the message's tab index straight into SelectedIndex with no range check.
            this.SelectedIndex = msg.tabIndex;
        }

        public bool ProductionModeEnabled
        {
            get
            {
                return _productionModeEnabled;
            }
            set
            {
                // Returns early when the value is unchanged, so repeated messages with the same
                // mode do not refresh the view.
                if (_productionModeEnabled == value)
                    return;

                _productionModeEnabled = value;
                RaisePropertyChanged(nameof(ProductionModeEnabled));
            }
        }

        /// <summary>
        /// The selected index of the tabs, used to set a corresponding selected image
        /// </summary>
        public int SelectedIndex
        {
            get { return _selectedIndex; }
            set
            {
                _selectedIndex = value;
                RaisePropertyChanged(nameof(SelectedIndex));
            }
        }

        public string Name { get; set; }
        /// <summary>
        /// Plain auto-property, so changing it raises no change notification.
        /// </summary>
        public bool IsEnabled { get; set; }

        public void Setup()
        {
        }

        public void TearDown()
        {
        }
    }
}
