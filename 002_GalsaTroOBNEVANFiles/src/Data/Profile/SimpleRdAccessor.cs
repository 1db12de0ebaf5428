/*
 * Reads a flat binary file of traces stored back to back with no header, each holding a fixed
 * number of samples of type T. The trace count is computed once at construction from the file
 * length. ReadTraces copies each trace's raw bytes straight into a T array.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using GalsaTro.OBNEVAN.Files.Data.Trace;
using GalsaTro.OBNEVAN.Files.RAD;

namespace GalsaTro.OBNEVAN.Files.Data.Profile
{
    public class SimpleRdAccessor<T> : IRdAccessor<T>
    {
        private string _rdFilePath;
        private uint _samples;
        /// <summary>
        /// Marshal.SizeOf gives T's byte width, e.g. 2 for short, so 512 samples take 1024 bytes
        /// per trace.
        /// </summary>
        private readonly uint _bytesPerSample = (uint)Marshal.SizeOf<T>();

        public int LastTrace { get; }

        public SimpleRdAccessor(IRADFile radFile, string rdFilePath) : this(rdFilePath, (uint)radFile.Samples)
        {
        }

        public SimpleRdAccessor(string rdFilePath, uint samples)
        {
            _rdFilePath = rdFilePath;
            this._samples = samples;
            LastTrace = GetTraceCount();
        }

        private int GetTraceCount()
        {
            using (BinaryReader reader = new BinaryReader(File.Open(_rdFilePath, FileMode.Open, FileAccess.Read, FileShare.Read)))
            {
                // Integer division drops a trailing partial trace: 10000 bytes at 1024 per trace
                // gives 9. A sample count of 0 makes the divisor zero and throws
                // DivideByZeroException.
                return (int)(reader.BaseStream.Length / (_samples * _bytesPerSample));
            }
        }

        public IList<ITrace<T>> ReadTraces()
        {
            IList<ITrace<T>> traces = new List<ITrace<T>>();
            using (BinaryReader reader = new BinaryReader(File.Open(_rdFilePath, FileMode.Open, FileAccess.Read, FileShare.Read)))
            {
                int i = 1;
                while (reader.BaseStream.Position != reader.BaseStream.Length)
                {
                    // At the end of the file ReadBytes may return less than a full trace. Only
                    // those bytes are copied, the rest of the array keeps default values, and the
                    // loop then ends.
                    byte[] buffer = reader.ReadBytes((int)(_bytesPerSample * _samples));
                    var traceSamples = new T[(int) _samples];
                    // Pinning stops the array from moving while Marshal.Copy writes raw bytes into
                    // its memory.
                    var handle = GCHandle.Alloc(traceSamples, GCHandleType.Pinned);
                    Marshal.Copy(buffer, 0, handle.AddrOfPinnedObject(), buffer.Length);
                    handle.Free();
                    // Trace numbers start at 1 and follow file order.
                    traces.Add(new Trace<T>((uint)i++, traceSamples)); 
                }
            }
            return traces;
        }
    }
}
