/*
 * Converts between ClockSource values and int for WPF data binding. Convert unboxes the value as
 * byte before widening, so the bound value must be a boxed byte or an enum whose underlying type
 * is byte; anything else throws InvalidCastException.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Globalization;

namespace LORSANIX
{
    /** ////////////////////////////////////////////////////////////////////////
      * @class      ClockSourceToIntConverter
      * ClockSource → int
      *////////////////////////////////////////////////////////////////////////
    [ValueConversion(typeof(ClockSource), typeof(int))]
    public class ClockSourceToIntConverter : IValueConverter
    {
        public object Convert(object value, Type targetType,
            object parameter, CultureInfo culture)
        {
            return (int)((byte)value);
        }

        public object ConvertBack(object value, Type targetType,
            object parameter, CultureInfo culture)
        {
            // The value must be a boxed int, because unboxing to int fails for any other type. The
            // enum cast does no range check, so an int that matches no ClockSource member passes
            // through unchanged.
            return (ClockSource)(int)value;
        }
    }
}
