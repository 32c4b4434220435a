/*
 * Holds the analyser's user-facing settings as WPF dependency properties so they can be bound, and
 * converts them into an ADMHSettings for acquisition. The display values Ref, Div, Centre and Span
 * are clamped by coerce callbacks through the two Constrain overloads, so out-of-range input is
 * replaced by the nearest limit rather than rejected. CreateADMHSettings first pulls
 * ClockDivisionRatio back into the range that keeps Operatingfrequency between 1 MHz and 25 MHz.
 * It then copies the clock, window and sample-count values and fixes the remaining acquisition
 * parameters.
 */
using System;
using System.Windows;


namespace LORSANIX
{
    class FFTAnalyserSettings : DependencyObject
    {
        #region DependencyProperty
        public static readonly DependencyProperty WindowFunctionProperty = DependencyProperty.Register("WindowFunction", typeof(WindowFunction), typeof(FFTAnalyserSettings));
        public static readonly DependencyProperty NumberOfSamplesExponentOf2Property = DependencyProperty.Register("NumberOfSamplesExponentOf2", typeof(Int32), typeof(FFTAnalyserSettings));
        public static readonly DependencyProperty ClockSourceProperty = DependencyProperty.Register("ClockSource", typeof(ClockSource), typeof(FFTAnalyserSettings));
        public static readonly DependencyProperty ClockDivisionRatioProperty = DependencyProperty.Register("ClockDivisionRatio", typeof(Byte), typeof(FFTAnalyserSettings));
        /// <summary>
        /// Ref defaults to 0 and is held to −60..40; setting 55 stores 40.
        /// </summary>
        public static readonly DependencyProperty RefProperty = DependencyProperty.Register("Ref", typeof(Int32), typeof(FFTAnalyserSettings), new PropertyMetadata(0, null, (CoerceValueCallback)delegate(DependencyObject target, Object value)
        {
            return Constrain((Int32)value, -60, 40);
        }));
        /// <summary>
        /// Div defaults to 20 and is held to 1..40.
        /// </summary>
        public static readonly DependencyProperty DivProperty = DependencyProperty.Register("Div", typeof(Int32), typeof(FFTAnalyserSettings), new PropertyMetadata(20, null, (CoerceValueCallback)delegate(DependencyObject target, Object value)
        {
            return Constrain((Int32)value, 1, 40);
        }));
        /// <summary>
        /// Centre defaults to 1,000,000 and is held to 10..20,000,000.
        /// </summary>
        public static readonly DependencyProperty CentreProperty = DependencyProperty.Register("Centre", typeof(double), typeof(FFTAnalyserSettings), new PropertyMetadata(1.0 * 1000 * 1000, null, (CoerceValueCallback)delegate(DependencyObject target, Object value)
        {
            return Constrain((Double)value, 10, 20.0 * 1000 * 1000);
        }));
        /// <summary>
        /// Span defaults to 2,000,000 and is held to 10..40,000,000, twice the Centre upper limit.
        /// </summary>
        public static readonly DependencyProperty SpanProperty = DependencyProperty.Register("Span", typeof(double), typeof(FFTAnalyserSettings), new PropertyMetadata(2.0 * 1000 * 1000, null, (CoerceValueCallback)delegate(DependencyObject target, Object value)
        {
            return Constrain((Double)value, 10, 20.0 * 1000 * 1000 * 2);
        }));
        public static readonly DependencyProperty ShowPeakMarkerProperty = DependencyProperty.Register("ShowPeakMarker", typeof(bool), typeof(FFTAnalyserSettings), new PropertyMetadata(true));
        #endregion

        /// <summary>
        /// Returns min when value is below it, max when value is above it, and value unchanged
        /// otherwise.
        /// </summary>
        static Int32 Constrain(Int32 value, Int32 min, Int32 max)
        {
            if (value < min)
            {
                return min;
            }
            else if (value > max)
            {
                return max;
            }
            return value;
        }

        static Double Constrain(Double value, Double min, Double max)
        {
            if (value < min)
            {
                return min;
            }
            else if (value > max)
            {
                return max;
            }
            return value;
        }

        #region GetSet
        public WindowFunction WindowFunction
        {
            get { return (WindowFunction)GetValue(WindowFunctionProperty); }
            set { SetValue(WindowFunctionProperty, value); }
        }

