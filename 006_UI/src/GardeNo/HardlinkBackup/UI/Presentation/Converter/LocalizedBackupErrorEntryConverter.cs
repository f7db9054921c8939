/*
 * Turns a backup error entry into display text by localizing its exception, with the generic
 * unknown-error text as the fallback. An entry without an exception gets a separate no-exception
 * message.
 */
using System;
using System.Globalization;
using GardeNo.HardlinkBackup.Engine.Resources;
using GardeNo.HardlinkBackup.Engine.TO;

namespace GardeNo.HardlinkBackup.UI.Presentation.Converter {
    public sealed class LocalizedBackupErrorEntryConverter : AbstractBackupErrorEntryConverter {
        protected override object ConvertBackupErrorEntry( BackupErrorEntryTO backupErrorEntryTO, Type targetType, object param, CultureInfo culture ) {
            if (backupErrorEntryTO.Exception != null) {
                return Localizer.LocalizeObject(backupErrorEntryTO.Exception, null,
                    ServiceErrorMessageResources.UnknownError);
            }
            return ServiceErrorMessageResources.UnknownErrorNoException;
        }
    }
}
