/*
 * Carries out backup work items for a hardlink backup: it creates directories, copies and shreds
 * files, and creates hardlinks, junctions and softlinks. When LinkScript is set, the link commands
 * are written to that script instead of being run. Without a link script, InitializeWork prepares
 * a follow-up batch script, opened only when a link creation fails with a known error code and a
 * corrective command is recorded in its place. Hardlink failures go through HandleHardlinkError,
 * which tries an unchanged variant or an inner source and finally falls back to a plain copy,
 * redoing the item's progress bookkeeping. After a run that did not fail, a junction to the newest
 * backup set is created, and the follow-up script is closed.
 */
using System;
using System.IO;
using System.Text;
using GardeNo.HardlinkBackup.Engine.FileIterator;
using GardeNo.HardlinkBackup.Engine.Workers.WorkItem;
using GardeNo.IO.FileAccess;
using GardeNo.IO.FileInfo;
using GardeNo.Progress;
using GardeNo.Utilities;
using GardeNo.Utilities.Command;
using GardeNo.Worker.Progress;

namespace GardeNo.HardlinkBackup.Engine.Workers.Backup
{
  public class HardlinkFileBackupWorkItemProcessor : AbstractFileBackupWorkItemProcessor
  {
    /// <summary>
    /// When set, link operations are written as commands to this script and not performed; it also
    /// decides whether a follow-up script exists.
    /// </summary>
    private ICommandFileWriter<ShellCommands> linkScript;
    /// <summary>
    /// Created by InitializeWork only when linkScript is null, and left unopened until the first
    /// follow-up command is written.
    /// </summary>
    private CommandFileWriter<ShellCommands> followupScript;
    /// <summary>
    /// Name of the junction, under the backup target directory, that points to the newest backup
    /// set; null or blank disables it.
    /// </summary>
    private string latestBackupSetLinkName;

    /// <summary>
    /// Must be assigned before InitializeWork runs, because that method decides from it whether a
    /// follow-up script is created.
    /// </summary>
    public ICommandFileWriter<ShellCommands> LinkScript
    {
      get
      {
        return linkScript;
      }
      set
      {
        linkScript = value;
      }
    }

    public string LatestBackupSetLinkName
    {
      get
      {
        return latestBackupSetLinkName;
      }
      set
      {
        latestBackupSetLinkName = value;
      }
    }

    protected override void CalculateTotalWork(BackupWorkItem workItem)
    {
      // Only items still in the Created state add their operation's work to the progress totals;
      // items in any other state add nothing.
      if (workItem.WorkItemState != BackupWorkItemState.Created)
        return;
      ProgressCalculator.AddTotalWork(workItem.Operation, workItem.TotalWork);
    }

    protected override void InitializeWork()
    {
      base.InitializeWork();
      // With a link script the run only writes an echo naming the backup set; otherwise the
      // follow-up script is rooted in the current set's directory.
      if (linkScript != null)
      {
        linkScript.WriteCommand(ShellCommands.Echo, new string[1]
        {
          string.Format("call backup target {0}", WorkItemContainer.BackupTarget.TargetBackupSetName)
        });
      }
      else
      {
        followupScript = new BatchCommandFileWriter();
        followupScript.RootDirectory = WorkItemContainer.BackupTarget.TargetBackupSet.TargetDirectory;
      }
    }

    private void WriteFollowupCommand(ShellCommands command, string[] arguments)
    {
      // Does nothing when there is no follow-up script, which is the case whenever a link script
      // is in use.
      if (followupScript == null)
        return;
      // The lock covers both the lazy open and the write, so a second caller can neither open the
      // file a second time nor write before it is open.
      lock (followupScript)
      {
        // FileMode.Create replaces any file of that name already in the set directory.
        if (followupScript.Offline)
          followupScript.OpenFile(FileSystem.Open(PathUtilities.CombinePaths(followupScript.RootDirectory, "followup-error-corrections.bat"), FileMode.Create, System.IO.FileAccess.Write, FileShare.None, CopyFileOptions.None, -1), Encoding.Default);
        ((ICommandFileWriter<ShellCommands>) followupScript).WriteCommand(command, arguments);
      }
    }

