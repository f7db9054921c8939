using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using GardeNo.Utilities;
using GardeNo.Logging;
using GardeNo.UI.Utilities;

namespace GardeNo.UI.Converter
{
    /// <summary>
    /// This converter retrieves a value from the resources and formats it by the passed parameter.
    /// Note that it does not localize the value.
    /// </summary>
    [ValueConversion(typeof(object), typeof(string))]
    public class LocalizeFormatConverter : IValueConverter
    {
        #region Singleton

        /// <summary>
        /// Gets the singleton instance of this converter class.
        /// </summary>
        public static LocalizeFormatConverter Instance
        {
            get { return _instance; }
        }

        private static readonly LocalizeFormatConverter _instance = new LocalizeFormatConverter();

        #endregion

        #region Constructors

        private LocalizeFormatConverter()
        { }

        #endregion

        #region IValueConverter implementation

        /// <inheritdoc />
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            ArgumentChecker.CheckNotNull(targetType, "targetType");
            ArgumentChecker.CheckNotNull(parameter, "parameter");

            string param = parameter.ToString();

            // Split the passed parameter in class name and key.
            int i = param.LastIndexOf('.');
            // The same split as in LocalizeBooleanConverter, but a trailing dot gives a null key
            // here.
            string fullClassName = (i <= 0) ? null : param.Substring(0, i);
            param = (i < param.Length - 1) ? param.Substring(i + 1) : null;

            // Lookup the key in the resources.
            string resourceValue = LocalizeExtension.GetResourceValue(fullClassName, param);

            // A missing or blank resource shows the raw value unformatted. An exception from the
            // lookup is not caught.
            if (string.IsNullOrWhiteSpace(resourceValue))
                return value;            

            // Format the resource value with the original value.
            return string.Format(resourceValue, value);
        }

        /// <inheritdoc />
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
