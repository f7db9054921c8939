using System;
using System.Globalization;
using System.Windows.Data;

namespace GardeNo.UI.Converter
{
    /// <summary>
    /// This converter converts a <see cref="System.Drawing.Color"/> to a string containing its red, green and blue parts.
    /// </summary>
    [System.Windows.Data.ValueConversion(typeof(System.Drawing.Color), typeof(string))]
    public class ColorStringConverter : IValueConverter
    {
        #region IValueConverter implementation

        /// <inheritdoc />
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The unboxing cast throws for null or any other type, including a WPF Media Color.
            // Alpha is dropped: opaque red gives "255,0,0".
            System.Drawing.Color c = (System.Drawing.Color)value;
            return String.Format("{0},{1},{2}", c.R, c.G, c.B);
        }

        /// <inheritdoc />
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // This is one-way in practice; a binding that writes back receives null.
            return null;
        }

        #endregion
    }
}
