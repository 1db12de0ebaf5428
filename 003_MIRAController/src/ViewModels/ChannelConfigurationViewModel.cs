/*
 * View model for one virtual channel on a display, holding colour, marker size and position
 * properties that raise change notifications for bound views. The constructor copies the channel's
 * selection state, sets grey colours at size 5, and places the marker at the midpoint between
 * transmitter and receiver. The start command highlights the marker only when the channel is
 * selected, and the stop command returns it to the grey defaults. The Selected setter writes
 * through to the wrapped VirtualChannel, so model and view share one selection flag. FindPeaks is
 * a static helper that uses no instance state.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using MIRAController.Models;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace MIRAController.ViewModels
{
    public class ChannelConfigurationViewModel : ViewModelBase
    {
        public int DisplayId
        {
            get
            {
                return _displayId;
            }
            set
            {
                _displayId = value;
                RaisePropertyChanged("DisplayId");
            }
        }

        /// <summary>
        /// The setter writes into VirtualChannel, so VirtualChannel must be assigned before
        /// Selected is set. The constructor keeps that order.
        /// </summary>
        public bool Selected
        {
            get
            {
                return _selected;
            }
            set
            {
                _selected = value;
                VirtualChannel.ChannelSelected = value;
                RaisePropertyChanged("Selected");
            }
        }

        public VirtualChannel VirtualChannel { get; set; }

        public IList<Point> Points
        {
            get
            {
                return _points;
            }
            set
            {
                _points = value;
                RaisePropertyChanged("Points");
            }
        }

        public string TransmitterColor
        {
            get
            {
                return _transmitterColor;
            }
            set
            {
                _transmitterColor = value;
                RaisePropertyChanged("TransmitterColor");
            }
        }

        public string ReceiverColor
        {
            get
            {
                return _receiverColor;
            }
            set
            {
                _receiverColor = value;
                RaisePropertyChanged("ReceiverColor");
            }
        }

        public int Size
        {
            get
            {
                return _size;
            }
            set
            {
                _size = value;
                RaisePropertyChanged("Size");
            }
        }

        public Geometry Geometry
        {
            get
            {
                return _geometry;
            }
            set
            {
                _geometry = value;
                RaisePropertyChanged("Geometry");
            }
        }

        public RelayCommand StartDisplayChannelCommand { get; private set; }

        public RelayCommand StopDisplayChannelCommand { get; private set; }

        public int TimeZero
        {
            get { return _timeZero; }
            set
            {
                _timeZero = value;
                RaisePropertyChanged("TimeZero");
            }
        }

        int _displayId;

        bool _selected;

        IList<Point> _points;

        string _transmitterColor;

        string _receiverColor;

        int _size;

        Geometry _geometry;

        int _timeZero;

        public ChannelConfigurationViewModel(VirtualChannel virtualChannel)
        {
            VirtualChannel = virtualChannel;
            Points = new List<Point>();
            // Going through the property writes the same value back to the model and raises a
            // notification.
            Selected = virtualChannel.ChannelSelected;
            TransmitterColor = "Gray";
            ReceiverColor = "Gray";
            Size = 5;

            // The marker sits halfway between the two ends, for example XPos 10 and 30 give 20.
            // Dividing by 2f keeps fractional midpoints.
            float midX = (virtualChannel.Transmitter.TransmitterGeometry.XPos +
                virtualChannel.Receiver.ReceiverGeometry.XPos) / 2f;
            float midY = (virtualChannel.Transmitter.TransmitterGeometry.YPos +
                virtualChannel.Receiver.ReceiverGeometry.YPos) / 2f;
            Geometry = new Geometry(midX, midY);


            StartDisplayChannelCommand = new RelayCommand(StartDisplayChannel, () => true);
            StopDisplayChannelCommand = new RelayCommand(StopDisplayChannel, () => true);
        }

        /// <summary>
        /// Returns the indices whose value equals the maximum of a window of up to rangeOfPeaks
        /// items. Ties all count. For [1,3,2,5,4] with range 3 (margin 1), the windows are [1,3,2],
        /// [1,3,2], [3,2,5], [2,5,4] and [5,4], giving peaks [1,3]. An empty list gives no peaks.
        /// </summary>
        public static IList<int> FindPeaks(IList<float> values, int rangeOfPeaks)
        {
            var peaks = new List<int>();
            var windowMargins = rangeOfPeaks / 2;
            for (var index = 0; index < values.Count; index++)
            {
                var value = values[index];

                var window = values.AsEnumerable();
                // Up to index == windowMargins the window starts at 0, so near the start it is not
                // centred on the index. Near the end, Take yields fewer items.
                if (index > windowMargins)
                {
                    window = window.Skip(index - windowMargins);
                }
                window = window.Take(rangeOfPeaks);
                // With rangeOfPeaks of zero or less the window is empty. Any() stops Max() from
                // throwing, so no peaks are reported.
                if (window.Any() && value == window.Max())
                {
                    peaks.Add(index);
                }
            }
            return peaks;
        }

        /// <summary>
        /// After this, Points is null until it is reassigned. Setting it to null notifies bindings
        /// so they drop the list.
        /// </summary>
        public void TearDown()
        {
            if (Points != null)
            {
                Points.Clear();
                Points = null;
            }
        }

        /// <summary>
        /// Only a selected channel gets the red and green colours and the larger size. Otherwise
        /// the defaults are restored.
        /// </summary>
        private void StartDisplayChannel()
        {
            if (Selected)
            {
                TransmitterColor = "Red";
                ReceiverColor = "Green";
                Size = 50;
            }
            else
            {
                TransmitterColor = "Gray";
                ReceiverColor = "Gray";
                Size = 5;
            }
        }

        /// <summary>
        /// Restores the same defaults the constructor sets.
        /// </summary>
        private void StopDisplayChannel()
        {
            TransmitterColor = "Gray";
            ReceiverColor = "Gray";
            Size = 5;
        }
    }
}
