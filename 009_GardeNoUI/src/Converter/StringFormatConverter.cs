using System;
using System.Globalization;
using System.Windows.Data;

namespace GardeNo.UI.Converter
{
    /// <summary>
    /// This converter formats a <see cref="string"/> with the passed parameter/value pair.
    /// Note that this class cannot be inherited ("sealed").
    /// </summary>
    [ValueConversion(typeof(object), typeof(string))]
    public sealed class StringFormatConverter : IValueConverter
    {
        #region Singleton

        /// <summary>
        /// Gets the singleton instance of this converter class.
        /// </summary>
        public static StringFormatConverter Instance
        {
            get { return _instance; }
        }

        private static readonly StringFormatConverter _instance = new StringFormatConverter();

        #endregion

        #region Constructors

        private StringFormatConverter()
        { }

        #endregion

        #region IValueConverter implementation

        /// <inheritdoc />
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The parameter is the pattern, such as "{0:N2} kg". A null or malformed pattern
            // throws.
            return string.Format(CultureInfo.CurrentCulture, (string)parameter, value);
        }

        /// <inheritdoc />
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
