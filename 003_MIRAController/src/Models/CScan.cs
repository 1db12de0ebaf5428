/*
 * Carries one trace record: its id, time, trigger position, swath id and position, with the
 * samples held as ints, floats or trace objects.
 */
using GalsaTro.OBNEVAN.Files;
using MIRAController.Models.Positioning;

namespace MIRAController.Models
{
    public class CScan
    {
        public int TraceId { get; set; }
        public int TraceTime { get; set; }
        public long TriggPosition { get; set; }
        public int[] CScanData { get; set; }
        public float[] CScanDataFloat { get; set; }
        public MiraData.Trace[] CScanDataTraces { get; set; }
        public MiraPosition MiraPosition { get; set; }
        public int SwathId { get; set; }
    }
}
