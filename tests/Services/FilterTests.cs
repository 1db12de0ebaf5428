using MIRAController.Services.VisionProcessing;
using Xunit;

namespace MIRAController.Tests.Services
{
    /// <summary>
    /// The moving average across traces that background removal subtracts from each sample.
    /// </summary>
    public class FilterTests
    {
        private static double[] MovingAverage(double[] vec, int winLen)
        {
            var result = new double[vec.Length];
            BackgroundRemoval.MovingAverage(vec, result, winLen);
            return result;
        }

        [Fact]
        public void AnEvenWindowSlidesAlongARampWithoutDrifting()
        {
            // windows of four: traces 0..3 average 1.5, 1..4 average 2.5, and so on; the edges
            // repeat the nearest average
            Assert.Equal(new[] { 1.5, 1.5, 1.5, 2.5, 3.5, 4.5, 5.5, 6.5, 7.5, 7.5 }, MovingAverage(new double[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 }, 4));
        }

        [Fact]
        public void AWindowAsLongAsTheTracesOrOneShorterFillsTheEdgesFromComputedAverages()
        {
            Assert.Equal(new[] { 2.0, 2.0, 2.0 }, MovingAverage(new double[] { 1, 2, 3 }, 3));
            Assert.Equal(new[] { 1.0, 1.0, 2.0, 2.0 }, MovingAverage(new double[] { 0, 1, 2, 3 }, 3));
        }
    }
}
