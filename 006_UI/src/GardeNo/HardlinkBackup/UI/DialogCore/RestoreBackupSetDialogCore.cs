using System.Collections.Generic;
using System.Linq;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;
using GardeNo.UI.Base;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.UI.DialogCore
{
    /// <summary>
    /// The restore of one backup set: a copy of the open backup definition (its sources are the restore
    /// targets) and the set to restore from.
    /// </summary>
    public class RestoreBackupSetDialogCore : AbstractFeature
    {
        private BackupRestoreDefinitionTO restoreDefinition = new BackupRestoreDefinitionTO();

        public void Load(BackupSetTO backupSet)
        {
            IBackupDefinitionEditor editor = ServiceLocator.GetService<IBackupDefinitionEditor>();
            var definition = (BackupDefinitionTO)editor.BackupDefinition.Clone();
            restoreDefinition = new BackupRestoreDefinitionTO(definition, backupSet)
            {
                ExistingBackupSets = editor.ExistingBackupSets.ToArray()
            };
            FirePropertyChanged(nameof(BackupRestoreDefinition));
            FirePropertyChanged(nameof(Title));
            FirePropertyChanged(nameof(BackupSetDirectories));
        }

        public BackupRestoreDefinitionTO BackupRestoreDefinition => restoreDefinition;

        public System.Array FinishActions => System.Enum.GetValues(typeof(BackupFinishAction));

        public string Title => string.Format(RestoreBackupSetPageResources.RestoreBackupSetTitle(),
            PathUtilities.GetLastPathSegment(restoreDefinition.RestoreBackupSet.TargetDirectory ?? ""));

        /// <summary>The folders inside the backup set, one per backed-up source.</summary>
        public IEnumerable<string> BackupSetDirectories =>
            restoreDefinition.RestoreBackupSet.TargetDirectory == null
                ? new string[0]
                : FileSystem.Instance.ListEntries(restoreDefinition.RestoreBackupSet.TargetDirectory, true, false, false).ToArray();
    }
}
