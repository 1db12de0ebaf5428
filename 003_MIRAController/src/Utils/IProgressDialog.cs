/*
 * Shows a progress dialog and returns a task that callers can await.
 */
using System.Threading.Tasks;

namespace MIRAController.Utils
{
    public interface IProgressDialog
    {
        Task Show();
    }
}
