using GardeNo.HardlinkBackup.Engine.Workers.WorkItem;
using GardeNo.Logging;
using GardeNo.Progress;
using GardeNo.Utilities;
using System.Collections.Generic;
using System.Linq;

namespace GardeNo.HardlinkBackup.Engine.Workers.Backup
{
    /// <summary>
    /// This implementation is to be used for the direct backup and replication operation, only. This does
    /// not maintain a time machine backup and does not create directory structures.
    /// Simply move file entries from a source to a target. The leftover directory structure in the source 
    /// is cleared after the work is done.
    /// </summary>
    public class MoveFileBackupWorkItemProcessor : HardlinkFileBackupWorkItemProcessor
    {
        private readonly HashSet<string> _sourceEntries = new HashSet<string>();

        #region AbstractWorkItemProcessor
              
        /// <inheritdoc/>
        /// <remarks>
        /// This method extends the base implementation by the rule that after all files are moved all empty
        /// directories are cleared with up to the root directory.
        /// </remarks>
        protected override void FinishDirectory(BackupWorkItem backupWorkItem, IWorkTask workTask)
        {
            // Base handling first, then source folders emptied by moves are removed.
            base.FinishDirectory(backupWorkItem, workTask);

            // Starts deletion of empty directories up to the root directory. Things are locked but this should be
            // not a serious problem because there are not many directories to modify in this step.
            lock (_sourceEntries)
            {
                // Each recorded folder is walked upward, deleting it while it is empty, and the
                // walk stops at the first folder that still has entries or at the backup target
                // directory.
                foreach (string path in _sourceEntries)
                {
                    string _path = path;
                    try
                    {
                        // '!=' does not work well here.
                        while (!WorkItemContainer.BackupTarget.TargetDirectory.Equals(_path))
                        {
                            try
                            {
                                // Any remaining entry, file or folder, stops the walk, because
                                // every parent above it is not empty either.
                                if (FileSystem.ListEntries(_path, true, true, true).Any())
                                    break;
                                else DeleteDirectory(backupWorkItem.FullName, _path,
                                    false, Message.DirectoryIsInconsistent);
                            }
                            catch { }
                            _path = PathUtilities.GetParentPath(_path, false);
                        }
                    }
                    catch { }
                }
                // Cleared under the same lock so folders collected by concurrent moves are not
                // lost between the walk and the clear.
                _sourceEntries.Clear();
            }
        }

        /// <inheritdoc/>
        protected override void ProcessFile(BackupWorkItem backupWorkItem, IWorkTask workTask)
        {
            switch (backupWorkItem.Operation)
            {
                case BackupOperation.FileVariantHardlink:
                case BackupOperation.FileMove:
                    // Variant hard links are moved too, matching the calculator's mapping.
                    MoveFile(backupWorkItem.FullName, backupWorkItem.SourcePath, backupWorkItem.TargetPath);

                    // Collect all source parent directories in a hash set to clear up empty directories
                    // when a directory is finished.
                    lock (_sourceEntries)
                        _sourceEntries.Add(PathUtilities.GetParentPath(backupWorkItem.SourcePath, false));
                    break;
                default:
                    // All other operations keep the hard link backup behaviour.
                    base.ProcessFile(backupWorkItem, workTask);
                    break;
            }
        }

        #endregion AbstractWorkItemProcessor
    }
}
