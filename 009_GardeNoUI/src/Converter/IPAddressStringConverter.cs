/*
 * Shows an IPAddress as its text form in a binding and parses edited text back. A null address
 * becomes an empty string, and null or empty text becomes a null address.
 */
using System;
using System.Globalization;
using System.Net;
using System.Windows.Data;

namespace GardeNo.UI.Converter
{
    /// <summary>
    /// This converter converts an <see cref="IPAddress"/> into a <see cref="String"/> and vice versa.
    /// </summary>
    [ValueConversion(typeof(IPAddress), typeof(string))]
    public class IPAddressStringConverter : IValueConverter
    {
        #region IValueConverter implementation

        /// <inheritdoc />
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            IPAddress addr = (IPAddress)value;

            if (addr == null)
                return string.Empty;

            return addr.ToString();
        }

        /// <inheritdoc />
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // IPAddress.Parse throws FormatException on text that is not a valid address.
            if ((value != null) && (((string)value).Length > 0))
                return IPAddress.Parse((string)value);

            return null;
        }

        #endregion
    }
}
