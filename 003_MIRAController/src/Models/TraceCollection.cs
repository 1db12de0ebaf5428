/*
 * Result of a trace collection: a status, the traces, a length and the configured channel count,
 * and it can be enumerated directly as traces. The setters are internal, so only code in the same
 * assembly fills it.
 */
using System.Collections;
using System.Collections.Generic;

namespace MIRAController.Models
{
    public class TraceCollection : IEnumerable<MiraData.Trace>
    {
        public enum ResultStatus
        {
            NoResult,
            Success,
            LessReceiversThanConfigured,
            NoChannelsConfigured
        }

        public ResultStatus Status { get; internal set; }

        /// <summary>
        /// Starts as an empty array, so enumerating a fresh result yields nothing instead of
        /// failing on null.
        /// </summary>
        public IEnumerable<MiraData.Trace> Traces { get; internal set; } = new MiraData.Trace[0];

        /// <summary>
        /// Set on its own and not computed from Traces.
        /// </summary>
        public int Length { get; internal set; }

        public int ConfiguredChannels { get; internal set; }

        public IEnumerator<MiraData.Trace> GetEnumerator()
        {
            return Traces.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return Traces.GetEnumerator();
        }
    }
}
