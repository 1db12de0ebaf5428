/*
 * Models one receiver with a fixed id, an index and a geometry, and derives its status from the
 * receiver unit assigned to it. Construction leaves it Uninitialized until RxUnit is set.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using MIRAController.Annotations;
using MIRAController.Models.Enums;
using MIRAController.Models.Settings;

namespace MIRAController.Models
{
    public class Receiver : ITranceiver
    {
        private ReceiverUnit _rxUnit;
        public int Id { get; }
        public byte Index { get; set; }
        public ReceiverStatus Status { get; set; }
        public ReceiverGeometry ReceiverGeometry { get; set; }
        public ReceiverUnit RxUnit
        {
            get => _rxUnit;
            set
            {
                _rxUnit = value;
                
                // A unit reporting 0 or 1 channels counts as faulty, just like a missing one. For
                // example, NumberOfChannels 1 gives Faulty and 2 gives Initialized.
                if (_rxUnit == null || _rxUnit.NumberOfChannels < 2)
                {
                    Status = ReceiverStatus.Faulty;
                }
                else
                {
                    Status = ReceiverStatus.Initialized;
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public Receiver(int id, ReceiverGeometry receiverGeometry, byte index)
        {
            Id = id;
            ReceiverGeometry = receiverGeometry;
            Index = index;
            // Status stays Uninitialized until the RxUnit setter runs, because the constructor
            // does not take a unit.
            Status = ReceiverStatus.Uninitialized;
        }

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
