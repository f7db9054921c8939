using System;
using System.Globalization;
using System.Windows.Data;

namespace GardeNo.UI.Converter
{
    /// <summary>
    /// This converter converts a number to a string by using a number format string.
    /// </summary>
    [ValueConversion(typeof(object), typeof(string))]
    public class Number2StringConverter : IValueConverter
    {
        #region Constructors

        /// <summary>
        /// Creates a new converter instance.
        /// </summary>
        public Number2StringConverter()
        { }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the format string.
        /// </summary>
        public string FormatString { get; set; }

        #endregion

        #region IValueConverter implementation

        /// <inheritdoc />
        public object Convert(object value, Type targetType, object param, CultureInfo culture)
        {
            if (value == null)
                return string.Empty;

            // Without a FormatString, or for non-IFormattable values, ToString uses the current
            // culture.
            if (string.IsNullOrEmpty(this.FormatString))
                return value.ToString();

            // A null provider means the current culture's separators are still used.
            if (value is IFormattable)
                return ((IFormattable)value).ToString(this.FormatString, null); // culture specific formatting is not used

            return value.ToString();
        }

        /// <inheritdoc />
        public object ConvertBack(object value, Type targetType, object param, CultureInfo culture)
        {
            // This throws InvalidOperationException rather than NotSupportedException like the
            // other one-way converters.
            throw new InvalidOperationException(); // this is a one way conversion only
        }

        #endregion
    }
}
