/*
 * Tracks one unit's map location from a stream of positions and outputs it as a GeoJSON point
 * feature. SetPosition keeps the last and the one-before-last accepted fixes, ignores steps
 * shorter than 5 cm, and shifts each new fix by the gpsOffset distances across and along the
 * heading. ToGeoJson then writes the shifted coordinates with the properties set through
 * SetProperty, including the course that SetPosition stores.
 */
using System.Collections.Generic;
using DotSpatial.Positioning;
using Newtonsoft.Json;
using GeoJSON.Net.Geometry;
using GeoJSON.Net.Feature;
using System.Globalization;
using MIRAController.Models.Positioning;

namespace MIRAController.Models
{
    public class MiraUnit
    {
        private MiraPosition _lastPosition;
        private double _latitude;
        private double _longitude;
        /// <summary>
        /// Minimum step in meters; a fix 0.03 m from the last accepted one is dropped and leaves
        /// all state unchanged.
        /// </summary>
        private const double CropFieldConstant = 0.05;
        public Geometry gpsOffset;

        /// <summary>
        /// Properties written by ToGeoJson; setting an existing key replaces its value.
        /// </summary>
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();
        private MiraPosition _historyPosition;

        public MiraUnit(MiraPosition position, Geometry geometry)
        {
            gpsOffset = geometry;
            SetPosition(position);
            _lastPosition = null;
            _historyPosition = null;
        }

        public void SetPosition(MiraPosition newPosition)
        {
            if (newPosition == null)
            {
                return;
            }

            // The first fix is stored without any offset and becomes both the last and the history
            // position, which gives the next fix a reference for its course.
            if (_lastPosition == null)
            {
                var position = newPosition.Position;
                _latitude = position.Latitude.DecimalDegrees;
                _longitude = position.Longitude.DecimalDegrees;
                _lastPosition = newPosition;
                _historyPosition = _lastPosition;
                return;
            }

            var previousPosition = _lastPosition.Position;
            var currentPosition = newPosition.Position;

            if (previousPosition.DistanceTo(currentPosition).ToMeters().Value < CropFieldConstant) return;

            // Course runs from the position before last, spanning two steps, while the
            // perpendicular direction uses only the last step, e.g. a last step bearing 10 degrees
            // gives a direction of 100 degrees.
            var course = _historyPosition.Position.BearingTo(currentPosition);
            var direction = new Angle(previousPosition.BearingTo(currentPosition).DecimalDegrees + 90);

            // save course in the properties
            this.SetProperty("course", course.ToRadians().Value.ToString(CultureInfo.InvariantCulture));

            var xOffset = new Distance(gpsOffset.XOffset, DistanceUnit.Meters);
            var yOffset = new Distance(gpsOffset.YOffset, DistanceUnit.Meters);

            // The X offset moves the point sideways along the perpendicular, then the Y offset
            // moves it along the course, both in meters.
            var resultingPosition = currentPosition.TranslateTo(direction, xOffset).TranslateTo(course.DecimalDegrees, yOffset);

            _latitude = resultingPosition.Latitude.DecimalDegrees;
            _longitude = resultingPosition.Longitude.DecimalDegrees;

            // The window shifts only after the offset point is computed from the old values: the
            // old last fix becomes history and the new fix becomes last.
            _historyPosition = _lastPosition;
            _lastPosition = newPosition;
        }

        /// <summary>
        /// Serializes the current point with the id "MiraUnit"; before any fix is accepted the
        /// coordinates are 0, 0.
        /// </summary>
        public string ToGeoJson()
        {
            var feature = new Feature(new Point(new GeoJSON.Net.Geometry.Position(_latitude, _longitude)), _properties, "MiraUnit");
            return JsonConvert.SerializeObject(feature);
        }

        public void SetProperty(string key, object value)
        {
            _properties[key] = value;
        }
    }
}
