/*
 * Checks a channel trace handler against a swath whose settings file, saved into a fresh temporary
 * folder, selects two channels of three samples per trace. Traces are written, read back and
 * compared by their sample values. A gap in trace numbers must come back filled with zero traces.
 * Dispose deletes the folder and everything in it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MIRAController.Models;
using MIRAController.Models.MiraData;
using MIRAController.Models.Settings;
using MIRAController.Services;
using MIRAController.Utils;
using Xunit;

namespace MIRAController.Tests.Services
{
    public class ChannelTraceHandlerTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own GUID-named folder and no
        /// files are shared.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly Swath _swath;

        public ChannelTraceHandlerTests()
        {
            Directory.CreateDirectory(_folder);
            var yml = Path.Combine(_folder, "Field_002.yml");
            // Samples = 3 makes every trace three Int32 values, twelve bytes, which the file size
            // check below relies on.
            ProjectSettings.SaveSettings(yml, new ProjectSettings { Samples = 3, SelectedChannels = new List<string> { "T1:R1", "T1:R2" } });
            _swath = new Swath(2, new Geometry(0, 0), new Geometry(1, 0), yml, null, null, null);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        private static Trace MakeTrace(int channel, int number)
        {
            // Trace n carries n, -n and 10n, so a trace read back shows which one it is; trace 3
            // gives 3, -3, 30.
            return new Trace(channel, number, RdArrayConverter.GetByteArrayFromInt32Array(new[] { number, -number, number * 10 }));
        }

        [Fact]
        public void WrittenTracesReachTheChannelFileAndReadBack()
        {
            var handler = new ChannelTraceHandler();
            handler.Open(_swath, true);
            handler.Write(MakeTrace(2, 1));
            handler.Write(MakeTrace(2, 2));
            var written = handler.Write(MakeTrace(2, 3));

            // With no gap before it, the third write returns just the trace it was given.
            Assert.Equal(new[] { 3 }, written.Select(t => t.TraceNumber));
            var read = handler.GetData(2, 2, 10);
            Assert.Equal(new[] { 1, 2, 3 }, read.Select(t => t.TraceNumber));
            Assert.Equal(new[] { 3, -3, 30 }, RdArrayConverter.GetInt32ArrayFromByteArray(read[2].Samples));
            Assert.Equal(2, handler.GetData(2, 2, 2).First().TraceNumber);
            // Nothing was written to channel 1 in this test, so reading it gives no traces.
            Assert.Empty(handler.GetData(1, 2, 10));
            handler.CloseFiles();

            // Three traces of three 4-byte samples: 3 * 3 * 4 = 36 bytes in channel 2's raw data
            // file, checked after CloseFiles.
            Assert.Equal(3 * 3 * 4, new FileInfo(_swath.rdFiles[2].RawDataFile.FullName).Length);
        }

        [Fact]
        public void AGapInTraceNumbersIsFilledWithZeroTraces()
        {
            var handler = new ChannelTraceHandler();
            handler.Open(_swath, true);
            handler.Write(MakeTrace(1, 1));
            var written = handler.Write(MakeTrace(1, 4));

            // Writing trace 4 right after trace 1 returns the all-zero traces 2 and 3 ahead of
            // trace 4.
            Assert.Equal(new[] { 2, 3, 4 }, written.Select(t => t.TraceNumber));
            Assert.All(written.Take(2), t => Assert.All(t.Samples, b => Assert.Equal(0, b)));
            var read = handler.GetTraces(1, 0, 4);
            // The fourth trace read back carries trace 4's samples, so the fill traces came before
            // it.
            Assert.Equal(new[] { 4, -4, 40 }, RdArrayConverter.GetInt32ArrayFromByteArray(read[3].Samples));
            handler.CloseFiles();
        }
    }
}
