/*
 * Defines one diagnostic test that runs asynchronously, can be cancelled through a token, and
 * reports its result under an Id.
 */
using MIRAController.Services.Diagnostics.Models;
using System.Threading;
using System.Threading.Tasks;

namespace MIRAController.Services.Diagnostics
{
    public interface ISystemDiagnosticsTest
    {
        Task<SystemDiagnosticsTestResult> Run(CancellationToken cancelationToken);

        string Id { get; }
    }
}
