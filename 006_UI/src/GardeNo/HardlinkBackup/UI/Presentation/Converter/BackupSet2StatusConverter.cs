/*
 * Chooses the localized status line for a backup set by checking its state in a fixed order and
 * returning the first text that applies. Incompatibility comes first, then a running or failed
 * backup status, then deletion marks, then a plain mark, then the manual managing mode. A set that
 * passes every check shows its own backup name, or an empty string when the name is blank.
 */
using System;
using System.Globalization;
using GardeNo.HardlinkBackup.Engine.TO;

namespace GardeNo.HardlinkBackup.UI.Presentation.Converter {
    /// <summary>
    ///     This class shows the backup set state
    /// </summary>
    public sealed class BackupSet2StatusConverter : AbstractBackupSetConverter {
        protected override object ConvertBackupSet( BackupSetTO backupSetTO, Type targetType, object param, CultureInfo culture ) {
            // INCOMPATIBLE
            if ( !backupSetTO.IsCompatible ) {
                if ( backupSetTO.IsMarkedForDeletion ) {
                    return GlobalStrings.BackupSetIncompatibleDelete();
                }
                    return GlobalStrings.BackupSetIncompatible();
            }

            // COMPATIBLE
            switch ( backupSetTO.BackupStatus ) {
                case BackupStatus.Created:
                case BackupStatus.InProgress:
                    return GlobalStrings.BackupSetStateRunning();

                case BackupStatus.Failed:
                    if (backupSetTO.IsMarked) {
                        if (backupSetTO.IsMarkedForDeletion) {
                            return GlobalStrings.BackupSetStateFailedMarkedDelete();
                        }
                        else {
                            return GlobalStrings.BackupSetStateFailedMarked();
                        }
                    }
                    else {
                        if (backupSetTO.IsMarkedForDeletion) {
                            return GlobalStrings.BackupSetStateFailedDelete();
                        }
                        else {
                            return GlobalStrings.BackupSetStateFailed();
                        }
                    }
            }

            // A set flagged for deletion that is also marked gets the combined text before its
            // deletion mode is looked at.
            if ( backupSetTO.IsMarkedForDeletion ) {

                if ( backupSetTO.IsMarked ) {
                    return GlobalStrings.BackupSetStateMarkedDelete();
                }

                switch ( backupSetTO.MarkedForDeletion ) {
                    case MarkMode.Unmarked:
                        break;
                    case MarkMode.MarkedByRule:
                        return GlobalStrings.BackupSetStateDeleteByRule();
                    case MarkMode.Marked:
                        return GlobalStrings.BackupSetStateDelete();
                }
                // Reached when the deletion mode is Unmarked or has no case above, so the status
                // text stays empty.
                return "";
            }

            if ( backupSetTO.IsMarked ) {
                return GlobalStrings.BackupSetStateMarked();
            }

            if (backupSetTO.ManagingMode == BackupSetManagingMode.Manual ) {
                return GlobalStrings.BackupSetStateProtect();
            }
            return String.IsNullOrWhiteSpace(backupSetTO.BackupName) ? "" : backupSetTO.BackupName;
        }
    }
}