    /// <summary>
    /// Handles the directory side of an item on entry: creating it, or linking it as a junction or
    /// softlink, with None left alone.
    /// </summary>
    protected override void EnterDirectory(BackupWorkItem backupWorkItem, IWorkTask workTask)
    {
      switch (backupWorkItem.Operation)
      {
        case BackupOperation.None:
          break;
        case BackupOperation.DirectoryCreate:
          CreateDirectory(backupWorkItem.FullName, backupWorkItem.TargetPath);
          break;
        case BackupOperation.DirectoryInnerJunction:
        case BackupOperation.DirectoryOuterJunction:
          if (linkScript != null)
          {
            linkScript.WriteCommand(ShellCommands.CreateJunction, new string[2]
            {
              backupWorkItem.SourcePath,
              backupWorkItem.TargetPath
            });
            break;
          }
          // Outer junctions are created at once. An inner junction is created now only if its
          // source path sorts before its target path, or the item is already on its pushed-back
          // retry; otherwise PushBackWorkItem defers it.
          if (backupWorkItem.Operation == BackupOperation.DirectoryOuterJunction || FileNameComparer.CompareDirectoryNames(backupWorkItem.SourcePath, true, backupWorkItem.TargetPath, true) < 0 || IsPushedBack)
          {
            try
            {
              CreateJunction(backupWorkItem.FullName, backupWorkItem.SourcePath, backupWorkItem.TargetPath, true);
              break;
            }
            catch (BackupException ex)
            {
              // Only a missing source or a detected junction loop is downgraded to a warning plus
              // a follow-up command; any other BackupException propagates.
              if (ex.ErrorCode.Equals("enam(HardlinkBackup.FileNotFound)") || ex.ErrorCode.Equals("enam(HardlinkBackup.JunctionLoopDetected)"))
              {
                ErrorProtocol.AddWarning(BackupException.Create("Could not create junction, checking test script for follow up error correction scripts.", backupWorkItem.FullName, backupWorkItem.SourcePath, backupWorkItem.TargetPath, ex));
                WriteFollowupCommand(ShellCommands.CreateJunction, new string[2]
                {
                  backupWorkItem.SourcePath,
                  backupWorkItem.TargetPath
                });
                break;
              }
              else
                throw;
            }
          }
          else
            PushBackWorkItem(backupWorkItem);
          break;
        case BackupOperation.DirectoryInnerSoftlink:
        case BackupOperation.DirectoryOuterSoftlink:
          if (linkScript != null)
          {
            linkScript.WriteCommand(ShellCommands.CreateDirectorySoftlink, new string[2]
            {
              backupWorkItem.SourcePath,
              backupWorkItem.TargetPath
            });
            break;
          }
          // Same ordering rule as for junctions, but a failed directory link rather than a
          // junction loop is the second tolerated error.
          if (backupWorkItem.Operation == BackupOperation.DirectoryOuterSoftlink || FileNameComparer.CompareDirectoryNames(backupWorkItem.SourcePath, true, backupWorkItem.TargetPath, true) < 0 || IsPushedBack)
          {
            try
            {
              LinkDirectory(backupWorkItem.FullName, backupWorkItem.SourcePath, backupWorkItem.TargetPath, true);
              break;
            }
            catch (BackupException ex)
            {
              if (ex.ErrorCode.Equals("enam(HardlinkBackup.FileNotFound)") || ex.ErrorCode.Equals("enam(HardlinkBackup.DirectoryLinkFailed)"))
              {
                ErrorProtocol.AddWarning(BackupException.Create("Could not create softlink, checking test script for follow up error correction scripts.", backupWorkItem.FullName, backupWorkItem.SourcePath, backupWorkItem.TargetPath, ex));
                WriteFollowupCommand(ShellCommands.CreateDirectorySoftlink, new string[2]
                {
                  backupWorkItem.SourcePath,
                  backupWorkItem.TargetPath
                });
                break;
              }
              else
                throw;
            }
          }
          else
          {
            PushBackWorkItem(backupWorkItem);
            break;
          }
        default:
          // Operations that are not directory actions revert the work task that was started for
          // them.
          workTask.Revert();
          break;
      }
    }

