/*
 * Lists the distinct transmitters and receivers named by the configured virtual channels, together
 * with the unit used to display measurements. Setup replaces both collections with new ones and
 * fills them in channel order, so it has to run before the lists are bound. TearDown saves the
 * settings and empties the lists. The display unit is read again from the application's stored
 * setting on each Setup.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using MahApps.Metro.Controls.Dialogs;
using MIRAController.Messages;
using MIRAController.Models;
using static MIRAController.Models.DisplayOptions;
using MIRAController.Models.Settings;
using MIRAController.ViewModels.Dialogs;
using MIRAController.Views.Dialogs;
using NLog;

namespace MIRAController.ViewModels.Setting
{
    public class GeometryViewModel : ViewModelBase, IPageViewModel
    {
        private IRdSettings _rdSettings;
        private readonly Logger _logger;
        private ObservableCollection<Receiver> _receivers;
        private ObservableCollection<Transmitter> _transmitters;
        private MeasurementUnits _displayUnit;

        public bool Selected { get; set; }

        /// <summary>
        /// Always reports true, and any assignment is ignored.
        /// </summary>
        public bool IsSelectable { get => true; set { } }

        public ObservableCollection<Receiver> Receivers
        {
            get => _receivers;
            set
            {
                _receivers = value;
                RaisePropertyChanged();
            }
        }
        public ObservableCollection<Transmitter> Transmitters
        {
            get => _transmitters;
            set
            {
                _transmitters = value;
                RaisePropertyChanged();
            }
        }
        public string Name { get; set; }
        public bool IsEnabled { get; set; }

        public GeometryViewModel(IRdSettings rdSettings)
        {
            _logger = LogManager.GetCurrentClassLogger();
            _rdSettings = rdSettings;

        }

        public void TearDown()
        {
            _rdSettings.SaveSettings();
            // The null-conditional calls let TearDown run even if Setup never created the lists.
            Receivers?.Clear();
            Transmitters?.Clear();
        }
        public void Setup()
        {
            // New collections are assigned rather than cleared, so each Setup raises a change
            // notification for both lists.
            Receivers = new ObservableCollection<Receiver>();
            Transmitters = new ObservableCollection<Transmitter>();

            DisplayUnit = DisplayOptions.StringToMeasurementUnit(Properties.Settings.Default.MeasurementUnits);

            foreach (var virtualChannel in _rdSettings.VirtualChannels)
            {
                // The Contains checks keep each transmitter and receiver once even when several
                // channels share it: channels (T1,R1) and (T1,R2) give one transmitter and two
                // receivers.
                if (!Transmitters.Contains(virtualChannel.Transmitter))
                {
                    Transmitters.Add(virtualChannel.Transmitter);
                }
                if (!Receivers.Contains(virtualChannel.Receiver))
                {
                    Receivers.Add(virtualChannel.Receiver);
                }


            }
            // Ids are joined with colons, so receivers with ids 1 and 2 are logged as "1:2".
            _logger.Trace("Receivers: {}", string.Join(":", Receivers.Select(receiver => receiver.Id)));
            _logger.Trace("Transmitters: {}", string.Join(":", Transmitters.Select(transmitter => transmitter.Id)));
        }

        public MeasurementUnits DisplayUnit
        {
            get => _displayUnit;
            set
            {
                _displayUnit = value;
                RaisePropertyChanged();
            }
        }
    }
}
