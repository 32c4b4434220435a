/*
 * Renders a spectrum-analyser display into a WriteableBitmap by writing pixels straight into its
 * back buffer. CreateNewOscilloscopeBitmap must run first, because every size property and drawing
 * method reads ScreenBitmapSource; it allocates the bitmap and paints the background and grid. The
 * drawing methods do not lock the bitmap themselves, so callers bracket them with Lock and Unlock,
 * as CreateNewOscilloscopeBitmap does. DrawWaveform maps two magnitude spectra to screen
 * coordinates from the settings and can mark each channel's peak, publishing its frequency and
 * level through dependency properties. The grid, traces and markers are all drawn with DrawLine,
 * which plots through DrawPoint.
 */
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows;

namespace LORSANIX
{
    /// <summary>
    /// Derives from DependencyObject so that the bitmap and peak readouts can be data-bound and
    /// raise change notifications.
    /// </summary>
    class FFTAnalyserScreen : DependencyObject
    {
        /// <summary>
        /// Holds the single bitmap that every drawing method writes into.
        /// </summary>
        public static readonly DependencyProperty ScreenBitmapSourceProperty
            = DependencyProperty.Register("ScreenBitmapSource",
                typeof(WriteableBitmap), typeof(FFTAnalyserScreen));

        public WriteableBitmap ScreenBitmapSource
        {
            get { return (WriteableBitmap)GetValue(ScreenBitmapSourceProperty); }
            set { SetValue(ScreenBitmapSourceProperty, value); }
        }

        /// <summary>
        /// DrawWaveform updates the four peak readouts only when the peak marker is enabled.
        /// </summary>
        public static readonly DependencyProperty Ch1PeakFrequencyProperty
            = DependencyProperty.Register("Ch1PeakFrequency",
                typeof(double), typeof(FFTAnalyserScreen));

        public double Ch1PeakFrequency
        {
            get { return (double)GetValue(Ch1PeakFrequencyProperty); }
            set { SetValue(Ch1PeakFrequencyProperty, value); }
        }

        public static readonly DependencyProperty Ch2PeakFrequencyProperty
            = DependencyProperty.Register("Ch2PeakFrequency",
                typeof(double), typeof(FFTAnalyserScreen));

        public double Ch2PeakFrequency
        {
            get { return (double)GetValue(Ch2PeakFrequencyProperty); }
            set { SetValue(Ch2PeakFrequencyProperty, value); }
        }

        public static readonly DependencyProperty Ch1PeakdBVProperty
            = DependencyProperty.Register("Ch1PeakdBV",
                typeof(double), typeof(FFTAnalyserScreen));

        public double Ch1PeakdBV
        {
            get { return (double)GetValue(Ch1PeakdBVProperty); }
            set { SetValue(Ch1PeakdBVProperty, value); }
        }

        public static readonly DependencyProperty Ch2PeakdBVProperty
            = DependencyProperty.Register("Ch2PeakdBV",
                typeof(double), typeof(FFTAnalyserScreen));

        public double Ch2PeakdBV
        {
            get { return (double)GetValue(Ch2PeakdBVProperty); }
            set { SetValue(Ch2PeakdBVProperty, value); }
        }

        public Color BackGroundColour { get; set; }
        public Color ScaleColour { get; set; }
        public Color Ch1Colour { get; set; }
        public Color Ch2Colour { get; set; }
        public Color PeakColour { get; set; }
        public Color TriggerPositionColour { get; set; }
        public Color TriggerLevelColour { get; set; }

        /// <summary>
        /// This is the blank margin in pixels around the chart on every side.
        /// </summary>
        public int Padding { get; set; }
        public int NumberOfRows { get; set; }
        public int NumberOfColumns { get; set; }
        /// <summary>
        /// DrawGrid uses this count to decide how many grid lines to draw.
        /// </summary>
        public int NumberOfMinorTicks { get; set; }

        /// <summary>
        /// These four sizes dereference the bitmap, so they need CreateNewOscilloscopeBitmap to
        /// have run first. For example, a 400-pixel-wide bitmap with Padding 10 gives a
        /// ChartAreaWidth of 380.
        /// </summary>
        public int ScreenWidth { get { return ScreenBitmapSource.PixelWidth; } }
        public int ScreenHeight { get { return ScreenBitmapSource.PixelHeight; } }
        public int ChartAreaWidth { get { return ScreenWidth - Padding * 2; } }
        public int ChartAreaHeight { get { return ScreenHeight - Padding * 2; } }

