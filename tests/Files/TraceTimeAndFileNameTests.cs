/*
 * Round-trips trace times through MiraHdrTraceTimeAccessor in a temporary .mtts file, which is
 * deleted in a finally block. It also checks that FileNameHelper takes swath and profile numbers
 * from file names and picks the .rd extension from the sample type.
 */
using System;
using System.IO;
using GalsaTro.OBNEVAN.Files.Data.Trace;
using GalsaTro.OBNEVAN.Files.Utils;
using Xunit;

namespace MIRAController.Tests.Files
{
    public class TraceTimeAndFileNameTests
    {
        [Fact]
        public void TraceTimesReadBackAsWritten()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mtts");
            var time = new DateTime(2024, 5, 6, 16, 45, 30, 125);
            var accessor = new MiraHdrTraceTimeAccessor();
            try
            {
                // The second entry puts trace 2 at 50 ms later with 437.5 microseconds; both the
                // fractional value and the milliseconds must survive the file.
                accessor.WriteTraceTimes(path, new[] { new MiraHdrTraceTime(1, time, 0), new MiraHdrTraceTime(2, time.AddMilliseconds(50), 437.5) }, false);

                var read = accessor.ReadTraceTimes(path);

                Assert.Equal(2, read.Count);
                Assert.Equal(2u, read[1].TraceNumber);
                Assert.Equal(time.AddMilliseconds(50), read[1].TimeStamp);
                Assert.Equal(437.5, read[1].MicroSeconds);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void NumbersAreTakenFromNamesWithUnderscores()
        {
            Assert.Equal(7u, FileNameHelper.GetSwathNumber("Field_A_007.yml"));
            // Only the file name counts: the underscore in the folder old_data leaves the profile
            // number at 2, from _002.
            Assert.Equal(2u, FileNameHelper.GetProfileNumber(Path.Combine("old_data", "Field_A_007_002.rad")));
            Assert.Equal(".rd3", FileNameHelper.GetRdExtension<short>());
            // Int16 samples map to .rd3 and Int32 samples to .rd7, the same pairing Profile<short>
            // and Profile<int> use above.
            Assert.Equal(".rd7", FileNameHelper.GetRdExtension<int>());
        }
    }
}