    protected override void FinishDirectory(BackupWorkItem backupWorkItem, IWorkTask workTask)
    {
      // Attributes are applied when leaving the directory, after its contents have been processed;
      // other operations revert the task.
      if (backupWorkItem.Operation == BackupOperation.DirectoryCreate)
      {
        // The boolean after the attributes is false only when the cleaned source path equals its
        // own root path.
        FileSystem.ApplyFileAttributes(backupWorkItem.TargetPath, backupWorkItem.Target.Attributes,
          !PathUtilities.GetRootPath(backupWorkItem.SourcePath)
            .Equals(PathUtilities.GetCleanPathName(backupWorkItem.SourcePath)),
          true, true,
          true,
          BackupSettings.ApplySecurityInformation);
      }
      else
        workTask.Revert();
    }

    protected override void ProcessFile(BackupWorkItem backupWorkItem, IWorkTask workTask)
    {
      // Operations not listed in this switch are left untouched here.
      switch (backupWorkItem.Operation)
      {
        case BackupOperation.FileCopy:
          try
          {
            CopyFile(backupWorkItem);
            break;
          }
          catch (FileNotFoundException)
          {
            // A source that vanished before copying marks the item failed instead of aborting the
            // run.
            backupWorkItem.MarkAsFailed();
            break;
          }
        case BackupOperation.FileInnerCopy:
          // Copies from the chosen source with no original path and takes the checksum produced by
          // the copy; if the copy yields none, the original file's checksum is used.
          backupWorkItem.Target.CopyChecksumFrom(CopyFile(backupWorkItem.FullName, backupWorkItem.Source, backupWorkItem.TargetPath, null, -1L));
          if (backupWorkItem.Target.Checksum != null)
            break;
          backupWorkItem.Target.Checksum = backupWorkItem.FileVariant.OriginalFileInfo.Checksum;
          break;
        case BackupOperation.FileVariantHardlink:
          if (linkScript != null)
            linkScript.WriteCommand(ShellCommands.CreateHardlink, new string[2]
            {
              backupWorkItem.SourcePath,
              backupWorkItem.TargetPath
            });
          else
          {
            try
            {
              HardLinkFile(backupWorkItem.FullName, backupWorkItem.SourcePath, backupWorkItem.TargetPath);
              // After a direct hardlink, the target info is replaced by a Regular-type copy of
              // itself at the target path.
              backupWorkItem.UpdateTarget(backupWorkItem.Target.CopyTo(FileType.Regular, backupWorkItem.TargetPath));
            }
            catch (BackupException ex)
            {
              bool handled;
              // Rethrows unless the error was recognised and the recovery reported success.
              if (!HandleHardlinkError(ex, backupWorkItem, out handled) || !handled)
                throw;
            }
          }
          // A hardlink shares its source's content, so the source checksum is reused, falling back
          // to the original's when the source has none.
          backupWorkItem.Target.Checksum = backupWorkItem.Source.Checksum;
          if (backupWorkItem.Target.Checksum != null)
            break;
          backupWorkItem.Target.Checksum = backupWorkItem.FileVariant.OriginalFileInfo.Checksum;
          break;
        case BackupOperation.FileInnerHardlink:
          if (linkScript != null)
            linkScript.WriteCommand(ShellCommands.CreateHardlink, new string[2]
            {
              backupWorkItem.SourcePath,
              backupWorkItem.TargetPath
            });
          else
          {
            try
            {
              // Unlike the variant case, the target info is not replaced after linking.
              HardLinkFile(backupWorkItem.FullName, backupWorkItem.SourcePath, backupWorkItem.TargetPath);
            }
            catch (BackupException ex)
            {
              bool handled;
              if (!HandleHardlinkError(ex, backupWorkItem, out handled) || !handled)
                throw;
            }
          }
          backupWorkItem.Target.Checksum = backupWorkItem.Source.Checksum;
          if (backupWorkItem.Target.Checksum != null)
            break;
          backupWorkItem.Target.Checksum = backupWorkItem.FileVariant.OriginalFileInfo.Checksum;
          break;
        case BackupOperation.FileOuterHardlink:
          // Outer hardlinks have no error recovery: any exception from the link propagates.
          if (linkScript != null)
            linkScript.WriteCommand(ShellCommands.CreateHardlink, new string[2]
            {
              backupWorkItem.SourcePath,
              backupWorkItem.TargetPath
            });
          else
            HardLinkFile(backupWorkItem.FullName, backupWorkItem.SourcePath, backupWorkItem.TargetPath);
          // The checksum is cleared rather than taken from the source.
          backupWorkItem.Target.Checksum = null;
          break;
        case BackupOperation.FileInnerSoftlink:
          if (linkScript != null)
          {
            linkScript.WriteCommand(ShellCommands.CreateSoftlink, new string[2]
            {
              backupWorkItem.SourcePath,
              backupWorkItem.TargetPath
            });
            break;
          }
          // Same deferral rule as for inner directory links, using a file-name comparison.
          if (FileNameComparer.CompareFileNames(backupWorkItem.SourcePath, backupWorkItem.TargetPath) < 0 || IsPushedBack)
          {
            try
            {
              SymLinkFile(backupWorkItem.FullName, backupWorkItem.SourcePath, backupWorkItem.TargetPath, true);
              break;
            }
            catch (BackupException ex)
            {
              if (ex.ErrorCode.Equals("enam(HardlinkBackup.FileNotFound)") || ex.ErrorCode.Equals("enam(HardlinkBackup.DirectoryLinkFailed)"))
              {
                ErrorProtocol.AddWarning(BackupException.Create("Could not create softlink, checking test script for follow up error correction scripts.", backupWorkItem.FullName, backupWorkItem.SourcePath, backupWorkItem.TargetPath, ex));
                WriteFollowupCommand(ShellCommands.CreateSoftlink, new string[2]
                {
                  backupWorkItem.SourcePath,
                  backupWorkItem.TargetPath
                });
                break;
              }
              else
                throw;
            }
          }
          else
          {
            PushBackWorkItem(backupWorkItem);
            break;
          }
        case BackupOperation.FileOuterSoftlink:
          // Outer softlinks are created immediately, without the ordering check, but with the same
          // tolerated error codes.
          if (linkScript != null)
          {
            linkScript.WriteCommand(ShellCommands.CreateSoftlink, new string[2]
            {
              backupWorkItem.SourcePath,
              backupWorkItem.TargetPath
            });
            break;
          }
          else
          {
            try
            {
              SymLinkFile(backupWorkItem.FullName, backupWorkItem.SourcePath, backupWorkItem.TargetPath, true);
              break;
            }
            catch (BackupException ex)
            {
              if (ex.ErrorCode.Equals("enam(HardlinkBackup.FileNotFound)") || ex.ErrorCode.Equals("enam(HardlinkBackup.DirectoryLinkFailed)"))
              {
                ErrorProtocol.AddWarning(BackupException.Create("Could not create softlink, checking test script for follow up error correction scripts.", backupWorkItem.FullName, backupWorkItem.SourcePath, backupWorkItem.TargetPath, ex));
                WriteFollowupCommand(ShellCommands.CreateSoftlink, new string[2]
                {
                  backupWorkItem.SourcePath,
                  backupWorkItem.TargetPath
                });
                break;
              }
              else
                throw;
            }
          }
        case BackupOperation.ShredFile:
          // Shredding and syncing add StopOnError; rebuilding uses the source's copy options as
          // they are.
          ShredFile(backupWorkItem, GetCopyFileOptions(backupWorkItem.Source) | CopyFileOptions.StopOnError);
          break;
        case BackupOperation.ShreddedFileRebuild:
          RebuildShreddedFile(backupWorkItem, GetCopyFileOptions(backupWorkItem.Source));
          break;
        case BackupOperation.ShreddedFileSync:
          SyncShredFile(backupWorkItem, GetCopyFileOptions(backupWorkItem.Source) | CopyFileOptions.StopOnError);
          break;
      }
    }

