/*
 * A log entry that also holds a list of nested entries.
 */
using System.Collections.Generic;

namespace MIRAController.Models
{
    public class CollapsibleLogEntry : LogEntry
    {
        public List<LogEntry> Contents { get; set; }

    }
}
