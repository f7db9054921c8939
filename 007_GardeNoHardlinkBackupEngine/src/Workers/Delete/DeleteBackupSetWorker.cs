/*
 * Deletes one backup set: it empties the set's target directory entry by entry, removes that
 * directory and then its cache directory, or only the cache when the set is unavailable. Work runs
 * DeleteContentOfDirectory without admin rights first and repeats it with admin rights if an entry
 * failed. DeleteDirectoryRecursive does the walk, recursing into subdirectories through RunSync
 * and deleting files through RunAsync. Failures inside the walk leave as RetryDeleteException,
 * which Work turns into a BackupException for HandleError. Progress starts from an estimate taken
 * from the stored backup summary, and exact entry counts are added as directories are listed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.Workers.Backup;
using GardeNo.IO.FileAccess;
using GardeNo.Threading;
using GardeNo.Utilities;
using GardeNo.Worker;
using GardeNo.Worker.Progress;
using GardeNo.Worker.Statistics;

namespace GardeNo.HardlinkBackup.Engine.Workers.Delete
{
  public class DeleteBackupSetWorker : AbstractFileSystemWorker
  {
    #region Static constants/fields

    /// <summary>
    /// Fallback time per unit of work, kept when there is no summary or its average delete time is
    /// 100 ticks or less.
    /// </summary>
    public static readonly TimeSpan DEFAULT_DELETE_FILE_TIME = TimeSpan.FromMilliseconds(10);

    /// <summary>
    /// Worker names are this prefix, then ": " and the set's target directory.
    /// </summary>
    public static readonly string NAME_PREFIX = typeof(DeleteBackupSetWorker).Name;

    /// <summary>
    /// Passed unchanged to every AsyncExecutionScope created in DeleteDirectoryRecursive.
    /// </summary>
    public const int MAX_DEGREE_OF_PARALLELISM = -1;

    /// <summary>
    /// Recursion levels up to this value list a directory completely before deleting, so its entry
    /// count is added to total work up front. Deeper levels add one unit per entry as they go.
    /// Level 0 is the set's own target directory.
    /// </summary>
    public const int CALCULATE_TOTAL_WORK_DEPTH = 6;

    #endregion


    /// <summary>
    /// Set to delete; its TargetDirectory, CacheDirectory, IsUnavailable flag and summary drive
    /// every step of the worker.
    /// </summary>
    private readonly BackupSetTO backupSet;

    public DeleteBackupSetWorker(
      BackupSetTO backupSet,
      FileSystem fileSystem
    )
      : base(
        String.Format("{0}: {1}", NAME_PREFIX, ArgumentChecker.CheckNotNull(backupSet, "backupSet").TargetDirectory),
        fileSystem
      )
    {
      ArgumentChecker.CheckNotNull(backupSet, "backupSet");

      this.backupSet = backupSet;

      // Estimating the work reads the backup summary through the file system, so construction
      // already does I/O.
      CalculateTotalWork();
    }

    /// <summary>
    /// Seeds the progress estimate from the set's stored summary. Expected work is the count of
    /// file-creating and directory-creating operations, plus extra weight for shredded files.
    /// Without a summary, or with a count of zero, only the default duration per work is set.
    /// </summary>
    public void CalculateTotalWork()
    {
      GetProgressCalculator().TypicalDurationPerWork = DEFAULT_DELETE_FILE_TIME;

      // Could be on server
      if (backupSet.IsUnavailable)
      {
        // An unavailable set gets a single unit of total work, because Work then only removes the
        // local cache.
        GetProgressCalculator().TotalWork = 1;
        return;
      }

      backupSet.EnsureSummaryRead(FileSystem);

      if (backupSet.BackupSummary != null)
      {
        UInt64 misc =
          backupSet.BackupSummary.OperationStatistics.GetCount(BackupOperationExtension.ALL_RAW_CREATING_FILE_OPERATIONS);
        misc += backupSet.BackupSummary.OperationStatistics.GetCount(BackupOperationExtension.ALL_DIRECTORY_CREATING_OPERATIONS);

        // DeleteOperation.ShredFile ("Hidden") is much slower as other delete versions: it has to do many more write actions! 
        UInt64 shreded =
          backupSet.BackupSummary.OperationStatistics.GetCount(BackupOperationExtension.ALL_FILE_SHRED_OPERATIONS);
        // Each shredded file weighs 258 units, so 1000 created files, 50 directories and 2 shred
        // operations give 1000 + 50 + 516 = 1566.
        misc += shreded * 257 + shreded;

        if (misc > 0)
        {
          GetProgressCalculator().ExpectedOverallTotalWork = (long) misc;
          TimeSpan deleteTime =
            backupSet.BackupSummary.OperationStatistics.GetAverageDurationPerCount(DeleteOperation.DeleteFile,
              DeleteOperation.DeleteDirectory);
          // TimeSpan ticks are 100 ns, so the summary's average replaces the default only when it
          // is above 10 µs per delete.
          if (deleteTime.Ticks > 100)
          {
            GetProgressCalculator().TypicalDurationPerWork = deleteTime;
          }
          else
          {
            GetProgressCalculator().TypicalDurationPerWork = DEFAULT_DELETE_FILE_TIME;
          }
        }
      }
    }

    public BackupSetTO BackupSet
    {
      get { return backupSet; }
    }

    protected override IProgressCalculator CreateProgressCalculator()
    {
      // A hierarchical calculator lets each recursion level of DeleteDirectoryRecursive book its
      // own work between LevelDown and LevelUp.
      return new HierarchicalProgressCalculator(this, 20)
      {
        TypicalDuration = TimeSpan.FromMinutes(1)
      };
    }

    private HierarchicalProgressCalculator GetProgressCalculator()
    {
      return base.GetProgressCalculator<HierarchicalProgressCalculator>();
    }

    private WorkerStatus GetWorkerStatus()
    {
      return base.GetWorkerStatus<WorkerStatus>();
    }

    #region AbstractWorker implementation

    protected override void Initialize()
    {
      base.Initialize();
    }

    /// <summary>
    /// Returns false when errors or a stop request occurred. If failures remain after the admin
    /// pass, a BackupException is raised. It is reported through HandleError unless a stop was
    /// requested.
    /// </summary>
    protected override bool Work()
    {
      // No further try of calculation here, it is not the right place
      CheckIsStopRequested(false, false);
      GetWorkerStatus().SetDeleteBackupSetName(backupSet.BackupName);
      GetWorkerStatus().SetDeleteBackupSetDirectory(backupSet.TargetDirectory);
      // The start is logged, and one unit of total work is added, only on the first call. That
      // unit is marked worked after the target and cache have been removed.
      if (CallCount <= 1)
      {
        Logger.Message(BackupMessages.DeleteBackupSet, "Loesche Backupmenge: \"%s\"", backupSet.TargetDirectory);
        GetProgressCalculator().AddTotalWork(1);
      }

      bool hadErrors = false;
      if (backupSet.IsUnavailable)
      {
        // Can't delete server, just delete cache... (if cache exists)
        try
        {
          // An exception skips the assignment, so hadErrors stays false and a failing cache
          // removal does not fail the worker.
          hadErrors = !DeleteDirectoryRecursive(backupSet.CacheDirectory, true, 0);
        }
        catch (Exception)
        {
          // do nothing
        }
      }
      else
      {
        bool hasError;
        // hadErrors means a stop request or a walk that returned false. hasError means some
        // top-level entry threw, for example a RetryDeleteException.
        hadErrors = DeleteContentOfDirectory(false, out hasError);
        if (!hadErrors)
        {
          if (hasError) // error on delete, so try again as admin
          {
            hadErrors = DeleteContentOfDirectory(true, out hasError);
          }
          if (!hadErrors)
          {
            try
            {
              // The admin pass can still report failures, because DeleteDirectoryRecursive throws
              // RetryDeleteException even after HandleError. Leftover data therefore stops removal
              // of the target directory here.
              if (hasError) // still delete error? can not do more...
              {
                throw BackupException.Create("Konnte beim Loeschen der Backupmenge nicht alle Daten loeschen.",
                  backupSet.TargetDirectory, null, backupSet.TargetDirectory);
              }

              try
              {
                // At level 0 with asAdmin true, the remaining entries are counted and removed,
                // then the now-empty target directory itself.
                hadErrors = !DeleteDirectoryRecursive(backupSet.TargetDirectory, true, 0);
              }
              catch (RetryDeleteException)
              {
                throw BackupException.Create("Konnte beim Loeschen der Backupmenge nicht alle Daten loeschen.",
                  backupSet.TargetDirectory, null, backupSet.TargetDirectory);
              }
              catch (Exception exc)
              {
                throw BackupException.Create("Konnte beim Loeschen der Backupmenge nicht alle Daten loeschen.",
                  backupSet.TargetDirectory, null, backupSet.TargetDirectory, null, exc);
              }

              // Delete cache
              try
              {
                if (FileSystem.DirectoryExists(backupSet.CacheDirectory))
                {
                  // The || short-circuits: once target removal reported errors, the cache
                  // directory is left in place.
                  hadErrors = hadErrors || !DeleteDirectoryRecursive(backupSet.CacheDirectory, true, 0);
                }
              }
              catch (Exception)
              {
                // ignore
              }

              GetProgressCalculator().Worked(1);
            }
            catch (BackupException exc)
            {
              // A stop request turns the failure into an error result without reporting it.
              hadErrors |= CheckIsStopRequested(true, true);
              if (!hadErrors)
              {
                HandleError(exc, backupSet.TargetDirectory, "Fehler beim Loeschen der Backupmenge!");
              }
            }
          }
        }
      }

      return !hadErrors;
    }

    /// <summary>
    /// Deletes each top-level entry of the target through DeleteDirectoryRecursive at level 1.
    /// Returns true when a stop was requested or a walk returned false. An exception from an entry
    /// sets hasError, and the loop goes on with the next entry. Nothing happens if the target
    /// directory does not exist.
    /// </summary>
    private bool DeleteContentOfDirectory(bool asAdmin, out bool hasError)
    {
      bool hadErrors = false;
      hasError = false;
      if (FileSystem.DirectoryExists(backupSet.TargetDirectory))
      {
        IFileSystemEntryInfo[] contentOfTargetDir =
          FileSystem.ListFileSystemEntries(backupSet.TargetDirectory, true, false, true, null, false).ToArray();
        GetProgressCalculator().AddTotalWork(contentOfTargetDir.Length); // only real delete work
        // The |= makes a stop request both end the loop and mark the result as errors.
        for (int i = 0; !(hadErrors |= CheckIsStopRequested(false, false)) && i < contentOfTargetDir.Length; ++i)
        {
          IFileSystemEntryInfo fse = contentOfTargetDir[i];
          try
          {
            hadErrors |= !DeleteDirectoryRecursive(fse.FilePath, asAdmin, 1);
          }
          catch
          {
            hasError = true;
          }
        }
      }

      return hadErrors;
    }

    /// <summary>
    /// Deletes the directory recursive.
    /// </summary>
    /// <param name="directoryPath">The directory path.</param>
    /// <param name="asAdmin">if set to <c>true</c> [as admin].</param>
    /// <param name="level">The level started with 0. It does not correspond to progress calculator levels! Only shifted because of special work on topmost level (so the
    /// calculator starts with 1).
    /// </param>
    private bool DeleteDirectoryRecursive(string directoryPath, bool asAdmin, int level)
    {
      ArgumentChecker.CheckNotNull(directoryPath, "directoryPath");
      // Each call moves the calculator down one level, and the finally block moves it back up.
      // This keeps levels balanced even when an exception leaves the method.
      GetProgressCalculator().LevelDown();
      try
      {
        // The status shows this directory relative to the set's target. The file name stays
        // cleared until a file in it is processed.
        GetWorkerStatus().SetDeleteDirectoryName(PathUtilities.GetRelativePath(backupSet.TargetDirectory, directoryPath));
        GetWorkerStatus().SetDeleteFileName(null);
        IEnumerator<IFileSystemEntryInfo> fseEnumerator = FileSystem
          .ListFileSystemEntries(directoryPath, true, true, true, null, false)
          .GetEnumerator();
        // A stop request cuts the copy short. Only the entries copied so far are then counted and
        // processed.
        if (level <= CALCULATE_TOTAL_WORK_DEPTH)
        {
          // No real iteration result - only totalWork is interesting
          // chose CALCULATE_TOTAL_WORK_DEPTH levels for total work calculation (performance reasons)
          // can only work if directory is not made to big
          List<IFileSystemEntryInfo> subEntriesOfDirectory = new List<IFileSystemEntryInfo>();
          while (!CheckIsStopRequested(false, false) && fseEnumerator.MoveNext())
          {
            subEntriesOfDirectory.Add(fseEnumerator.Current);
          }

          GetProgressCalculator().AddTotalWork(subEntriesOfDirectory.Count);
          fseEnumerator = subEntriesOfDirectory.GetEnumerator(); // reset
        }

        bool hadErrors = false;
        bool hadDeleteErrors = false;

        // All entry work of this directory is issued in this scope, which is disposed before the
        // directory itself is deleted below.
        using (var scope = new AsyncExecutionScope(MAX_DEGREE_OF_PARALLELISM, FileSystem.AsyncExecutionScopeImpersonationHandler))
        {
          // A stop request sets hadErrors and ends the loop. Otherwise the loop also ends as soon
          // as any entry has set hadErrors.
          while (!(CheckIsStopRequested(false, false) ? (hadErrors = true) : hadErrors) && fseEnumerator.MoveNext())
          {
            // Below the counted depth, total work grows by one just before each entry is
            // processed.
            if (level > CALCULATE_TOTAL_WORK_DEPTH)
            {
              // No total working here, search number in directory level CALCULATE_TOTAL_WORK_DEPTH
              // may run in parallel - will synchronized by calculator
              GetProgressCalculator().AddTotalWork(1);
            }

            // No try here, because of possible error recreation
            IFileSystemEntryInfo fse = fseEnumerator.Current;
            if (fse.IsDirectory)
            {
              // The entry and the current level reach the lambda as e and x; x + 1 becomes the
              // child's level.
              scope.RunSync((e, x) =>
              {
                try
                {
                  // Regular directories are emptied recursively. Other directory entries are
                  // removed with DeleteDirectory(path, false) without descending into them.
                  if (e.IsRegularDirectory)
                  {
                    if (!DeleteDirectoryRecursive(e.FilePath, asAdmin, x + 1))
                      hadErrors = true;
                    if (hadErrors)
                      return; // no progressCalculator work necessary - already done in subs
                  }
                  else
                  {
                    FileSystem.DeleteDirectory(e.FilePath, false);
                  }
                }
                catch (RetryDeleteException)
                {
                  // A child's RetryDeleteException only marks this level as having delete errors,
                  // so this directory is kept.
                  hadDeleteErrors = true;
                }
                catch (Exception exc)
                {
                  if (CheckIsStopRequested(true, true))
                    hadErrors = true;
                  if (hadErrors)
                  {
                    // no progress work - not relevant anymore
                    return;
                  }

                  hadDeleteErrors = true;
                  BackupException brex = new BackupException("Konnte Verzeichnis nicht loeschen.", backupSet.TargetDirectory, null,
                    e.FilePath, null, exc);
                  // With admin rights, the error is reported and the loop continues. Without them,
                  // progress is advanced and the BackupException propagates out of the lambda,
                  // which leads Work to retry as admin.
                  if (asAdmin)
                  {
                    HandleError(brex, e.FilePath, "Konnte Verzeichnis nicht loeschen.");
                    // no progress work - already done for ignore error
                  }
                  else
                  {
                    GetProgressCalculator().Worked(1);
                    throw brex;
                  }
                }

                GetProgressCalculator().Worked(1);
                GetWorkerStatus()
                  .SetDeleteDirectoryName(PathUtilities.GetRelativePath(backupSet.TargetDirectory, directoryPath));
              }, fse, level);
            }
            else if (fse.IsFile)
            {
              // The calculator's current level is captured as x, so Worked(x, 1) books the file on
              // this directory's level.
              scope.RunAsync((e, x) =>
              {
                GetWorkerStatus().SetDeleteFileName(PathUtilities.GetFileName(e.FilePath, true));
                Logger.Message(BackupMessages.DeleteFile, "Loesche Datei: \"%s\"", e.FilePath);
                OperationRecord opRecord =
                  GetWorkerStatus().OperationStatistics.StartOperation(DeleteOperation.DeleteFile, e.FileSize);
                try
                {
                  FileSystem.DeleteFile(e.FilePath);
                }
                catch (Exception exc)
                {
                  if (CheckIsStopRequested(true, true))
                    hadErrors = true;
                  if (hadErrors)
                  {
                    // no progress work - not relevant anymore
                    return;
                  }

                  hadDeleteErrors = true;
                  BackupException brex = new BackupException("Konnte Datei nicht loeschen.", backupSet.TargetDirectory, null,
                    e.FilePath, null, exc);
                  if (asAdmin)
                  {
                    HandleError(brex, e.FilePath, "Konnte Datei nicht loeschen.");
                  }
                  else
                  {
                    GetProgressCalculator().Worked(x, 1);
                    throw brex;
                  }
                }

                GetProgressCalculator().Worked(x, 1);
                // hadDeleteErrors is shared by the whole directory, so a record is cancelled after
                // any earlier delete error here, not only this file's own.
                if (hadDeleteErrors)
                {
                  opRecord.Cancel();
                }
                else
                {
                  opRecord.Finish();
                }
              }, fse, GetProgressCalculator().CurrentLevel);
            }
            else
            {
              throw new IllegalStateException("Unknown FileSystemEntryInfo");
            }
          }
        }

        // The directory itself is removed only if every entry went through without error or stop.
        if (!hadErrors && !hadDeleteErrors)
        {
          // empty - now delete directory - if no problem has happened yet
          BackupException brex = null;
          try
          {
            Logger.Message(BackupMessages.DeleteDirectory, "Loesche Verzeichnis: \"%s\"", directoryPath);
            OperationRecord opRecord =
              GetWorkerStatus().OperationStatistics.StartOperation(DeleteOperation.DeleteDirectory, 0L);
            FileSystem.DeleteDirectory(directoryPath, false);
            opRecord.Finish();
          }
          catch (Exception exc)
          {
            // A failure caused by a stop request only sets hadErrors. Any other failure becomes a
            // delete error, which is reported when asAdmin is true and thrown otherwise.
            hadErrors |= CheckIsStopRequested(true, true);
            if (!hadErrors)
            {
              brex = new BackupException("Konnte Verzeichnis nicht loeschen.", backupSet.TargetDirectory, null, directoryPath, null, exc);
              hadDeleteErrors = true;
              if (asAdmin)
              {
                HandleError(brex, directoryPath, "Konnte Verzeichnis nicht loeschen.");
              }
              else
              {
                throw brex;
              }
            }
          }
        }

        // Every delete error, including ones already passed to HandleError, leaves through here.
        // Levels above then keep their directories, and DeleteContentOfDirectory sets hasError.
        if (hadDeleteErrors)
        {
          throw new RetryDeleteException(); // in eigener Exception, da sonst applikationsinterne Exception auftreten koennen
          // aufgefangen im darueberleigenden catch der primaeren exception
        }

        return !hadErrors;
      }
      catch (RetryDeleteException)
      {
        throw;
      }
      catch (BackupException)
      {
        throw;
      }
      catch (Exception)
      {
        if (CheckIsStopRequested(true, true))
        {
          // ignore if throw because of terminate...
          return false;
        }

        throw;
      }
      finally
      {
        GetProgressCalculator().LevelUp(1);
      }
    }

    /// <summary>
    /// After base finalization, a successful run logs completion, with a different message when the
    /// error protocol holds errors. A failed run logs nothing here.
    /// </summary>
    protected override void Finalize(bool failed)
    {
      base.Finalize(failed);
      if (!failed)
      {
        if (ErrorProtocol.ErrorCount <= 0)
        {
          Logger.Message(BackupMessages.DeleteBackupSet, "Loeschvorgang abgeschlossen: \"%s\"", backupSet.TargetDirectory);
        }
        else
        {
          Logger.Message(BackupMessages.DeleteBackupSet, "Loeschvorgang mit Fehlern abgeschlossen: \"%s\"",
            backupSet.TargetDirectory);
        }
      }
    }

    #endregion

    /// <summary>
    /// Marker exception with no data. It only signals that some entry below could not be deleted,
    /// and is caught by the enclosing levels and by Work.
    /// </summary>
    [Serializable]
    private sealed class RetryDeleteException : IOException
    {
      public RetryDeleteException()
      {
      }
    }
  }
}
