/*
 * Holds one backup set for the backup set page. Load replaces the set and signals every property
 * that depends on it.
 */
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.UI.Base;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.UI.DialogCore
{
    /// <summary>One backup set shown on the backup set page: its folder, its log and a title.</summary>
    public class BackupSetDialogCore : AbstractFeature
    {
        private BackupSetTO backupSet;

        public void Load(BackupSetTO backupSet)
        {
            // Null is accepted and turns every property into null.
            this.backupSet = backupSet;
            FirePropertyChanged(nameof(BackupSet));
            FirePropertyChanged(nameof(Title));
            FirePropertyChanged(nameof(BackupTargetDirectory));
            FirePropertyChanged(nameof(BackupLogFile));
        }

        public BackupSetTO BackupSet => backupSet;

        /// <summary>
        /// For a set stored in D:\Backups\Set1 the title is the last segment of that folder path.
        /// </summary>
        public string Title => backupSet == null ? null : PathUtilities.GetLastPathSegment(backupSet.TargetDirectory);

        public string BackupTargetDirectory => backupSet?.TargetDirectory;

        public string BackupLogFile => backupSet?.LogFile;
    }
}
