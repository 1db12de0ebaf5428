using System;
using System.Threading;
using System.Threading.Tasks;

namespace MIRAController.ViewModels.Utils
{
    /// <summary>
    /// Calls an action again and again, waiting the interval between calls, from Run until Stop.
    /// The loop continues on the context that called Run, so a worker started on the UI thread
    /// calls its action there. An async void action returns at its first await, so the loop does
    /// not wait for the rest of it.
    /// </summary>
    public class Worker
    {
        private readonly Action _work;
        private readonly int _intervalMs;
        private CancellationTokenSource _cancellation;
        private Task _loop = Task.CompletedTask;

        public Worker(Action work, int intervalMs)
        {
            _work = work;
            _intervalMs = intervalMs;
        }

        /// <summary>
        /// Starts the loop. A worker that is already running keeps its one loop.
        /// </summary>
        public void Run()
        {
            if (_cancellation != null)
            {
                return;
            }

            _cancellation = new CancellationTokenSource();
            _loop = LoopAsync(_cancellation.Token);
        }

        /// <summary>
        /// Ends the loop; the returned task completes once the loop has left. The action may call
        /// and await this itself, since the loop ends as soon as the action returns.
        /// </summary>
        public Task Stop()
        {
            if (_cancellation != null)
            {
                _cancellation.Cancel();
                _cancellation = null;
            }

            return _loop;
        }

        private async Task LoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                _work();
                try
                {
                    await Task.Delay(_intervalMs, token);
                }
                catch (TaskCanceledException)
                {
                    return;
                }
            }
        }
    }
}
