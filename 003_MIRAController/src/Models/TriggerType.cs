/*
 * Plain models for selectable trigger types, a timer trigger that adds a time window, and named
 * selectable filters.
 */
namespace MIRAController.Models
{
    public class TriggerType
    {
        public string Name { get; set; }
        public bool Selected { get; set; }
        public int TypeIdentifier { get; set; }
    }
    public class TimerTrigger : TriggerType
    {
        public int TimeWindow { get; set; }
    }
    public class RdFilter
    {
        public string Name { get; set; }
        public bool Selected { get; set; }
    }
}