        public Int32 NumberOfSamplesExponentOf2
        {
            get { return (int)GetValue(NumberOfSamplesExponentOf2Property); }
            set { SetValue(NumberOfSamplesExponentOf2Property, value); }
        }

        public ClockSource ClockSource
        {
            get { return (ClockSource)GetValue(ClockSourceProperty); }
            set { SetValue(ClockSourceProperty, value); }
        }

        public Byte ClockDivisionRatio
        {
            get { return (byte)GetValue(ClockDivisionRatioProperty); }
            set { SetValue(ClockDivisionRatioProperty, value); }
        }

        public Int32 Ref
        {
            get { return (int)GetValue(RefProperty); }
            set { SetValue(RefProperty, value); }
        }

        public Int32 Div
        {
            get { return (int)GetValue(DivProperty); }
            set { SetValue(DivProperty, value); }
        }

        public Double Operatingfrequency
        {
            // Clock rate divided by ClockDivisionRatio + 1, the same divisor ADMH.IndexToTime
            // applies per sample.
            get { return (this.ClockSource.ToNumber()) / (this.ClockDivisionRatio + 1); }
        }

        /// <summary>
        /// 2 raised to the exponent; the default 12 gives 4096.
        /// </summary>
        public Int32 NumberOfSamples { get { return (int)Math.Pow(2, NumberOfSamplesExponentOf2); } }

        public Double Centre
        {
            get { return (Double)GetValue(CentreProperty); }
            set { SetValue(CentreProperty, value); }
        }

        public Double Span
        {
            get { return (Double)GetValue(SpanProperty); }
            set { SetValue(SpanProperty, value); }
        }

        public Boolean ShowPeakMarker
        {
            get { return (bool)GetValue(ShowPeakMarkerProperty); }
            set { SetValue(ShowPeakMarkerProperty, value); }
        }
        #endregion


        /// <summary>
        /// Ref, Div, Centre, Span and ShowPeakMarker take their defaults from property metadata;
        /// only these four are set here.
        /// </summary>
        public FFTAnalyserSettings()
        {
            this.WindowFunction = WindowFunction.HAMMING;
            this.NumberOfSamplesExponentOf2 = 12;
            this.ClockSource = ClockSource.Int200Meg;
            this.ClockDivisionRatio = 7;
        }

        /// <summary>
        /// Changes this object's ClockDivisionRatio as a side effect when the operating frequency
        /// is out of range. If ToNumber gives 200,000,000 and the ratio is 3 (50 MHz), the ratio
        /// becomes 200e6 / 25e6 − 1 = 7. A ratio of 255 (about 0.78 MHz) becomes 200e6 / 1e6 − 1 =
        /// 199. The byte cast drops any fraction.
        /// </summary>
        public ADMHSettings CreateADMHSettings()
        {
            var s = new ADMHSettings();

            if (this.Operatingfrequency < 1.0 * 1000 * 1000)
            {
                this.ClockDivisionRatio = (byte)(ClockSource.ToNumber() / (1.0 * 1000 * 1000) - 1);
            }
            else if (this.Operatingfrequency > 25.0 * 1000 * 1000)
            {
                this.ClockDivisionRatio = (byte)(ClockSource.ToNumber() / (25.0 * 1000 * 1000) - 1);
            }

            s.ClockSource = this.ClockSource;
            s.ClockDivisionRatio = this.ClockDivisionRatio;
            // Computed from the exponent again, matching NumberOfSamples.
            s.CycleLength = (int)Math.Pow(2, NumberOfSamplesExponentOf2);
            s.CycleLength_ExponentOf2 = NumberOfSamplesExponentOf2;
            // The remaining fields are fixed: software trigger with no pretrigger, both channels,
            // no averaging, and bipolar input on both channels.
            s.PretriggerLength = 0;
            s.Triggermode = Triggermode.Software;
            s.OperationMode = OperationMode.Trigger;
            s.FetchedChannel = FetchedChannel.Both;
            s.Average = 0;
            s.ThresholdDeadZone = 800;
            s.ThresholdLevel = 1;
            s.InputTypeCh1 = InputType.Bipolar;
            s.InputTypeCh2 = InputType.Bipolar;
            s.WindowFunction = this.WindowFunction;

            return s;
        }
    }
}
