/*
 * Represents one GPS fix with its time, fix level, altitude and course, optionally tied to a trace
 * number and an NMEA sentence. It gives distances in metres, checks a minimum fix level and
 * exports itself as a GeoJSON point. Equality and hashing use only the position, so fixes at the
 * same place with different times or fix levels compare equal. RtkGps and TotalStation are
 * settings blocks whose properties are read from YAML under the given aliases.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using DotSpatial.Positioning;
using GeoJSON.Net;
using GeoJSON.Net.Feature;
using Newtonsoft.Json;
using YamlDotNet.Serialization;

namespace MIRAController.Models.Positioning
{
	[SettingsSerializeAs(SettingsSerializeAs.Xml)]
	public class MiraPosition
	{
		public Position Position { get; set; }
		public Position PreviousPosition { get; set; }
		public DateTime PositionTime { get; set; }
		public int FixLevel { get; set; }

		/// <summary>
		/// Determines the direction of movement, in degrees relative to north.
		/// </summary>
		public double Course { get; set; }

		public double Altitude { get; set; }
		public int TraceNumber { get; set; }
		public string Nmea { get; private set; }

		/// <summary>
		/// A traceNumber of -1 and a null nmea mean none; ToGeoJson then leaves those properties
		/// out.
		/// </summary>
		public MiraPosition(double latitude, double longitude, double altitude,
			Position previousPosition, double course, DateTime positionTime,
			int fixLevel, string nmea = null, int traceNumber = -1)
		{
			Position = new Position(new Latitude(latitude), new Longitude(longitude));
			Altitude = altitude;
			Course = course;
			PreviousPosition = previousPosition;
			PositionTime = positionTime;
			FixLevel = fixLevel;
			TraceNumber = traceNumber;
			Nmea = nmea;
		}

		/// <summary>
		/// These two overloads forward to the main constructor and leave the other optional value
		/// at its default.
		/// </summary>
		public MiraPosition(double latitude, double longitude, double altitude,
			Position previousPosition, double course, DateTime positionTime,
			int fixLevel, string nmea) : this(latitude, longitude, altitude, previousPosition,
			course, positionTime, fixLevel, nmea, -1)
		{
		}

		public MiraPosition(double latitude, double longitude, double altitude,
			Position previousPosition, double course, DateTime positionTime,
			int fixLevel, int traceNumber) : this(latitude, longitude, altitude, previousPosition,
			course, positionTime, fixLevel, null, traceNumber)
		{
		}

		public MiraPosition()
		{
		}

		public override string ToString()
		{
			return $"{Position.Latitude}::{Position.Longitude}";
		}

		public Feature ToGeoJson()
		{
			var point = new GeoJSON.Net.Geometry.Point(new GeoJSON.Net.Geometry.Position(Position.Latitude.DecimalDegrees,
				Position.Longitude.DecimalDegrees, Altitude));

			var properties = new Dictionary<string, object>
			{
				{"PositionTime", PositionTime}, {"FixLevel", FixLevel}
			};
			if (TraceNumber != -1) properties.Add("TraceNumber", TraceNumber);
			if (Nmea != null) properties.Add("NMEA", Nmea);

			return new Feature(point, properties);
		}

		/// <summary>
		/// Returns 0 when the previous position is invalid, otherwise the metres to it.
		/// </summary>
		public double GetTravelDistance()
		{
			var distance = 0.0;
			if (!PreviousPosition.IsInvalid)
			{
				var dist = Position.DistanceTo(PreviousPosition);
				dist = dist.ToMeters();
				distance = dist.Value;
			}

			return distance;
		}

		public double DistanceTo(MiraPosition miraPosition)
		{
			var dist = Position.DistanceTo(miraPosition.Position);
			dist = dist.ToMeters();
			return dist.Value;
		}

		/// <summary>
		/// A minimum of 4 accepts only level 4, a minimum of 5 accepts 5 and above, and any other
		/// minimum accepts levels at or above it, e.g. minimum 4 rejects level 5 while minimum 3
		/// accepts it.
		/// </summary>
		public bool ValidFixLevel(int minimumFixLevel)
		{
			bool valid;
			switch (minimumFixLevel)
			{
				case 4:
					valid = FixLevel == 4;
					break;
				case 5:
					valid = FixLevel == 5 || FixLevel > 4;
					break;
				default:
					valid = minimumFixLevel <= FixLevel;
					break;
			}

			return valid;
		}

		/// <summary>
		/// Compares positions only; a null or non-MiraPosition argument gives false.
		/// </summary>
		public override bool Equals(object other)
		{
			var miraPosition = other as MiraPosition;
			return miraPosition != null && Equals(miraPosition.Position);
		}

		public bool Equals(Position other)
		{
			return Position.Equals(other);
		}

		public bool Equals(double latitude, double longitude)
		{
			return Position.Equals(new Position(new Latitude(latitude), new Longitude(longitude)));
		}

		/// <summary>
		/// The hash comes from Position alone, matching Equals, so fixes at one place share one
		/// hash key.
		/// </summary>
		public override int GetHashCode()
		{
			return Position.GetHashCode();
		}
	}

	public class RtkGps
	{
		[YamlMember(Alias = "LEGAL FIX MODES")]
		public IList<Dictionary<string, bool>> LegalFixModes { get; set; }

		[YamlMember(Alias = "OUTPUT FILE FORMAT")]
		public string OutputFileFormat { get; set; }

		[YamlMember(Alias = "PROTOCOL")]
		public string Protocol { get; set; }

		[YamlMember(Alias = "CENTER LATITUDE")]
		public long CenterLat { get; set; }

		[YamlMember(Alias = "CENTER LONGITUDE")]
		public long CenterLong { get; set; }

		[YamlMember(Alias = "CENTER ALTITUDE")]
		public long CenterAlt { get; set; }
	}

	public class TotalStation
	{
		[YamlMember(Alias = "TOTAL STATION")]
		public string TotalStationType { get; set; }
	}
}
