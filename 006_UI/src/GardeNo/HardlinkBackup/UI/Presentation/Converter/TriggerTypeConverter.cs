/*
 * Translates a trigger type to a zero-based selection index and back: session login and logout,
 * machine boot and shutdown, and user idle are 0 through 4. Like the other mode converters, it is
 * used through the single static Instance, because the constructor is private.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;

namespace GardeNo.HardlinkBackup.UI.Presentation.Converter {
    public sealed class TriggerTypeConverter : IValueConverter {
        private TriggerTypeConverter() { }
        private static readonly TriggerTypeConverter INSTANCE = new TriggerTypeConverter();

        public static TriggerTypeConverter Instance {
            get { return INSTANCE; }
        }

        #region IValueConverter Members

        public object Convert( object value, Type targetType, object param, CultureInfo culture ) {
            // The value must unbox to TriggerType; null throws. A trigger without a case here
            // shows as 0, so it looks like AtSessionLogin.
            var mode = ( TriggerType )value;
            switch ( mode ) {
                case TriggerType.AtSessionLogin:
                    return 0;

                case TriggerType.AtSessionLogout:
                    return 1;

                case TriggerType.OnMachineBoot:
                    return 2;

                case TriggerType.OnMachineShutdown:
                    return 3;

                case TriggerType.OnUserIdle:
                    return 4;
                default:
                    return 0;
            }
        }

        public object ConvertBack( object value, Type targetType, object param, CultureInfo culture ) {
            // Any int outside 0 to 4, for example 7, returns AtSessionLogin, the same default as
            // the forward direction.
            var mode = ( int )value;
            switch ( mode ) {
                case 0:
                    return TriggerType.AtSessionLogin;

                case 1:
                    return TriggerType.AtSessionLogout;

                case 2:
                    return TriggerType.OnMachineBoot;

                case 3:
                    return TriggerType.OnMachineShutdown;

                case 4:
                    return TriggerType.OnUserIdle;
                default:
                    return TriggerType.AtSessionLogin;
            }
        }

        #endregion
    }
}
