using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using GardeNo.Utilities;
using GardeNo.Logging;
using GardeNo.UI.Utilities;

namespace GardeNo.UI.Converter
{
    /// <summary>
    /// This converter converts a bool value to a string based on the passed parameter.
    /// The bool is appended to the parameter separated by either an "On" or an "Off" string.
    /// </summary>
    [ValueConversion(typeof(bool), typeof(string))]
    public class LocalizeBooleanConverter : IValueConverter
    {
        #region Singleton

        /// <summary>
        /// Gets the singleton instance of this converter class.
        /// </summary>
        public static LocalizeBooleanConverter Instance
        {
            get { return _instance; }
        }

        private static readonly LocalizeBooleanConverter _instance = new LocalizeBooleanConverter();

        #endregion

        #region Constructors

        private LocalizeBooleanConverter()
        { }

        #endregion

        #region IValueConverter implementation

        /// <inheritdoc />
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            ArgumentChecker.CheckNotNull(targetType, "targetType");
            ArgumentChecker.CheckNotNull(parameter, "parameter");

            // The parameter has the form "Namespace.Class.Key". The part after the last dot is the
            // key base, and the part before it is the class name.
            string param = parameter.ToString();

            // Find out the class name to look up in.
            int i = param.LastIndexOf('.');
            // With no dot, or a dot only at index 0, there is no class name; a null name is passed
            // on to the lookup.
            string fullClassName = (i <= 0) ? null : param.Substring(0, i);

            // Append the On/Off part according to the boolean value.
            string onOff = (value is bool) && ((bool)value) ? ".On" : ".Off";
            // "Res.Power" gives key "Power.On" or "Power.Off". A trailing dot, as in "Res.", gives
            // plain "On" or "Off".
            param = (i < param.Length - 1) ? (param.Substring(i + 1) + onOff) : onOff.Substring(1);

            // Any lookup failure is swallowed. Showing "Class#Key" keeps a missing resource
            // visible on screen instead of breaking the binding.
            try
            {
                // Look up the result in the resources.
                return LocalizeExtension.GetResourceValue(fullClassName, param);
            }
            catch
            {
                // The lookup operation failed, probably because no resource was found.
                return fullClassName + '#' + param;
            }
        }

        /// <inheritdoc />
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
