using System;
using System.Globalization;
using GardeNo.UI;
using GardeNo.UI.Resources;

namespace GardeNo.UI.Utilities
{
    /// <summary>
    /// Contains extension methods for DateTime.
    /// </summary>
    public static class DateTimeExtension
    {
        #region Methods



        /// <summary>
        /// Returns a formatted string representation of this date object that has no minor time portions.
        /// </summary>
        /// <param name="date">The date.</param>
        /// <param name="dateFormat">The date format.</param>
        /// <param name="culture">The culture.</param>
        /// <returns>
        /// The result.
        /// </returns>
        /// <remarks>
        /// <example>
        /// Today, 20:07:23 is written as '20:07'.
        /// Yesterday, 11:31:12 is written as 'Yesterday'.
        /// Tomorrow, 12:33:12 is written as 'Tomorrow'.
        /// 186 days ago (e.g. 08.08.2007), 23:12:23 is written as '08.08.2007'.
        /// </example>
        /// </remarks>
        public static string ToNiceRelativeDayString(this DateTime date, string dateFormat = "d", CultureInfo culture = null)
        {
            // Only the calendar day counts, so a value from late last night and one from early
            // this morning still differ by one whole day.
            var valueDate = date.Date;
            var timeSpan = DateTime.Now.Date.Subtract(valueDate);

            // A difference of more than five days in the past, or two or more days in the future,
            // falls back to the plain date format. Example: ten days ago returns the "d" form,
            // such as a short numeric date.
            if (timeSpan.TotalDays > 5 || timeSpan.TotalDays <= -2)
            {
                return valueDate.ToString(dateFormat, culture);
            }

            // special format for special day string representations
            switch ((int)timeSpan.TotalDays)
            {
                case -1:
                    return CommonResources.ResourceManager.GetString("Days_Tomorrow", culture);

                case 0:
                    return CommonResources.ResourceManager.GetString("Days_Today", culture);

                case 1:
                    return CommonResources.ResourceManager.GetString("Days_Yesterday", culture);

                default:
                    // The remaining cases are two to five days ago, shown as the abbreviated
                    // weekday name. Example: three days ago on a Friday gives "Tue".
                    return valueDate.ToString("ddd", culture);
            }
        }



