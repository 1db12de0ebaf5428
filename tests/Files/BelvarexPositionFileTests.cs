/*
 * Round-trips positions through BelvarexPositionFileAccessor. Each test writes a list to a
 * uniquely named temporary file and reads it back through the same accessor. It then compares the
 * values and deletes the file in a finally block, so a failed assertion leaves nothing behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GalsaTro.OBNEVAN.Files.Data.Positioning;
using Xunit;

namespace MIRAController.Tests.Files
{
    public class BelvarexPositionFileTests
    {
        [Fact]
        public void WrittenPositionsReadBackWithTheirValues()
        {
            // A fresh Guid in the name keeps this test from sharing a path with any other test or
            // run.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            // The 250 ms part is in the value, so the exact TimeStamp comparison below fails if
            // the file drops milliseconds.
            var time = new DateTime(2024, 5, 6, 14, 30, 15, 250, DateTimeKind.Utc);
            var accessor = new BelvarexPositionFileAccessor();
            try
            {
                accessor.WriteFile(path, new List<IPosition>
                {
                    new BelvarexPosition(59.3293, 18.0686, 12.5, time, 1, 1.25, 90.5, 0.5),
                    new BelvarexPosition(59.3294, 18.0687, 12.75, time.AddSeconds(1), 2, 1.5, 91, 0.25)
                });

                var read = accessor.ReadFile(path);

                Assert.Equal(2, read.Count);
                // IsType checks that the reader returns the Belvarex-specific type rather than a
                // plain position; only then are TraceNumber, Heading and HeadingRate reachable for
                // the checks.
                var second = Assert.IsType<BelvarexPosition>(read[1]);
                Assert.Equal(2u, second.TraceNumber);
                // Six decimal places of latitude is about 0.1 m; the sixth constructor argument is
                // written but never checked.
                Assert.Equal(59.3294, second.Latitude, 6);
                Assert.Equal(18.0687, second.Longitude, 6);
                Assert.Equal(12.75, second.Altitude, 6);
                Assert.Equal(time.AddSeconds(1), second.TimeStamp);
                Assert.Equal(91, second.Heading, 6);
                Assert.Equal(0.25, second.HeadingRate, 6);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void PositionsWithoutTraceNumberReadBack()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            var accessor = new BelvarexPositionFileAccessor();
            try
            {
                // A plain Position with no trace number or heading values is accepted by the
                // writer, since WriteFile takes any IPosition.
                accessor.WriteFile(path, new List<IPosition> { new Position(59.3293, 18.0686, 12.5, new DateTime(2024, 5, 6, 14, 30, 15, DateTimeKind.Utc)) });

                Assert.Equal(59.3293, Assert.Single(accessor.ReadFile(path)).Latitude, 6);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