        /** ////////////////////////////////////////////////////////////////////
          * Constructor
          * 既定の色と寸法を設定する。
          *////////////////////////////////////////////////////////////////////
        public FFTAnalyserScreen()
        {
            this.BackGroundColour = Color.FromArgb(255, 17, 17, 17);
            this.ScaleColour = Color.FromArgb(255, 15, 92, 160);
            this.Ch1Colour = Color.FromArgb(255, 255, 255, 0);
            this.Ch2Colour = Color.FromArgb(255, 0, 255, 255);
            this.PeakColour = Color.FromArgb(255, 255, 0, 0);
            this.TriggerPositionColour = Color.FromArgb(255, 128, 255, 128);
            this.TriggerLevelColour = Color.FromArgb(255, 255, 0, 255);
            this.Padding = 10;
            this.NumberOfRows = 10;
            this.NumberOfColumns = 10;
            this.NumberOfMinorTicks = 5;
        }

        /** ////////////////////////////////////////////////////////////////////
          * Lock
          *////////////////////////////////////////////////////////////////////
        public void Lock() { this.ScreenBitmapSource.Lock(); }

        /** ////////////////////////////////////////////////////////////////////
          * Unlock
          *////////////////////////////////////////////////////////////////////
        public void Unlock() { this.ScreenBitmapSource.Unlock(); }

        /** ////////////////////////////////////////////////////////////////////
          * CreateNewOscilloscopeBitmap
          * 指定サイズのWriteableBitmapをアロケートする。
          *////////////////////////////////////////////////////////////////////
        public WriteableBitmap CreateNewOscilloscopeBitmap
            (int width, int height, double dpi_x, double dpi_y)
        {
            // Pbgra32 stores 4 bytes per pixel in B, G, R, A order, which is the order DrawPoint,
            // Clear and Fill write in.
            this.ScreenBitmapSource = new WriteableBitmap
                (width, height, dpi_x, dpi_y, PixelFormats.Pbgra32, palette: null);
            this.Lock();
            this.Clear(this.BackGroundColour);
            this.DrawGrid();
            this.Unlock();
            return this.ScreenBitmapSource;
        }

        /** ////////////////////////////////////////////////////////////////////
          * DrawGrid
          * グリッドを描画する。
          *////////////////////////////////////////////////////////////////////
        public void DrawGrid()
        {
            var sideOfColumnSegment = (double)ChartAreaWidth / NumberOfColumns;
            var sideOfRowSegment = (double)ChartAreaHeight / NumberOfRows;

            for (var x = 0; x < NumberOfColumns + 1 + NumberOfColumns * (NumberOfMinorTicks - 1); x++)
            {
                // Positions are truncated to whole pixels. With a 380-pixel chart and 10 columns,
                // the spacing is 38, so lines fall at 10, 48, 86 and so on. Each line is inset by
                // one pixel at the top and bottom.
                var posX = (int)(Padding + x * sideOfColumnSegment);
                DrawLine(posX, Padding + 1, posX, ScreenHeight - Padding - 1, ScaleColour);
            }

            for (var y = 0; y < NumberOfRows + 1 + NumberOfRows * (NumberOfMinorTicks - 1); y++)
            {
                var posY = (int)(Padding + y * sideOfRowSegment);
                DrawLine(Padding + 1, posY, ScreenWidth - Padding - 1, posY, ScaleColour);
            }
        }