    /// <summary>
    /// Returns whether the exception was recognised, and handled says whether the recovery
    /// succeeded; the caller rethrows unless both are true. A pending stop request yields false for
    /// both, so the original exception surfaces.
    /// </summary>
    private bool HandleHardlinkError(BackupException exception, BackupWorkItem workItem, out bool handled)
    {
      if (CheckIsStopRequested())
      {
        handled = false;
        return false;
      }
      // A missing file or directory, or inner error code 1392: FileVariantHardlink items first try
      // another unchanged variant, while every other operation copies.
      if (exception.InnerException is FileNotFoundException || exception.InnerException is DirectoryNotFoundException || exception.InnerExceptionErrorCode == 1392)
      {
        if (workItem.Operation == BackupOperation.FileVariantHardlink)
        {
          handled = HardlinkFromUnchangedVariant(workItem);
          return true;
        }
        // After a fallback copy the caller treats the item as done.
        handled = FallbackBackupCopyFile(workItem);
        return true;
      }
      else if (exception.InnerException is IOException && exception.InnerExceptionErrorCode == 1142)
      {
        // An IOException with inner error code 1142 retries the link from an inner source.
        handled = HardlinkFromInnerSource(workItem);
        return true;
      }
      else
      {
        // Unrecognised errors set handled to true, but the false return still makes the caller
        // rethrow.
        handled = true;
        return false;
      }
    }

