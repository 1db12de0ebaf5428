/*
 * Data collection poll results, where 3 is the bitwise union of 1 and 2.
 */
namespace MIRAController.ViewModels.Utils
{
    public enum DataPoll : uint
    {
        NoDataAvailable = 0,

        DatacollectPollTracedata = 1,
        DatacollectPollAdddata = 2,
        DatacollectPollTracedataAdddata = 3,
    }
}