        /** ////////////////////////////////////////////////////////////////////
          * DrawWaveform
          * 波形を描画する。
          *////////////////////////////////////////////////////////////////////
        public void DrawWaveform
            (double[] waveformCh1, double[] waveformCh2, FFTAnalyserSettings settings)
        {
            // These give the scale factors for the two axes. The chart width spans Span frequency
            // units, and the chart height spans Div × NumberOfRows decibels; for example, Div 10
            // with 10 rows over 380 pixels gives about 0.263 dB per pixel.
            var hertzPerPixel = settings.Span / ChartAreaWidth;
            var dBVPerPixel = (double)settings.Div * NumberOfRows / ChartAreaHeight;
            // Centre maps to the horizontal middle of the screen, and Ref maps to the top edge of
            // the chart area, so lower levels plot further down.
            Func<double, double, Point> coordinateTransformation = (double x, double y) =>
                new Point {
                    X = (x - settings.Centre) / hertzPerPixel + ScreenWidth / 2,
                    Y = (settings.Ref - y) / dBVPerPixel + Padding
                };

            Action<Channel, double[], Color> displayPeak = (ch, ary, colour) =>
            {
                // The search starts at bin 1, which skips the zero-frequency bin, and stops at
                // half the array, which is the lower half of a real signal's spectrum. Because the
                // comparison is strict, a tie keeps the earliest bin.
                var maxIndex = 1;
                for (var i = maxIndex + 1; i < ary.Length / 2; i++)
                    if (ary[maxIndex] < ary[i]) maxIndex = i;
                var maxV = ary[maxIndex];
                // Converts the bin index to frequency. With Operatingfrequency 1.92e6 and 1024
                // samples, bin 100 gives 187 500.
                var maxF = settings.Operatingfrequency * maxIndex / settings.NumberOfSamples;
                var maxV_dB = 20 * Math.Log10(maxV);
                var p = coordinateTransformation(maxF, maxV_dB);
                // Draws a stem from the peak down to the bottom of the chart area, then a 9 × 9
                // block centred on the peak, built from nine vertical strokes.
                DrawLine((int)p.X, (int)p.Y, (int)p.X, ScreenHeight - Padding, colour);
                for (var i = (int)p.X - 4; i <= (int)p.X + 4; i++)
                    DrawLine(i, (int)p.Y - 4, i, (int)p.Y + 4, colour);

                // Writes the readout for the matching channel, so bindings to those properties
                // update. Any other channel value gets the marker but no readout.
                if (ch == Channel.CH1)
                {
                    Ch1PeakFrequency = maxF;
                    Ch1PeakdBV = maxV_dB;
                }
                else if (ch == Channel.CH2)
                {
                    Ch2PeakFrequency = maxF;
                    Ch2PeakdBV = maxV_dB;
                }
            };

            Action<double[], Color> draw = (ary, colour) =>
            {
                var lastF = 0.0; var lastV_dB = 20 * Math.Log10(ary[0]); var f = 0.0;
                // Each step draws one segment from bin i−1 to bin i, again covering only the lower
                // half of the array.
                for (var i = 1; i < ary.Length / 2; i++)
                {
                    lastF = f;
                    lastV_dB = 20 * Math.Log10(ary[i - 1]);
                    f = settings.Operatingfrequency * i / settings.NumberOfSamples;
                    var v_dB = 20 * Math.Log10(ary[i]);
                    var p1 = coordinateTransformation(lastF, lastV_dB);
                    var p2 = coordinateTransformation(f, v_dB);
                    DrawLine((int)p1.X, (int)p1.Y, (int)p2.X, (int)p2.Y, colour);
                }
            };

            if (settings.ShowPeakMarker)
            {
                displayPeak(Channel.CH1, waveformCh1, PeakColour);
                displayPeak(Channel.CH2, waveformCh2, PeakColour);
            }
            // CH2 is drawn before CH1, so CH1 lies on top where the traces overlap. Both traces
            // are drawn after the peak markers and can cover them.
            draw(waveformCh2, Ch2Colour); draw(waveformCh1, Ch1Colour);
        }

        /** ////////////////////////////////////////////////////////////////////
          * DrawPoint
          * ビットマップに点を描画する。
          * 描画位置が画面外の場合、何もしない。
          * 書き込みスレッドからのアクセスを前提とするため、同期制御を行わない。
          * バックバッファのメモリに直接書き込むことで描画する。
          *    BackBuffer + 4 * (PixelWidth * y + x) へのアクセスとなる。
          *////////////////////////////////////////////////////////////////////
        public unsafe void DrawPoint(int x, int y, Color colour)
        {
            // 範囲外であれば何もしない。
            if ((x < 0) || (y < 0) || (x > ScreenWidth - 1) || (y > ScreenHeight - 1))
                return;
            // Each pixel is 4 bytes, so for example pixel (2, 1) in a 100-pixel-wide bitmap starts
            // at byte 4 × (100 × 1 + 2) = 408.
            var ptr = (byte*)(ScreenBitmapSource.BackBuffer + 4 * (ScreenBitmapSource.PixelWidth * y + x));
            *(ptr++) = colour.B;
            *(ptr++) = colour.G;
            *(ptr++) = colour.R;
            *(ptr++) = 0xFF;
            // Marking the pixel dirty is what makes the change appear after Unlock. This call
            // throws if the bitmap is not locked.
            ScreenBitmapSource.AddDirtyRect(new Int32Rect(x, y, 1, 1));
        }

