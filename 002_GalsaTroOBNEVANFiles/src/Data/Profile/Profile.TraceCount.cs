using System.IO;
using System.Runtime.InteropServices;
using GalsaTro.OBNEVAN.Files.Utils;

namespace GalsaTro.OBNEVAN.Files.Data.Profile
{
    public partial class Profile<T>
    {
        /// <summary>
        /// Number of traces: those held in memory once read or added, else the whole traces in
        /// the raw data file.
        /// </summary>
        public uint GetTraceCount()
        {
            var traces = _traces;
            if (traces != null) return (uint)traces.Count;

            string fileName = _radFile.FilePath.Replace(".rad", FileNameHelper.GetRdExtension<T>());
            long bytesPerTrace = (long)_radFile.Samples * Marshal.SizeOf<T>();
            return (uint)(new FileInfo(fileName).Length / bytesPerTrace);
        }
    }
}
