/*
 * Prepares every backup target before a backup run by applying the base class's initialization
 * steps to each target in turn. The constructor derives from the backup definition which file
 * system capabilities a target must offer and whether an existing target directory may be reused,
 * and Work uses both for every target.
 */
using System.Collections.Generic;
using System.Linq;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;
using GardeNo.Progress;
using GardeNo.IO.FileAccess;
using GardeNo.Utilities;
using GardeNo.HardlinkBackup.Engine.FileVariant;

namespace GardeNo.HardlinkBackup.Engine.Workers.Init {
  public class CreateBackupTargetsWorker : AbstractCreateTargetDirectoryWorker {
    private readonly FileSystemCapability requiredCapabilities;
    private readonly BackupMode backupMode;
    private readonly BackupTargetTO[] backupTargets;
    private readonly bool allowTargetExists;

    public CreateBackupTargetsWorker(BackupDefinitionTO backupDefinition, IEnumerable<BackupTargetTO> backupTargets, FileSystem fileSystem, bool allowTargetExists = false)
      : base(fileSystem) {
      ArgumentChecker.CheckNotNull(backupDefinition, "backupDefinition");
      ArgumentChecker.CheckNotNull(backupTargets, "backupTargets");
      this.backupTargets = backupTargets.ToArray();
      ArgumentChecker.CheckAllNotNull(this.backupTargets, "backupTargets");
      backupMode = backupDefinition.BackupMode;
      // calculate capabilities, which must be supported by the target
      FileSystemCapability capabilities = FileSystemCapability.SecurityFileFAT | FileSystemCapability.MetaData;
      if (backupDefinition.BackupOptions.CopySecurityInformation) {
        capabilities |= FileSystemCapability.SecurityFile;
      }
      if (backupDefinition.BackupOptions.CopyAllMetaData) {
        capabilities |= FileSystemCapability.HardLinks;
      }
      if (backupMode == BackupMode.Move || backupDefinition.BackupOptions.InnerLinkBehaviour == LinkTraversalBehaviour.Splice || backupDefinition.BackupOptions.OuterLinkBehaviour == LinkTraversalBehaviour.Splice) {
        capabilities |= FileSystemCapability.SymbolicLinksDirectory;
      }
      // Mirror mode allows reusing an existing target whatever the argument says.
      this.allowTargetExists = allowTargetExists  || backupMode == BackupMode.Mirror;
      this.requiredCapabilities = capabilities;
    }

    protected override bool Work() {
      foreach(var backupTarget in backupTargets) {
        // In this order the new set is written as InProgress, and in Move mode the older Completed
        // sets marked Modified, only after every check for that target passed. An exception stops
        // the loop, so later targets stay unprocessed.
        CheckCompareBackupSets(backupTarget);
        CheckBackupSetExits(backupTarget.TargetBackupSetTO, allowTargetExists);
        CreateTarget(backupTarget.TargetBackupSetTO.TargetDirectory);
        CheckAccessRights(backupTarget.TargetBackupSetTO.TargetDirectory, requiredCapabilities);
        WriteTargetNewBackupSetInProgress(backupTarget, backupMode);
      }
      // Completed.
      return true;
    }
  }
}
