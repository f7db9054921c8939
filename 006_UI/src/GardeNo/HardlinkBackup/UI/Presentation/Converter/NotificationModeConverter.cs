/*
 * Translates a notification mode to a zero-based list index and back, with None, ShowSummary and
 * SendMail at 0, 1 and 2. The private constructor means outside code can only use the single
 * shared Instance.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;

namespace GardeNo.HardlinkBackup.UI.Presentation.Converter {
    public sealed class NotificationModeConverter : IValueConverter {
        private NotificationModeConverter() {}
        private static readonly NotificationModeConverter INSTANCE = new NotificationModeConverter();

        public static NotificationModeConverter Instance {
            get { return INSTANCE; }
        }

        #region IValueConverter Members

        public object Convert( object value, Type targetType, object param, CultureInfo culture ) {
            // The value must be a boxed NotificationMode; unboxing null or any other type throws.
            // A mode without a case here shows as index 0.
            var mode = ( NotificationMode )value;
            switch ( mode ) {
                case NotificationMode.None:
                    return 0;

                case NotificationMode.ShowSummary:
                    return 1;

                case NotificationMode.SendMail:
                    return 2;
                default:
                    return 0;
            }
        }

        public object ConvertBack( object value, Type targetType, object param, CultureInfo culture ) {
            // Indexes outside 0 to 2 map back to None, so both directions share the same default.
            var mode = ( int )value;
            switch ( mode ) {
                case 0:
                    return NotificationMode.None;

                case 1:
                    return NotificationMode.ShowSummary;

                case 2:
                    return NotificationMode.SendMail;
                default:
                    return NotificationMode.None;
            }
        }

        #endregion
    }
}