        /** ////////////////////////////////////////////////////////////////////
          * DrawLine
          * 線の中心をブレゼンハムのアルゴリズムでトレースする。
          *////////////////////////////////////////////////////////////////////
        public void DrawLine(int x0, int y0, int x1, int y1, Color colour)
        {
            // 少なくとも片方がビットマップ内にあれば処理する。
            if (((x0 < 0) || (y0 < 0) || (x0 > ScreenWidth - 1) || (y0 > ScreenHeight - 1)) &&
                ((x1 < 0) || (y1 < 0) || (x1 > ScreenWidth - 1) || (y1 > ScreenHeight - 1)))
                return;

            // A line is skipped only when both ends are off the bitmap. Otherwise every point is
            // visited and DrawPoint discards the ones outside.
            var dx = x1 > x0 ? x1 - x0 : x0 - x1; // Math.Abs
            var dy = y1 > y0 ? y1 - y0 : y0 - y1;

            var sx = x1 > x0 ? 1 : -1;
            var sy = y1 > y0 ? 1 : -1;

            // Steps along the longer axis, using error e to decide when to step the other one. For
            // (0,0) to (4,2) it plots (0,0), (1,1), (2,1), (3,2) and (4,2), always including both
            // endpoints.
            if (dx > dy)
            {
                var e = -dx;
                for (var i = 0; i <= dx; i++)
                {
                    DrawPoint(x0, y0, colour);
                    x0 += sx;
                    e += 2 * dy;
                    if (e >= 0) { y0 += sy; e -= 2 * dx; }
                }
            }
            else
            {
                // Lines where dx equals dy, including a single point where both are 0, take this
                // branch.
                var e = -dy;
                for (var i = 0; i <= dy; i++)
                {
                    DrawPoint(x0, y0, colour);

                    y0 += sy;
                    e += 2 * dx;
                    if (e >= 0) { x0 += sx; e -= 2 * dy; }
                }
            }
        }

        /** ////////////////////////////////////////////////////////////////////
          * Clear
          * 指定色でビットマップをクリアする。
          *////////////////////////////////////////////////////////////////////
        public unsafe void Clear(Color colour)
        {
            // Writes every pixel as opaque in the given colour, ignoring colour.A. The whole
            // bitmap is then marked dirty in one rectangle.
            var ptr = (byte*)ScreenBitmapSource.BackBuffer;
            var numPixels = ScreenBitmapSource.PixelWidth * ScreenBitmapSource.PixelHeight;
            for (var i = 0; i < numPixels; i++)
            {
                *(ptr++) = colour.B;
                *(ptr++) = colour.G;
                *(ptr++) = colour.R;
                *(ptr++) = 255;
            }
            ScreenBitmapSource.AddDirtyRect
                (new Int32Rect(0, 0, ScreenBitmapSource.PixelWidth, ScreenBitmapSource.PixelHeight));
        }

        /** ////////////////////////////////////////////////////////////////////
          * Clear
          * 背景色でビットマップをクリアする。
          *////////////////////////////////////////////////////////////////////
        public void Clear() { this.Clear(this.BackGroundColour); }

        /** ////////////////////////////////////////////////////////////////////
          * Fill
          *////////////////////////////////////////////////////////////////////
        public unsafe void Fill(Color colour)
        {
            // Blends the colour over the existing pixels, weighted by colour.A as a fraction of
            // 256. For example, an old byte of 0, target 255 and A of 128 gives (255 × 128 >> 8) +
            // 0 = 127. Alpha is then forced to 255.
            var ptr = (byte*)ScreenBitmapSource.BackBuffer;
            var numPixels = ScreenBitmapSource.PixelWidth * ScreenBitmapSource.PixelHeight;
            for (var i = 0; i < numPixels; i++)
            {
                *ptr = (byte)((((colour.B - *ptr) * colour.A) >> 8) + *ptr); ptr++;
                *ptr = (byte)((((colour.G - *ptr) * colour.A) >> 8) + *ptr); ptr++;
                *ptr = (byte)((((colour.R - *ptr) * colour.A) >> 8) + *ptr); ptr++;
                *(ptr++) = 255;
            }
            ScreenBitmapSource.AddDirtyRect
                (new Int32Rect(0, 0, ScreenBitmapSource.PixelWidth, ScreenBitmapSource.PixelHeight));
        }
    }
}
