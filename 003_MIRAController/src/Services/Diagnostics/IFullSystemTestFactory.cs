/*
 * Builds a FullSystemTest that is bound to a cancellation token at creation.
 */
using System.Threading;

namespace MIRAController.Services.Diagnostics
{
    public interface IFullSystemTestFactory
    {
        FullSystemTest CreateFullSystemTest(CancellationToken cancelationToken);
    }
}
