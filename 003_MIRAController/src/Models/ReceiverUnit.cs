/*
 * Holds one receiver's id, its address as an unsigned integer, channel count, trace settings typed
 * from MiraComLib and a native handle.
 */
namespace MIRAController.Models
{
    using static MIRAController.Services.MiraComLib;
    using System;
    public class ReceiverUnit
    {
        public int Id { get; set; }

        public uint IpAddress { get; set; }

        public byte NumberOfChannels { get; set; }

        public CTraceProperty ReceiverSettings { get; set; }

        public IntPtr ReceiverHandle { get; set; }
    }
}
