/*
 * Maps a managing mode to a checkbox-style boolean and back. Pinned is true, any other mode is
 * false, and a null value passes through as null. Converting back yields only Pinned or Normal, so
 * a round trip turns every other mode into Normal.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using GardeNo.HardlinkBackup.Engine.TO;

namespace GardeNo.HardlinkBackup.UI.Presentation.Converter {
    public sealed class BackupSetManagingModeConverter : IValueConverter {

        #region IValueConverter Members

        public object Convert( object value, Type targetType, object param, CultureInfo culture ) {
            if (value == null) return null;
            if (value is BackupSetManagingMode) {
                return (BackupSetManagingMode) value == BackupSetManagingMode.Pinned;
            }
            return false;
        }

        public object ConvertBack( object value, Type targetType, object param, CultureInfo culture ) {
            if ( value is bool ) {
                return ( bool )value ? BackupSetManagingMode.Pinned : BackupSetManagingMode.Normal;
            }
            return BackupSetManagingMode.Normal;
        }

        #endregion
    }
}
