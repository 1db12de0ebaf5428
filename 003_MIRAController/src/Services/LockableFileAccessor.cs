using System;
using System.Collections.Generic;
using System.IO;
using MIRAController.Models.MiraData;

namespace MIRAController.Services
{
    /// <summary>
    /// Reads and writes one channel's .rd7 file: headerless traces of samplesPerTrace Int32
    /// samples. Trace number n (1-based) is stored at trace index n - 1. The caller locks the
    /// object around each call.
    /// </summary>
    public class LockableFileAccessor
    {
        private const int BytesPerSample = 4;

        private readonly Stream _stream;
        private readonly int _samplesPerTrace;
        private readonly int _channel;
        private readonly int _traceSize;

        public LockableFileAccessor(Stream stream, int samplesPerTrace, int channel)
        {
            _stream = stream;
            _samplesPerTrace = samplesPerTrace;
            _channel = channel;
            _traceSize = samplesPerTrace * BytesPerSample;
            LastTrace = (int)(stream.Length / _traceSize);
        }

        /// <summary>
        /// Number of traces in the file.
        /// </summary>
        public int LastTrace { get; private set; }

        /// <summary>
        /// Writes the trace at its position. A gap before it is filled with zero traces, which are
        /// returned before the trace itself.
        /// </summary>
        public Trace[] ProcessTrace(Trace t)
        {
            var index = t.TraceNumber - 1;
            if (index < 0)
            {
                return new Trace[0];
            }

            var result = new List<Trace>();
            while (LastTrace < index)
            {
                var zeroTrace = new Trace(_channel, LastTrace + 1, new byte[_traceSize]);
                WriteAt(LastTrace, zeroTrace.Samples);
                LastTrace++;
                result.Add(zeroTrace);
            }

            WriteAt(index, t.Samples);
            LastTrace = Math.Max(LastTrace, index + 1);
            result.Add(t);
            return result.ToArray();
        }

        /// <summary>
        /// Pads the file with zero traces up to count traces.
        /// </summary>
        public void Trim(int count)
        {
            while (LastTrace < count)
            {
                WriteAt(LastTrace, new byte[_traceSize]);
                LastTrace++;
            }
            _stream.Flush();
        }

        /// <summary>
        /// Reads up to count traces from trace index start; fewer where the file ends.
        /// </summary>
        public Trace[] GetTraces(int start, int count)
        {
            _stream.Flush();
            var end = Math.Min(LastTrace, start + count);
            var traces = new List<Trace>();
            for (var i = Math.Max(start, 0); i < end; i++)
            {
                var samples = new byte[_traceSize];
                _stream.Seek((long)i * _traceSize, SeekOrigin.Begin);
                var read = 0;
                while (read < _traceSize)
                {
                    var n = _stream.Read(samples, read, _traceSize - read);
                    if (n == 0)
                        break;
                    read += n;
                }
                traces.Add(new Trace(_channel, i + 1, samples));
            }
            return traces.ToArray();
        }

        public void Close()
        {
            _stream.Flush();
            _stream.Close();
        }

        private void WriteAt(int index, byte[] samples)
        {
            _stream.Seek((long)index * _traceSize, SeekOrigin.Begin);
            _stream.Write(samples, 0, Math.Min(samples.Length, _traceSize));
            if (samples.Length < _traceSize)
            {
                _stream.Write(new byte[_traceSize - samples.Length], 0, _traceSize - samples.Length);
            }
        }
    }
}
