/*
 * Shared constants for the controller: name strings for triggers, filters, application areas,
 * vertical scales, units, antenna systems and positioning modes; ground velocity limits, unit
 * conversion factors and view gains; bit flags for device services and numeric ids for device
 * elements; battery warning settings; serial baud rates; fix labels mapped in both directions;
 * NMEA sentence patterns; and the built-in encoder wheel presets. Callers read them by name, so
 * renaming or renumbering any entry changes every place that compares against it.
 */
using MahApps.Metro.IconPacks;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using MIRAController.Models;
using MIRAController.Models.Triggers;
using GalsaTro.OBNEVAN.Files;

namespace MIRAController.Models
{
	public static class Constants
	{
		/// <summary>
		/// Unlike Filters and VerticalScale, these are instance properties, so reading one needs a
		/// value, as in new Constants.Trigger().Time.
		/// </summary>
		public struct Trigger
		{
			public string Time => "Time";
			public string Cart => "Cart";
		}

		/// <summary>
		/// Static expression-bodied properties, read like fields, as in Constants.Filters.Median;
		/// each returns the same literal on every call.
		/// </summary>
		public struct Filters
		{
			public static string AutomaticGainControl => "AutomaticGainControl";
			public static string Average => "Average";
			public static string CustomGain => "CustomGain";
			public static string DC => "DC";
			public static string DeleteMeanTrace => "DeleteMeanTrace";
			public static string HFir => "HFir";
			public static string Median => "Median";
			public static string MovingMedian => "MovingMedian";
			public static string Threshold => "Threshold";
			public static string TimeGain => "TimeGain";
			public static string TriangularFir => "TriangularFir";
		}
		/// <summary>
		/// These are static readonly rather than const, so callers read them at run time instead of
		/// copying the text in at compile time.
		/// </summary>
		public static class ApplicationAreaNames
		{
			public static readonly string Archaeology = "Archaeology";
			public static readonly string AsphaltInvestigation = "Asphalt Investigation";
			public static readonly string BedrockMapping = "Bedrock Mapping";
			public static readonly string ConcreteAndRebar = "Concrete and Rebar";
			public static readonly string RoadInvestigationAndMapping = "Road Investigation and Mapping";
			public static readonly string UtilityLocating = "Utility Mapping";
		}


		public struct VerticalScale
		{
			public static string Time => "Time";
			public static string Depth => "Depth";
		}

		/// <summary>
		/// These strings equal the names of DisplayOptions.MeasurementUnits, so "Meters" and "Feet"
		/// parse back through DisplayOptions.StringToMeasurementUnit.
		/// </summary>
		public struct MeasurementUnits
		{
			public static string Meters => "Meters";
			public static string Feet => "Feet";
		}

		/// <summary>
		/// Declared const, so they can be used in switch cases and attribute arguments.
		/// </summary>
		public static class AntennaSystemNames
		{
			public const string MIRAHDR = "MIRA HDR";
			public const string MIRACompact = "MIRA Compact";
		}

		public static class PositioningNames
		{
			public const string NoPositioning = "no positioning";
			public const string TotalStation = "Total Station";
			public const string ExternalGPS = "external GNSS";
		}

		/// <summary>
		/// The standard value of 100 lies inside the 33 to 300 range set by the two bounds.
		/// </summary>
		public const double MinGroundVelocity = 33;
		public const double MaxGroundVelocity = 300;
		public const double StandardGroundVelocity = 100;

		/// <summary>
		/// Multiply meters by this to get feet, e.g. 10 m times 3.2808399 gives 32.808399 ft;
		/// divide to convert back.
		/// </summary>
		public const double MeterToFeetConstant = 3.2808399;

		/// <summary>
		/// Multiply kilometers by this to get miles, e.g. 5 km gives about 3.107 mi.
		/// </summary>
		public const double KilometerToMileConstant = 0.621371192;

		public const float TopViewGainFactor = 25f;
		/// <summary>
		/// The profile view factor is ten times the top view factor.
		/// </summary>
		public const float ProfileViewGainFactor = 250f;

