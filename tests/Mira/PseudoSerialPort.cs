using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MIRAController.Tests.Mira
{
    /// <summary>
    /// A serial line for SerialPort on this machine: a pseudo-terminal whose device (/dev/pts/N) the
    /// program opens as its COM port while the test writes NMEA sentences into the other end.
    /// Mono's SerialPort.Open sets the DTR and RTS modem lines, which a pseudo-terminal lacks, so
    /// the runtime's set_signal of MonoPosixHelper is mapped (dllmap) onto a function that reports
    /// success; everything else of the serial port is Mono's own.
    /// </summary>
    internal sealed class PseudoSerialPort : IDisposable
    {
        private const int O_RDWR = 2;
        private const int O_NOCTTY = 0x100;
        private static bool _modemLinesMapped;

        private readonly int _master;
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private Task _sending = Task.CompletedTask;

        public PseudoSerialPort()
        {
            MapModemLines();
            _master = posix_openpt(O_RDWR | O_NOCTTY);
            if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
            {
                throw new InvalidOperationException("No pseudo-terminal");
            }

            var name = new StringBuilder(128);
            ptsname_r(_master, name, name.Capacity);
            PortName = name.ToString();
        }

        public string PortName { get; }

        /// <summary>Sends the sentences (CR LF after each) over and over, every interval.</summary>
        public void Send(string[] sentences, int intervalMilliseconds = 100)
        {
            _sending = Task.Run(async () =>
            {
                for (var i = 0; !_stop.IsCancellationRequested; i++)
                {
                    var bytes = Encoding.ASCII.GetBytes(sentences[i % sentences.Length] + "\r\n");
                    write(_master, bytes, (IntPtr)bytes.Length);
                    await Task.Delay(intervalMilliseconds);
                }
            });
        }

        public void Dispose()
        {
            _stop.Cancel();
            _sending.Wait();
            close(_master);
        }

        private static void MapModemLines()
        {
            if (_modemLinesMapped)
            {
                return;
            }

            // The library entry comes first, so every other function still comes from it; abs (found
            // through its libc dependency) returns the descriptor, which SerialPort takes as success.
            mono_dllmap_insert(IntPtr.Zero, "MonoPosixHelper", "set_signal", "libMonoPosixHelper.so", "abs");
            mono_dllmap_insert(IntPtr.Zero, "MonoPosixHelper", null, "libMonoPosixHelper.so", null);
            _modemLinesMapped = true;
        }

        [DllImport("__Internal")]
        private static extern void mono_dllmap_insert(IntPtr assembly, string dll, string func, string tdll, string tfunc);

        [DllImport("libc", SetLastError = true)]
        private static extern int posix_openpt(int flags);

        [DllImport("libc")]
        private static extern int grantpt(int fd);

        [DllImport("libc")]
        private static extern int unlockpt(int fd);

        [DllImport("libc")]
        private static extern int ptsname_r(int fd, StringBuilder buffer, int length);

        [DllImport("libc")]
        private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);

        [DllImport("libc")]
        private static extern int close(int fd);
    }
}
