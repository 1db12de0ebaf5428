using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GalsaTro.OBNEVAN.Files.Data.Positioning;
using MIRAController.Messages;
using MIRAController.Models;
using MIRAController.Models.Enums;
using MIRAController.Models.MiraData;
using MIRAController.Models.Positioning;
using MIRAController.Models.Triggers;
using MIRAController.Tests.Files;
using MIRAController.Utils;
using Xunit;

namespace MIRAController.Tests.Core
{
    /// <summary>
    /// Positions given to the traces of a swath once a measurement stops: the GNSS fixes (.mpos)
    /// and trace times (.mtts) written as the processing pipeline writes them, then
    /// UtilityMethods.Interpolate writing the trace positions (.mcor). Fixes come every 250 ms,
    /// 0.5 m apart northwards; Fix(f) is the latitude f fixes on from the first.
    /// </summary>
    public sealed class InterpolationTests : IDisposable
    {
        private static readonly DateTime Start = new DateTime(2024, 5, 6, 14, 30, 15);
        private readonly SwathFolder _folder = new SwathFolder();
        private readonly Swath _swath;

        public InterpolationTests()
        {
            _swath = new Swath(7, new Geometry(0, 0), new Geometry(0, 0), _folder.SettingsPath, _folder.Stem + ".mpos", _folder.Stem + ".mcor", _folder.Stem + ".mtts");
            var fixes = new List<MiraPosition>();
            for (int i = 0; i < 5; i++)
            {
                fixes.Add(new MiraPosition(Fix(i), SwathFolder.Longitude, 30, fixes.LastOrDefault()?.Position ?? DotSpatial.Positioning.Position.Invalid, 0, Start.AddMilliseconds(250 * i), 4));
            }
            UtilityMethods.WritePos(_swath.PosFile.FullName, fixes);
        }

        public void Dispose()
        {
            _folder.Dispose();
        }

        private static double Fix(double f) => SwathFolder.StartLatitude + f * 0.5 / 111412.0;

        private void WriteTraceTimes(params (int Trace, int Milliseconds)[] times)
        {
            File.Delete(_swath.TimeStampFile.FullName);
            UtilityMethods.WriteTimeStamps(null, times.Select(t => new TraceTimeMessage { TraceNumber = t.Trace, TraceTime = Start.AddMilliseconds(t.Milliseconds) }).ToList(), _swath.TimeStampFile.FullName);
        }

        private static void AssertLatitudes(IEnumerable<double> expectedFixes, IList<MiraPosition> positions)
        {
            Assert.Equal(expectedFixes.Select(f => Math.Round(Fix(f), 8)), positions.Select(p => Math.Round(p.Position.Latitude.DecimalDegrees, 8)));
            Assert.All(positions, p => Assert.Equal(SwathFolder.Longitude, p.Position.Longitude.DecimalDegrees, 8));
        }

        [Fact]
        public void TimeLockedTracesArePlacedByTimeAndLaterOnesContinueAlongTheTrack()
        {
            // trace 3 is missing and gets the time halfway between traces 2 and 4; traces 7 and 8
            // come after the last fix
            WriteTraceTimes((1, 50), (2, 150), (4, 350), (5, 850), (6, 950), (7, 1100), (8, 1200));

            UtilityMethods.Interpolate(true, _swath, new TriggerProperty { Source = TriggerProperty.TSource.Timer, Value = 100 }, PositioningTypes.RtkGps, 0.5);

            var positions = UtilityMethods.ReadGpsPositions(_swath.CorFile.FullName);
            Assert.Equal(Enumerable.Range(1, 8), positions.Select(p => p.TraceNumber));
            AssertLatitudes(new[] { 0.2, 0.6, 1.0, 1.4, 3.4, 3.8, 4.2, 4.6 }, positions);
            Assert.Equal(Enumerable.Range(1, 8).Select(t => (uint?)t), new BelvarexPositionFileAccessor().ReadFile(_folder.Stem + ".txt").Cast<BelvarexPosition>().Select(p => p.TraceNumber));
        }

        [Fact]
        public void TimeLockedTraceTimesUnderTenMillisecondsApartAreShiftedOnce()
        {
            // The first two traces are 5 ms apart, so every trace time moves back by the 50 ms
            // from trace 2 to the next fix over a hundredth of the 250 ms fix interval: 20 ms.
            WriteTraceTimes((1, 445), (2, 450), (3, 895));

            UtilityMethods.Interpolate(true, _swath, new TriggerProperty { Source = TriggerProperty.TSource.Timer, Value = 5 }, PositioningTypes.RtkGps, 0.5);

            AssertLatitudes(new[] { 1.7, 1.72, 3.5 }, UtilityMethods.ReadGpsPositions(_swath.CorFile.FullName));
        }

        [Fact]
        public void ASingleTimeLockedTraceIsPlacedByTime()
        {
            WriteTraceTimes((1, 350));

            UtilityMethods.Interpolate(true, _swath, new TriggerProperty { Source = TriggerProperty.TSource.Timer, Value = 100 }, PositioningTypes.RtkGps, 0.5);

            AssertLatitudes(new[] { 1.4 }, UtilityMethods.ReadGpsPositions(_swath.CorFile.FullName));
        }

        [Fact]
        public void WheelTracesAreSpreadEvenlyOverTheTrackWithoutTimeLock()
        {
            WriteTraceTimes(Enumerable.Range(1, 9).Select(t => (t, 100 * t)).ToArray());

            UtilityMethods.Interpolate(false, _swath, new TriggerProperty { Source = TriggerProperty.TSource.Wheel, Value = 5 }, PositioningTypes.RtkGps, 0.4);

            var positions = UtilityMethods.ReadGpsPositions(_swath.CorFile.FullName);
            Assert.Equal(Enumerable.Range(1, 9), positions.Select(p => p.TraceNumber));
            AssertLatitudes(Enumerable.Range(0, 9).Select(t => t * 0.5), positions);
        }
    }
}
