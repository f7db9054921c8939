/*
 * Maps a DayOfWeek to the current culture's full day name and parses the name back, through one
 * shared instance, since the constructor is private. Both directions read
 * CultureInfo.CurrentCulture and ignore the culture argument the binding passes.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using GardeNo.Utilities;

namespace GardeNo.UI.Converter
{
    /// <summary>
    /// This converter converts a <see cref="DayOfWeek"/> value to a localized <see cref="String"/>.
    /// </summary>
    [ValueConversion(typeof(DayOfWeek), typeof(string))]
    public class DayOfWeekToLocalizedStringConverter : IValueConverter
    {
        #region Singleton

        /// <summary>
        /// Gets the singleton instance of this converter class.
        /// </summary>
        public static DayOfWeekToLocalizedStringConverter Instance
        {
            get { return _instance; }
        }

        private static readonly DayOfWeekToLocalizedStringConverter _instance = new DayOfWeekToLocalizedStringConverter();

        #endregion

        #region Constructors

        private DayOfWeekToLocalizedStringConverter()
        { }

        #endregion

        #region IValueConverter implementation

        /// <inheritdoc />
        public object Convert(object value, Type targetType, object param, CultureInfo culture)
        {
            // DayNames starts at Sunday, as DayOfWeek does, so the enum's integer is the index:
            // Monday is 1 and gives DayNames[1]. Any value outside 0 to 6 throws
            // IndexOutOfRangeException.
            return CultureInfo.CurrentCulture.DateTimeFormat.DayNames[(int)value];
        }

        /// <inheritdoc />
        public object ConvertBack(object value, Type targetType, object param, CultureInfo culture)
        {
            string text = value.ToString();
            // The match ignores case under the current culture, so "monday" finds index 1 in an
            // English culture.
            int index = Array.FindIndex(CultureInfo.CurrentCulture.DateTimeFormat.DayNames,
                name => string.Equals(name, text, StringComparison.CurrentCultureIgnoreCase));
            if (index < 0)
            {
                // Text that matches no day name throws here instead of producing an out-of-range
                // DayOfWeek.
                throw new FormatException();
            }
            return (DayOfWeek)index;
        }

        #endregion
    }
}
