/*
 * Holds one channel's trace as raw bytes and lazily derives cached integer, normalized float,
 * minimum, maximum and zero-level values from them. IntSamples decodes Samples on first read and
 * the other derived values read IntSamples, so replacing Samples afterwards leaves the earlier
 * caches in place.
 */
using System.Linq;
using MIRAController.Models.Settings;
using MIRAController.Utils;

namespace MIRAController.Models.MiraData
{
	public class Trace
	{
		private float[] _floatSamples;
		private int[] _intSamples;
		private int? _maxSampleValue;
		private int? _minSampleValue;
		private int _timeZero;

		public Trace()
		{
		}

		public Trace(int channel, int traceNumber, byte[] samples)
		{
			Channel = channel;
			TraceNumber = traceNumber;
			Samples = samples;
		}

		public int Channel { get; set; }
		public int TraceNumber { get; set; }
		public byte[] Samples { get; set; }

		public float[] FloatSamples
		{
			get => _floatSamples ?? (_floatSamples = ConvertToFloatArray());
			set => _floatSamples = value;
		}

		public int[] IntSamples
		{
			get => _intSamples ?? (_intSamples = RdArrayConverter.GetInt32ArrayFromByteArray(Samples));
			set => _intSamples = value;
		}

		public int[] FilteredIntSamples { get; set; }
		public float? AvgFloat { get; set; }
		public long TriggPosition { get; set; }
		public float Min { get; set; }
		public float Max { get; set; }

		public int? MaxSampleValue
		{
			// Ignores the first TimeZero+30 samples; Max and Min throw when no samples remain
			// after that.
			get => _maxSampleValue ?? (_maxSampleValue = IntSamples.Skip(TimeZero + 30).Max());
			set => _maxSampleValue = value;
		}

		public int? MinSampleValue
		{
			get => _minSampleValue ?? (_minSampleValue = IntSamples.Skip(TimeZero + 30).Min());
			set => _minSampleValue = value;
		}

		public int TimeZero
		{
			// A result of 0 is not cached, so a zero level of 0 is recalculated on every read.
			get => _timeZero != 0 ? _timeZero : _timeZero = UtilityMethods.CalculateZerolevel(this);
			set => _timeZero = value;
		}

		public int TraceHeight { get; set; }
		public int TraceLength { get; set; }
		public int ZeroLevelOffset { get; set; }
		public int ChangedTrace { get; set; }
		public int RXno { get; set; }
		public int TXno { get; set; }
		public int nRuns { get; set; }
		public string ChannelInfo { get; set; }
		public string ToolTip1 { get; set; }
		public string ToolTip2 { get; set; }
		public string SignalPositionSliderToolTip { get; set; }

		/// <summary>
		/// Maps the full int range onto 0..1, e.g. int.MinValue gives 0, 0 gives about 0.5 and
		/// int.MaxValue gives 1, with float rounding.
		/// </summary>
		private float[] ConvertToFloatArray()
		{
			float floatMin = int.MinValue;
			float floatMax = int.MaxValue;

			var res = new float[IntSamples.Length];
			for (var i = 0; i < IntSamples.Length; i++)
			{
				res[i] = (IntSamples[i] - floatMin) / (floatMax - floatMin);
			}

			return res;
		}
	}
}