		public const int MIN_ZEROLEVEL = 10;
		/// <summary>
		/// Together with FIRST_PEAK_MAX_LEVEL this bounds a window from 0.4 to 0.6.
		/// </summary>
		public const float FIRST_PEAK_MIN_LEVEL = 0.4f;
		public const float FIRST_PEAK_MAX_LEVEL = 0.6f;

		/// <summary>
		/// Sizes EncoderCounter.encoderTicks, giving one slot for each encoder index 0 and 1.
		/// </summary>
		public const int NR_OF_POSSIBLE_ENCODERS = 2;

		/// <summary>
		/// One bit per service, so flags combine with | and are tested with &amp;, e.g.
		/// SERVICE_BATTERY | SERVICE_GPS is 2 | 8 = 10.
		/// </summary>
		public const uint SERVICE_WORKLOAD = 1 << 0;
		public const uint SERVICE_BATTERY = 1 << 1;
		public const uint SERVICE_WHEEL = 1 << 2;
		public const uint SERVICE_GPS = 1 << 3;
		public const uint SERVICE_TIME = 1 << 4;
		public const uint SERVICE_TIME_STAMP = 1 << 5;
		public const uint SERVICE_BATTERY_REMAINING_CAPACITY_ALARM = 1 << 6;
		public const uint SERVICE_BATTERY_REMAINING_TIME_ALARM = 1 << 7;
		public const uint SERVICE_BATTERY_MODE = 1 << 8;
		public const uint SERVICE_BATTERY_AT_RATE = 1 << 9;
		public const uint SERVICE_BATTERY_AT_RATE_TIME_TO_FULL = 1 << 10;
		public const uint SERVICE_BATTERY_AT_RATE_TIME_TO_EMPTY = 1 << 11;
		public const uint SERVICE_BATTERY_AT_RATE_OK = 1 << 12;
		public const uint SERVICE_BATTERY_TEMPERATURE = 1 << 13;
		public const uint SERVICE_BATTERY_VOLTAGE = 1 << 14;
		public const uint SERVICE_BATTERY_CURRENT = 1 << 15;
		public const uint SERVICE_BATTERY_AVERAGE_CURRENT = 1 << 16;
		public const uint SERVICE_BATTERY_MAXERROR = 1 << 17;
		public const uint SERVICE_BATTERY_RELATIVE_STATE_OF_CHARGE = 1 << 18;
		public const uint SERVICE_BATTERY_ABSOLUTE_STATE_OF_CHARGE = 1 << 19;
		public const uint SERVICE_BATTERY_REMAINING_CAPACITY = 1 << 20;
		public const uint SERVICE_BATTERY_FULL_CHARGE_CAPACITY = 1 << 21;
		public const uint SERVICE_BATTERY_RUN_TIME_TO_EMPTY = 1 << 22;
		public const uint SERVICE_BATTERY_AVERAGE_TIME_TO_EMPTY = 1 << 23;
		public const uint SERVICE_BATTERY_AVERAGE_TIME_TO_FULL = 1 << 24;
		public const uint SERVICE_BATTERY_CHARGING_CURRENT = 1 << 25;
		public const uint SERVICE_BATTERY_CHARGING_VOLTAGE = 1 << 26;
		public const uint SERVICE_BATTERY_BATTERY_STATUS = 1 << 27;
		public const uint SERVICE_BATTERY_CYCLE_COUNT = 1 << 28;
		public const uint SERVICE_BATTERY_DESIGN_CAPACITY = 1 << 29;
		public const uint SERVICE_BATTERY_DESIGN_VOLTAGE = 1 << 30;
		/// <summary>
		/// Written with 1u because the int expression 1 &lt;&lt; 31 is negative and cannot convert
		/// to a uint constant; the value is 2147483648.
		/// </summary>
		public const uint SERVICE_CHARGER_STATUS = 1u << 31;

