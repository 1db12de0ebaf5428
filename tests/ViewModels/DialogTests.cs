using System.Threading.Tasks;
using MahApps.Metro.Controls.Dialogs;
using MIRAController.Models.MiraData;
using MIRAController.ViewModels.Dialogs;
using Xunit;

namespace MIRAController.Tests.ViewModels
{
    /// <summary>
    /// Dialog view models: whoever waits on Task reads what the dialog's command left, even when
    /// its continuation runs at once as the Task completes.
    /// </summary>
    public class DialogTests
    {
        [Fact]
        public void ConfirmedManualCalibrationIsSeenByTheWaitingCaller()
        {
            var trace1 = new Trace { FloatSamples = new float[] { 1, 2, 3, 4 } };
            var trace2 = new Trace { FloatSamples = new float[] { 5, 6, 7, 8 } };
            var dialog = new ManualCalibrationDialogViewModel(trace1, trace2, 0) { Change1 = 2, Change2 = -1 };
            (MessageDialogResult, int, int) seen = default;
            dialog.Task.ContinueWith(_ => seen = (dialog.MessageDialogResult, trace1.ChangedTrace, trace2.ChangedTrace),
                TaskContinuationOptions.ExecuteSynchronously);

            dialog.DialogCommand.Execute(MessageDialogResult.Affirmative);

            Assert.Equal((MessageDialogResult.Affirmative, 2, -1), seen);
        }
    }
}
