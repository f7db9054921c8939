/*
 * Finds files of equal content and replaces each recorded target file with a hardlink to a
 * matching source file. ProcessFile walks new, changed and deleted file variants, obtains
 * checksums and records each regular file as a source in a cache. The cache is keyed by length,
 * checksum, modification time and, when renaming detection is off, the file name; RecordTargetFile
 * adds targets to the same cache. When an entry reports HasCompletePairWithUniqueNames it is
 * removed and Replace links every target path to the first source path, either directly or through
 * a LinkScript command. The cache is shared between callers, guarded by a lock on the instance and
 * trimmed to MaxCacheSize.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GardeNo.HardlinkBackup.Engine.FileIterator;
using GardeNo.HardlinkBackup.Engine.FileVariant;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.Progress;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.Engine.Workers
{
  public class FileMoveDetectionWorker : AbstractFileWorker
  {
    /// <summary>
    /// Second resolution only, so modification times that differ below one second produce the same
    /// key.
    /// </summary>
    public const String TIMESTAMP_PATTERN = "yyyy-MM-dd HH:mm:ss";
    #region fields
    private CommandFileWriter<ShellCommands> _linkScript;
    private Boolean _calculateChecksums = true;
    private Boolean _detectRenaming = true;
    private int _maxCacheSize = 1000;
    /// <summary>
    /// Maps CreateKey keys to files that have not yet been paired; the sorted order decides which
    /// entries MaintainCache evicts first.
    /// </summary>
    private readonly SortedDictionary<String, CacheEntry> _cache = new SortedDictionary<String, CacheEntry>();
    private OperationStatisticsTO _statistics;
    #endregion

    #region constructor
    public FileMoveDetectionWorker(FileVariantStore fileVariantStore, FileSystem fileSystem = null)
      : base(fileVariantStore, fileSystem)
    {
    }
    #endregion

    #region properties
    public CommandFileWriter<ShellCommands> LinkScript
    {
      get { return _linkScript; }
      set { _linkScript = value; }
    }

    public bool CalculateChecksums
    {
      get { return _calculateChecksums; }
      set { _calculateChecksums = value; }
    }

    public bool DetectRenaming
    {
      get { return _detectRenaming; }
      set { _detectRenaming = value; }
    }

    public int MaxCacheSize
    {
      get { return _maxCacheSize; }
      set { _maxCacheSize = value; }
    }

    public OperationStatisticsTO Statistics
    {
      get { return _statistics; }
      set { _statistics = value; }
    }
    #endregion

    #region members

    #region private String CreateKey(String name, DateTime modificationTime, Int64 length, byte[] checksum)
    private String CreateKey(String name, DateTime modificationTime, Int64 length, byte[] checksum)
    {
      #region pre-conditions
      ArgumentChecker.CheckNotEmpty(name, "name");
      #endregion

      // The key has the form length/checksum/time/name, and the name part is empty when
      // DetectRenaming is on, so files that differ only by name or folder collide. Example: a
      // 1024-byte file with renaming detection on gives "1024/", the checksum text, "/", the
      // formatted time and a trailing "/". If PrintChecksum returns null, the checksum part is
      // empty.
      var hashText = FileChangeInfo.PrintChecksum(checksum);
      return String.Format("{0}/{1}/{2}/{3}", length, hashText == null ? String.Empty : hashText,
                           modificationTime.ToString(TIMESTAMP_PATTERN),
                           _detectRenaming ? String.Empty : PathUtilities.GetLastPathSegment(name));
    }
    #endregion

    #region public void RecordTargetFile(String basepath, String name, DateTime modificationDate, Int64 length, byte[] checksum)
    /// <param name="basepath">needs to be normalized</param>
    public void RecordTargetFile(String basepath, String name, DateTime modificationDate, Int64 length, byte[] checksum)
    {
      #region pre-conditions
      // Unlike the sources recorded by ProcessFile, targets must come with a checksum; they enter
      // the same cache and can trigger Replace at once.
      ArgumentChecker.CheckNotEmpty(basepath, "basepath");
      ArgumentChecker.CheckNotNull(name, "name");
      ArgumentChecker.CheckNotNull(checksum, "checksum");
      #endregion

      ProcessCacheEntry(basepath, name, modificationDate, length, checksum, true);
    }
    #endregion

    private void ProcessCacheEntry(String basepath, String name, DateTime modificationDate, Int64 length,
                                   byte[] checksum, bool isTarget)
    {
      #region pre-conditions
      ArgumentChecker.CheckNotNull(basepath, "basepath");
      ArgumentChecker.CheckNotNull(name, "name");
      #endregion

      // The file is added to its key's entry under the lock, and completeness is checked
      // afterwards. A complete entry is removed from the cache before Replace runs, so later files
      // with the same key start a new entry; an incomplete one leads to trimming.
      String key = CreateKey(name, modificationDate, length, checksum);
      CacheEntry cacheEntry;
      lock (this)
      {
        if (!_cache.TryGetValue(key, out cacheEntry))
        {
          cacheEntry = new CacheEntry();
          _cache.Add(key, cacheEntry);
        }

        if (isTarget)
        {
          cacheEntry.RecordTargetFile(basepath, name);
        }
        else
        {
          cacheEntry.RecordSourceFile(basepath, name);
        }
      }
      if (cacheEntry.HasCompletePairWithUniqueNames)
      {
        lock (this)
        {
          _cache.Remove(key);
        }
        foreach (String replaceFilePath in cacheEntry.TargetPaths)
        {
          // Every target path is replaced by the first recorded source path.
          Replace(replaceFilePath, cacheEntry.SourcePaths[0]);
        }
      }
      else
      {
        MaintainCache();
      }
    }

    /// <summary>
    /// If the cache is filled entries are removed randomly
    /// </summary>
    public void MaintainCache()
    {
      lock (this)
      {
        // Removes the entries whose keys sort first until at most MaxCacheSize remain; with a
        // MaxCacheSize of zero, every entry that is still incomplete is dropped right away.
        while (_cache.Count > MaxCacheSize)
        {
          _cache.Remove(_cache.First().Key);
        }
      }
    }

    /// <summary>
    /// Holds the files recorded under one key as parallel arrays of base paths and names, one pair
    /// for targets and one for sources.
    /// </summary>
    private sealed class CacheEntry
    {
      static readonly String[] EMPTY_STRING_ARRAY = new String[0];

      #region constructor

      public CacheEntry()
      {
        _targetBasePaths = EMPTY_STRING_ARRAY;
        _sourceBasePaths = EMPTY_STRING_ARRAY;
        _targetFileNames = EMPTY_STRING_ARRAY;
        _sourceFileNames = EMPTY_STRING_ARRAY;
      }
      #endregion

      #region fields
      private String[] _targetBasePaths;
      private String[] _sourceBasePaths;
      private String[] _targetFileNames;
      private String[] _sourceFileNames;
      #endregion

      #region members
      public void RecordTargetFile(String basepath, String name)
      {
        #region pre-conditions
        ArgumentChecker.CheckNotNull(basepath, "basepath");
        ArgumentChecker.CheckNotNull(name, "name");
        #endregion

        // The base path goes into _sourceBasePaths and the name into _targetBasePaths; both grow
        // together, so index i in TargetPaths combines the two values of the same call.
        _sourceBasePaths = _sourceBasePaths.Add(basepath);
        _targetBasePaths = _targetBasePaths.Add(name);
      }

      public void RecordSourceFile(String basepath, String name)
      {
        #region pre-conditions
        ArgumentChecker.CheckNotNull(basepath, "basepath");
        ArgumentChecker.CheckNotNull(name, "name");
        #endregion

        // The base path goes into _targetFileNames and the name into _sourceFileNames, which
        // SourcePaths combines index by index.
        _targetFileNames = _targetFileNames.Add(basepath);
        _sourceFileNames = _sourceFileNames.Add(name);
      }

      public String[] TargetPaths
      {
        get
        {
          var result = new String[_sourceBasePaths.Length];
          for (var i = 0; i < result.Length; i++)
          {
            result[i] = PathUtilities.CombinePaths(_sourceBasePaths[i], _targetBasePaths[i]);
          }
          return result;
        }
      }

      public String[] SourcePaths
      {
        get
        {
          var result = new String[_targetFileNames.Length];
          for (var i = 0; i < result.Length; i++)
          {
            result[i] = PathUtilities.CombinePaths(_targetFileNames[i], _sourceFileNames[i]);
          }
          return result;
        }
      }

      public bool HasCompletePairWithUniqueNames
      {
        get
        {
          // Any is false on an empty array, so this stays false until at least one target and one
          // source are recorded.
          return _targetBasePaths.Any(path => _sourceFileNames.Any(path1 => !path1.Equals(path)));
        }
      }
      #endregion
    }

    /// <summary>
    /// Returns quietly when existingFilePath no longer exists. Otherwise it deletes replaceFilePath
    /// and hardlinks it to the existing file, or only writes a ReplaceFile command when a link
    /// script is set. It moves the file's count and size from the copy statistics to the link
    /// statistics. Read failures are logged as warnings and link failures as errors; neither is
    /// thrown.
    /// </summary>
    protected virtual void Replace(String replaceFilePath, String existingFilePath)
    {
      IFilesystemEntryInfo info;
      try
      {
        if (!FileSystem.FileExists(existingFilePath))
        {
          return;
        }

        Logger.Message(BackupMessages.ProcessMovedFile, "Datei {0} wird durch {1} ersetzt", existingFilePath,
          replaceFilePath);
        info = FileSystem.GetFileSystemEntryInfo(existingFilePath);
        // With a link script, both the deletion and the linking are left to the script's command.
        if (_linkScript == null)
        {
          FileSystem.DeleteFile(replaceFilePath);
        }
        if (Statistics != null)
        {
          Statistics.Subtract(OperationStatisticsTO.Operation.CopyFile,
            OperationStatisticsTO.OperationMeasure.Count, 1);
          Statistics.Subtract(OperationStatisticsTO.Operation.CopyFile,
            OperationStatisticsTO.OperationMeasure.Size, (UInt64) info.FileSize);
        }
      }
      catch (Exception ex)
      {
        // The error names the path relative to its base entry when one is found, otherwise the
        // full path.
        var baseEntry = FileVariantStore.FindBaseEntryForPath(-1, replaceFilePath);
        var fileName = baseEntry == null ? replaceFilePath : baseEntry.GetNameForPath(replaceFilePath);
        ErrorProtocol.AddWarning(new BackupException("Quell-Datei kann nicht gelesen werden", fileName,
          existingFilePath,
          replaceFilePath, null, ex));
        return;
      }

      try
      {
        if (_linkScript != null)
        {
          _linkScript.WriteCommand(ShellCommands.ReplaceFile, existingFilePath, replaceFilePath);
        }
        else
        {
          FileSystem.CreateHardlink(existingFilePath, replaceFilePath);
        }
        if (Statistics != null)
        {
          Statistics.AddFile(OperationStatisticsTO.Operation.LinkFile, info.FileSize, TimeSpan.Zero);
        }
      }
      catch (Exception ex)
      {
        var baseEntry = FileVariantStore.FindBaseEntryForPath(-1, replaceFilePath);
        var fileName = baseEntry == null ? replaceFilePath : baseEntry.GetNameForPath(replaceFilePath);
        ErrorProtocol.AddError(new BackupException("Neue Datei kann nicht verlinkt werden", fileName,
          existingFilePath,
          replaceFilePath, null, ex));
      }
    }

    #endregion

    protected override Int64 CalculateWork(BaseEntry baseEntry, IFileVariant fileVariant,
                                           FileVariantStore.IndexType indexType)
    {
      // Each entry counts as one unit of work.
      return 1;
    }

    protected override void InitializeWork(IProgressMonitor progressMonitor)
    {
      // Every run starts with an empty cache, so no pair is formed across runs.
      _cache.Clear();
    }

    protected override void EnterDirectory(BaseEntry baseEntry, IFileVariant fileVariant,
                                           IProgressMonitorTask progressTask)
    {
    }

    protected override void FinishDirectory(BaseEntry baseEntry, IFileVariant fileVariant,
                                            IProgressMonitorTask progressTask)
    {
    }

    protected override void ProcessFile(BaseEntry baseEntry, IFileVariant fileVariant, IProgressMonitorTask progressTask)
    {
      // Only new, changed and deleted entries are considered; all other states are skipped.
      FileCompareState compareState = GetCompareState(fileVariant);
      switch (compareState)
      {
        case FileCompareState.New:
        case FileCompareState.Changed:
        case FileCompareState.Deleted:
          // With a negative VariantIndexLength, the variants from VariantStartIndex on are
          // scanned, and a start of 0 counts as 1. Example: with 3 variants, a start of 1 gives 2
          // iterations (indices 1 and 2), and a start of 0 also gives 2 (indices 0 and 1).
          var variantCount = VariantIndexLength < 0 ? fileVariant.VariantCount - (VariantStartIndex <= 0 ? 1 : VariantStartIndex) : VariantIndexLength;
          for (var i = 0; i < variantCount; i++)
          {
            IFileChangeInfo fileChangeInfo = fileVariant[VariantStartIndex + i];
            if (fileChangeInfo != null)
            {
              // Only regular files and hardlinks are matched; directories and symbolic links are
              // ignored.
              if (fileChangeInfo.FileType == FileType.File || fileChangeInfo.FileType == FileType.FileHardlink)
              {
                String filePath = baseEntry.GetPathForName(VariantStartIndex + i, fileVariant.FullName);

                // Checksumme berechnen
                if (fileChangeInfo.Checksum == null && _calculateChecksums)
                {
                  // The computed checksum is stored on the change info object itself.
                  fileChangeInfo.Checksum = FileSystem.CalcChecksumForFile(filePath, progressTask);
                }
                if (fileChangeInfo.Checksum != null)
                {
                  // The root path and the full name are recorded separately, and the cache entry
                  // combines them back into a file path.
                  var basepath = baseEntry.GetRootPath(VariantStartIndex + i);
                  ProcessCacheEntry(basepath, fileVariant.FullName,
                    fileChangeInfo.ModificationTime, fileChangeInfo.Length,
                    fileChangeInfo.Checksum, false);
                }
              }
            }
          }
          break;
      }
    }

    protected override void FinishWork(IProgressMonitor progressMonitor, Boolean failed)
    {
    }
  }
}