		/// <summary>
		/// Element ids are plain numbers rather than bit flags, so they are compared for equality,
		/// not combined.
		/// </summary>
		public const uint ELEMENT_WHEEL = 58;
		public const uint ELEMENT_CU_TIME = 59;
		public const uint ELEMENT_WORKLOAD = 64;
		public const uint ELEMENT_UPGRADE_STATUS = 65;
		public const uint ELEMENT_BATTERY_STATUS = 77;
		public const uint ELEMENT_TRACE_DATA = 102;
		public const uint ELEMENT_TIME_STAMP = 103;
		public const uint ELEMENT_ETH_TEST = 104;
		public const uint ELEMENT_DUAL_WHEEL_POS = 105;
		public const uint ELEMENT_BATTERY_REMAINING_CAPACITY_ALARM = 140;
		public const uint ELEMENT_BATTERY_REMAINING_TIME_ALARM = 141;
		public const uint ELEMENT_BATTERY_MODE = 142;
		public const uint ELEMENT_BATTERY_AT_RATE = 143;
		public const uint ELEMENT_BATTERY_AT_RATE_TIME_TO_FULL = 144;
		public const uint ELEMENT_BATTERY_AT_RATE_TIME_TO_EMPTY = 145;
		public const uint ELEMENT_BATTERY_AT_RATE_OK = 146;
		public const uint ELEMENT_BATTERY_TEMPERATURE = 147;
		public const uint ELEMENT_BATTERY_VOLTAGE = 148;
		public const uint ELEMENT_BATTERY_CURRENT = 149;
		public const uint ELEMENT_BATTERY_AVERAGE_CURRENT = 150;
		public const uint ELEMENT_BATTERY_MAXERROR = 151;
		public const uint ELEMENT_BATTERY_RELATIVE_STATE_OF_CHARGE = 152;
		public const uint ELEMENT_BATTERY_ABSOLUTE_STATE_OF_CHARGE = 153;
		public const uint ELEMENT_BATTERY_REMAINING_CAPACITY = 154;
		public const uint ELEMENT_BATTERY_FULL_CHARGE_CAPACITY = 155;
		public const uint ELEMENT_BATTERY_RUN_TIME_TO_EMPTY = 156;
		public const uint ELEMENT_BATTERY_AVERAGE_TIME_TO_EMPTY = 157;
		public const uint ELEMENT_BATTERY_AVERAGE_TIME_TO_FULL = 158;
		public const uint ELEMENT_BATTERY_CHARGING_CURRENT = 159;
		public const uint ELEMENT_BATTERY_CHARGING_VOLTAGE = 161;
		public const uint ELEMENT_BATTERY_BATTERY_STATUS = 162;
		public const uint ELEMENT_BATTERY_CYCLE_COUNT = 163;
		public const uint ELEMENT_CHARGER_STATUS = 170;

		public static readonly uint LOW_POWER_WARNING_FREQUENCY = 1500;
		public static readonly int LOW_POWER_WARNING_BATTERY_SAMPLES = 50;
		public static readonly uint LOW_POWER_WARNING_PERCENTAGE = 9;

		/// <summary>
		/// The list keeps the order written, starting at 38400, and is not sorted; the
		/// ReadOnlyCollection wrapper makes Add or Remove through this IList throw
		/// NotSupportedException.
		/// </summary>
		public static readonly IList<int> BaudRates = new ReadOnlyCollection<int>(
			new List<int> { 38400, 57600, 9600, 19200, 115200, 128000, 256000, 4800, 2400 });

		/// <summary>
		/// Maps fix numbers 0 to 9 to labels; indexing with any other number throws
		/// KeyNotFoundException, so TryGetValue suits values read from a device.
		/// </summary>
		public static readonly IDictionary<int, string> FixNumberToLabel =
			new ReadOnlyDictionary<int, string>(new Dictionary<int, string>	{
				{  0, "NO FIX"         },
				{  1, "GPS"            },
				{  2, "DGPS FIX"       },
				{  3, "PPS FIX"        },
				{  4, "RTK FIX"        },
				{  5, "RTK FLOAT"      },
				{  6, "ESTIMATED"      },
				{  7, "MANUAL INPUT"   },
				{  8, "SIMULATION"     },
				{  9, "TOTAL STATION"  },
			});

