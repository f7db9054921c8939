/*
 * Translates a scheduling mode to a zero-based selection index and back: Interval is 0, Daily 1
 * and Weekly 2. The private constructor and static Instance make one shared converter the only one
 * available.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using GardeNo.HardlinkBackup.Engine.Resources;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;

namespace GardeNo.HardlinkBackup.UI.Presentation.Converter {
    public sealed class SchedulingModeConverter : IValueConverter {
        private SchedulingModeConverter() {}
        private static readonly SchedulingModeConverter INSTANCE = new SchedulingModeConverter();

        public static SchedulingModeConverter Instance {
            get { return INSTANCE; }
        }

        #region IValueConverter Members

        public object Convert( object value, Type targetType, object param, CultureInfo culture ) {
            // Unboxing requires a SchedulingMode value; null or any other type throws. A mode
            // without a case here shows as index 0, the same as Interval.
            var mode = ( SchedulingMode )value;
            switch ( mode ) {
                case SchedulingMode.Interval:
                    return 0;

                case SchedulingMode.Daily:
                    return 1;

                case SchedulingMode.Weekly:
                    return 2;
                default:
                    return 0;
            }
        }

        public object ConvertBack( object value, Type targetType, object param, CultureInfo culture ) {
            // Expects a boxed int; an index such as 5 or -1 comes back as Interval, matching the
            // forward default.
            var mode = ( int )value;
            switch ( mode ) {
                case 0:
                    return SchedulingMode.Interval;

                case 1:
                    return SchedulingMode.Daily;

                case 2:
                    return SchedulingMode.Weekly;
                default:
                    return SchedulingMode.Interval;
            }
        }

        #endregion
    }
}
