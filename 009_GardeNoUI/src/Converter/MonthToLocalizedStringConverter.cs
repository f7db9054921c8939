/*
 * Converts a month number from 1 to 12 to the current culture's full month name and parses the
 * name back to its number, through one shared instance.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using GardeNo.Utilities;

namespace GardeNo.UI.Converter
{
    /// <summary>
    /// This converter converts an <see cref="int">integer</see> to a localized <see cref="String"/>.
    /// </summary>
    [ValueConversion(typeof(int), typeof(string))]
    public class MonthToLocalizedStringConverter : IValueConverter
    {
        #region Singleton

        /// <summary>
        /// Gets the singleton instance of this converter class.
        /// </summary>
        public static MonthToLocalizedStringConverter Instance
        {
            get { return _instance; }
        }

        private static readonly MonthToLocalizedStringConverter _instance = new MonthToLocalizedStringConverter();

        #endregion

        #region Constructors

        private MonthToLocalizedStringConverter()
        { }

        #endregion

        #region IValueConverter implementation

        /// <inheritdoc />
        public object Convert(object value, Type targetType, object param, CultureInfo culture)
        {
            // MonthNames is zero-based and has a thirteenth entry for thirteen-month calendars,
            // hence the minus one: 3 reads MonthNames[2], which is March in English. A value of 0
            // throws IndexOutOfRangeException.
            return CultureInfo.CurrentCulture.DateTimeFormat.MonthNames[(int)value - 1];
        }

        /// <inheritdoc />
        public object ConvertBack(object value, Type targetType, object param, CultureInfo culture)
        {
            // The pattern "MMMM" matches the full month name, and the Month of the parsed DateTime
            // is the result. Text that is not a month name throws FormatException.
            return DateTime.ParseExact(value.ToString(), "MMMM", CultureInfo.CurrentCulture).Month;
        }

        #endregion
    }
}
