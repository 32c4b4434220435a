/*
 * Code-behind for a horizontal slider user control whose Grip element is positioned by its left
 * margin. Value is coerced into [Minimum, Maximum], and PlaceGrip re-coerces Value and moves the
 * grip whenever Value, Minimum, Maximum or the control's size changes. Dragging, clicking the
 * track and pressing arrow keys all change Value, and the coercion and repositioning then follow
 * from the property callbacks.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace LORSANIX
{
    /// <summary>
    /// PYSlider.xaml の相互作用ロジック
    /// </summary>
    public partial class PYSlider : UserControl
    {
        private static double Constrain(double value, double min, double max)
        {
            return value < min ? min : value > max ? max : value;
        }

        /// <summary>
        /// Binds two-way by default, and the coerce callback clamps every write, so Value stays
        /// within the range. The default of 10 lies inside the default range of 1 to 100.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value",
            typeof(double), typeof(PYSlider), new FrameworkPropertyMetadata(10.0,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, PlaceGrip,
                    (target, value) => Constrain((double)value,
                        (target as PYSlider).Minimum, (target as PYSlider).Maximum)));

        public double Value
        {
            get { return (double)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public static readonly DependencyProperty MinimumProperty
            = DependencyProperty.Register("Minimum",
                typeof(double), typeof(PYSlider), new FrameworkPropertyMetadata(1.0, PlaceGrip));

        public double Minimum
        {
            get { return (double)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        public static readonly DependencyProperty MaximumProperty
            = DependencyProperty.Register("Maximum",
                typeof(double), typeof(PYSlider), new FrameworkPropertyMetadata(100.0, PlaceGrip));

        public double Maximum
        {
            get { return (double)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        public static readonly DependencyProperty LargeChangeProperty
            = DependencyProperty.Register("LargeChange",
                typeof(double), typeof(PYSlider), new FrameworkPropertyMetadata(1.0));

        public double LargeChange
        {
            get { return (double)GetValue(LargeChangeProperty); }
            set { SetValue(LargeChangeProperty, value); }
        }

        public PYSlider()
        {
            this.InitializeComponent();
            // Resizing changes the pixel length of the track, so the grip is placed again. The
            // event args passed in are not read.
            this.SizeChanged += (sender, e) => PlaceGrip(this, new DependencyPropertyChangedEventArgs());
        }

        // 値を範囲に収め直し、その位置につまみを置く
        static void PlaceGrip(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
            var slider = (PYSlider)target;
            slider.CoerceValue(ValueProperty);
            // The left margin is the value's fraction of the range times the free track width. For
            // Value 10 in 1 to 100 on a 200-pixel control with a 20-pixel grip, that is 9/99 × 180
            // ≈ 16.4.
            slider.Grip.Margin = new Thickness((slider.Value - slider.Minimum) / (slider.Maximum - slider.Minimum) * (slider.ActualWidth - slider.Grip.Width), 0, 0, 0);
        }

        void Grip_DragDelta(object sender, DragDeltaEventArgs e)
        {
            // Converts dragged pixels to a value over the full ActualWidth. For example, 20 pixels
            // on a 200-pixel control with range 1 to 100 adds 9.9, and coercion then clamps the
            // result.
            this.Value += e.HorizontalChange / this.ActualWidth * (this.Maximum - this.Minimum);
        }

        void RepeatButton_Click(object sender, RoutedEventArgs e)
        {
            // A click left of the grip lowers Value by LargeChange, a click right of it raises
            // Value, and a click on the grip itself does nothing.
            var pt = Mouse.GetPosition(this.RootGrid);
            if (pt.X < this.Grip.Margin.Left) this.Value -= this.LargeChange;
            else if (pt.X > this.Grip.Margin.Left + this.Grip.ActualWidth) this.Value += this.LargeChange;
        }

        void RepeatButton_KeyDown(object sender, KeyEventArgs e)
        {
            // The arrow keys always step by 1, regardless of LargeChange.
            if (e.Key == Key.Right) this.Value += 1.0;
            else if (e.Key == Key.Left) this.Value -= 1.0;
        }
    }
}
