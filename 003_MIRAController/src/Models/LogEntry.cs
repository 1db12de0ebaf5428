/*
 * A log line with its timestamp, sequence index and message text.
 */
using System;

namespace MIRAController.Models
{
    public class LogEntry
    {
        public DateTime DateTime { get; set; }
        public int Index { get; set; }
        public string Message { get; set; }
    }
}
