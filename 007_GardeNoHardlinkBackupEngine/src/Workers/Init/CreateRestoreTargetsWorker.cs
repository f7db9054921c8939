/*
 * Creates the restore target directories and checks them against the file system capabilities the
 * restore needs. The constructor takes the targets and the capability set from the backup
 * definition. Work then handles each target in turn with the base class's CreateTarget and
 * CheckAccessRights.
 */
using System;
using System.Linq;

using GardeNo.Progress;
using GardeNo.Utilities;
using GardeNo.IO.FileAccess;
using GardeNo.Worker;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.HardlinkBackup.Engine.FileVariant;
using GardeNo.HardlinkBackup.Engine.Workers.WorkItem;

namespace GardeNo.HardlinkBackup.Engine.Workers.Init
{
  public class CreateRestoreTargetsWorker : AbstractCreateTargetDirectoryWorker
  {
    #region Fields

    private readonly FileSystemCapability _expectedWriteFileSystemCapabilities;
    private readonly String[] _restoreTargets;

    #endregion

    #region Constructor

    public CreateRestoreTargetsWorker(BackupDefinitionTO backupDefinition, FileSystem fileSystem)
      : base(fileSystem)
    {
      ArgumentChecker.CheckNotNull(backupDefinition, "backupDefinition");

      // The targets are the source directories' effective paths, one per source and in definition
      // order, so the restore writes back to where the backup read from.
      _restoreTargets = backupDefinition.SourceDirectories.Select(e => e.EffectivePath).ToArray();

      // Basic file info and hard links are always required, and each enabled option adds one flag.
      // For example, CopySecurityInformation alone gives FileBasicInfo | HardLinks |
      // AccessControlList.
      var expectedWriteFileSystemCapabilities = FileSystemCapability.FileBasicInfo | FileSystemCapability.HardLinks;
      if (backupDefinition.BackupOptions.CopySecurityInformation) expectedWriteFileSystemCapabilities |= FileSystemCapability.AccessControlList;
      if (backupDefinition.BackupOptions.CopyAllMetaData) expectedWriteFileSystemCapabilities |= FileSystemCapability.ExtendedAttributes;
      // Splice on either the inner or the outer link behaviour is enough to require link support.
      if ((backupDefinition.BackupOptions.InnerLinkBehaviour == LinkTraversalBehaviour.Splice) || (backupDefinition.BackupOptions.OuterLinkBehaviour == LinkTraversalBehaviour.Splice))
        expectedWriteFileSystemCapabilities |= FileSystemCapability.ReparsePointsOrSynbolicLinks;

      _expectedWriteFileSystemCapabilities = expectedWriteFileSystemCapabilities;
    }

    #endregion

    #region Overrides

    protected override bool Work()
    {
      foreach (var restoreTarget in _restoreTargets)
      {
        CreateTarget(restoreTarget);

        // Every target is checked against the same capability set.
        CheckAccessRights(restoreTarget, _expectedWriteFileSystemCapabilities);
      }

      return true;
    }

    #endregion
  }
}
