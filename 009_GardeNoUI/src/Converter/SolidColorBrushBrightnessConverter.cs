/*
 * Returns a new SolidColorBrush whose color is the input brush's color passed through
 * ModifyBrightness. The brightness is a float taken from the converter parameter, and a null brush
 * gives null.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using GardeNo.UI.Utilities;

namespace GardeNo.UI.Converter
{
    /// <summary>
    /// This converter converts a <see cref="SolidColorBrush"/> to another one with modified brightness.
    /// </summary>
    [ValueConversion(typeof(SolidColorBrush), typeof(SolidColorBrush))]
    public class SolidColorBrushBrightnessConverter : IValueConverter
    {
        #region IValueConverter implementation

        /// <inheritdoc />
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (parameter is string)
            {
                // Strings, the form XAML supplies, are parsed with the invariant culture, so "0.8"
                // reads the same under any locale.
                parameter = float.Parse((string)parameter, NumberStyles.Float, CultureInfo.InvariantCulture);
            }

            // Any parameter other than a string or a boxed float, such as a double, throws
            // InvalidCastException here.
            float brightness = (float)parameter;

            SolidColorBrush brush = (SolidColorBrush)value;

            if (brush != null)
            {
                return new SolidColorBrush(brush.Color.ModifyBrightness(brightness));
            }

            return null;
        }

        /// <inheritdoc />
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
