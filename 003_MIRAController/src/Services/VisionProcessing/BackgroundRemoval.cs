using System;
using System.Linq;
using GalsaTro.OBNEVAN.Files.Data.Profile;
using GalsaTro.OBNEVAN.Files.Data.Trace;

namespace MIRAController.Services.VisionProcessing
{
	/// <summary>
	/// Background removal filter, should only be used on int datatypes.
	/// </summary>
	public class BackgroundRemoval : IFilter
	{
		private long[] _sum;
		private int _winLen;

		public BackgroundRemoval(int winLen)
		{
			this._winLen = winLen;
		}

		/// <summary>
		/// For each sample index, subtracts a moving average taken across neighbouring traces.
		/// Samples change in place and are then re-added to the profile. An empty profile is left
		/// untouched.
		/// </summary>
		public void Filter(Profile<int> profile)
		{
			var traces = profile.GetCachedTraces();
			var nTraces = traces.Count;
			if (traces.FirstOrDefault() == null)
				return;
			var traceLen = traces.FirstOrDefault().Samples.Length;
			var traceArray = new double[nTraces];
			var avgArray = new double[nTraces];

			for (var sInd = 0; sInd < traceLen; ++sInd)
			{
				// For each sample
				for (int i = 0; i < nTraces; i++)
				{
					traceArray[i] = traces[i].Samples[sInd];
				}

				MovingAverage(traceArray, avgArray, _winLen);

				for (var i = 0; i < nTraces; i++)
				{
					// Convert.ToInt32 throws if the rounded average is outside int range.
					traces[i].Samples[sInd] -= Convert.ToInt32(Math.Round(avgArray[i]));
				}
			}
			
			profile.AddTraces(traces);
		}
		
		/// <summary>
		/// Computes the moving average filter of input data vector vec and store result in movingAvgVec.
		/// </summary>
		/// <param name="vec">double[] - Input data</param>
		/// <param name="movingAvgVec">double[] - Output moving average data</param>
		/// <param name="winLen">int - Window length</param>
		public static void MovingAverage(double[] vec, double[] movingAvgVec, int winLen)
		{
			if (vec.Length != movingAvgVec.Length) {
				throw new ArgumentException("Vectors needs to be the same length");
			}

			// If the window is longer than the data, every output is the plain mean.
			if (winLen > vec.Length) {
				double total = 0.0;
				for (int i = 0; i < vec.Length; ++i) {
					total = total + vec[i];
				}

				double average = total / vec.Length;
				for (int i = 0; i < movingAvgVec.Length; ++i) {
					movingAvgVec[i] = average;
				}

				return;
			}


			double sum = 0;
			// Half-window offset. Math.Round rounds halves to even: winLen 4 gives 2, winLen 6
			// gives 2.
			int offset = Convert.ToInt32(Math.Round((winLen - 1) / 2.0));
			// First point
			for (int i = 0; i < winLen; ++i) {
				// Seeds the running mean with the first winLen values, the window of index offset.
				sum += vec[i] / winLen;
			}
			movingAvgVec[offset] = sum;

			// Middle averages
			for (int j = offset + 1; j < vec.Length - winLen + offset + 1; ++j) {
				// Slides the window by one: the oldest value leaves and the next one enters.
				sum += (-vec[j - offset - 1] + vec[j - offset - 1 + winLen]) / winLen;
				movingAvgVec[j] = sum;
			}

			//Edges
			for (int i = 0; i < offset; ++i) {
				movingAvgVec[i] = movingAvgVec[offset];
			}

			for (int i = vec.Length - winLen + offset + 1; i < vec.Length; ++i) {
				movingAvgVec[i] = movingAvgVec[vec.Length - winLen + offset];
			}
		}
	}
}
