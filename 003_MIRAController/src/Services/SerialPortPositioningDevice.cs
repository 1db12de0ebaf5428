using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DotSpatial.Positioning;
using DotSpatial.Projections;
using MIRAController.Models;
using MIRAController.Models.Enums;
using MIRAController.Models.Positioning;
using NLog;
using NmeaParser.Messages;

namespace MIRAController.Services
{
    /// <summary>
    /// A GNSS receiver or total station on a serial port that sends NMEA 0183 sentences. Each GGA
    /// sentence becomes a MiraPosition on the event aggregator. A total station sends GGA sentences
    /// whose latitude and longitude fields hold the northing and easting in the projection given to
    /// ConnectAsync; those are reprojected to WGS84 and get the total-station fix level.
    /// </summary>
    public class SerialPortPositioningDevice : IPositioningDevice
    {
        private const string AUTO = "Auto";

        /// <summary>How long a port and baud rate may take to show an NMEA sentence.</summary>
        private const int DETECT_TIMEOUT_MILLISECONDS = 2000;

        private const int READ_TIMEOUT_MILLISECONDS = 500;

        private readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private readonly IEventAggregator _eventAggregator;

        private SerialPort _serialPort;
        private Task _reader;
        private CancellationTokenSource _stopReading;
        private PositioningTypes _positioningType;
        private ProjectionInfo _projection;
        private MiraPosition _previousPosition;

        public SerialPortPositioningDevice(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;
        }

        public bool IsConnected()
        {
            return _serialPort != null && _serialPort.IsOpen && _reader != null && !_reader.IsCompleted;
        }

        public string GetConnectedComPort()
        {
            return IsConnected() ? _serialPort.PortName : "";
        }

        public int GetComPortBaudRate()
        {
            return IsConnected() ? _serialPort.BaudRate : 0;
        }

        /// <summary>
        /// Opens the port at the baud rate ("Auto" tries every port, or every rate of
        /// Constants.BaudRates) that shows an NMEA sentence first, and reads positions from it until
        /// DisconnectAsync. Returns false when no port sends NMEA.
        /// </summary>
        public async Task<bool> ConnectAsync(string comPort, string baudRate, PositioningTypes positioningType, ProjectionInfo projection)
        {
            await DisconnectAsync();

            _positioningType = positioningType;
            _projection = projection;
            _previousPosition = null;

            var comPorts = comPort == AUTO ? SerialPort.GetPortNames().Distinct().ToList() : new List<string> { comPort };
            var baudRates = baudRate == AUTO ? Constants.BaudRates : new List<int> { int.Parse(baudRate, CultureInfo.InvariantCulture) };

            foreach (var portName in comPorts)
            {
                foreach (var rate in baudRates)
                {
                    var serialPort = await Task.Run(() => FindNmea(portName, rate));
                    if (serialPort == null)
                    {
                        continue;
                    }

                    _logger.Info($"Positioning device found on {portName} at {rate} baud.");
                    _serialPort = serialPort;
                    _stopReading = new CancellationTokenSource();
                    var token = _stopReading.Token;
                    _reader = Task.Factory.StartNew(() => ReadPositions(serialPort, token), token,
                        TaskCreationOptions.LongRunning, TaskScheduler.Default);
                    return true;
                }
            }

            _logger.Warn($"No positioning device found (port {comPort}, baud rate {baudRate}).");
            return false;
        }

        public async Task<bool> DisconnectAsync()
        {
            if (_serialPort == null)
            {
                return true;
            }

            _stopReading.Cancel();
            // Closing the port ends a read that is waiting.
            _serialPort.Close();
            await Task.WhenAny(_reader);
            _serialPort.Dispose();
            _serialPort = null;
            _reader = null;
            return true;
        }

        /// <summary>The port opened at the rate, when an NMEA sentence arrives in time; else null.</summary>
        private SerialPort FindNmea(string portName, int baudRate)
        {
            var serialPort = new SerialPort(portName, baudRate)
            {
                NewLine = "\n",
                ReadTimeout = READ_TIMEOUT_MILLISECONDS
            };
            try
            {
                serialPort.Open();
                var deadline = DateTime.UtcNow.AddMilliseconds(DETECT_TIMEOUT_MILLISECONDS);
                while (DateTime.UtcNow < deadline)
                {
                    try
                    {
                        var line = serialPort.ReadLine().TrimEnd('\r');
                        if (Constants.NMEASentenceRegex.Any(regex => regex.IsMatch(line)))
                        {
                            return serialPort;
                        }
                    }
                    catch (TimeoutException)
                    {
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Debug($"No NMEA on {portName} at {baudRate} baud: {e.Message}");
            }

            serialPort.Dispose();
            return null;
        }

        private void ReadPositions(SerialPort serialPort, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                string line;
                try
                {
                    line = serialPort.ReadLine().TrimEnd('\r');
                }
                catch (TimeoutException)
                {
                    continue;
                }
                catch (Exception e)
                {
                    if (!token.IsCancellationRequested)
                    {
                        _logger.Error(e, $"Positioning device on {serialPort.PortName} lost");
                    }

                    return;
                }

                // Constants.NMEASentenceRegex[0] matches GGA sentences.
                if (Constants.NMEASentenceRegex[0].IsMatch(line))
                {
                    PublishPosition(line);
                }
            }
        }

        private void PublishPosition(string sentence)
        {
            Gga gga;
            try
            {
                gga = (Gga)NmeaMessage.Parse(sentence);
            }
            catch (Exception e)
            {
                _logger.Debug($"Skipping sentence {sentence}: {e.Message}");
                return;
            }

            double latitude;
            double longitude;
            int fixLevel;
            if (_positioningType == PositioningTypes.TotalStation)
            {
                // Field 2 holds the northing and field 4 the easting.
                var fields = sentence.Split('*')[0].Split(',');
                if (!double.TryParse(fields[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var northing) ||
                    !double.TryParse(fields[4], NumberStyles.Float, CultureInfo.InvariantCulture, out var easting))
                {
                    return;
                }

                var xy = new[] { easting, northing };
                var z = new[] { gga.Altitude };
                Reproject.ReprojectPoints(xy, z, _projection, KnownCoordinateSystems.Geographic.World.WGS1984, 0, 1);
                longitude = xy[0];
                latitude = xy[1];
                fixLevel = Constants.LabelToFixNumber["TOTAL STATION"];
            }
            else
            {
                latitude = gga.Latitude;
                longitude = gga.Longitude;
                fixLevel = (int)gga.Quality;
            }

            // Without a fix the sentence has no position.
            if (double.IsNaN(latitude) || double.IsNaN(longitude))
            {
                return;
            }

            // GGA gives the time of day; a fix from before midnight belongs to yesterday.
            var now = DateTime.UtcNow;
            var positionTime = now.Date + gga.FixTime;
            if (positionTime > now.AddHours(12))
            {
                positionTime = positionTime.AddDays(-1);
            }

            var previous = _previousPosition?.Position ?? Position.Invalid;
            var position = new Position(new Latitude(latitude), new Longitude(longitude));
            var course = previous.IsInvalid ? 0 : previous.BearingTo(position).DecimalDegrees;

            var miraPosition = new MiraPosition(latitude, longitude, gga.Altitude, previous, course, positionTime, fixLevel, sentence);
            _previousPosition = miraPosition;
            try
            {
                _eventAggregator.Publish(miraPosition);
            }
            catch (Exception e)
            {
                _logger.Error(e, "Failure while handing on a position");
            }
        }
    }
}
