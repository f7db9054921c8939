using System;
using System.Globalization;
using System.Windows.Data;

namespace GardeNo.UI.Converter
{
    /// <summary>
    /// This converter checks whether the current value does not equal
    /// the passed parameter and returns a boolean accordingly.
    /// </summary>
    [ValueConversion(typeof(object), typeof(bool))]
    public class EnumToBooleanInvConverter : IValueConverter
    {
        #region IValueConverter implementation

        /// <inheritdoc />
        public object Convert(object value, Type targetType, object param, CultureInfo culture)
        {
            // This is the inverse of EnumToBooleanConverter: a control is true for every value
            // except the parameter.
            return !Object.Equals(value, param);
        }

        /// <inheritdoc />
        public object ConvertBack(object value, Type targetType, object param, CultureInfo culture)
        {
            // Unchecking writes the parameter value back, and checking leaves the source
            // unchanged.
            if (!(bool)value)
                return param;

            return Binding.DoNothing;
        }

        #endregion
    }
}
