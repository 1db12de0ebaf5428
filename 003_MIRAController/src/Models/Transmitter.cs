/*
 * Models one transmitter with a fixed id and a settable geometry. Unlike a receiver, it needs no
 * unit assignment and starts out Initialized.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using MIRAController.Annotations;
using MIRAController.Models.Enums;
using MIRAController.Models.Settings;

namespace MIRAController.Models
{
    public class Transmitter : ITranceiver
    {
        public int Id { get; }
        public TransmitterGeometry TransmitterGeometry { get; set; }
        public ReceiverStatus Status { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        public Transmitter(int id, TransmitterGeometry transmitterGeometry)
        {
            Id = id;
            TransmitterGeometry = transmitterGeometry;
            // Status is set without any check of transmitterGeometry, so it reads Initialized from
            // construction onward.
            Status = ReceiverStatus.Initialized;
        }

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
