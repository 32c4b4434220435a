/*
 * Extension helpers for spectrum analysis: map a clock-source value to a number, map a
 * window-function value to a weighting lambda, and turn a sampled waveform into a magnitude
 * spectrum. ApplyWindowFunction and FFT both overwrite the array they receive and return that same
 * array. Calls can therefore be chained, as in waveform.ApplyWindowFunction(w).FFT(e), but the
 * caller's original samples are lost. FFT hands the complex transform to the private _FFTRFT
 * routine, which works in place on separate real and imaginary arrays.
 */
using System;

namespace LORSANIX
{
    static class ExtensionFunction
    {
        /** ////////////////////////////////////////////////////////////////////
          * ToNumber
          *////////////////////////////////////////////////////////////////////
        public static double ToNumber(this ClockSource clock)
        {
            // Returns the clock rate as a plain number; for example, Int20Meg48 gives 20 480 000.
            switch (clock)
            {
                case ClockSource.Int200Meg:     return 200.0e6;
                case ClockSource.Int20Meg48:    return 20.48e6;
                case ClockSource.Int16Meg384:   return 16.384e6;
                case ClockSource.Int12Meg8:     return 12.80e6;
                case ClockSource.Int1Meg92:     return 1.920e6;
                // Any unlisted member yields NaN, which spreads through later arithmetic instead
                // of throwing.
                default:                        return double.NaN;
            }
        }

        /** ////////////////////////////////////////////////////////////////////
          * GetFunc
          *////////////////////////////////////////////////////////////////////
        public static Func<double, double> GetFunc(this WindowFunction func)
        {
            // Each lambda takes x in the range [0, 1), as ApplyWindowFunction supplies it, and
            // returns the weight for that sample position.
            switch (func)
            {
                case WindowFunction.FLAT_TOP:
                    // The weights are not normalised to a peak of 1. At x = 0.5 this sums to 1 +
                    // 1.93 + 1.29 + 0.388 + 0.032 = 4.64, while HANN and HAMMING peak at 1.
                    return (x) => 1 - 1.93 * Math.Cos(2 * Math.PI * x)
                                    + 1.29 * Math.Cos(4 * Math.PI * x)
                                    - 0.388 * Math.Cos(6 * Math.PI * x)
                                    + 0.032 * Math.Cos(8 * Math.PI * x);
                case WindowFunction.HAMMING:
                    return (x) => 0.54 - 0.46 * Math.Cos(2 * Math.PI * x);
                case WindowFunction.HANN:
                    return (x) => 0.5 - 0.5 * Math.Cos(2 * Math.PI * x);
                case WindowFunction.SINE:
                    return (x) => Math.Sin(Math.PI * x);
                case WindowFunction.BLACKMAN:
                    return (x) => 0.42 - 0.5 * Math.Cos(2 * Math.PI * x)
                                        + 0.08 * Math.Cos(4 * Math.PI * x);
                case WindowFunction.RECT:
                default:
                    // RECT and any unrecognised value both weight every sample by 1, leaving the
                    // waveform unchanged.
                    return (x) => 1;
            }
        }

        /** ////////////////////////////////////////////////////////////////////
          * ApplyWindowFunction
          *////////////////////////////////////////////////////////////////////
        public static double[] ApplyWindowFunction
            (this double[] waveform, WindowFunction window)
        {
            // The lambda is fetched once, outside the loop, rather than once per sample.
            var func = GetFunc(window);
            // x = i / Length never reaches 1, which gives a periodic window. For Length 4, HANN
            // gives weights 0, 0.5, 1 and 0.5.
            for (var i = 0; i < waveform.Length; i++)
                waveform[i] = waveform[i] * func((double)i / waveform.Length);
            return waveform;
        }

        /** ////////////////////////////////////////////////////////////////////
          * FFT
          *////////////////////////////////////////////////////////////////////
        public static double[] FFT(this double[] waveform, int exponent)
        {
            // The imaginary input starts as all zeros, so the transform treats the waveform as
            // real samples.
            var y = new double[waveform.Length];
            // Passing -1 as the sign selects the forward twiddle direction, and it also triggers
            // the 1/n scaling inside _FFTRFT.
            _FFTRFT(waveform, y, exponent, -1);
            // Replaces each sample with the modulus of its complex bin, so bin i ends up as |X_i|
            // / n.
            for (var i = 0; i < waveform.Length; i++)
                waveform[i] = Math.Sqrt(waveform[i] * waveform[i] + y[i] * y[i]);
            return waveform;
        }

        /// <summary>
        /// Runs an in-place radix-2 transform on n = 2^l points of x (real part) and y (imaginary
        /// part). Both arrays need at least n elements, and elements past n are left untouched.
        /// </summary>
        private static void _FFTRFT(double[] x, double[] y, int l, double f)
        {
            var n = (int)Math.Pow(2, l);
            // l2 is the offset used to build the bit-reversed index of the upper half of each
            // butterfly pair.
            var l2 = n / 2;
            var n2 = n / 2;
            var th2 = 2.0 * Math.PI / n;
            int j, j1, j2;
            // k[i] tracks which output bin slot i will hold, so the transform can finish with a
            // single unscrambling pass.
            var k = new int[n];
            // Butterfly spans halve on each stage, from n/2 down to 1, which gives l stages in
            // total.
            for (int m = n2; m >= 1; m /= 2)
            {
                for (int i = 0; i < n; i += 2 * m)
                {
                    // Each twiddle angle comes from the bin index recorded so far for the block.
                    // For n = 4, k ends as 0, 2, 1, 3, the bit reversal of the indices.
                    j = k[i] / 2;
                    j1 = j + l2;
                    double cs = Math.Cos(th2 * j);
                    // The sign of f is applied only to the sine, so the twiddle factor is cos θ +
                    // i·f·sin θ.
                    double sn = Math.Sin(f * th2 * j);
                    for (int i1 = i; i1 < i + m; i1++)
                    {
                        j2 = i1 + m;
                        // Multiplies the lower element of the pair by the twiddle factor, then
                        // adds and subtracts it from the upper element.
                        double xr = x[j2] * cs - y[j2] * sn;
                        double xi = y[j2] * cs + x[j2] * sn;
                        x[j2] = x[i1] - xr;
                        y[j2] = y[i1] - xi;
                        x[i1] = x[i1] + xr;
                        y[i1] = y[i1] + xi;
                        k[i1] = j;
                        k[j2] = j1;
                    }
                }
            }
            // Only the forward transform (f < 0) is divided by n.
            if (f < 0)
            {
                for (var i = 0; i < n; i++)
                {
                    x[i] /= n;
                    y[i] /= n;
                }
            }
            for (var i = 0; i < n; i++)
            {
                j = k[i];
                // The j > i test swaps each pair exactly once. Swapping on both visits would undo
                // the reorder.
                if (j > i)
                {
                    double xr = x[i];
                    x[i] = x[j];
                    x[j] = xr;
                    xr = y[i];
                    y[i] = y[j];
                    y[j] = xr;
                }
            }
        }
    }
}
