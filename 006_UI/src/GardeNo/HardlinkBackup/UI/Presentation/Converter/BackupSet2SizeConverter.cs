/*
 * Builds a two-line size text for a finished backup set: its total size, then a signed change
 * marked with Δ. Unfinished sets and sets without statistics show an empty string.
 */
using System;
using System.Globalization;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.UI.Presentation.Converter {
    /// <summary>
    ///     This class shows the backup set size
    /// </summary>
    public sealed class BackupSet2SizeConverter : AbstractBackupSetConverter {
        protected override object ConvertBackupSet( BackupSetTO backupSetTO, Type targetType, object param, CultureInfo culture ) {
            if ( backupSetTO.IsBackupFinished ) {
                var backupSummary = backupSetTO.BackupSummary;
                if (backupSummary == null || backupSummary.OperationStatistics == null || backupSummary.OperationStatistics.IsEmpty) return "";
                var backupFolderGrowSize = (long) backupSummary.OperationStatistics.GetBackupSetGrowthSize();
                // When there is no growth, the set shrank or stayed the same, so the shrink size
                // is shown negated; growth 0 and shrink 2048 bytes gives a Δ of -2048, formatted.
                if (backupFolderGrowSize <= 0) backupFolderGrowSize = -1 * (long) backupSummary.OperationStatistics.GetBackupSetShrinkSize();
                return $"{ByteUnitConverter.ConvertByteToByteUnitString(backupSummary.OperationStatistics.GetBackupSetSize(), true)}\nΔ: {ByteUnitConverter.ConvertByteToByteUnitString(backupFolderGrowSize, true)}"; 
            }
            return "";
        }
    }
}
