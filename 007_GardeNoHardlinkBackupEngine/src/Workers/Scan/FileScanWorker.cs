/*
 * Walks the live source roots together with one iterator per earlier backup set, and turns every
 * entry into file and directory variants in the shared FileVariantStore through a
 * FileVariantCreator. Initialize must run first: it builds the filters, the combined
 * FileVariantIterator and the progress estimates, and it reads ExistingBackupSets and the store's
 * base entries, so both must be set beforehand. Work then pulls one entry at a time and hands it
 * to EnterDirectory, FinishDirectory, ProcessFile or HandleScanError, raising the matching event.
 * Link handling is decided in two places: ShouldSkipDirectory, called by the multi-root iterator,
 * and ShouldBeTraversed, called by Work. Both use the stack of entered directory infos to detect
 * link loops; Finalize disposes the iterator and reverses the impersonation and standby changes.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using GardeNo.HardlinkBackup.Engine.FileVariant;
using GardeNo.HardlinkBackup.Engine.FileIterator;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.Workers.Backup;
using GardeNo.HardlinkBackup.Engine.Workers.Index;
using GardeNo.HardlinkBackup.Engine.Workers.WorkItem;
using GardeNo.IO.FileAccess;
using GardeNo.IO.FileInfo;
using GardeNo.IO.FileInfoFilter;
using GardeNo.Utilities;
using GardeNo.Worker;
using GardeNo.Worker.Progress;
using GardeNo.Worker.Statistics;
using BackupOperation = GardeNo.HardlinkBackup.Engine.Workers.Backup.BackupOperation;

namespace GardeNo.HardlinkBackup.Engine.Workers.Scan
{
  public class FileScanWorker
    : AbstractWorker, IFileVariantStoreWorker
  {
    #region Constants

    public const string TASK_SCAN_BASEENTRY      = "ScanBaseEntry";
  
    public const string TASK_SCAN_DIRECTORY      = "ScanDirectory";
  
    public const string TASK_SCAN_FILE           = "ScanFile";
  
    public const string TASK_ARG_DIRECTORY       = "directory";
    
    /// <summary>
    /// Used by Initialize as the per-work duration; it is replaced by the measured average when
    /// earlier backup sets provide usable statistics.
    /// </summary>
    public static readonly TimeSpan
                        DEFAULT_TYPICAL_SCAN_DURATION           = TimeSpan.FromMilliseconds( 400 );

    #endregion // Constants

    /// <summary>
    /// Raised by EnterDirectory after the directory variant exists, with the creator's current base
    /// entry and directory.
    /// </summary>
    public event Action<BaseEntry, IFileVariant> DirectoryEntered;

    /// <summary>
    /// Raised by FinishDirectory after the creator has finished the directory, so the directory
    /// passed is whatever the creator reports as current at that point.
    /// </summary>
    public event Action<BaseEntry, IFileVariant> DirectoryFinished;

    /// <summary>
    /// Raised by ProcessFile with the file variant just created.
    /// </summary>
    public event Action<BaseEntry, IFileVariant> FileScanned;

    /// <summary>
    /// Raised for both iterator scan errors and paths that fail UTF-8 encoding. The base entry is
    /// looked up from the failing path, which is passed as the second argument.
    /// </summary>
    public event Action<BaseEntry, string> DirectoryScanError;

    private static readonly ShreddedFilesScanFilter                      
                                          SHREDDED_FILES_SCAN_FILTER  = new ShreddedFilesScanFilter();

    /// <summary>
    /// Returns the same instance every time, so callers configure the settings through it before
    /// Initialize reads them.
    /// </summary>
    public FileScanSettings FileScanSettings
    {
      get { return this.m_fileScanSettings; }
    }

    private readonly FileScanSettings     m_fileScanSettings          = new FileScanSettings();

    /// <summary>
    /// Created in Initialize from m_sourceFileIterators and disposed in Finalize.
    /// </summary>
    private FileVariantIterator           m_fileVariantIterator;

    /// <summary>
    /// Never null, because the setter replaces null with an empty array. Entry i corresponds to
    /// iterator slot i + 1 in m_sourceFileIterators.
    /// </summary>
    private BackupSetTO[]                 m_existingBackupSets        = new BackupSetTO[ 0 ];

    private readonly FileVariantStore     m_fileVariantStore;

    private readonly FileVariantCreator   m_fileVariantCreator;

    /// <summary>
    /// Stack of the file infos of the directories currently entered. Work pushes on entering when
    /// an original info exists and pops on leaving. IsTargetOfEnteredLink reads it, and all access
    /// is under lock(this).
    /// </summary>
    private readonly List<IFileInfo>      m_directoryFileInfos        = new List<IFileInfo>();

    /// <summary>
    /// Holds every root path of every base entry variant, plus the shredded-files and
    /// name-exclusion filters. It is applied both to the multi-root source iterator and to the
    /// combined variant iterator.
    /// </summary>
    private readonly RootNameGroupFileInfoFilter
                                          m_innerLinkFilter           = new RootNameGroupFileInfoFilter();

    private readonly FileSystem           m_fileSystem;

    /// <summary>
    /// No byte order mark, and throwOnInvalidBytes is true, so GetBytes throws on paths that cannot
    /// be encoded; ReportInvalidCharacters relies on that exception.
    /// </summary>
    private static readonly UTF8Encoding  UTF8_ENCODING               = new UTF8Encoding( false, true );

    /// <summary>
    /// Slot 0 is the multi-root iterator over the live sources; slots 1 to n each come from one
    /// existing backup set.
    /// </summary>
    private IFileIterator[]               m_sourceFileIterators;

    /// <summary>
    /// Set when a stop request arrives while a scan error is pending, so the next Work call
    /// reprocesses that entry instead of calling MoveNext and losing it.
    /// </summary>
    private bool                          m_hasCurrentFileEntry;

    public FileScanWorker(
      FileVariantStore                    fileVariantStore,
      FileSystem                          fileSystem )
      : base( null )
    {
      // A null fileSystem falls back to the shared FileSystem.Instance, but a null store is
      // rejected.
      ArgumentChecker.CheckNotNull( fileVariantStore, "fileVariantStore" );

      if( fileSystem == null )
      {
        m_fileSystem = FileSystem.Instance;
      }
      else
      {
        m_fileSystem = fileSystem;
      }
      
      m_fileVariantStore  = fileVariantStore;
      m_fileVariantCreator  = new FileVariantCreator( fileVariantStore );
    }
    
    /// <summary>
    /// Reports the creator's current index; the store's Count is used only when no creator exists.
    /// </summary>
    public ulong Index
    {
      get
      {
        if( m_fileVariantCreator == null )
          return m_fileVariantStore.Count;

        else
          return m_fileVariantCreator.CurrentIndex;
      }
    }
    
    protected FileSystem FileSystem
    {
      get { return m_fileSystem; }
    }
    
    public FileVariantStore FileVariantStore
    {
      get { return m_fileVariantStore; }
    }

    public BackupSetTO[] ExistingBackupSets
    {
      get
      {
        return m_existingBackupSets;
      }
      set
      {
        // Null is normalised to an empty array so Initialize and CreateBaseEntry can iterate
        // without null checks.
        if( value == null )
          m_existingBackupSets = new BackupSetTO[ 0 ];
        else
          m_existingBackupSets = value;
      }
    }

    protected BaseEntry CurrentBaseEntry
    {
      get 
      {
        if( m_fileVariantCreator == null )
          return null;
        
        else
          return m_fileVariantCreator.CurrentBaseEntry; 
      }
    }

    protected IFileVariant CurrentDirectory
    {
      get 
      {
        if( m_fileVariantCreator == null )
          return null;
        
        else
          return m_fileVariantCreator.CurrentDirectory;  
      }
    }

    protected IFileVariant CurrentFile
    {
      get 
      { 
        if( m_fileVariantCreator == null )
          return null;
        
        else
          return m_fileVariantCreator.CurrentFileVariant;  
      }
    }

    
    /// <summary>
    /// Creates a base entry through the creator, passing the target directories of all existing
    /// backup sets. A non-null filter is attached as the entry's tag. The lock serialises this with
    /// the other members that lock on this instance.
    /// </summary>
    public BaseEntry CreateBaseEntry(
      string                              baseName,
      IFileFilter                         filter,
      string                              sourceDirectory )
    {
      ArgumentChecker.CheckNotNull( baseName, "baseName" );
      ArgumentChecker.CheckNotNull( sourceDirectory, "sourceDirectory" );

      lock( this )
      {
        BaseEntry                           baseEntry;
        
        baseEntry = this.m_fileVariantCreator.CreateBaseEntry( baseName, sourceDirectory, 
                        this.m_existingBackupSets.Select( o => o.TargetDirectory ).ToArray() );

        if( filter != null )
        {
          baseEntry.SetTag( filter );
        }

        return baseEntry;
      }
    }

    #region Overridden worker base class methods

    public HierarchicalProgressCalculator ProgressCalculator
    {
      get
      {
        return GetProgressCalculator<HierarchicalProgressCalculator>();
      }
    }
    
    private WorkerStatus WorkerStatus
    {
      get
      {
        return GetWorkerStatus<WorkerStatus>();
      }
    }

    /// <summary>
    /// Starts the progress calculator with a one-minute typical duration; Initialize later refines
    /// the per-work duration and the expected total.
    /// </summary>
    protected override IProgressCalculator CreateProgressCalculator()
    {
      HierarchicalProgressCalculator      result;
      
      result = new HierarchicalProgressCalculator( this, 20 );
      result.TypicalDuration  = TimeSpan.FromMinutes( 1 );

      return result;
    }

    protected override void Initialize()
    {
      // Standby stays disabled for the whole scan and is allowed again in Finalize.
      SystemUtilities.SetAllowStandbyInCurrentThread( false );

      // Impersonation is made permanent for the scanning thread and undone in Finalize, so file
      // access during the scan runs under the cached identity.
      if( this.FileSystem.Impersonator != null )
      {
        this.Logger.Debug( "Using cached impersonation" );
        this.FileSystem.Impersonator.ImpersonatePermanent();
      }

      this.FileSystem.ClearHardlinkCache( true );
      
      this.ProgressCalculator.TypicalDurationPerWork
                                          = FileScanWorker.DEFAULT_TYPICAL_SCAN_DURATION;
      
      this.ProgressCalculator.RegisterWorkTaskOperationStatistics(
                                WorkerStatus.OperationStatistics );

      // Estimates the expected total from earlier runs as ((sum of scan-operation counts / usable
      // sets) + usable sets) * 10, using integer division. For example, two readable sets with
      // 1000 and 3000 operations give (4000 / 2 + 2) * 10 = 20020. Sets whose summary cannot be
      // read are left out of both the sum and the count.
      if( m_existingBackupSets.Length != 0 )
      {
        Int64                               expectedOverallTotalWork;
        AverageDurationCounter              expectedDuration;
        int                                 usableBackupSetCount;

        usableBackupSetCount = 0;
        expectedOverallTotalWork = 0;
        expectedDuration = new AverageDurationCounter();

        foreach( var backupSetTO in m_existingBackupSets )
        {
          if( backupSetTO.EnsureSummaryRead( this.FileSystem ) )
          {
            ++ usableBackupSetCount;

            expectedOverallTotalWork 
                  += (long) backupSetTO.BackupSummary.OperationStatistics.GetCount( 
                                                            ScanOperationExtension.ALL_SCAN_OPERATIONS );
            // Each set's total scan duration is weighted by its operation count, so the average
            // reflects the duration per operation across all usable sets.
            expectedDuration.Add( 
                backupSetTO.BackupSummary.OperationStatistics.GetDuration(
                                                  ScanOperationExtension.ALL_SCAN_OPERATIONS ),
                backupSetTO.BackupSummary.OperationStatistics.GetCount(
                                                  ScanOperationExtension.ALL_SCAN_OPERATIONS ) );
          }
        }

        // Both conditions are needed: the count prevents division by zero, and a zero sum would
        // make the estimate meaningless.
        if( expectedOverallTotalWork > 0 && usableBackupSetCount > 0 )
        {
          this.ProgressCalculator.ExpectedOverallTotalWork
                    = ( ( expectedOverallTotalWork / usableBackupSetCount ) + usableBackupSetCount ) * 10;

          this.ProgressCalculator.TypicalDurationPerWork
                                              = expectedDuration.AverageDuration;
        }
      }
      
      // Statistics gathered by earlier runs of this worker are cleared so that only the coming
      // scan is counted.
      this.GetWorkerStatus<WorkerStatus>().OperationStatistics.Clear();
      this.ProgressCalculator.CurrentLevel = 0;
      // Each base entry is weighted 10 units; one more unit per existing backup set is added once
      // the iterator slots are known.
      this.ProgressCalculator.TotalWork = this.FileVariantStore.BaseEntries.Length * 10;
      this.ProgressCalculator.SetDefaultTotalWorkForTaskId( BackupTaskIds.SCAN_DELETED_IN_ORIGINAL, 1 );
      this.ProgressCalculator.SetDefaultTotalWorkForTaskId( BackupTaskIds.SCAN_ADDITIONS_IN_ORIGINAL, 1 );

      // Roots are cleared first so that running Initialize again does not accumulate roots from a
      // previous run.
      m_innerLinkFilter.ClearRoots();

      foreach( var baseEntry in this.FileVariantStore.BaseEntries )
      {
        for( int i = 0; i < baseEntry.VariantCount; ++ i )
        {
          m_innerLinkFilter.RegisterRoot( baseEntry.GetRootPath( i ), baseEntry.Name );
        }
      }
      
      m_innerLinkFilter.Add( new ShreddedFilesFileInfoFilter( FileSystem, true ) );

      {
        IncludeExcludeFileInfoFilter          excludeFilter;

        // Excludes the recycle bin, the system volume information folder and the base-entries
        // folder by name wildcard wherever they occur under the roots.
        excludeFilter = new IncludeExcludeFileInfoFilter();
        excludeFilter.AddExclude( FileNameFileInfoFilter.CreateFileWildcardFilter("$recycle.bin" ) );
        excludeFilter.AddExclude( FileNameFileInfoFilter.CreateFileWildcardFilter("system volume information" ) );
        excludeFilter.AddExclude( FileNameFileInfoFilter.CreateFileWildcardFilter($"{BaseEntry.BASEENTRIES_DIRECTORY_NAME}*" ) );
        
        m_innerLinkFilter.Add( excludeFilter );
      }

      {
        m_sourceFileIterators = new IFileIterator[ this.m_existingBackupSets.Length + 1 ];

        MultiRootFileIterator               multiFileIterator;
        
        // The live source iterator walks root path 0 of every base entry, keyed by the base entry
        // name.
        multiFileIterator 
                  = new MultiRootFileIterator(
                        this.FileSystem,
                        this.FileVariantStore.BaseEntries.Select( b => 
                            new KeyValuePair<string, string>( b.Name, b.GetRootPath( 0 ) ) ).ToArray() );
        
        // Length - 1 is the number of existing backup sets, so each set adds one unit of work.
        this.ProgressCalculator.TotalWork += m_sourceFileIterators.Length - 1;

        multiFileIterator.ReadHardLinks   = true;
        multiFileIterator.FileInfoFilter  = this.m_innerLinkFilter;
        // The iterator calls ShouldSkipDirectory for each entry to decide whether to descend,
        // which is how link traversal settings reach the live walk.
        multiFileIterator.SkipDirectory   = this.ShouldSkipDirectory;
        multiFileIterator.ReadSecurityInfo = true;
        // Only logs the archive bit capability of each source root when the iterator is configured
        // for it.
        multiFileIterator.OnFileIteratorConfigured += this.OnFileIteratorConfigured;

        m_sourceFileIterators[ 0 ] = multiFileIterator;

        for( int i = 1; i < m_sourceFileIterators.Length; ++ i )
        {
          BackupSetFiles                        backupSetFiles;

          // Each earlier backup set supplies its own iterator, optionally read from the cached
          // index directory. Existence checks of the listed files depend on the settings.
          backupSetFiles = new BackupSetFiles( this.m_existingBackupSets[ i - 1 ], this.FileSystem, this.FileSystem );

          backupSetFiles.Logger = this.Logger;
          backupSetFiles.WorkTaskRecorder
                                              = this.ProgressCalculator;
          backupSetFiles.CheckExistence       = this.FileScanSettings.AlwaysCheckExistenceOfScannedFiles;

          string                              rebuildIfEarlierDatabaseFile;

          m_sourceFileIterators[ i ]
                  = backupSetFiles.GetFileIterator(
                                        this.FileScanSettings.CachedIndexDirectory,
                                        out rebuildIfEarlierDatabaseFile,
                                        this.FileScanSettings.UseFileIndex );

          // A non-null out value names an index database that is not compressed, which is only
          // logged here.
          if( rebuildIfEarlierDatabaseFile != null )
          {
            Logger.Info( "Index for backupset \"{0}\" is not compressed; index \"{1}\" should be reindexed to save space.",
                              this.m_existingBackupSets[ i - 1 ].TargetDirectory,
                              rebuildIfEarlierDatabaseFile );
          }
          else
          {
            Logger.Info( "Index for backupset \"{0}\" is compressed.",
                              this.m_existingBackupSets[ i - 1 ].TargetDirectory );
          }
        }

        // Combines the live iterator and all backup-set iterators into one stream of entries, each
        // carrying the file infos from every source.
        m_fileVariantIterator = new FileVariantIterator( m_sourceFileIterators );
        m_fileVariantIterator.FileInfoFilter = m_innerLinkFilter;
      }
    }

    protected override bool Work()
    {
      bool                isAborted   = false;

      // Every loop pass opens an operation record as None. The handlers relabel it and finish it
      // or cancel it, and the record is reverted before the next one starts.
      var e = this.WorkerStatus.OperationStatistics.StartOperation( BackupOperation.None );

      // The non-short-circuit | always asks for a stop request, and once isAborted is true it
      // stays true. When aborted, && prevents MoveNext, and a pending entry is replayed instead of
      // advancing.
      while( !( isAborted = isAborted | this.CheckIsStopRequested( false, false ) ) &&
             ( m_hasCurrentFileEntry || m_fileVariantIterator.MoveNext() ) )
      {
        m_hasCurrentFileEntry = false;

        if( this.m_fileVariantIterator.HasScanError )
        {
          // A second stop check is made before the error is handled. If it reports an abort, the
          // error entry is kept pending for the next run and not counted as handled.
          isAborted |= this.CheckIsStopRequested( false, true );

          if( isAborted )
            m_hasCurrentFileEntry = true;
          else
            this.HandleScanError();
        }
        else if( this.ShouldBeTraversed( m_fileVariantIterator ) &&
                 this.ReportInvalidCharacters( m_fileVariantIterator.Current ) )
        {
          if( this.m_fileVariantIterator.IsEnteringDirectory )
          {
            // A directory costs 10 units, 5 on entering and 5 on leaving. Its children add 10
            // units each, so a folder with 3 subfolders and 7 files adds (3 + 7) * 10 = 100.
            this.ProgressCalculator.Worked( 5 );
            this.ProgressCalculator.CurrentLevel = this.m_fileVariantIterator.CurrentDirectoryDepth;
            this.ProgressCalculator.AddTotalWork( 
                ( this.m_fileVariantIterator.CurrentOriginalSubDirectoryCount +
                  this.m_fileVariantIterator.CurrentOriginalDirectoryFileCount )
                * 10 );

            var currentOriginalFileInfo = this.m_fileVariantIterator.CurrentOriginalFileInfo;
            
            if( currentOriginalFileInfo != null )
            {
              lock( this )
              {
                // If originalFileInfo is null, this is the same as a link from outside
                // that is skipped. Otherwise the link in the root is added two times.
                m_directoryFileInfos.Add( currentOriginalFileInfo );
              }
            }

            this.EnterDirectory( e );
          }
          else if( this.m_fileVariantIterator.IsDirectory )
          {
            this.FinishDirectory();

            if( this.m_directoryFileInfos.Count > 0 &&
                this.m_fileVariantIterator.CurrentOriginalFileInfo != null )
            {
              lock( this )
              {
                // Pops the info pushed when the directory was entered, keeping the stack aligned
                // with the current depth.
                m_directoryFileInfos.RemoveAt( m_directoryFileInfos.Count - 1 );
              }
            }
            
            this.ProgressCalculator.LevelUp();
            this.ProgressCalculator.Worked( 5 );
          }
          else
          {
            this.ProgressCalculator.TotalWork
                    = ( this.m_fileVariantIterator.CurrentOriginalSubDirectoryCount +
                  this.m_fileVariantIterator.CurrentOriginalDirectoryFileCount )
                  * 10;

            this.ProcessFile( e );
            // Each file is worth 10 units, matching the 10 units per child added when its parent
            // was entered.
            this.ProgressCalculator.Worked( 10 );
          }          
        }
        
        e.Revert();
        e = this.WorkerStatus.OperationStatistics.StartOperation( BackupOperation.None );
      }

      // The record opened for the last pass was never used, so it is reverted too.
      e.Revert();

      if( isAborted )
        return false;
      else
        return true;
    }

    /// <summary>
    /// Reverses Initialize in the opposite order of effect: iterator, hardlink cache,
    /// impersonation, then standby.
    /// </summary>
    protected override void Finalize(
      bool                                failed )
    {
      this.m_fileVariantIterator.Dispose();

      this.FileSystem.ClearHardlinkCache( false );
      
      if( this.FileSystem.Impersonator != null )
      {
        this.FileSystem.Impersonator.UndoImpersonationPermanent();
      }

      SystemUtilities.SetAllowStandbyInCurrentThread( true );
    }
    
    private void EnterDirectory(
      OperationRecord                     e )
    {
      string                              originalPath;

      this.Logger.Message( BackupMessages.ScanEnterDirectory,
          "Entering directory \"{0}\"...",
          this.m_fileVariantIterator.CurrentDirectory );

      originalPath = this.m_fileVariantIterator.Current;

      // When the new directory's parent is not the creator's current directory, the iterator has
      // restarted elsewhere without leave events. The creator then finishes one directory for each
      // ROOT_MARKER segment in the relative path from its current directory to the new one, so the
      // new directory is created at the right level.
      if( this.m_fileVariantCreator.CurrentDirectory != null &&
          ! PathUtilities.GetParentPath( originalPath, false ).Equals(
                  this.m_fileVariantCreator.CurrentDirectory.FullName ) )
      {
        this.Logger.Warn( "Scanning found restart \"{0}\" while not leaving directory \"{1}\"...",
            this.m_fileVariantIterator.Current,
            this.m_fileVariantCreator.CurrentDirectory.FullName );

        string[]                          pathParts;
        pathParts = PathUtilities.GetPathSegments(
                PathUtilities.GetRelativePath(
                        this.m_fileVariantCreator.CurrentDirectory.FullName,
                        originalPath, null, PathUtilities.ROOT_MARKER ) );

        for( int i = pathParts.Length - 1; i >= 0; -- i )
        {
          if( pathParts[ i ].Equals( PathUtilities.ROOT_MARKER ) )
          {
            this.m_fileVariantCreator.FinishCurrentDirectory();
          }
        }
      }
      
      // The directory variant is created from the file infos of all sources at once, so it records
      // where it exists in the live tree and in earlier sets.
      this.m_fileVariantCreator.CreateDirectory( originalPath,
            this.m_fileVariantIterator.CurrentFileInfos );

      IFileVariant currentFileVariant = this.m_fileVariantCreator.CurrentFileVariant;

      this.WorkerStatus.SetScanDirectory( currentFileVariant.FullName );
      
      // Only directories present in the live source count as a ScanDirectory operation;
      // directories found only in earlier sets cancel their record.
      if( currentFileVariant.OriginalFileInfo != null )
      {
        e.SetOperation( ScanOperation.ScanDirectory );        
        e.Finish();
      }
      else
      {
        e.Cancel();
      }

      // The sub-operation statistic uses the largest work-item class of the variant and the length
      // of its first file info, timed by the same record.
      var subOperation = this.GetScanSubOperation( BackupWorkItem.GetAllFromFileVariant( currentFileVariant ) );

      if( subOperation != null )
      {
        this.WorkerStatus.OperationStatistics.AddElement( subOperation, 1, (ulong) currentFileVariant.FirstFileInfo.Length, e.Duration );
      }

      if( this.DirectoryEntered != null )
      {
        DirectoryEntered( this.m_fileVariantCreator.CurrentBaseEntry,
            this.m_fileVariantCreator.CurrentDirectory );
      }
    }

    private void FinishDirectory()
    {
      // Without a current directory in the iterator there is nothing to finish, and no event is
      // raised.
      if( this.m_fileVariantIterator.CurrentDirectory == null )
      {
        return;
      }
      
      this.Logger.Message( BackupMessages.ScanFinishDirectory,
          "Leaving directory \"{0}\"...",
          this.m_fileVariantIterator.CurrentDirectory );

      this.m_fileVariantCreator.FinishCurrentDirectory();

      if( this.DirectoryFinished != null )
      {
        var currentBaseEntry = this.m_fileVariantCreator.CurrentBaseEntry;
        var currentDirectory = this.m_fileVariantCreator.CurrentDirectory;
        DirectoryFinished( currentBaseEntry,
            currentDirectory );
      }
    }

    private void ProcessFile(
      OperationRecord                     e )
    {
      this.Logger.Message( BackupMessages.ScanProcessFile,
          "Processing file \"{0}\"...",
          this.m_fileVariantIterator.Current );

      m_fileVariantCreator.CreateFile( this.m_fileVariantIterator.Current,
            this.m_fileVariantIterator.CurrentFileInfos );

      IFileVariant currentFileVariant = m_fileVariantCreator.CurrentFileVariant;
      
      this.WorkerStatus.SetScanFile( currentFileVariant.FullName );
      
      // As with directories, the file's size and the ScanFile operation are recorded only when the
      // file exists in the live source.
      if( currentFileVariant.OriginalFileInfo != null )
      {
        e.Size = currentFileVariant.OriginalFileInfo.Length;
        e.SetOperation( ScanOperation.ScanFile );        
        e.Finish();
      }
      else
      {
        e.Cancel();
      }

      var subOperation = this.GetScanSubOperation( BackupWorkItem.GetAllFromFileVariant( currentFileVariant ) );

      if( subOperation != null )
      {
        this.WorkerStatus.OperationStatistics.AddElement( subOperation, 1, (ulong) currentFileVariant.FirstFileInfo.Length, e.Duration );
      }
      
      if( FileScanned != null )
      {
        FileScanned( this.m_fileVariantCreator.CurrentBaseEntry, this.m_fileVariantCreator.CurrentFileVariant );
      }
    }

    /// <summary>
    /// Returns null for a null or empty array. Otherwise it folds every work item's operation class
    /// with GetBigger, starting from Nothing, and maps the largest class to its scan sub-operation
    /// name.
    /// </summary>
    public string GetScanSubOperation( BackupWorkItem[] workItems )
    {
      if( workItems == null || workItems.Length < 1 )
        return null;

      var bigger = BackupOperationClass.Nothing;
        
      foreach( var workItem in workItems )
      {
        var current = workItem.Operation.GetBackupOperationClass();
        bigger = bigger.GetBigger( current );
      }
    
      return bigger.GetAsScanSubOperation();
    }
    
    private void HandleScanError()
    {
      System.Exception scanError         = null;
      
      // The virtual HandleScanError shown here always throws, so the catch replaces the iterator's
      // raw error with the BackupException it builds. If an override returns instead, the
      // iterator's original error is recorded and the return value is ignored.
      try
      {
        scanError = this.m_fileVariantIterator.ScanError;

        HandleScanError( this.m_fileVariantIterator.Current, this.m_fileVariantIterator.SourceFileIterator.Current.Path,
              this.m_fileVariantIterator.IsDirectory, this.m_fileVariantIterator.IsEnteringDirectory, scanError );
      }
      catch( Exception ex )
      {
        scanError = ex;
      }

      this.ErrorProtocol.AddError( scanError );
      
      // The event fires for every scan error, whether the failing entry is a file or a directory.
      if( this.DirectoryScanError != null )
      {
        this.DirectoryScanError(
            this.m_fileVariantStore.GetBaseEntry( m_fileVariantIterator.Current ),
            this.m_fileVariantIterator.Current );
      }

      // When the failing entry is the directory the creator currently holds, that directory
      // variant is removed from the creator.
      if( this.m_fileVariantIterator.IsDirectory
          && this.m_fileVariantCreator.CurrentDirectory != null
          && object.Equals( this.m_fileVariantIterator.CurrentDirectory,
                            this.m_fileVariantCreator.CurrentDirectory.FullName ) )
      {
        this.m_fileVariantCreator.RemoveCurrentDirectory();
      }
    }

    private bool ReportInvalidCharacters(
      string                              path  )
    {
      // A null path has nothing to encode and counts as valid.
      if( path == null )
      {
        return true;
      }
      
      try
      {
        UTF8_ENCODING.GetBytes( path );

        return true;
      }
      catch( Exception ex )
      {
        try
        {
          // The exception is thrown and caught at once, so the recorded BackupException carries a
          // stack trace like any other error in the protocol.
          throw new BackupException(
                  "Path contains invalid characters.",
                  PathUtilities.GetParentPath( path, false ),
                  path,
                  null,
                  ex );
        }
        catch( BackupException bex )
        {
          this.ErrorProtocol.AddError( bex );
        }
        
        if( this.DirectoryScanError != null )
        {
          this.DirectoryScanError(
              this.m_fileVariantStore.GetBaseEntry( m_fileVariantIterator.Current ),
              this.m_fileVariantIterator.Current );
        }

        // Returning false makes the caller skip the entry, so no variant is created for an
        // unencodable path.
        return false;
      }
    }

    /// <summary>
    /// The base implementation logs and then always throws a BackupException wrapping the original
    /// error. For directories, isEntering selects the "directory" or "re-directory" wording and is
    /// also passed to the exception.
    /// </summary>
    protected virtual Exception HandleScanError(
      string                              name,
      string                              path,
      bool                                isDirectory,
      bool                                isEntering,
      Exception                           exception )
    {
      if( isDirectory )
      {
        this.Logger.Error( "Unable to scan {0}irectory \"{1}\".",
            isEntering ? "d" : "re-d",
            path);

        throw new BackupException(
                      "Failed to scan directory.",
                      name,
                      path,
                      path,
                      isEntering,
                      exception );
      }
      else
      {
        this.Logger.Error( "Unable to scan file \"{0}\".",          
            path );

        throw new BackupException(
                      "Failed to scan file.",
                      name,
                      path,
                      path,
                      null,
                      exception );
      }
    }
    
    /// <summary>
    /// Only directory links being entered are considered; every other entry returns false and is
    /// not skipped here.
    /// </summary>
    private bool ShouldSkipDirectory( 
      IIteratedFileEntry                   iteratedFileEntry,
      string                               originalPath,
      bool                                 originalIsDirectoryType )
    {
      if( iteratedFileEntry.IsDirectory &&
          iteratedFileEntry.IsEntering &&
          iteratedFileEntry.FileInfo.FileType.IsLink() )
      {
        // When the original path is the link itself, the link is in the live source, and
        // ShouldBeTraversed decides about it instead.
        if( object.Equals( originalPath, iteratedFileEntry.Path ) )
        {
          // directory is traversed as original
          return false;
        }

        string                        innerLinkTargetPath;
        bool                          isInnerLink;

        // A link is inner when at least one target lies under a base entry root. The first such
        // target is returned and narrows the loop check below.
        isInnerLink = this.m_fileVariantStore.IsAtLeastOneContained(
                            // Without searching in index, as it may not cover the link target due to separated recursion.
                            0, iteratedFileEntry.FileInfo.TargetPaths,
                            out innerLinkTargetPath );

        // Crop, Splice and unknown behaviours skip the link here; only Unroll goes on to the loop
        // check.
        switch ( isInnerLink ?
                    this.FileScanSettings.InnerLinkBehaviour :
                    this.FileScanSettings.OuterLinkBehaviour )
        {
          case LinkTraversalBehaviour.Crop:
            return true;

          case LinkTraversalBehaviour.Unroll:
            break;

          case LinkTraversalBehaviour.Splice:
            return true;

          default:
            return true;
        }

        string[]                      targetPaths;

        targetPaths = innerLinkTargetPath == null
                        ? iteratedFileEntry.FileInfo.TargetPaths
                        : new string[]{ innerLinkTargetPath };

        return !originalIsDirectoryType ||
                targetPaths.Any( ( o ) =>
                    PathUtilities.IsParentOrEqual( o, iteratedFileEntry.Path ) ||
                    this.IsTargetOfEnteredLink( o ) );
      }
      
      return false;
    }

    protected virtual bool ShouldBeTraversed(
      FileVariantIterator                 iterator )
    {
      // An empty path or one that cannot be encoded is rejected before any other check.
      // ReportInvalidCharacters records the error as it does so.
      if( string.IsNullOrEmpty( m_fileVariantIterator.Current )
          || ! ReportInvalidCharacters( m_fileVariantIterator.Current ) )
      {
        return false;
      }

      // With SkipDeleted set, entries missing from the live source are skipped. A directory being
      // entered also has its whole subtree skipped, so its children are never visited.
      if( ! iterator.IsOrginalExisting && this.FileScanSettings.SkipDeleted )
      {
        if( iterator.IsDirectory && iterator.IsEnteringDirectory )
        {
          iterator.SkipCurrentDirectory();
        }

        return false;
      }

      if( iterator.IsDirectory && iterator.IsOrginalExisting
          && iterator.IsEnteringDirectory )
      {
        IFileInfo[]                       fileInfos;
        
        fileInfos = iterator.CurrentFileInfos;

        // Only the first file info, the live source's, is checked for being a link.
        if( fileInfos != null && fileInfos[ 0 ].FileType.IsLink() )
        {
          string                        innerLinkTargetPath;
          bool                          isInnerLink;

          isInnerLink = this.m_fileVariantStore.IsAtLeastOneContained(
                              // Without searching in index, as it may not cover the link target due to separated recursion.
                              0, fileInfos[ 0 ].TargetPaths,
                              out innerLinkTargetPath );

          switch ( isInnerLink ?
                      this.FileScanSettings.InnerLinkBehaviour :
                      this.FileScanSettings.OuterLinkBehaviour )
          {
            // Crop keeps neither the link nor its content.
            case LinkTraversalBehaviour.Crop:
              iterator.SkipCurrentDirectory();

              return false;

            // Unknown behaviours are handled like Unroll because default shares this case.
            case LinkTraversalBehaviour.Unroll:
            default:
              string[]                      targetPaths;

              targetPaths = innerLinkTargetPath == null
                              ? fileInfos[ 0 ].TargetPaths
                              : new string[]{ innerLinkTargetPath };

              // Bogus links are now registered, so it is checked only, if the
              // link is a link in the root itself at any level.
              if( targetPaths.Any( ( targetPath ) =>
                  PathUtilities.IsParentOrEqual( targetPath, fileInfos[ 0 ].FilePath ) ||
                  this.IsTargetOfEnteredLink( targetPath ) ) )
              {
                // The warning carries the first target and a traversal behaviour. The link's
                // content is then skipped so the loop is not followed.
                this.ErrorProtocol.AddWarning( new BackupException(
                    "Skipping link to self.",
                    iterator.Current, iterator.Current, targetPaths[ 0 ],
                    innerLinkTargetPath == null ?
                      this.FileScanSettings.OuterLinkBehaviour :
                      this.FileScanSettings.InnerLinkBehaviour ) );

                iterator.SkipCurrentDirectory();

                return false;
              }

              return true;

            // Splice creates the directory variant at once, using its own operation record, which
            // is reverted afterwards. It then tells the iterator to skip the link's content.
            case LinkTraversalBehaviour.Splice:
              var e = this.WorkerStatus.OperationStatistics.StartOperation( BackupOperation.None );
              this.EnterDirectory( e );
              e.Revert();
              iterator.SkipCurrentDirectory();

              // Work does not enter it again, so the info popped on leaving is pushed here.
              lock( this )
              {
                m_directoryFileInfos.Add( fileInfos[ 0 ] );
              }

              return false;
          }
        }
      }

      return true;
    }

    /// <summary>
    /// Scans the entered-directory stack from the second-to-last entry toward the root, so the most
    /// recently pushed entry is never examined. Returns true when any of those directories is a
    /// link whose target is the given path or one of its ancestors.
    /// </summary>
    private bool IsTargetOfEnteredLink(
      string                              path )
    {
      lock( this )
      {
        for( int i = m_directoryFileInfos.Count - 2; i >= 0; -- i )
        {
          IFileInfo                       directoryFileInfo;

          directoryFileInfo = m_directoryFileInfos[ i ];

          if( directoryFileInfo.TargetPaths.Length != 0 &&
              directoryFileInfo.TargetPaths.Any( ( o ) =>
                  PathUtilities.IsParentOrEqual( o, path ) ) )
          {
            return true;
          }
        }

        return false;
      }
    }

    /// <summary>
    /// Logs one of three outcomes for the archive bit on each live source root: supported,
    /// unsupported, or not detectable.
    /// </summary>
    private void OnFileIteratorConfigured( string path,
                                           FileSystemCapabilities fileSystemCapabilities,
                                           FileIterator.FileIterator fileIterator )
    {
      if( fileSystemCapabilities.IsSupported( FileSystemCapability.ArchiveBit ) )
      {
        this.Logger.Info( "Detected archive bit support on original source directory: {0}",
            path );
      }
      else if( fileSystemCapabilities.IsUnsupported( FileSystemCapability.ArchiveBit ) )
      {
        this.Logger.Warn( "Archive bit is not supported on original source directory: {0}",
            path );
      }
      else
      {
        this.Logger.Warn( "Archive bit status of original source directory could not be detected: {0}",
            path );
      }
    }
    #endregion //Overridden worker base class methods
  }
}
