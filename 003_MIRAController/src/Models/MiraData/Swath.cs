/*
 * Builds the ground footprint of one survey pass from a project YAML file, a GPS position file and
 * per-channel data files, and writes it as GeoJSON. CreateSwath reads the settings to get left and
 * right edge offsets minus the configured GPS offset, constructs the object, then calls
 * UpdateSwath, which indexes the channel files and feeds filtered positions into AddPosition.
 * AddPosition projects each moving step sideways and forward into left and right edge lists. The
 * right list is kept in reverse, so a closed ring is simply the left list forward followed by the
 * right list. All three GeoJSON writers put their values into one shared properties dictionary, so
 * keys set by one call stay in later output. The chunked writer also keeps a cursor and a running
 * distance across calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using GalaSoft.MvvmLight.Messaging;
using GeoJSON.Net.Feature;
using GeoJSON.Net.Geometry;
using MIRAController.Messages;
using MIRAController.Models.Positioning;
using MIRAController.Models.Settings;
using MIRAController.Utils;
using MIRAController.ViewModels.Utils;
using Newtonsoft.Json;

namespace MIRAController.Models.MiraData
{
	public class Swath
	{
		/// <summary>
		/// Left edge points in travel order: the start point, then one point per moving step.
		/// </summary>
		private readonly List<Position> _leftCoordinates = new List<Position>();
		/// <summary>
		/// Right edge points in reverse travel order, because AddCScan inserts at index 0;
		/// right[Count-1-i] is the partner of left[i].
		/// </summary>
		private readonly List<Position> _rightCoordinates = new List<Position>();
		/// <summary>
		/// Every position passed to AddPosition, including stationary ones that add no edge points.
		/// </summary>
		private readonly List<MiraPosition> _rawPositionData = new List<MiraPosition>();

		/// <summary>
		/// Keyed by channel number; after UpdateSwath either file of a pair can be null when only
		/// one of the two extensions is present.
		/// </summary>
		public Dictionary<int, (FileInfo ProjectedFile, FileInfo RawDataFile)> rdFiles = new Dictionary<int, (FileInfo, FileInfo)>();

		/// <summary>
		/// Both validity flags open the file again each time they are read.
		/// </summary>
		public bool DataValid => ValidateData();
		public bool PositioningValid => ValidatePositions();
		public int SwathId { get; set; }
		public FileInfo ProjFile { get; set; }
		public FileInfo PosFile { get; set; }
		public FileInfo CorFile { get; set; }
		public FileInfo TimeStampFile { get; set; }

		/// <summary>
		/// Shared by all three GeoJSON writers; keys set by one call remain for later calls.
		/// </summary>
		private readonly Dictionary<string, object> _properties;
		/// <summary>
		/// XOffset is applied across the heading and YOffset along it, both in metres, when edge
		/// points are projected.
		/// </summary>
		public Geometry leftOffset;
		public Geometry rightOffset;
		/// <summary>
		/// Steps shorter than this add a raw position but no edge points.
		/// </summary>
		private const double CROP_FIELD_CONSTANT = 0.05; //5cm
		/// <summary>
		/// _dist and _latest are the running metre total and the next chunk index used by
		/// ToChunkedGeoJsonSwath.
		/// </summary>
		private double _dist;
		private int _latest;

		/// <summary>
		/// The .mcor path defaults to the lowercased position path with .mpos replaced, e.g.
		/// D:\S_001.MPOS gives d:\s_001.mcor; it is only set when a position file is given.
		/// </summary>
		public Swath(int swathId, Geometry left, Geometry right, string projFile, string posFile, string corFile, string timeStampFile)
		{
			SwathId = swathId;
			leftOffset = left;
			rightOffset = right;
			ProjFile = new FileInfo(projFile);
			if (posFile != null)
			{
				PosFile = new FileInfo(posFile);
				if (corFile == null) corFile = posFile.ToLower().Replace(".mpos", ".mcor");
				CorFile = new FileInfo(corFile);
			}
			if (timeStampFile != null) TimeStampFile = new FileInfo(timeStampFile);
			var channelList = ProjectSettings.LoadSettings(projFile).SelectedChannels;
			var nChan = channelList.Count;
			var projBasePath = projFile.Replace(".yml", "");
			// Channel numbers are the 1-based positions in the selected list, not the selected
			// channel ids, e.g. three selected channels give the _001, _002 and _003 names.
			foreach (var channel in Enumerable.Range(1, nChan))
			{
				// Save file information in the swath object
				var channelNumber = channel.ToString().PadLeft(3, '0');
				var rawDataFile = projBasePath + "_" + channelNumber + ".rd7";
				var projectedFile = projBasePath + "_" + channelNumber + ".rad";
				rdFiles.Add(int.Parse(channelNumber), (new FileInfo(projectedFile), new FileInfo(rawDataFile)));
			}
			// MiraWidth is the X distance between the edges, e.g. right 1.2 and left -0.3 give
			// 1.5, written with invariant culture.
			_properties = new Dictionary<string, object>
			{
				{"MiraWidth", (rightOffset.XOffset - leftOffset.XOffset).ToString(CultureInfo.InvariantCulture)},
				{"SwathId", swathId.ToString(CultureInfo.InvariantCulture)}
			};
		}

		/// <summary>
		/// Returns null when the list has no .yml file or when any step throws; the exception is
		/// sent through the messenger instead of propagating.
		/// </summary>
		public static Swath CreateSwath(IList<string> files)
		{
			Swath swath = null;
			try
			{
				var ymlFile = files.FirstOrDefault(x => x.ToLower().EndsWith(".yml"));
				var posFile = files.FirstOrDefault(x => x.ToLower().EndsWith(".mpos"));
				var corFile = files.FirstOrDefault(x => x.ToLower().EndsWith(".mcor"));
				var timeStampFile = files.FirstOrDefault(x => x.ToLower().EndsWith(".mtts"));
				if (ymlFile == null) return null;
				var projectSettings = ProjectSettings.LoadSettings(ymlFile);
				var channels = UtilityMethods.SetupChannels(projectSettings);
				UtilityMethods.SetChannelSelection(projectSettings.SelectedChannels, channels);
				Geometry gpsPosLeft;
				Geometry gpsPosRight;
				UtilityMethods.GetGeometries(channels.Where(x => x.ChannelSelected).ToList(), out gpsPosLeft, out gpsPosRight);
				// The GPS X and Y offsets from the settings are subtracted from both edge
				// geometries before any projection uses them.
				var camOffset = new Geometry(projectSettings.GpsXOffset, projectSettings.GpsYOffset);
				gpsPosLeft.XOffset -= camOffset.XOffset;
				gpsPosLeft.YOffset -= camOffset.YOffset;
				gpsPosRight.XOffset -= camOffset.XOffset;
				gpsPosRight.YOffset -= camOffset.YOffset;
				// The id is the three characters after the last underscore, e.g. scan_012.yml
				// gives 12; too few characters or non-digits throw and end up in the catch.
				var startIndex = ymlFile.LastIndexOf("_", StringComparison.Ordinal);
				var swathId = int.Parse(ymlFile.Substring(startIndex + 1, 3));
				swath = new Swath(swathId, gpsPosLeft, gpsPosRight, ymlFile, posFile, corFile, timeStampFile);
				// UpdateSwath replaces the rdFiles built by the constructor and loads the
				// positions.
				swath.UpdateSwath(files);
			}
			catch (Exception e)
			{
				Messenger.Default.Send(new MiraControllerErrorMessage
				{
					ErrorMessage = "Failed to create swath.",
					Exception = e
				});
			}

			return swath;
		}

		/// <summary>
		/// Fewer than two left points give a feature with an empty polygon and the swath id as its
		/// feature id.
		/// </summary>
		public string ToGeoJsonSwath()
		{
			if (_leftCoordinates.Count < 2)
			{
				var featurelist = new List<LineString>();
				var emptyGeo = new Polygon(featurelist);
				var feature = new Feature(emptyGeo, _properties, SwathId.ToString());
				return JsonConvert.SerializeObject(feature);
			}
			var firstLeft = _leftCoordinates[0];
			// The ring is the left edge forward, then the reversed right edge, then the first left
			// point again to close it; the capacity covers exactly that.
			var coordList = new List<Position>(_leftCoordinates.Count * 2 + 1);
			coordList.AddRange(_leftCoordinates);
			coordList.AddRange(_rightCoordinates);
			coordList.Add(firstLeft);
			var lineString = new LineString(coordList);
			var polygon = new Polygon(new List<LineString> { lineString });
			double dist = 0;
			// Sums the metre gaps between consecutive raw positions, stationary ones included,
			// then divides by 1000, e.g. gaps of 250, 250 and 500 m give 1 km.
			for (var x = 0; x < _rawPositionData.Count - 1; x++)
				dist += _rawPositionData[x].DistanceTo(_rawPositionData[x + 1]);
			dist /= 1000; //Distance should be in km, not m

			_properties["distance"] = Math.Round(dist, 2).ToString(CultureInfo.InvariantCulture);
			_properties["numGPSPoints"] = _leftCoordinates.Count.ToString();
			_properties["swathNumber"] = SwathId;
			_properties["fix"] = 10;

			var feat = new Feature(polygon, _properties);
			return JsonConvert.SerializeObject(feat);
		}

		/// <summary>
		/// Rebuilds both edges from the raw positions instead of using the stored edge lists,
		/// taking each heading over a look-ahead of about one metre rather than over a single step.
		/// </summary>
		public string ToGeoJsonSmoothSwath()
		{
			if (_rawPositionData.Count < 2)
			{
				var featurelist = new List<LineString>();
				var emptyGeo = new Polygon(featurelist);
				var feature = new Feature(emptyGeo, _properties, SwathId.ToString());
				return JsonConvert.SerializeObject(feature);
			}
			var left = new List<Position>(_rawPositionData.Count);
			var right = new List<Position>(_rawPositionData.Count);

			var originalLeftOffset = new DotSpatial.Positioning.Distance(leftOffset.XOffset, DotSpatial.Positioning.DistanceUnit.Meters);
			var originalRightOffset = new DotSpatial.Positioning.Distance(rightOffset.XOffset, DotSpatial.Positioning.DistanceUnit.Meters);
			var lenswpLeft = new DotSpatial.Positioning.Distance(leftOffset.YOffset, DotSpatial.Positioning.DistanceUnit.Meters);
			var lenswpRight = new DotSpatial.Positioning.Distance(rightOffset.YOffset, DotSpatial.Positioning.DistanceUnit.Meters);
			double dist = 0;

			for (var x = 0; x < _rawPositionData.Count - 1; x++)
			{
				var startPos = _rawPositionData[x].Position;
				var nextPos = _rawPositionData[x + 1].Position;
				var stepDistance = nextPos.DistanceTo(startPos).ToMeters();

				// Steps under 1 cm are skipped and add neither distance nor edge points.
				if (stepDistance.Value < 0.01)
					continue;
				dist += _rawPositionData[x].DistanceTo(_rawPositionData[x + 1]);
				var heading = new DotSpatial.Positioning.Azimuth();
				var lookAhead = 1;
				double segmentLength = 0;
				var lookAheadDistance = 0.0;

				// Looks further ahead until the straight distance to a later point, or the summed
				// look-ahead, reaches 1 m; e.g. points 0.4 m apart give a total of 0.4, then 0.4
				// plus 0.8 = 1.2, so the heading points two positions ahead.
				do
				{
					if (x + lookAhead >= _rawPositionData.Count)
						break;
					segmentLength = _rawPositionData[x].DistanceTo(_rawPositionData[x + lookAhead]);
					lookAheadDistance += segmentLength;
					heading = startPos.BearingTo(_rawPositionData[x + lookAhead].Position);
					lookAhead++;
				} while (segmentLength < 1 && lookAheadDistance < 1);

				// Each edge point moves XOffset metres along heading plus 90° and then YOffset
				// metres along the heading; e.g. a heading of 0° moves east, then north.
				var angle90 = new DotSpatial.Positioning.Angle(heading.DecimalDegrees + 90);
				var l1 = startPos.TranslateTo(angle90, originalLeftOffset);
				l1 = l1.TranslateTo(heading.DecimalDegrees, lenswpLeft);
				var r1 = startPos.TranslateTo(angle90, originalRightOffset);
				r1 = r1.TranslateTo(heading.DecimalDegrees, lenswpRight);
				left.Add(new Position(l1.Latitude.DecimalDegrees, l1.Longitude.DecimalDegrees));
				// Right points go in at index 0, so the ring can append them already reversed.
				right.Insert(0, new Position(r1.Latitude.DecimalDegrees, r1.Longitude.DecimalDegrees));
			}

			// The last raw position never yields an edge point, so n raw positions give at most
			// n-1 pairs.
			if (left.Count() <= 1)
			{
				var featurelist = new List<LineString>();
				var emptyGeo = new Polygon(featurelist);
				var feature = new Feature(emptyGeo, _properties, SwathId.ToString());
				return JsonConvert.SerializeObject(feature);
			}
			var first = left[0];
			var coordList = new List<Position>(left.Count * 2 + 1);
			coordList.AddRange(left);
			coordList.AddRange(right);
			coordList.Add(first);
			var lineString = new LineString(coordList);
			var polygon = new Polygon(new List<LineString> { lineString });

			// This distance is the metre total of the steps that were not skipped; no division by
			// 1000 is applied here.
			_properties["distance"] = Math.Round(dist, 2).ToString(CultureInfo.InvariantCulture);
			_properties["numGPSPoints"] = _rawPositionData.Count.ToString();
			_properties["swathNumber"] = SwathId;
			_properties["fix"] = 10;

			var feat = new Feature(polygon, _properties);
			return JsonConvert.SerializeObject(feat);
		}

		/// <summary>
		/// Each call emits one quadrilateral between edge pairs _latest and _latest+1 and advances
		/// the cursor; null means no new pair exists yet.
		/// </summary>
		public string ToChunkedGeoJsonSwath()
		{
			if (_leftCoordinates.Count < 2 || _latest + 1 >= _leftCoordinates.Count)
				return null;

			// The mean covers only the steps before this one, e.g. _dist 10 m over _latest 5 gives
			// 2 m, so a step of 10 m or more marks the chunk invalid; the first two chunks are
			// always valid.
			var stepDistance = _rawPositionData[_latest].DistanceTo(_rawPositionData[_latest + 1]);
			var meanStep = _dist / _latest;
			_dist += stepDistance;
			_properties["valid"] = _latest <= 1 || stepDistance < (meanStep * 5);
			_properties["distance"] = Math.Round(_dist, 2).ToString(CultureInfo.InvariantCulture);
			_properties["fix"] = 10;
			_properties["swathNumber"] = SwathId;

			// Count-1-i is the right-side partner of left[i], so the quad runs left i, left i+1,
			// right i+1, right i, and back to left i.
			var lineString =
				new LineString(new List<IPosition>
				{
					_leftCoordinates[_latest], _leftCoordinates[_latest + 1], _rightCoordinates[_rightCoordinates.Count - 2 - _latest],
					_rightCoordinates[_rightCoordinates.Count - 1 - _latest], _leftCoordinates[_latest]
				});
			var polygon = new Polygon(new List<LineString> { lineString });
			var feat = new Feature(polygon, _properties);
			_latest += 1;
			return JsonConvert.SerializeObject(feat);
		}

		/// <summary>
		/// Returns the live list, so changes made by callers affect later GeoJSON output.
		/// </summary>
		public IList<MiraPosition> GetRawPositions()
		{
			return _rawPositionData;
		}

		/// <summary>
		/// The first position is only stored; edge points start with the second one, and stationary
		/// positions are still appended before the distance check.
		/// </summary>
		public void AddPosition(MiraPosition miraPosition)
		{
			if (_rawPositionData.Count == 0)
			{
				_rawPositionData.Add(miraPosition);
				return;
			}
			_rawPositionData.Add(miraPosition);
			var startPos = _rawPositionData[_rawPositionData.Count - 2].Position;
			var latestPos = _rawPositionData[_rawPositionData.Count - 1].Position;
			var dist = startPos.DistanceTo(latestPos).ToMeters();

			//If we're standing still
			if (dist.Value < CROP_FIELD_CONSTANT) return;

			var heading = startPos.BearingTo(latestPos); //stored as degrees relative to north
			var angle90 = new DotSpatial.Positioning.Angle(heading.DecimalDegrees + 90);
			var originalLeftOffset = new DotSpatial.Positioning.Distance(leftOffset.XOffset, DotSpatial.Positioning.DistanceUnit.Meters);
			var originalRightOffset = new DotSpatial.Positioning.Distance(rightOffset.XOffset, DotSpatial.Positioning.DistanceUnit.Meters);
			var lenswpLeft = new DotSpatial.Positioning.Distance(leftOffset.YOffset, DotSpatial.Positioning.DistanceUnit.Meters);
			var lenswpRight = new DotSpatial.Positioning.Distance(rightOffset.YOffset, DotSpatial.Positioning.DistanceUnit.Meters);
			//New Latitude/Longitude as a result of adding a value x in the direction provided. All other coords will be resultant if a similar direction is used.
			var latestLeft = latestPos.TranslateTo(angle90, originalLeftOffset).TranslateTo(heading.DecimalDegrees, lenswpLeft);
			var latestRight = latestPos.TranslateTo(angle90, originalRightOffset).TranslateTo(heading.DecimalDegrees, lenswpRight);

			if (_rawPositionData.Count == 2)
			{
				// Only on the second position is the start edge emitted. It is moved forward by
				// the Y offset, e.g. a 0.1 m offset gives 0.1 m.
				var startingLeft = startPos.TranslateTo(angle90, originalLeftOffset).TranslateTo(heading.DecimalDegrees, lenswpLeft);
				var startingRight = startPos.TranslateTo(angle90, originalRightOffset).TranslateTo(heading.DecimalDegrees, lenswpRight);
				AddCScan(startingLeft.Latitude.DecimalDegrees, startingLeft.Longitude.DecimalDegrees, startingRight.Latitude.DecimalDegrees, startingRight.Longitude.DecimalDegrees);
			}

			AddCScan(latestLeft.Latitude.DecimalDegrees, latestLeft.Longitude.DecimalDegrees,
				latestRight.Latitude.DecimalDegrees, latestRight.Longitude.DecimalDegrees);
		}

		private void AddCScan(double leftLatitude, double leftLongitude, double rightLatitude, double rightLongitude)
		{
			_leftCoordinates.Add(new Position(leftLatitude, leftLongitude));
			_rightCoordinates.Insert(0, new Position(rightLatitude, rightLongitude));
		}

		/// <summary>
		/// Throws when no .yml name ends with the zero-padded id; the .mcor and time stamp files
		/// are not changed here.
		/// </summary>
		public void UpdateSwath(IList<string> files)
		{
			var swathNumber = SwathId.ToString().PadLeft(3, '0');
			ProjFile = new FileInfo(files.First(x => x.ToLower().EndsWith(swathNumber + ".yml")));
			var posFileName = files.FirstOrDefault(x => x.ToLower().EndsWith(swathNumber + ".mpos"));
			PosFile = posFileName == null ? null : new FileInfo(posFileName);
			// rdFiles is rebuilt from scratch, and a second .rad file for the same channel makes
			// Add throw.
			rdFiles = new Dictionary<int, (FileInfo, FileInfo)>();
			//Fill in the prjs first
			foreach (var file in files.Where(x => x.ToLower().EndsWith(".rad")))
			{
				var separatorIndex = file.LastIndexOf("_", StringComparison.Ordinal);
				if (separatorIndex == -1)
					continue;
				// The channel is the three characters after the last underscore, e.g. scan_004.rad
				// gives 4.
				var channel = int.Parse(file.Substring(separatorIndex + 1, 3));
				rdFiles.Add(channel, (new FileInfo(file), null));
			}

			foreach (var file in files.Where(x => x.ToLower().EndsWith(".rd7")))
			{
				var separatorIndex = file.LastIndexOf("_", StringComparison.Ordinal);
				if (separatorIndex == -1)
					continue;
				var channel = int.Parse(file.Substring(separatorIndex + 1, 3));
				// An .rd7 file fills the pair of a matching .rad file or starts a pair with no
				// projected file.
				if (rdFiles.ContainsKey(channel))
				{
					rdFiles[channel] = (rdFiles[channel].ProjectedFile, new FileInfo(file));
				}
				else
				{
					rdFiles.Add(channel, (null, new FileInfo(file)));
				}
			}

			//Update swath
			if (PositioningValid)
			{
				// Positions are appended without clearing the edge lists, so calling this method
				// twice adds the file's positions again.
				var gpsReader = UtilityMethods.ReadGpsPositions(PosFile.FullName);
				var dataFilter = new PositionFilter(0.001);
				var filtered = gpsReader.Where(x => dataFilter.Filter(x, false));
				foreach (var miraPosition in filtered)
				{
					AddPosition(miraPosition);
				}
			}
		}

		/// <summary>
		/// False when there is no position file or when opening it for reading raises an
		/// IOException, such as a missing or locked file; other exceptions propagate.
		/// </summary>
		private bool ValidatePositions()
		{
			if (PosFile == null) return false;
			FileStream stream = null;
			try
			{
				stream = PosFile.Open(FileMode.Open, FileAccess.Read);
			}
			catch (IOException)
			{
				return false;
			}
			finally
			{
				stream?.Close();
			}

			return true;
		}

		/// <summary>
		/// Uses the same open-and-close check as ValidatePositions, applied to the project file.
		/// </summary>
		private bool ValidateData()
		{
			FileStream stream = null;
			try
			{
				stream = ProjFile.Open(FileMode.Open, FileAccess.Read);
			}
			catch (IOException)
			{
				return false;
			}
			finally
			{
				stream?.Close();
			}

			return true;
		}
	}
}
