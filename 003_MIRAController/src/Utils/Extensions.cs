using System;
using System.Collections.Generic;
using System.Linq;

namespace MIRAController.Utils
{
    public static class Extensions
    {
        /// <summary>
        /// Keeps the first item of each key, in the original order.
        /// </summary>
        public static IEnumerable<T> DistinctBy<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector)
        {
            var seenKeys = new HashSet<TKey>();
            foreach (var item in source)
            {
                if (seenKeys.Add(keySelector(item)))
                {
                    yield return item;
                }
            }
        }

        /// <summary>
        /// True for null as well as for a sequence without items.
        /// </summary>
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> source)
        {
            return source == null || !source.Any();
        }

        /// <summary>
        /// True when the value lies within 1e-9 of zero.
        /// </summary>
        public static bool IsZero(this double value)
        {
            return Math.Abs(value) < 1e-9;
        }

        /// <summary>
        /// Swaps the byte order: 0x0A000102 gives 0x0201000A.
        /// </summary>
        public static uint ReverseBytes(this uint value)
        {
            return (value & 0x000000FFu) << 24 | (value & 0x0000FF00u) << 8 |
                   (value & 0x00FF0000u) >> 8 | (value & 0xFF000000u) >> 24;
        }

        /// <summary>
        /// A copy of length items starting at index.
        /// </summary>
        public static T[] SubArray<T>(this T[] data, int index, int length)
        {
            var result = new T[length];
            Array.Copy(data, index, result, 0, length);
            return result;
        }

        /// <summary>
        /// True when the time lies from start to end, both included.
        /// </summary>
        public static bool IsBetween(this DateTime time, DateTime start, DateTime end)
        {
            return time >= start && time <= end;
        }

        /// <summary>
        /// Finds the peaks (maxima) and valleys (minima) of a signal, as (index, value) pairs in
        /// index order. A maximum counts once the signal has fallen more than delta below it, and a
        /// minimum once it has risen more than delta above it, so ripples smaller than delta are
        /// passed over. The search starts looking for a maximum.
        /// </summary>
        public static List<(int Index, float Value)> PeakDet(this float[] values, float delta)
        {
            return Peaks(values.Select(v => (double)v).ToArray(), delta).Select(p => (p.Index, (float)p.Value)).ToList();
        }

        /// <summary>
        /// PeakDet for whole-number samples, worked out in double so that samples near the ends of
        /// the int range do not overflow against delta.
        /// </summary>
        public static List<(int Index, int Value)> IntPeakDet(this int[] values, int delta)
        {
            return Peaks(values.Select(v => (double)v).ToArray(), delta).Select(p => (p.Index, (int)p.Value)).ToList();
        }

        private static List<(int Index, double Value)> Peaks(double[] values, double delta)
        {
            var peaks = new List<(int Index, double Value)>();
            var max = double.NegativeInfinity;
            var min = double.PositiveInfinity;
            var maxIndex = -1;
            var minIndex = -1;
            var lookForMax = true;

            for (var i = 0; i < values.Length; i++)
            {
                var value = values[i];
                if (value > max)
                {
                    max = value;
                    maxIndex = i;
                }
                if (value < min)
                {
                    min = value;
                    minIndex = i;
                }

                if (lookForMax)
                {
                    if (value < max - delta)
                    {
                        peaks.Add((maxIndex, max));
                        min = value;
                        minIndex = i;
                        lookForMax = false;
                    }
                }
                else if (value > min + delta)
                {
                    peaks.Add((minIndex, min));
                    max = value;
                    maxIndex = i;
                    lookForMax = true;
                }
            }

            return peaks;
        }
    }
}
