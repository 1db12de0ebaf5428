/*
 * Multiplies each sample at index j from startOffset onward by (j − startOffset) × gain, rounding
 * and saturating to the int range, and writes the traces back to the profile. Samples before
 * startOffset keep their values, and the sample at startOffset becomes 0. E.g. gain 0.5,
 * startOffset 10 and sample 100 at j = 14 gives 200.
 */
using System;
using System.Linq;
using GalsaTro.OBNEVAN.Files.Data.Profile;
using GalsaTro.OBNEVAN.Files.Data.Trace;

namespace MIRAController.Services.VisionProcessing
{
	public class LinearGain : IFilter
	{
		public LinearGain()
		{
		}

		/// <summary>
		/// Do a linear amplification over all data with zero gain until startOffset.
		/// </summary>
		public void Filter(Profile<int> profile, double gain, int startOffset = 0)
		{
			var traces = profile.GetCachedTraces();
			var nTraces = traces.Count;
			if (nTraces < 1) return;
			var traceLen = traces.FirstOrDefault().Samples.Length;
			for (var i = 0; i < nTraces; ++i)
			{
				for (var j = startOffset; j < traceLen; ++j)
				{
					var amplified = (j - startOffset) * gain * traces[i].Samples[j];
					var newSample = (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, Math.Round(amplified)));
					traces[i].Samples[j] = newSample;
				}
			}

			profile.AddTraces(traces);
		}
	}
}
