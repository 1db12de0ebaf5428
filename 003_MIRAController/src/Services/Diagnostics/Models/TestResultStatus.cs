/*
 * Outcome of a diagnostic test: succeeded, failed, or canceled.
 */
namespace MIRAController.Services.Diagnostics.Models
{
    public enum TestResultStatus
    {
        Success,
        Failed,
        Canceled
    }
}
