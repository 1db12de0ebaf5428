// Stand-in for Accord.Math.FourierTransform (Accord.Math package): the in-place discrete Fourier
// transform of a complex array, handed on to MathNet.Numerics.
using System.Numerics;
using MathNet.Numerics.IntegralTransforms;

namespace Accord.Math
{
    public static class FourierTransform
    {
        public enum Direction
        {
            /// <summary>X[k] = sum of x[n]·e^(-2πi·kn/N), not scaled.</summary>
            Forward = 1,
            /// <summary>x[n] = (1/N)·sum of X[k]·e^(+2πi·kn/N), so it undoes Forward.</summary>
            Backward = -1
        }

        /// <summary>
        /// Transforms <paramref name="data"/> in place. Any length is accepted.
        /// </summary>
        public static void FFT(Complex[] data, Direction direction)
        {
            // Matlab's convention: forward with exponent -1 and no scaling, inverse scaled by 1/N.
            if (direction == Direction.Forward)
                Fourier.Forward(data, FourierOptions.Matlab);
            else
                Fourier.Inverse(data, FourierOptions.Matlab);
        }
    }
}