    /// <summary>
    /// Walks the unchanged variants inside the calculator's variant index window in the order
    /// returned. The first one whose file exists and links successfully ends the search, and a
    /// failed link moves on to the next variant. If none works, the file is copied instead.
    /// </summary>
    private bool HardlinkFromUnchangedVariant(BackupWorkItem workItem)
    {
      ArgumentChecker.CheckTrue(workItem.Operation == BackupOperation.FileVariantHardlink, "invalid state, work item operation should be FileVariantHardlink");
      // The warning names the root path of the variant that served as the failed source.
      BackupException warning = BackupException.Create("Source file still not found, checking file variant entry for alternative source.", workItem.FullName, workItem.SourceDisplayPath, workItem.BaseEntry.GetRootPath(workItem.FileVariant.FindIndex(workItem.Source)), null);
      ErrorProtocol.AddWarning(warning);
      foreach (int unchangedFileVariantIndex in workItem.FileVariant.GetUnchangedFileVariantIndices(WorkItemContainer.BackupWorkItemCalculator.VariantStartIndex, WorkItemContainer.BackupWorkItemCalculator.VariantIndexLength))
      {
        if (FileSystem.FileExists(workItem.FileVariant[unchangedFileVariantIndex].FilePath))
        {
          bool linked;
          try
          {
            HardLinkFile(workItem.FullName, workItem.FileVariant[unchangedFileVariantIndex].FilePath, workItem.TargetPath);
            linked = true;
          }
          catch
          {
            continue;
          }
          return linked;
        }
      }
      return FallbackBackupCopyFile(workItem);
    }

