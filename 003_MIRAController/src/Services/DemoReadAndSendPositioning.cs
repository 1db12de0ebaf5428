using DotSpatial.Positioning;
using DotSpatial.Projections;
using GalaSoft.MvvmLight.Messaging;
using MIRAController.Messages;
using MIRAController.Models.Enums;
using MIRAController.Models.Positioning;
using MIRAController.Services;
using NLog;
using NLog.LayoutRenderers;
using NmeaParser.Messages;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace MIRAController.Services
{
    // This class implements the IPositioningDevice interface in order to read and send GPS data from a post-processed file.
    // The GPS data is manipulated in such a way that speed and bearing is correct in order to accurately test applications requiring more accurate speed and bearings.
    // Most applications do not require accurate speed and direction (bearing) and will work fine without it.
    internal class DemoReadAndSendPositioning : IPositioningDevice
    {
        private readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        private IEventAggregator _eventAggregator;

        private List<MiraPosition> _gpsList;       
        private List<BearingAndSpeed> _bearingspeedList;

        private int _currentGPSpos;

        private bool _readGPSfile;

        public DemoReadAndSendPositioning(IEventAggregator eventAggregator)
        {
            _readGPSfile = false;
            _currentGPSpos = 0;

            _eventAggregator = eventAggregator;
            _gpsList = new List<MiraPosition>();
            _bearingspeedList = new List<BearingAndSpeed>();

            Messenger.Default.Register<MeasurementStartedNotification>(this, msg =>
            {
                // A new measurement always replays from the first recorded position.
                _currentGPSpos = 0;
            });

        }

        ~DemoReadAndSendPositioning()
        {
        }

        public int SetMinimumFixQuality()
        {
            // Both fix-quality methods always report 4, so recorded data is never rejected on
            // quality.
            return 4; // Minimum fix quality allowed.
        }

        public int GetCurrentFixQuality()
        {
            return 4; // Minimum fix quality allowed.
        }

        /// <summary>
        /// Each poll publishes the next stored position and advances the index. It returns false
        /// before ConnectAsync has run or when no positions were read.
        /// </summary>
        public bool IsConnected()
        {
            if (!_readGPSfile || _gpsList.Count == 0)
                return false;

            // Wrap to the first stored position once every position has been sent, so playback
            // loops for as long as polling continues.
            if (_currentGPSpos == _gpsList.Count)
                _currentGPSpos = 0;

            _eventAggregator.Publish(_gpsList[_currentGPSpos]);
            _currentGPSpos++;

            return true;
        }

        public Task<bool> DisconnectAsync()
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// The arguments are ignored, and the positions are read from the bundled file instead.
        /// </summary>
        public async Task<bool> ConnectAsync(string comPort, string baudRate, PositioningTypes positioningType, ProjectionInfo projectionInfo)
        {
            _gpsList.Clear();
            _bearingspeedList.Clear();
            ReadGPSData();
            _readGPSfile = true;
            return true;
        }

        public string GetConnectedComPort()
        {
            // No serial port is used; "DEMO" and baud rate 0 identify this device.
            return "DEMO";
        }

        public int GetComPortBaudRate()
        {
            return 0;
        }

        public void ReadGPSData()
        {
            // File containing valid post-processed GPS data (latitude, longitude) which will be read and sent to applications.
            string fileName = System.IO.Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "Demo\\ovik5_004.pos");

            StreamReader reader = null; // Open the file
            try
            {
                reader = new StreamReader(fileName);
            }
            catch (Exception e)
            {
                _logger.Info("Could not find {0} containing GPS data or other error: {1}.", fileName, e.Message);
            }

            // If the file cannot be opened, both lists stay empty and IsConnected keeps returning
            // false.
            if (reader == null)
                return;

            string input;
            // GGA carries only time of day, so every fix is placed on this fixed date.
            DateTime readDate = new DateTime(2020, 2, 12);

            NmeaMessage vtg = null;
            Gga gga = null;
            int cnt = 0;

            MiraPosition oldPos = null;

            while ((input = reader.ReadLine()) != null) // Loop through all lines in the file and save the data that contains information we need.
            {
                // In the post-processed file we got the NMEA messages GNGGA which contains lat and lon and others and GNVTG that contains speed and bearing.                
                // It is easier to just make MiraPosition objects with lat and lon from the GNGGA messages and add the speed and bearing data separately, and then combine the data from the different objects.

                cnt++;
                // A sentence that fails to parse leaves both gga and vtg null, so that line adds
                // nothing.
                try
                {
                    gga = null;
                    vtg = null;

                    // The read NMEA sentence contain information about GNGGA messages or GNVTG messages.
                    if (input.Contains("GNGGA"))
                        gga = (Gga)NmeaMessage.Parse(input);  
                    else if (input.Contains("GNVTG"))
                        vtg = NmeaMessage.Parse(input);
                    else
                        continue; // Not a message we are interested in                   
                }
                catch { }

                if (gga != null) // We're reading a GNGGA message that we are interested in
                {
                    DateTime fixDateTime = new DateTime(readDate.Year,
                                                        readDate.Month, 
                                                        readDate.Day,
                                                        gga.FixTime.Hours, 
                                                        gga.FixTime.Minutes, 
                                                        gga.FixTime.Seconds, 
                                                        gga.FixTime.Milliseconds);

                    // Save the GPS data as a MiraPosition object
                    if (gga != null)
                    {
                        double newBearing = 0;
                        
                        if (_gpsList.Count > 0)
                            oldPos = _gpsList[_gpsList.Count - 1];
                        
                        if (oldPos != null)
                        {
                            // Bearing from the previous fix to this one, in radians.
                            newBearing = Bearing(oldPos.Position.Latitude.DecimalDegrees, oldPos.Position.Longitude.DecimalDegrees, gga.Latitude, gga.Longitude);                            
                        }
                        
                        // The first position has no predecessor, so it gets Position.Invalid as
                        // its previous position and a bearing of 0.
                        MiraPosition pos = new MiraPosition(gga.Latitude, gga.Longitude, gga.Altitude, oldPos?.Position ?? Position.Invalid, newBearing, fixDateTime, (int)gga.Quality, gga.ToString());
                        _gpsList.Add(pos);
                    }
                }

                if (vtg != null) // We're reading the global positioning velocity and track data.
                {
                    // We need to check that the message received is still valid. It may be corrupted or parsed wrong.
                    double speed = 0;
                    double bearing = 0;
                    string vtgstring = vtg.ToString();

                    // The field after the first comma is read as the track. If there is no comma,
                    // IndexOf gives -1, so start is 0 and the check below skips parsing.
                    int start = vtgstring.IndexOf(',') + 1;
                    int end = vtgstring.IndexOf(",", start);

                    if (start != 0 && end != -1)
                    {
                        string bearingString = vtgstring.Substring(start, end - start);

                        if (bearingString != "")
                        {
                            // Parse bearingstring into double, bearing is in compass bearing format:
                            // 0 deg 	North
                            // 90 deg East
                            // 180 deg 	South
                            // 270 deg West 
                            bearing = Double.Parse(bearingString, System.Globalization.CultureInfo.InvariantCulture);
                        }
                    }

                    // The field right after the first "N," is read as speed. If "N," is missing,
                    // start becomes -1 + 2 = 1, which the check below rejects.
                    start = vtgstring.IndexOf("N,") + 2;
                    end = vtgstring.IndexOf(",", start);

                    if (start != 1 && end != -1)
                    {
                        string speedString = vtgstring.Substring(start, end - start);
                        if (speedString != "")
                        {
                            // Parse speedstring into double.
                            speed = Double.Parse(speedString, System.Globalization.CultureInfo.InvariantCulture);
                        };
                    }
                    
                    // Only need speed and bearing.
                    _bearingspeedList.Add(new BearingAndSpeed(speed, bearing));
                }
            }
                    
            reader.Close();
                    
            // Add bearing and speed data to the MiraPosition objects. 
            for (int i = 0; i < _gpsList.Count; i++)
            {
                // GGA and VTG sentences are paired by order of appearance: the i-th position gets
                // the i-th VTG track. Positions beyond the last VTG keep the bearing computed from
                // consecutive fixes.
                if (i < _bearingspeedList.Count)
                {
                    // The VTG track is in compass degrees, so 90 becomes π/2 ≈ 1.571 radians.
                    double rad = DegreesToRadians(_bearingspeedList[i]._bearing);
                    _gpsList[i].Course = rad;
                }
            }
        }  // End read GPS file.

        public struct BearingAndSpeed
        {
            public double _speed;
            public double _bearing;
            public BearingAndSpeed(double speed, double bearing)
            {
                _speed = speed;
                _bearing = bearing;
            }
        }

        // Helpers from geodesy library 
        // Calculate bearing (radians) between two points. pt1Latitude, pt1Longitude, pt2Latitude, pt2Longitude in decimal degrees which will be converted to radians inside this method.
        public static double Bearing(double pt1Latitude, double pt1Longitude, double pt2Latitude, double pt2Longitude)
        {
            pt1Latitude = DegreesToRadians(pt1Latitude);
            pt1Longitude = DegreesToRadians(pt1Longitude);
            pt2Latitude = DegreesToRadians(pt2Latitude);
            pt2Longitude = DegreesToRadians(pt2Longitude);
            // Inputs are in radians after the conversions above. The result is the initial
            // great-circle bearing measured clockwise from north.
            double y = Math.Cos(pt1Latitude) * Math.Sin(pt2Latitude) - Math.Sin(pt1Latitude) * Math.Cos(pt2Latitude) * Math.Cos(pt2Longitude - pt1Longitude);
            double x = Math.Atan2(Math.Sin(pt2Longitude - pt1Longitude) * Math.Cos(pt2Latitude), y);
            // Atan2 returns values in (-π, π]. Adding 2π and taking the remainder maps them to [0,
            // 2π), so -π/2 becomes 3π/2.
            return (x + 2*Math.PI) % (2*Math.PI);
        }

        // Convert decimal degrees to radians
        public static double DegreesToRadians(double angle)
        {
            return angle * Math.PI / 180.0;
        }
    }
}
