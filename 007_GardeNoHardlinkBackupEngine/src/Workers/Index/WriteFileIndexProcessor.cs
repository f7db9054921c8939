/*
 * Writes one index entry for each backed-up directory or file into a CachedFileIndexReaderWriter
 * while the backup work-item pipeline runs. InitializeWork creates the writer for the target
 * backup set, and the writer is opened on the first entry. EnterDirectory and ProcessFile write
 * entries, FinishDirectory writes the directory end, and FinishWork closes or discards the writer.
 * The fileIndexWriter field is shared state: a write failure sets it to null, and from then on
 * CanProcessWorkItem rejects every item for the rest of the run.
 */
using System;
using GardeNo.Logging;
using GardeNo.IO.FileAccess;
using GardeNo.Worker;
using GardeNo.HardlinkBackup.Engine.Workers.WorkItem;
using GardeNo.HardlinkBackup.Engine.Workers.Backup;
using Error = GardeNo.Worker.Error;

namespace GardeNo.HardlinkBackup.Engine.Workers.Index {
  public class WriteFileIndexProcessor : BackupWorkItemProcessor {
    /// <summary>
    /// Task id used both for the total work counted per item and for each recorded entry.
    /// </summary>
    public const string TASK_ID_WRITE_INDEX_ENTRY = "Index.WriteEntry";
    private bool initialized;
    private CachedFileIndexReaderWriter fileIndexWriter;
    /// <summary>
    /// Indexed by BackupOperation.GetIndex(); true means items with that operation are written to
    /// the index.
    /// </summary>
    private readonly bool[] writeIndexForBackupOperation = new bool[19];

    /// <summary>
    /// By default every operation is written except DirectoryDelete, FileDelete and None;
    /// SetIndexForBackupOperation can change single entries afterwards.
    /// </summary>
    public WriteFileIndexProcessor() : base() {
      // default value for operations
      for (int i = 0; i < writeIndexForBackupOperation.Length; i++) {
        writeIndexForBackupOperation[i] = true;
      }
      writeIndexForBackupOperation[BackupOperation.DirectoryDelete.GetIndex()] = false;
      writeIndexForBackupOperation[BackupOperation.FileDelete.GetIndex()] = false;
      writeIndexForBackupOperation[BackupOperation.None.GetIndex()] = false;
    }

    public void SetIndexForBackupOperation(BackupOperation operation, bool writeIndex) {
      writeIndexForBackupOperation[operation.GetIndex()] = writeIndex;
    }

    public CachedFileIndexReaderWriter FileIndexWriter {
      get {
        return fileIndexWriter;
      }
    }

    /// <summary>
    /// Rejects all items once the writer is gone, whether never created or dropped after a write
    /// error, or while the processor is pushed back; otherwise the item's operation decides.
    /// </summary>
    protected override bool CanProcessWorkItem(BackupWorkItem workItem) {
      if (fileIndexWriter == null || IsPushedBack) {
        return false;
      }
      return writeIndexForBackupOperation[workItem.Operation.GetIndex()];
    }

    /// <summary>
    /// Counts one unit of index work for each item that has not failed, matching the single unit
    /// each write method records.
    /// </summary>
    protected override void CalculateTotalWork(BackupWorkItem backupWorkItem) {
      if (!backupWorkItem.IsFailed) {
        ProgressCalculator.AddTotalWork(TASK_ID_WRITE_INDEX_ENTRY, 1);
      }
    }

    /// <summary>
    /// Resetting initialized makes the next CheckIndexFileIsWritable call open this new writer; the
    /// writer reports its own cache tasks to ProgressCalculator, whose totals are set here.
    /// </summary>
    protected override void InitializeWork() {
      initialized = false;
      fileIndexWriter = new CachedFileIndexReaderWriter(WorkItemContainer.BackupTarget.TargetBackupSet, null, FileSystem, FileSystem, null);
      fileIndexWriter.WorkTaskRecorder = ProgressCalculator;
      ProgressCalculator.SetTotalWork(CachedFileIndexReaderWriter.TASK_ID_INDEX_WRITE_CACHE_FILE_CHECKSUM, 100, 1);
      ProgressCalculator.SetTotalWork(CachedFileIndexReaderWriter.TASK_ID_WRITE_INDEX_CACHE_FILE, 100, 1);
    }

