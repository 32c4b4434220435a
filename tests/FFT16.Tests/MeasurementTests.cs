/*
 * xUnit tests for the ADMH capture path and its math helpers. Each measurement sets a tone per
 * channel through the native stub, then applies settings, starts the board, fires a software
 * trigger and waits for the WaveArrived callback to turn each channel's codes into a spectrum.
 * Other tests cover open and start failures, FFT scaling, window functions and code-to-voltage
 * conversion. Settings builds the capture settings, and PeakFrequency turns a spectrum's largest
 * bin into hertz.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

// One board: the stand-in holds it for one ADMH at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LORSANIX.Tests
{
    public class MeasurementTests
    {
        /// <summary>
        /// Sets the tone that the board will return for a channel, given its frequency in hertz and
        /// its amplitude in volts; channel 0 is read as CH1 and channel 1 as CH2.
        /// </summary>
        [DllImport("TUSBADMH.dll")]
        static extern void Tusbadmh_Stub_Signal(int ch, double hz, double volts);

        // As FFTAnalyserSettings.CreateADMHSettings makes them, with its defaults but for ratio and size.
        static ADMHSettings Settings(short ratio, int exponent)
        {
            return new ADMHSettings
            {
                ClockSource = ClockSource.Int200Meg, ClockDivisionRatio = ratio,
                CycleLength = 1 << exponent, CycleLength_ExponentOf2 = exponent, PretriggerLength = 0,
                Triggermode = Triggermode.Software, OperationMode = OperationMode.Trigger, FetchedChannel = FetchedChannel.Both,
                Average = 0, ThresholdDeadZone = 800, ThresholdLevel = 1,
                InputTypeCh1 = InputType.Bipolar, InputTypeCh2 = InputType.Bipolar, WindowFunction = WindowFunction.HAMMING,
            };
        }

        // The largest bin above DC and below n/2, as FFTAnalyserScreen's displayPeak finds it, in hertz.
        static double PeakFrequency(double[] spectrum, ADMHSettings s)
        {
            // Starting at 1 skips the DC bin, and the n/2 bound skips the mirrored upper half. The
            // strict < keeps the first of equal maxima.
            var maxIndex = 1;
            for (var i = maxIndex + 1; i < spectrum.Length / 2; i++)
                if (spectrum[maxIndex] < spectrum[i]) maxIndex = i;
            // Sample rate divided by point count, times the bin index. For ratio 7 and 4096
            // points, 200e6/8/4096 ≈ 6103.5 Hz per bin, so bin 328 gives about 2.002 MHz.
            return s.ClockSource.ToNumber() / (s.ClockDivisionRatio + 1) * maxIndex / s.CycleLength;
        }

        [Fact]
        public void Measurement_FindsEachChannelsTone_AgainWithNewSettings()
        {
            Tusbadmh_Stub_Signal(0, 2.0e6, 0.5);
            Tusbadmh_Stub_Signal(1, 5.5e6, 0.25);
            double[] peaks = null;
            var arrived = new AutoResetEvent(false);
            var admh = new ADMH();
            admh.Open();
            try
            {
                // As MainWindowVM's adcResultArrived joins it.
                admh.WaveArrived += sender =>
                {
                    // Stopping here leaves the board idle, so the next pass can change Settings
                    // and call Start again.
                    admh.Stop();
                    // Converts codes to volts, applies the window, then takes an FFT of 2^exponent
                    // points for each channel.
                    peaks = new[] { Channel.CH1, Channel.CH2 }.Select(ch => PeakFrequency(admh.CodeToVoltage(admh.GetWave(ch), ch)
                        .ApplyWindowFunction(admh.Settings.WindowFunction).FFT(admh.Settings.CycleLength_ExponentOf2), admh.Settings)).ToArray();
                    // AutoResetEvent clears after each WaitOne, so every pass waits for its own
                    // wave.
                    arrived.Set();
                };
                // Two passes, one at 4096 points and one at 16384 points, show that replaced
                // settings take effect.
                foreach (var (ratio, exponent) in new[] { ((short)7, 12), ((short)15, 14) })
                {
                    admh.Settings = Settings(ratio, exponent);
                    admh.Start();
                    admh.SoftwareTrigger();
                    Assert.True(arrived.WaitOne(10000), "no wave arrived");
                    // The allowed error is one bin, about 6103.5 Hz in the first pass and about
                    // 762.9 Hz in the second.
                    var bin = 200.0e6 / (ratio + 1) / (1 << exponent);
                    Assert.InRange(peaks[0], 2.0e6 - bin, 2.0e6 + bin);
                    Assert.InRange(peaks[1], 5.5e6 - bin, 5.5e6 + bin);
                }
            }
            finally
            {
                admh.Close();
            }
        }

        [Fact]
        public void Board_ErrorPaths()
        {
            var holder = new ADMH();
            holder.Open();
            try
            {
                // Opening a second ADMH while holder has the board open throws an IOException.
                var e = Assert.Throws<IOException>(() => new ADMH().Open());
                Assert.Equal("指定したデバイスが見つかりません．", e.Message); // id 15's answer, not id 0's

                var admh = new ADMH();
                // Start with no Settings assigned throws.
                Assert.Throws<ArgumentNullException>(() => admh.Start());
                admh.Settings = Settings(7, 12);
                // Before any capture, GetWave returns null.
                Assert.Null(admh.GetWave(Channel.CH1));
            }
            finally
            {
                holder.Close();
            }
        }

        [Fact]
        public void Spectrum_FFTAndWindowFunctions()
        {
            // 256 = 2^8, which matches FFT(8).
            const int n = 256, k = 10;
            var spectrum = Enumerable.Range(0, n).Select(i => 0.8 * Math.Cos(2 * Math.PI * k * i / n)).ToArray().FFT(8);
            // A cosine of amplitude 0.8 reads 0.4 at bin k, and every other bin below n/2 is near
            // zero.
            Assert.Equal(0.4, spectrum[k], 9);
            Assert.All(Enumerable.Range(0, n / 2).Where(i => i != k), i => Assert.True(spectrum[i] < 1e-9));

            var hann = WindowFunction.HANN.GetFunc();
            // The Hann window's argument is a fraction of the window length: 0 at both ends and 1
            // at the centre.
            Assert.Equal(0.0, hann(0.0), 12);
            Assert.Equal(1.0, hann(0.5), 12);
            Assert.Equal(0.0, hann(1.0), 12);
            // RECT leaves the samples unchanged.
            Assert.Equal(new[] { 0.3, -0.7, 1.0 }, new[] { 0.3, -0.7, 1.0 }.ApplyWindowFunction(WindowFunction.RECT));
        }

        [Fact]
        public void Conversions_ExternalClockAndUnipolarCodes()
        {
            // An external clock has no known rate, so its number is NaN and PeakFrequency would
            // give NaN.
            Assert.True(double.IsNaN(ClockSource.External.ToNumber()));

            var admh = new ADMH { Settings = new ADMHSettings { InputTypeCh1 = InputType.Unipolar } };
            // With Unipolar input on CH1, code 16384 maps to 1.0 V.
            Assert.Equal(1.0, admh.CodeToVoltage(16384, Channel.CH1));
        }
    }
}
