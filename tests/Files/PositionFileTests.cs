/*
 * Checks PositionAccessor on the .mcor, .cor and .txt formats. A theory writes two positions under
 * each extension and reads them back. A handwritten .cor file checks how hours and hundredths of a
 * second are parsed, and TryReadFile is tried with a full path. Each test instance makes its own
 * temporary folder in the constructor, and Dispose deletes it recursively.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GalsaTro.OBNEVAN.Files.Data.Positioning;
using Xunit;

namespace MIRAController.Tests.Files
{
    /// <summary>
    /// Position files through PositionAccessor, which picks the format by extension.
    /// </summary>
    public class PositionFileTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "positions-" + Guid.NewGuid().ToString("N"));

        public PositionFileTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Theory]
        [InlineData(".mcor")]
        [InlineData(".cor")]
        [InlineData(".txt")]
        public void PositionsReadBackAsWritten(string extension)
        {
            // Only the extension differs between the theory's cases, and PositionAccessor chooses
            // both the writer and the reader from it.
            var path = Path.Combine(folder, "Field_003" + extension);
            var time = new DateTime(2024, 5, 6, 14, 30, 15, 250, DateTimeKind.Utc);
            var accessor = new PositionAccessor();

            // Twelve-decimal coordinates in both hemispheres, a negative altitude and a 61-second
            // gap that crosses a minute test sign, precision and time handling in every format.
            accessor.WriteFile(path, new List<IPosition>
            {
                new Position(59.329312345678, 18.068612345678, 12.5, time, 1),
                new Position(-33.868820123456, -151.209290123456, -3.25, time.AddSeconds(61), 2)
            });
            var read = accessor.ReadFile(path);

            Assert.Equal(2, read.Count);
            Assert.Equal(new uint?[] { 1, 2 }, read.Select(p => p.TraceNumber));
            // Nine decimal places of a degree is about 0.1 mm of latitude, so each format must
            // keep well beyond millimetre precision.
            Assert.Equal(-33.868820123456, read[1].Latitude, 9);
            Assert.Equal(-151.209290123456, read[1].Longitude, 9);
            Assert.Equal(-3.25, read[1].Altitude, 6);
            Assert.Equal(time.AddSeconds(61), read[1].TimeStamp);
        }

        [Fact]
        public void CorTimesAtNoonAndInTheAfternoonKeepTheirHour()
        {
            var path = Path.Combine(folder, "profile.cor");
            // The lines are tab-separated: trace, date, a four-part time, latitude with
            // hemisphere, longitude with hemisphere, and a last value. The second line uses
            // slashes and an unpadded month and day.
            File.WriteAllLines(path, new[]
            {
                "1\t2024-05-06\t12:30:00:00\t59.1\tN\t15.2\tE\t30.5",
                "2\t2024/5/6\t13:05:10:50\t59.2\tN\t15.3\tE\t31.5"
            });

            var read = new PositionAccessor().ReadFile(path);

            // Hour 12 must stay 12 and hour 13 must stay 13. The last time field, 50, becomes 500
            // ms, so it counts hundredths of a second.
            Assert.Equal(new DateTime(2024, 5, 6, 12, 30, 0), read[0].TimeStamp);
            Assert.Equal(new DateTime(2024, 5, 6, 13, 5, 10, 500), read[1].TimeStamp);
        }

        [Fact]
        public void TryReadFileTakesTheFormatFromAFullName()
        {
            var path = Path.Combine(folder, "Field_003.cor");
            var accessor = new PositionAccessor();
            accessor.WriteFile(path, new List<IPosition> { new Position(59.1, 15.2, 30.5, new DateTime(2024, 5, 6, 14, 0, 0), 1) });

            // With true as the last argument, the full path and its .cor extension are enough for
            // the format to be found.
            Assert.True(accessor.TryReadFile(path, out IList<IPosition> read, true));
            Assert.Equal(59.1, Assert.Single(read).Latitude, 6);
        }
    }
}