    private bool HardlinkFromInnerSource(BackupWorkItem workItem)
    {
      IFileInfo source;
      bool inner;
      // The cast throws if the container's calculator is not a HardlinkBackupWorkItemCalculator or
      // a subclass such as the mirror calculator. Only a FileInnerHardlink whose source file
      // exists is attempted.
      if (((HardlinkBackupWorkItemCalculator) WorkItemContainer.BackupWorkItemCalculator).CalculateLinkOperation(workItem.FileVariant, out source, out inner) == BackupOperation.FileInnerHardlink && FileSystem.FileExists(source.FilePath))
        try
        {
          HardLinkFile(workItem.FullName, source.FilePath, workItem.TargetPath);
          return true;
        }
        catch
        {}
      BackupException ex = BackupException.Create("Source file not accessible, checking for alternative source.", workItem.FullName, workItem.SourceDisplayPath, workItem.BaseEntry.GetRootPath(workItem.FileVariant.FindIndex(workItem.Source)), null);
      ErrorProtocol.AddWarning(ex);
      return FallbackBackupCopyFile(workItem);
    }

    /// <summary>
    /// Switches the item to a FileCopy from the original file and records fresh progress for it. It
    /// returns true after a successful copy and also after a FileNotFoundException, which marks the
    /// item failed; other exceptions propagate.
    /// </summary>
    protected bool FallbackBackupCopyFile(BackupWorkItem backupWorkItem)
    {
      try
      {
        var operationId = backupWorkItem.GetOperationId(false);
        // The current task is looked up with the operation id from before the operation changes,
        // so the task of the abandoned link attempt is the one reverted.
        var currentWorkTask = ProgressCalculator.GetCurrentWorkTask(operationId);
        currentWorkTask?.Revert();
        backupWorkItem.SetBackupOperation(BackupOperation.FileCopy, backupWorkItem.Original);
        // The new task is recorded under the id obtained after the switch to FileCopy.
        using (var workTask = ProgressCalculator.RecordTask(backupWorkItem.GetOperationId(false),
          backupWorkItem.TotalWork))
        {
          workTask.Set(backupWorkItem);
          // A negative target length is recorded as size 0.
          workTask.Size = backupWorkItem.Target.Length < 0L ? 0L : backupWorkItem.Target.Length;
          backupWorkItem.UpdateTarget(CopyFile(backupWorkItem.FullName, backupWorkItem.Original, backupWorkItem.TargetPath, backupWorkItem.OriginalPath, GetCopyFileOptions(backupWorkItem.Original)));
          // The copy's checksum fills in the original's only when the original has none.
          if (backupWorkItem.FileVariant.OriginalFileInfo.Checksum == null)
            backupWorkItem.FileVariant.OriginalFileInfo.Checksum = backupWorkItem.Target.Checksum;
        }
      }
      catch (FileNotFoundException)
      {
        backupWorkItem.MarkAsFailed();
      }
      return true;
    }

    protected override void FinishWork(bool failed)
    {
      // The latest-set link is created only after a run that did not fail; the follow-up script is
      // closed in either case, and close errors are ignored.
      if (!failed)
        CreateLastBackupSetLink();
      if (followupScript == null)
        return;
      try
      {
        followupScript.CloseFile();
      }
      catch
      {}
    }

    protected void CreateLastBackupSetLink()
    {
      // Skipped when no link name is configured.
      if (string.IsNullOrWhiteSpace(latestBackupSetLinkName))
        return;
      var combinedPath = PathUtilities.CombinePaths(WorkItemContainer.BackupTarget.TargetDirectory, latestBackupSetLinkName);
      var targetDirectory = WorkItemContainer.BackupTarget.TargetBackupSet.TargetDirectory;
      base.Logger.Info("Create link {0} to latest backup set {1}.", combinedPath, targetDirectory);
      try
      {
        CreateJunction(string.Empty, targetDirectory, combinedPath, true);
      }
      catch (BackupException ex)
      {
        // A failure to create the link is recorded as a warning and does not fail the backup.
        ErrorProtocol.AddWarning(ex);
      }
    }
  }
}