		/// <summary>
		/// Exact inverse of FixNumberToLabel, so the two must change together; lookups are
		/// case-sensitive, so "rtk fix" is not found.
		/// </summary>
		public static readonly IDictionary<string, int> LabelToFixNumber =
			new ReadOnlyDictionary<string, int>(new Dictionary<string, int> {
				{ "NO FIX"        , 0  },
				{ "GPS"           , 1  },
				{ "DGPS FIX"      , 2  },
				{ "PPS FIX"       , 3  },
				{ "RTK FIX"       , 4  },
				{ "RTK FLOAT"     , 5  },
				{ "ESTIMATED"     , 6  },
				{ "MANUAL INPUT"  , 7  },
				{ "SIMULATION"    , 8  },
				{ "TOTAL STATION" , 9  },
			});

		/// <summary>
		/// Each pattern matches one whole line: "$", any two characters, the sentence type, any
		/// fields, then "*" and two characters at line end. Multiline lets ^ and $ match at each
		/// line of a multi-line buffer, and group 1 captures the whole sentence.
		/// </summary>
		public static readonly IList<Regex> NMEASentenceRegex = new ReadOnlyCollection<Regex>(
				new List<Regex>
				{
					new Regex(@"^(\$..GGA,.*\*..)$", RegexOptions.Multiline),
					new Regex(@"^(\$..GLL,.*\*..)$", RegexOptions.Multiline),
					new Regex(@"^(\$..GSA,.*\*..)$", RegexOptions.Multiline),
					new Regex(@"^(\$..GSV,.*\*..)$", RegexOptions.Multiline),
					new Regex(@"^(\$..RMC,.*\*..)$", RegexOptions.Multiline),
					new Regex(@"^(\$..VTG,.*\*..)$", RegexOptions.Multiline),
					new Regex(@"^(\$..EBP,.*\*..)$", RegexOptions.Multiline)
				});

		/// <summary>
		/// Six presets, none of them selected or user defined; the two trailers use Direction 1 and
		/// the rest -1, and the three compact frame entries share calibration and intervals and
		/// differ only in reading both, the left or the right encoder.
		/// </summary>
		public static IList<RdWheel> defaultRdWheels = 
			new List<RdWheel>
			{
				new RdWheel() { Direction = 1, Name = "Road Trailer", Calibration = 251.6F, MinimumDistanceInterval = 0.00397f , DistanceInterval = 0.05161f, IsSelected = false, IsUserDefined = false, encoderMode = Enums.EncoderWheelOptions.LEFT },
				new RdWheel() { Direction = 1, Name = "Field Trailer", Calibration = 3275.6F, MinimumDistanceInterval = 0.00030519f , DistanceInterval = 0.05f, IsSelected = false, IsUserDefined = false, encoderMode = Enums.EncoderWheelOptions.LEFT },
				new RdWheel() { Direction = -1, Name = "Standard 300mm", Calibration = 265F, MinimumDistanceInterval = 0.00377f , DistanceInterval = 0.04901f, IsSelected = false, IsUserDefined = false, encoderMode = Enums.EncoderWheelOptions.LEFT },
				new RdWheel() { Direction = -1, Name = "Compact frame", Calibration = 421.2F, MinimumDistanceInterval = 0.002374169f , DistanceInterval = 0.0498580f, IsSelected = false, IsUserDefined = false, encoderMode = Enums.EncoderWheelOptions.BOTH },
				new RdWheel() { Direction = -1, Name = "Compact frame (left)", Calibration = 421.2F, MinimumDistanceInterval = 0.002374169f , DistanceInterval = 0.0498580f, IsSelected = false, IsUserDefined = false, encoderMode = Enums.EncoderWheelOptions.LEFT },
				new RdWheel() { Direction = -1, Name = "Compact frame (right)", Calibration = 421.2F, MinimumDistanceInterval = 0.002374169f , DistanceInterval = 0.0498580f, IsSelected = false, IsUserDefined = false, encoderMode = Enums.EncoderWheelOptions.RIGHT }
			};

	}
}
