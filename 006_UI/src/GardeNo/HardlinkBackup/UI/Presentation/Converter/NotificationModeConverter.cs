using System;
using System.Globalization;
using System.Windows.Data;
using GardeNo.HardlinkBackup.Engine.TO;

namespace GardeNo.HardlinkBackup.UI.Presentation.Converter {
    public sealed class NotificationModeConverter : IValueConverter {
        private NotificationModeConverter() {}
        private static readonly NotificationModeConverter INSTANCE = new NotificationModeConverter();

        public static NotificationModeConverter Instance {
            get { return INSTANCE; }
        }

        #region IValueConverter Members

        public object Convert( object value, Type targetType, object param, CultureInfo culture ) {
            var mode = ( NotificationMode )value;
            switch ( mode ) {
                case NotificationMode.None:
                    return 0;

                case NotificationMode.Toast:
                    return 1;

                case NotificationMode.Tray:
                    return 2;
                default:
                    return 0;
            }
        }

        public object ConvertBack( object value, Type targetType, object param, CultureInfo culture ) {
            var mode = ( int )value;
            switch ( mode ) {
                case 0:
                    return NotificationMode.None;

                case 1:
                    return NotificationMode.Toast;

                case 2:
                    return NotificationMode.Tray;
                default:
                    return NotificationMode.None;
            }
        }

        #endregion
    }
}