    /// <summary>
    /// Opens the writer only on the first call of a run. An open failure is reported through
    /// HandleError instead of being thrown, and later calls then return false because the writer is
    /// not open, so every entry is skipped.
    /// </summary>
    private bool CheckIndexFileIsWritable() {
      if (!initialized) {
        initialized = true;
        try {
          fileIndexWriter.OpenWrite();
        } catch (Exception ex) {
          HandleError(Error.ErrorSeverity.Error, BackupException.Create(ErrorCode.Write_Index, ErrorMessage.Write_Index, ErrorMessage.Write_Index, null, ex), Role);
        }
      }
      return fileIndexWriter != null && fileIndexWriter.IsOpen;
    }

    protected override void EnterDirectory(BackupWorkItem backupWorkItem) {
      if (!CheckIndexFileIsWritable()) {
        return;
      }
      var task = ProgressCalculator.RecordTask(TASK_ID_WRITE_INDEX_ENTRY, 1, null, null);
      task.Set(backupWorkItem);
      try {
        // Items in the PostBackupOperation state are written without a checksum; all other states
        // append one.
        bool appendChecksum = backupWorkItem.GetWorkItemState<BackupWorkItemState>() != BackupWorkItemState.PostBackupOperation;
        fileIndexWriter.Write(backupWorkItem.FullName, backupWorkItem.Target, appendChecksum);
        task.Finish();
      } catch (Exception ex) {
        HandleError(Error.ErrorSeverity.Error, BackupException.Create(ErrorCode.Write_Index, ErrorMessage.Write_Index, ErrorMessage.Write_Index, null, ex), Role);
        // log all errors write to index, but stop to write index
        var writer = fileIndexWriter;
        fileIndexWriter = null;
        writer.Discard();
        task.Cancel();
      }
    }

    protected override void FinishDirectory(BackupWorkItem backupWorkItem) {
      if (!CheckIndexFileIsWritable()) {
        return;
      }
      var task = ProgressCalculator.RecordTask(TASK_ID_WRITE_INDEX_ENTRY, 1, null, null);
      task.Set(backupWorkItem);
      try {
        // Only the directory name is written, marking where the entries started by EnterDirectory
        // end.
        fileIndexWriter.WriteEndDirectory(backupWorkItem.FullName);
        task.Finish();
      } catch (Exception ex) {
        HandleError(Error.ErrorSeverity.Error, BackupException.Create(ErrorCode.Write_Index, ErrorMessage.Write_Index, ErrorMessage.Write_Index, null, ex), Role);
        // log all errors write to index, but stop to write index
        var writer = fileIndexWriter;
        fileIndexWriter = null;
        writer.Discard();
        task.Cancel();
      }
    }

    protected override void ProcessFile(BackupWorkItem backupWorkItem) {
      if (!CheckIndexFileIsWritable()) {
        return;
      }
      var task = ProgressCalculator.RecordTask(TASK_ID_WRITE_INDEX_ENTRY, 1, null, null);
      task.Set(backupWorkItem);
      try {
        bool appendChecksum = backupWorkItem.GetWorkItemState<BackupWorkItemState>() != BackupWorkItemState.PostBackupOperation;
        fileIndexWriter.Write(backupWorkItem.FullName, backupWorkItem.Target, appendChecksum);
        task.Finish();
      } catch (Exception ex) {
        HandleError(Error.ErrorSeverity.Error, BackupException.Create(ErrorCode.Write_Index, ErrorMessage.Write_Index, ErrorMessage.Write_Index, null, ex), Role);
        // log all errors write to index, but stop to write index
        var writer = fileIndexWriter;
        fileIndexWriter = null;
        writer.Discard();
        task.Cancel();
      }
    }

    /// <summary>
    /// A writer dropped after an error is already discarded and null, so nothing happens here; a
    /// failed run discards the index, and a successful one logs its file and closes it.
    /// </summary>
    protected override void FinishWork(bool failed) {
      if (fileIndexWriter != null) {
        if (failed) {
          fileIndexWriter.Discard();
        } else if (fileIndexWriter != null) {
          Logger.Info(Message.Write_Index_Success, fileIndexWriter.IndexFile);
          fileIndexWriter.Close();
        }
      }
    }
  }
}
