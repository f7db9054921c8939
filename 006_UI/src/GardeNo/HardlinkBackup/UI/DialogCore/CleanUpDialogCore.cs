/*
 * Serves the clean-up page from the backup definition the editor has open. It registers itself as
 * the ICleanUpHelp service when it initializes.
 */
using System.Windows.Documents;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;
using GardeNo.UI.Base;
using GardeNo.UI.Utilities;

namespace GardeNo.HardlinkBackup.UI.DialogCore
{
    /// <summary>The clean-up rules of the open backup definition, for the clean-up page.</summary>
    public class CleanUpDialogCore : AbstractFeature, ICleanUpHelp
    {
        private IBackupDefinitionEditor backupModel;

        protected override void Initialize()
        {
            // Registers itself before fetching the editor, so the editor service must already be
            // registered by this point.
            ServiceLocator.RegisterService<ICleanUpHelp>(this);
            backupModel = ServiceLocator.GetService<IBackupDefinitionEditor>();
            FirePropertyChanged(nameof(BackupModel));
        }

        public IBackupDefinitionEditor BackupModel => backupModel;

        /// <summary>
        /// Read from the editor's current definition on every access, so it needs Initialize to
        /// have run and then follows any newly opened definition.
        /// </summary>
        public CleanUpRulesTO CleanUpRules => backupModel.BackupDefinition.CleanUpRules;

        public FlowDocument CleanUpDescription => FlowDocumentHelper.BuildFromContentString(CleanUpPageResources.CleanUpOptionsDescription());
    }
}