        /// <summary>
        /// Returns a formatted string representation of this date object.
        /// </summary>
        /// <param name="date">The date.</param>
        /// <param name="relativeDate">The relative date.</param>
        /// <param name="minTimeResolution">The min time resolution.</param>
        /// <param name="culture">The culture.</param>
        /// <returns>
        /// The formatted string representation of this date.
        /// </returns>
        /// <remarks>
        /// <example>
        /// Assuming a useful minimum resolution, this might actually represent:
        /// 
        /// Today, 20:07:23 is written as 'Today 20:07'.
        /// Yesterday, 11:31:12 is written as 'Yesterday 11:31'.
        /// Tomorrow, 12:33:12 is written as 'Tomorrow 12:33'.
        /// 1.2.2005, 17:44:00 becomes '1.2.2005 17:44'.
        /// </example>
        /// In special cases, you may want to change the resolution as the numbers may start to get very impractical very fast, for instance, when you're writing Ticks, you may want to use a time format that should go something like:
        /// <example>
        /// 1 Tick
        /// 2 Ticks
        /// 20 Ticks
        /// 500 Ticks
        /// 500 Milliseconds, 3 Ticks
        /// 22 Seconds, 200 Milliseconds, 134 Ticks
        /// </example>
        /// </remarks>
        public static string ToNiceRelativeString(this DateTime date, DateTime relativeDate, TimeSpan minTimeResolution, CultureInfo culture = null)
        {
            var timeSpan = relativeDate.Subtract(date);

            if (timeSpan.Ticks < 0)
            {
                // Only the size of the gap matters for choosing the resolution, so a date after
                // the relative date is treated like one before it.
                timeSpan = timeSpan.Negate();
            }

            string datePrefix = string.Empty;
            // The day wording is added only when the two values fall on different calendar days.
            // On the same day, only the time is shown.
            if (!relativeDate.Date.Equals(date.Date))
            {
                datePrefix = date.ToNiceRelativeDayString("d", culture) + " ";
            }

            // The mode is worked out with seconds allowed, so minTimeResolution is what limits how
            // fine the output gets.
            switch (timeSpan.GetTimeDisplayMode(true, minTimeResolution))
            {
                case TimeDisplayMode.WholeDays:
                case TimeDisplayMode.Days:
                case TimeDisplayMode.DaysAndHours:
                    return datePrefix + date.ToString("t", culture);

                case TimeDisplayMode.Hours:
                case TimeDisplayMode.WholeHours:
                case TimeDisplayMode.HoursAndMinutes:
                case TimeDisplayMode.WholeMinutes:
                    return datePrefix + date.ToString("t", culture);

                case TimeDisplayMode.MinutesAndSeconds:
                case TimeDisplayMode.WholeSeconds:
                    return datePrefix + date.ToString("T", culture);

                case TimeDisplayMode.SecondsAndMilliseconds:
                case TimeDisplayMode.WholeMilliseconds:
                    // The milliseconds are appended after the long time. Example: 17:44:05.123.
                    // The long time uses the culture argument, like the other branches.
                    return string.Format(culture, "{0}{1}.{2}", datePrefix, date.ToString("T", culture), date.ToString("fff"));

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }



        /// <summary>
        /// Returns a formatted string representation of this duration.
        /// </summary>
        /// <param name="timeSpan">The time span.</param>
        /// <param name="allowSecondUnit">if set to <c>true</c>, the resolution can go as low as seconds.</param>
        /// <param name="culture">The culture.</param>
        /// <returns>
        /// A nice representation of <see cref="timeSpan"/>.
        /// </returns>
        /// <remarks>
        /// <example>
        /// Example output:
        /// 25 Days
        /// 7 Days, 5 Hours
        /// 3 Days
        /// 39 Hours
        /// 2 Hours, 30 Minutes
        /// 2 Hours
        /// 45 Minutes
        /// 25 Seconds
        /// 3 Seconds
        /// 540 Milliseconds
        /// 2 Ticks
        /// </example>
        /// </remarks>
        public static string ToNiceString(this TimeSpan timeSpan, bool allowSecondUnit, CultureInfo culture = null)
        {
            return timeSpan.ToNiceString(allowSecondUnit, TimeSpan.Zero, culture);
        }



        /// <summary>
        /// Returns a formatted string representation of this duration.
        /// </summary>
        /// <param name="timeSpan">The time span.</param>
        /// <param name="allowSecondUnit">if set to <c>true</c>, the resolution can go as low as seconds.</param>
        /// <param name="minTimeSpan">The minimum time span.</param>
        /// <param name="culture">The culture.</param>
        /// <returns>
        /// A nice representation of <see cref="timeSpan"/>.
        /// </returns>
        /// <remarks>
        /// <example>
        /// Example output:
        /// 25 Days
        /// 7 Days, 5 Hours
        /// 3 Days
        /// 39 Hours
        /// 2 Hours, 30 Minutes
        /// 2 Hours
        /// 45 Minutes
        /// 25 Seconds
        /// 3 Seconds
        /// 540 Milliseconds
        /// 2 Ticks
        /// </example>
        /// </remarks>
        public static string ToNiceString(this TimeSpan timeSpan, bool allowSecondUnit, TimeSpan minTimeSpan, CultureInfo culture = null)
        {
            switch (timeSpan.GetTimeDisplayMode(allowSecondUnit, minTimeSpan))
            {
                case TimeDisplayMode.WholeDays:
                    return string.Format(culture, CommonResources.ResourceManager.GetString("TimeSpan_Days", culture), timeSpan.TotalDays.ToString("N0", culture));

                case TimeDisplayMode.Days:
                    return string.Format(culture, CommonResources.ResourceManager.GetString("TimeSpan_Days", culture), timeSpan.TotalDays.ToString("N1", culture));

                case TimeDisplayMode.DaysAndHours:
                    // Singular and plural use separate resource strings. The Days and Hours
                    // components are used, not the totals, so 1 d 5 h gives "1 Day" plus "5
                    // Hours".
                    var daysTime = timeSpan.Days == 1 ? string.Format(culture, CommonResources.ResourceManager.GetString("TimeSpan_Day", culture), timeSpan.Days.ToString("N0", culture)) : string.Format(culture, CommonResources.ResourceManager.GetString("TimeSpan_Days", culture), timeSpan.Days.ToString("N0", culture));
                    var hourTime = timeSpan.Hours == 1 ? string.Format(culture, CommonResources.ResourceManager.GetString("TimeSpan_Hour", culture), timeSpan.Hours.ToString("N0", culture)) : string.Format(culture, CommonResources.ResourceManager.GetString("TimeSpan_Hours", culture), timeSpan.Hours.ToString("N0", culture));
                    // This CompositeComma lookup uses the culture argument.
                    return daysTime + CommonResources.ResourceManager.GetString("CompositeComma", culture) + hourTime;

                case TimeDisplayMode.WholeHours:
                    return string.Format(culture, CommonResources.ResourceManager.GetString("TimeSpan_Hours", culture), timeSpan.TotalHours.ToString("N0", culture));

                case TimeDisplayMode.Hours:
                    return string.Format(culture, CommonResources.ResourceManager.GetString("TimeSpan_Hours", culture), timeSpan.TotalHours.ToString("N1", culture));

                case TimeDisplayMode.HoursAndMinutes:
                    var hours = timeSpan.Hours == 1 ? string.Format(culture, CommonResources.ResourceManager.GetString("TimeSpan_Hour", culture), timeSpan.Hours.ToString("N0", culture)) : string.Format(culture, CommonResources.ResourceManager.GetString("TimeSpan_Hours", culture), timeSpan.Hours.ToString("N0", culture));
                    var minutes = timeSpan.Minutes == 1 ? string.Format(culture, CommonResources.ResourceManager.GetString("TimeSpan_Minute", culture), timeSpan.Minutes.ToString("N0", culture)) : string.Format(culture, CommonResources.ResourceManager.GetString("TimeSpan_Minutes", culture), timeSpan.Minutes.ToString("N0", culture));

                    return hours + CommonResources.ResourceManager.GetString("CompositeComma", culture) + minutes;

                case TimeDisplayMode.WholeMinutes:
                    return string.Format(culture, CommonResources.ResourceManager.GetString("TimeSpan_Minutes", culture), timeSpan.TotalMinutes.ToString("N0", culture));

                case TimeDisplayMode.MinutesAndSeconds:
                    // The mm:ss text is put into the MinuteUnit pattern. Example: 3 m 7 s gives
                    // "03:07" in front of the minute unit.
                    return string.Format(culture, CommonResources.ResourceManager.GetString("TimeSpan_Minutes", culture), timeSpan.ToString("mm\\:ss", culture));

                case TimeDisplayMode.WholeSeconds:
                    return string.Format(culture, CommonResources.ResourceManager.GetString("TimeSpan_Seconds", culture), timeSpan.ToString("ss", culture));

                case TimeDisplayMode.SecondsAndMilliseconds:
                    return string.Format(culture, CommonResources.ResourceManager.GetString("TimeSpan_Seconds", culture), timeSpan.ToString("ss\\:fff", culture));

                case TimeDisplayMode.WholeMilliseconds:
                    return string.Format(culture, CommonResources.ResourceManager.GetString("TimeSpan_Milliseconds", culture), timeSpan.TotalMilliseconds.ToString("N0", culture));

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }



        /// <summary>
        /// Gets the time span display mode.
        /// </summary>
        /// <param name="timeSpan">The time span.</param>
        /// <param name="allowSecondUnit">if set to <c>true</c>, the resolution can go as low as seconds.</param>
        /// <param name="minTimeSpan">The minimum time span.</param>
        /// <returns>
        /// The time span display mode.
        /// </returns>
        public static TimeDisplayMode GetTimeDisplayMode(this TimeSpan timeSpan, bool allowSecondUnit, TimeSpan minTimeSpan)
        {
            // A span shorter than the minimum is raised to that minimum. This keeps, for example,
            // a 200 ms span from being shown in milliseconds when the minimum is one minute.
            if (timeSpan.CompareTo(minTimeSpan) < 0)
            {
                timeSpan = minTimeSpan;
            }

            if (timeSpan.Days > 0)
            {
                // At each level, a minimum that already reaches this unit turns off the mixed
                // two-unit modes. This keeps the finer part from showing detail below the minimum.
                allowSecondUnit = allowSecondUnit && !(minTimeSpan.Days > 0);
                // Example: 7 days returns WholeDays, 4 days returns Days, and 1 day 3 hours
                // returns DaysAndHours when seconds are allowed.
                if (timeSpan.Days > 5)
                {
                    return TimeDisplayMode.WholeDays;
                }

                if (timeSpan.Days > 2)
                {
                    return TimeDisplayMode.Days;
                }

                return allowSecondUnit ? TimeDisplayMode.DaysAndHours : TimeDisplayMode.Days;
            }

            if (timeSpan.Hours > 0)
            {
                allowSecondUnit = allowSecondUnit && !(minTimeSpan.Hours > 0);
                // Example: 12 hours returns WholeHours, 3 hours with seconds allowed returns
                // HoursAndMinutes, 1 hour without returns WholeMinutes, and 8 hours returns Hours.
                if (timeSpan.Hours > 10)
                {
                    return TimeDisplayMode.WholeHours;
                }

                if (timeSpan.Hours < 6 && allowSecondUnit)
                {
                    return TimeDisplayMode.HoursAndMinutes;
                }

                // A span under two hours is shown in minutes, so 1 h 20 m becomes 80 Minutes
                // rather than 1.3 Hours.
                if (timeSpan.Hours < 2)
                {
                    return TimeDisplayMode.WholeMinutes;
                }

                return TimeDisplayMode.Hours;
            }

            if (timeSpan.Minutes > 0)
            {
                allowSecondUnit = allowSecondUnit && !(minTimeSpan.Minutes > 0);
                if (timeSpan.Minutes > 10)
                {
                    return TimeDisplayMode.WholeMinutes;
                }

                return allowSecondUnit ? TimeDisplayMode.MinutesAndSeconds : TimeDisplayMode.WholeMinutes;
            }

            if (timeSpan.Seconds > 0)
            {
                allowSecondUnit = allowSecondUnit && !(minTimeSpan.Seconds > 0);
                if (timeSpan.Seconds > 5)
                {
                    return TimeDisplayMode.WholeSeconds;
                }

                return allowSecondUnit ? TimeDisplayMode.SecondsAndMilliseconds : TimeDisplayMode.WholeSeconds;
            }

            // Anything under one second, including zero, ends up here.
            return TimeDisplayMode.WholeMilliseconds;
        }
        #endregion Methods
    }
}
