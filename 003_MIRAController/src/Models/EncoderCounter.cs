/*
 * Holds one tick count per encoder, in an array sized by Constants.NR_OF_POSSIBLE_ENCODERS, which
 * gives two entries.
 */
using MIRAController.Services;
namespace MIRAController.Models
{
    public class EncoderCounter
    {
        protected readonly IEventAggregator _eventAggregator;

        public int[] encoderTicks = new int[Constants.NR_OF_POSSIBLE_ENCODERS];
        public EncoderCounter()
        {
        }
    }
}
