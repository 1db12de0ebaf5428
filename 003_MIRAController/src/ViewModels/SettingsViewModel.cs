/*
 * Backs the Settings tab, which holds its own selected sub-tab index. Every ChangePageMessage
 * published through the event aggregator reaches OnPageChange, which copies the message's index
 * into SelectedIndex so the view switches sub-tab. Setup and TearDown do nothing.
 */
using System;
using GalaSoft.MvvmLight;
using MIRAController.Models.Settings;
using MIRAController.Services;
using GalaSoft.MvvmLight.Messaging;
using MIRAController.Messages;
using NLog;
using static MIRAController.Utils.Navigation.WorkflowTabs;


namespace MIRAController.ViewModels
{
    public class SettingsViewModel : ViewModelBase, IPageViewModel
    {
        private readonly IMiraConnector _miraConnector;
        private readonly IEventAggregator _eventAggregator;
        private IRdSettings _rdSettings;
        private bool _selected;
        /// <summary>
        /// Starts false; here IsSelectable is a stored value, and each assignment raises a change.
        /// </summary>
        public bool _isSelectable;
        private int _selectedIndex;

        public bool Selected
        {
            get { return _selected; }
            set
            {
                _selected = value;
                RaisePropertyChanged("Selected");
            }
        }

        public bool IsSelectable
        {
            get
            {
                return _isSelectable;
            }
            set
            {
                _isSelectable = value;
                RaisePropertyChanged("IsSelectable");
            }
        }

        public SettingsViewModel(IRdSettings rdSettings, IMiraConnector miraConnector, IEventAggregator eventAggregator)
        {
            // The name is the text of the TabView.Settings enum value.
            Name = TabView.Settings.ToString();
            
            _eventAggregator = eventAggregator;
            _rdSettings = rdSettings;
            _miraConnector = miraConnector;

            // REQ-SRS-SETTINGS-400
            _eventAggregator.GetEvent<ChangePageMessage>().Subscribe(OnPageChange);
        }

        private void OnPageChange(ChangePageMessage msg)
        {
            // The message's index is used as it is, and a change is raised even when it equals the
            // current index.
            SelectedIndex = msg.tabIndex;
        }

        public int SelectedIndex
        {
            get { return _selectedIndex;}
            set { _selectedIndex = value; RaisePropertyChanged("SelectedIndex"); }
        }
        public string Name { get; set; }
        public bool IsEnabled { get; set; }

        public void Setup()
        {

        }

        public void TearDown()
        {
        }
    }
}
