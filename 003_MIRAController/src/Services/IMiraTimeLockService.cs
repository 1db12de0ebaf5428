/*
 * Reports whether the MIRA system holds a time lock, and checks that state again asynchronously.
 */
using System.Threading.Tasks;

namespace MIRAController.Services
{
    public interface IMiraTimeLockService
    {
        bool HasTimeLock();
        Task CheckHavingTimeLockAsync();
    }
}
