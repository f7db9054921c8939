using System;
using System.Globalization;
using System.Windows.Data;

namespace GardeNo.UI.Converter
{
    /// <summary>
    /// This converter converts a value to a boolean value indicating whether it is not <c>null</c>.
    /// </summary>
    [ValueConversion(typeof(object), typeof(bool))]
    public class NotNullToBooleanConverter : IValueConverter
    {
        #region IValueConverter implementation

        /// <inheritdoc />
        public object Convert(object value, Type targetType, object param, CultureInfo culture)
        {
            // This is typically used to enable a control only when something is selected.
            return value != null;
        }

        /// <inheritdoc />
        public object ConvertBack(object value, Type targetType, object param, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
