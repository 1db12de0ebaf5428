/*
 * Trigger sources with explicit codes 1, 2 and 3.
 */
namespace MIRAController.Models.Triggers
{
    public enum TriggerSource
    {
        Remote = 0x01,
        Time = 0x02,
        Distance = 0x03
    }
}
