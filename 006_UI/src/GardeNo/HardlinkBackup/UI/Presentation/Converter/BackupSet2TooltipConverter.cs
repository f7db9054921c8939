/*
 * Assembles a multi-line tooltip for a backup set with one line per fact, starting with the backup
 * date filled into a localized template. It then adds a compatibility or status line, a marked
 * line, a manual-mode line and a deletion-mark line. A finished set with statistics also gets a
 * size line. The line break left by the last AppendLine is trimmed before return.
 */
using System;
using System.Globalization;
using System.Text;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.UI.Presentation.Converter {
    /// <summary>
    ///     This class shows the backup set as tooltip
    /// </summary>
    public sealed class BackupSet2TooltipConverter : AbstractBackupSetConverter {
        protected override object ConvertBackupSet( BackupSetTO backupSetTO, Type targetType, object param, CultureInfo culture ) {
            var builder = new StringBuilder();
            builder.AppendLine( String.Format(GlobalStrings.BackupSetToolTipDescription(), backupSetTO.BackupDate));

            if ( !backupSetTO.IsCompatible ) {
                builder.AppendLine( GlobalStrings.BackupSetToolTipIncompatible() );
            }
            else {
                // Only the statuses listed below are handled; any other status value reaches
                // default and throws, so no tooltip is built for that set.
                switch ( backupSetTO.BackupStatus ) {
                    case BackupStatus.Created:
                    case BackupStatus.InProgress:
                        builder.AppendLine( GlobalStrings.BackupSetToolTipStatusInProgress() );
                        builder.AppendLine( GlobalStrings.BackupSetToolTipStatusInProgressExt() );
                        break;
                    case BackupStatus.Modified:
                    case BackupStatus.Completed:
                        builder.AppendLine( GlobalStrings.BackupSetToolTipStatusCompleted() );
                        break;
                    case BackupStatus.Failed:
                        builder.AppendLine( GlobalStrings.BackupSetToolTipStatusFailed() );
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            if ( backupSetTO.IsMarked ) {
                builder.AppendLine( GlobalStrings.BackupSetToolTipMarked() );
            }
            // Only Manual adds a line; Auto and any mode without a case add nothing.
            switch ( backupSetTO.ManagingMode ) {
                case BackupSetManagingMode.Auto:
                    break;
                case BackupSetManagingMode.Manual:
                    builder.AppendLine( GlobalStrings.BackupSetToolTipManual() );
                    break;
            }
            // Unmarked adds nothing; deletion marks set by a rule and by hand get different texts.
            switch ( backupSetTO.MarkedForDeletion ) {
                case MarkMode.Unmarked:
                    break;
                case MarkMode.MarkedByRule:
                    builder.AppendLine( GlobalStrings.BackupSetToolTipMarkedForDeletionByRule() );
                    break;
                case MarkMode.Marked:
                    builder.AppendLine( GlobalStrings.BackupSetToolTipMarkedForDeletion() );
                    break;
            }

            if ( backupSetTO.IsBackupFinished ) {
                var backupSummary = backupSetTO.BackupSummary;
                if ( ( backupSummary != null ) &&
                     ( backupSummary.OperationStatistics != null ) &&
                     ( !backupSummary.OperationStatistics.IsEmpty ) ) {
                    var backupFolderGrowSize = (long) backupSummary.OperationStatistics.GetBackupSetGrowthSize();
                    // Same sign rule as the size column: with no growth, the shrink size is shown
                    // negated, so a set that shrank by 500 bytes reports -500, formatted, as the
                    // second template argument.
                    if ( backupFolderGrowSize <= 0 ) backupFolderGrowSize = -1 * (long) backupSummary.OperationStatistics.GetBackupSetShrinkSize();
                    builder.AppendLine( String.Format(GlobalStrings.BackupSetToolTipSize(), ByteUnitConverter.ConvertByteToByteUnitString( backupSummary.OperationStatistics.GetBackupSetSize(), true ), ByteUnitConverter.ConvertByteToByteUnitString( backupFolderGrowSize, true ) ));
                }
            }
            // Trim also removes leading whitespace, so the tooltip never starts or ends with a
            // blank line.
            return builder.ToString().Trim();
        }
    }
}
