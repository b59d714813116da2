/*
 * Spectrum of a block of samples: a Hann window, then an in-place radix-2 FFT. Calculate returns
 * one magnitude per bucket, n of them, so bucket i stands for i * samplesPerSecond / n Hz and the
 * upper half mirrors the lower.
 */
using System;

namespace StrobeTuner
{
    internal static class FftAlgorithm
    {
        /// <summary>
        /// Magnitudes of the n-point FFT of the first n samples; n must be a power of two.
        /// </summary>
        public static double[] Calculate(double[] samples, int n)
        {
            double[] re = new double[n];
            double[] im = new double[n];
            for (int i = 0; i < n; i++)
            {
                re[i] = samples[i] * 0.5 * (1.0 - Math.Cos(2.0 * Math.PI * i / (n - 1)));
            }

            // bit-reversal permutation
            for (int i = 1, j = 0; i < n; i++)
            {
                int bit = n >> 1;
                for (; (j & bit) != 0; bit >>= 1)
                {
                    j ^= bit;
                }
                j ^= bit;
                if (i < j)
                {
                    double t = re[i];
                    re[i] = re[j];
                    re[j] = t;
                }
            }

            for (int len = 2; len <= n; len <<= 1)
            {
                double angle = -2.0 * Math.PI / len;
                for (int start = 0; start < n; start += len)
                {
                    for (int k = 0; k < len / 2; k++)
                    {
                        double wr = Math.Cos(angle * k);
                        double wi = Math.Sin(angle * k);
                        int a = start + k;
                        int b = a + len / 2;
                        double xr = re[b] * wr - im[b] * wi;
                        double xi = re[b] * wi + im[b] * wr;
                        re[b] = re[a] - xr;
                        im[b] = im[a] - xi;
                        re[a] += xr;
                        im[a] += xi;
                    }
                }
            }

            double[] magnitudes = new double[n];
            for (int i = 0; i < n; i++)
            {
                magnitudes[i] = Math.Sqrt(re[i] * re[i] + im[i] * im[i]);
            }
            return magnitudes;
        }
    }
}
