/*
 * Turns a set of traces into byte rows for display: optional subtraction of the per-sample mean, a
 * gain that ramps with sample index, clamping to the raw sample range and scaling to 0..255. Only
 * the first LowerSample samples of each trace are used, so SetVisualizationRegions must be called
 * first and every trace needs at least that many samples. FourierTransformTrace separately returns
 * the forward FFT of one trace.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Collections.Generic;
using Accord.Math;
using MIRAController.Messages;
using MIRAController.Models;
using MIRAController.Models.MiraData;
using MIRAController.ViewModels.Utils;
using Newtonsoft.Json;

namespace MIRAController.Services
{
	public class TraceProcessingService
	{
		private VisualizationRegions visualizationRegions;

		public void SetVisualizationRegions(VisualizationRegions VisualizationRegions)
		{
			this.visualizationRegions = VisualizationRegions;
		}

		public byte[][] ProcessTraces(IList<Trace> traces, bool backgroundFilter, float gain)
		{
			// With the filter off the average stays all zeros, so the subtraction in the
			// conversion changes nothing.
			int[] average = new int[visualizationRegions.LowerSample];
			if (backgroundFilter)
			{
				average = ComputeAverage(traces);
			}

			
			return ConvertTracesToByteArrays(traces, average, gain);
		}

		/// <summary>
		/// The range comes from raw samples before background removal and gain; an empty list
		/// leaves it at (double.MinValue, double.MaxValue).
		/// </summary>
		private (double maxValue, double minValue) GetMinMaxValues(IList<Trace> traces)
		{
			var maxValue = double.MinValue;
			var minValue = double.MaxValue;
			foreach (var trace in traces)
			{
				var samples = trace.IntSamples;
				for (var j = 0; j < visualizationRegions.LowerSample; j++)
				{
					if (samples[j] > maxValue) maxValue = samples[j];
					if (samples[j] < minValue) minValue = samples[j];
				}
			}

			return (maxValue, minValue);
		}

		private byte[][] ConvertTracesToByteArrays(IList<Trace> traces, int[] avg, double gain)
		{
			var result = new byte[traces.Count][];
			var (maxValue, minValue) = GetMinMaxValues(traces);

			// Zero bounds are replaced so that all-zero input gives the range -1..1 and the
			// division below stays defined.
			maxValue = maxValue == 0 ? 1 : maxValue;
			minValue = minValue == 0 ? -1 : minValue;
			
			var max = Math.Abs(maxValue) > Math.Abs(minValue) ? Math.Abs(maxValue) : Math.Abs(minValue);
			// Scale from the largest absolute sample, e.g. peak 1,000,000 and gain 1 gives gainIncrease ≈
			// 536,871.
			var gainIncrease = 2147483648d / max * gain * 250d;

			// Gain is 1 up to TimeZero + 30 of the first trace, then ramps linearly. It reaches
			// about 1 + gainIncrease at LowerSample. First throws on an empty list.
			var t0 = traces.First().TimeZero + 30;
			for (var c = 0; c < traces.Count; ++c)
			{
				var gainedSamples = new byte[visualizationRegions.LowerSample];
				var samples = traces[c].IntSamples;
				var gainSlope = gainIncrease / (visualizationRegions.LowerSample - t0);
				// The caller's gain only enters through gainIncrease; from here on the variable
				// holds each sample's ramp factor.
				gain = 1;
				for (var i = 0; i < visualizationRegions.LowerSample; ++i)
				{
					if (i > t0)
						gain = 1 + gainSlope * (i - t0);
					var clamped = Clamp(((double)samples[i] - avg[i]) * gain, maxValue, minValue);
					// Maps minValue..maxValue onto 0..255 and truncates, e.g. with range
					// -1000..1000 a value of 0 gives 127.5 and then 127.
					gainedSamples[i] = (byte)((clamped - minValue) * 255 / (maxValue - minValue));
				}

				result[c] = gainedSamples;
			}

			return result;
		}

		private int[] ComputeAverage(IList<Trace> traces)
		{
			
			var avg = new double[visualizationRegions.LowerSample];
			foreach (var trace in traces)
			{
				var samples = trace.IntSamples;
				for (var i = 0; i < visualizationRegions.LowerSample; ++i)
					avg[i] = avg[i] + ((double)samples[i] / traces.Count);
			}

			return avg.Select(x => (int)Math.Round(x)).ToArray();
		}

		private static double Clamp(double gained, double max, double min)
		{
			return gained > max ? max : (gained < min ? min : gained);
		}

		public Complex[] FourierTransformTrace(int[] traceSamples)
		{
			var data = _prepareTrace(traceSamples).ToArray();
			Accord.Math.FourierTransform.FFT(data, Accord.Math.FourierTransform.Direction.Forward);
			return data;
		}

		private IEnumerable<Complex> _prepareTrace(IEnumerable<int> trace)
		{
			return trace.Select(x => new Complex(x, 0));
		}
	}
}
