namespace GardeNo.HardlinkBackup.Engine.Workers
{
  using System.Collections;
  using System.Collections.Generic;
  using GardeNo.HardlinkBackup.Engine.FileIterator;
  using GardeNo.HardlinkBackup.Engine.FileVariant;
  using GardeNo.HardlinkBackup.Engine.IO;
  using GardeNo.Progress;
  using GardeNo.Utilities;
  using GardeNo.Win32;
  using GardeNo.Worker;

  /// <summary>
  /// Worker that scans the file system for available <see cref="IFileVariant"/>s.
  /// </summary>
  public class FileScanWorker : AbstractWorker, IFileVariantStoreWorker
  {
    /// <summary>
    /// Default task of this worker.
    /// </summary>
    public const string TASK_SCAN_BASEENTRY = "ScanBaseEntry";

    /// <summary>
    /// Default task of this worker.
    /// </summary>
    public const string TASK_SCAN_DIRECTORY = "ScanDirectory";

    /// <summary>
    /// Default task of this worker.
    /// </summary>
    public const string TASK_SCAN_FILES = "ScanFiles";

    /// <summary>
    /// Task argument of this worker.
    /// </summary>
    public const string TASK_ARG_DIRECTORY = "directory";

    #region Private Fields

    /// <summary>
    /// Iterator for <see cref="BaseEntry"/>s
    /// </summary>
    private IEnumerator baseEntryIterator;

    /// <summary>
    /// Iterator for <see cref="IFileVariant"/>s below a <see cref="BaseEntry"/>.
    /// </summary>
    private FileVariantIterator fileVariantIterator;

    /// <summary>
    /// Current progress monitor task.
    /// </summary>
    private IProgressMonitorTask progressMonitorTask;

    /// <summary>
    /// Trigger for pausing, resuming and wakeup events.
    /// </summary>
    private readonly Trigger controlTrigger = new Trigger();

    /// <summary>
    /// <see cref="FileVariantStore"/> to add scanned <see cref="IFileVariant"/>s.
    /// </summary>
    private readonly FileVariantStore fileVariantStore;

    /// <summary>
    /// Creator of <see cref="IFileVariant"/>s
    /// </summary>
    private readonly FileVariantCreator fileVariantCreator;

    /// <summary>
    /// File access abstraction.
    /// </summary>
    private readonly FileSystem fileSystem;

    /// <summary>
    /// Flag whether to skip deleted <see cref="IFileVariant"/>s or not.
    /// </summary>
    private bool skipDeleted = true;

    /// <summary>
    /// Flag whether to use file index or not.
    /// </summary>
    private bool useFileIndex = true;

    /// <summary>
    /// Flag whether to copy network index files to local temporary path or not.
    /// </summary>
    private bool copyNetworkIndexFiles = true;

    /// <summary>
    /// Flag whether to copy local index files to local temporary path or not.
    /// </summary>
    private bool copyLocalIndexFiles = false;

    /// <summary>
    /// File index iterator instance.
    /// </summary>
    private FileIndexIterator[] fileIndexIterator;

    /// <summary>
    /// Behaviour of inner links.
    /// </summary>
    private LinkTraversalBehaviour innerLinkBehaviour = LinkTraversalBehaviour.Splice;

    /// <summary>
    /// Behaviour of outer links.
    /// </summary>
    private LinkTraversalBehaviour outerLinkBehaviour = LinkTraversalBehaviour.Splice;

    /// <summary>
    /// Existing paths of last backup.
    /// </summary>
    private string[] existingBackupDirectories = new string[0];

    /// <summary>
    /// Action for notifying about entering of a <see cref="IFileVariant"/> directory.
    /// </summary>
    private System.Action<BaseEntry, IFileVariant> directoryEntered;

    /// <summary>
    /// Action for notifying about finishing of a <see cref="IFileVariant"/> directory.
    /// </summary>
    private System.Action<BaseEntry, IFileVariant> directoryFinished;

    /// <summary>
    /// Action for notifying about finishing of a <see cref="IFileVariant"/> file.
    /// </summary>
    private System.Action<BaseEntry, IFileVariant> fileScanned;

    /// <summary>
    /// Action for notifying about error while scanning a <see cref="IFileVariant"/> directory.
    /// </summary>
    private System.Action<BaseEntry, string> directoryScanError;

    /// <summary>
    /// Stack of target path of symlinks and directory junctions of the current traversing path.
    /// </summary>
    private readonly List<IFileChangeInfo> targetPathsStack = new List<IFileChangeInfo>();

    /// <summary>
    /// Impersonator for file access.
    /// </summary>
    private Impersonator impersonator;

    /// <summary>
    /// Flag indicating whether to always check the existence of scanned files or not.
    /// </summary>
    private bool alwaysChecksExistenceOfScannedFiles;
    #endregion

    #region Constructors

    /// <summary>
    /// Initialize new instance using default <see cref="FileSystem"/> implementation.
    /// </summary>
    /// <param name="fileVariantStore">store to write into</param>
    /// <param name="fileSystem">FileSystem to use</param>
    public FileScanWorker(FileVariantStore fileVariantStore, FileSystem fileSystem)
    {
      ArgumentChecker.CheckNotNull(fileVariantStore, "fileVariantStore");

      if (fileSystem == null)
      {
        fileSystem = FileSystem.Instance;
      }

      this.fileSystem = fileSystem;
      this.fileVariantStore = fileVariantStore;
      this.fileVariantCreator = new FileVariantCreator(fileVariantStore);
      this.AlwaysCheckExistenceOfScannedFiles = false;
    }
    #endregion

    #region Public Events

    /// <summary>
    /// Gets called when a directory has been entered.
    /// </summary>
    public event System.Action<BaseEntry, IFileVariant> DirectoryEntered
    {
      add
      {
        System.Action<BaseEntry, IFileVariant> temp = this.directoryEntered;
        System.Action<BaseEntry, IFileVariant> comparand;
        do
        {
          comparand = temp;
          temp = System.Threading.Interlocked.CompareExchange(ref this.directoryEntered, comparand + value, comparand);
        }
        while (temp != comparand);
      }
      remove
      {
        System.Action<BaseEntry, IFileVariant> temp = this.directoryEntered;
        System.Action<BaseEntry, IFileVariant> comparand;
        do
        {
          comparand = temp;
          temp = System.Threading.Interlocked.CompareExchange(ref this.directoryEntered, comparand - value, comparand);
        }
        while (temp != comparand);
      }
    }

    /// <summary>
    /// Gets called when a directory has been finished.
    /// </summary>
    public event System.Action<BaseEntry, IFileVariant> DirectoryFinished
    {
      add
      {
        System.Action<BaseEntry, IFileVariant> temp = this.directoryFinished;
        System.Action<BaseEntry, IFileVariant> comparand;
        do
        {
          comparand = temp;
          temp = System.Threading.Interlocked.CompareExchange(ref this.directoryFinished, comparand + value, comparand);
        }
        while (temp != comparand);
      }
      remove
      {
        System.Action<BaseEntry, IFileVariant> temp = this.directoryFinished;
        System.Action<BaseEntry, IFileVariant> comparand;
        do
        {
          comparand = temp;
          temp = System.Threading.Interlocked.CompareExchange(ref this.directoryFinished, comparand - value, comparand);
        }
        while (temp != comparand);
      }
    }

    /// <summary>
    /// Gets called when a file has been scanned.
    /// </summary>
    public event System.Action<BaseEntry, IFileVariant> FileScanned
    {
      add
      {
        System.Action<BaseEntry, IFileVariant> temp = this.fileScanned;
        System.Action<BaseEntry, IFileVariant> comparand;
        do
        {
          comparand = temp;
          temp = System.Threading.Interlocked.CompareExchange(ref this.fileScanned, comparand + value, comparand);
        }
        while (temp != comparand);
      }
      remove
      {
        System.Action<BaseEntry, IFileVariant> temp = this.fileScanned;
        System.Action<BaseEntry, IFileVariant> comparand;
        do
        {
          comparand = temp;
          temp = System.Threading.Interlocked.CompareExchange(ref this.fileScanned, comparand - value, comparand);
        }
        while (temp != comparand);
      }
    }

    /// <summary>
    /// Gets called when a scan error for a directory occured.
    /// </summary>
    public event System.Action<BaseEntry, string> DirectoryScanError
    {
      add
      {
        System.Action<BaseEntry, string> temp = this.directoryScanError;
        System.Action<BaseEntry, string> comparand;
        do
        {
          comparand = temp;
          temp = System.Threading.Interlocked.CompareExchange(ref this.directoryScanError, comparand + value, comparand);
        }
        while (temp != comparand);
      }
      remove
      {
        System.Action<BaseEntry, string> temp = this.directoryScanError;
        System.Action<BaseEntry, string> comparand;
        do
        {
          comparand = temp;
          temp = System.Threading.Interlocked.CompareExchange(ref this.directoryScanError, comparand - value, comparand);
        }
        while (temp != comparand);
      }
    }
    #endregion

    #region Properties

    /// <summary>
    /// Gets or sets a specific impersonator used for file access.
    /// </summary>
    public Impersonator Impersonator
    {
      get { return this.impersonator; }
      set { this.impersonator = value; }
    }

    /// <inheritdoc />
    public ITrigger<object> ControlTrigger
    {
      get { return this.controlTrigger; }
    }

    /// <summary>
    /// Gets status information specific for this worker.
    /// </summary>
    public ScanStatusInfo ScanStatus
    {
      get { return (ScanStatusInfo)WorkerStatusInfo; }
    }

    /// <inheritdoc />
    protected override WorkerStatusInfo CreateWorkerStatusInfo()
    {
      return new ScanStatusInfo();
    }

    /// <summary>
    /// Gets the file system abstraction.
    /// </summary>
    protected FileSystem FileSystem
    {
      get { return this.fileSystem; }
    }

    /// <summary> 
    /// Gets the <see cref="FileVariantStore"/> this instance uses.
    /// </summary> 
    public FileVariantStore FileVariantStore
    {
      get { return this.fileVariantStore; }
    }

    /// <summary>
    /// Gets or sets the value whether to skip deleted files or not.
    /// </summary>
    public bool SkipDeleted
    {
      get { return this.skipDeleted; }
      set { this.skipDeleted = value; }
    }

    /// <summary>
    /// Gets or sets the value whether to use the file index or not.
    /// </summary>
    public bool UseFileIndex
    {
      get { return this.useFileIndex; }
      set { this.useFileIndex = value; }
    }

    /// <summary>
    /// Gets or sets the value whether to copy network index files to local temporary path or not.
    /// </summary>
    public bool CopyNetworkIndexFiles
    {
      get { return this.copyNetworkIndexFiles; }
      set { this.copyNetworkIndexFiles = value; }
    }

    /// <summary>
    /// Gets or sets the value whether to copy local index files to local temporary path or not.
    /// </summary>
    public bool CopyIndex
    {
      get { return this.copyLocalIndexFiles; }
      set { this.copyLocalIndexFiles = value; }
    }

    /// <summary>
    /// Gets or sets the existing backup directories.
    /// </summary>
    public string[] ExistingBackupDirectories
    {
      get { return this.existingBackupDirectories; }
      set
      {
        if (value != null)
        {
          this.existingBackupDirectories = value;
        }
        else
        {
          this.existingBackupDirectories = new string[0];
        }
      }
    }

    /// <summary>
    /// Gets or sets the behaviour of inner links.
    /// </summary>
    public LinkTraversalBehaviour InnerLinkBehaviour
    {
      get { return this.innerLinkBehaviour; }
      set { this.innerLinkBehaviour = value; }
    }

    /// <summary>
    /// Gets or sets the behaviour of outer links.
    /// </summary>
    public LinkTraversalBehaviour OuterLinkBehaviour
    {
      get { return this.outerLinkBehaviour; }
      set { this.outerLinkBehaviour = value; }
    }

    /// <summary>
    /// Gets or sets flag indicating whether to always check the existence of scanned files or not. 
    /// </summary>
    public bool AlwaysCheckExistenceOfScannedFiles
    {
      get { return this.alwaysChecksExistenceOfScannedFiles; }
      set { this.alwaysChecksExistenceOfScannedFiles = value; }
    }

    /// <summary>
    /// Gets the <see cref="BaseEntry"/> currently scanned.
    /// </summary>
    protected BaseEntry CurrentBaseEntry
    {
      get
      {
        if (this.fileVariantCreator == null)
        {
          return null;
        }

        return this.fileVariantCreator.CurrentBaseEntry;
      }
    }

    /// <summary>
    /// Gets the <see cref="IFileVariant"/> currently handled as directory.
    /// </summary>
    protected IFileVariant CurrentDirectory
    {
      get
      {
        if (this.fileVariantCreator == null)
        {
          return null;
        }

        return this.fileVariantCreator.CurrentDirectory;
      }
    }

    /// <summary>
    /// Gets the <see cref="IFileVariant"/> currently handled as file.
    /// </summary>
    protected IFileVariant CurrentFile
    {
      get
      {
        if (this.fileVariantCreator == null)
        {
          return null;
        }

        return this.fileVariantCreator.CurrentFileVariant;
      }
    }

    /// <summary>
    /// Gets the current work index.
    /// </summary>
    public ulong CurrentWorkIndex
    {
      get
      {
        if (this.fileVariantCreator == null)
        {
          return this.fileVariantStore.Count;
        }

        return this.fileVariantCreator.CurrentIndex;
      }
    }
    #endregion

    #region Public Methods

    /// <summary>
    /// Creates a new base entry in <see cref="Initialize"/> methods rather than in constructor as 
    /// the sourcedirectory may be a network drive, which has to be impersonated before being accessed.
    /// </summary>
    /// <param name="baseName">The base name.</param>
    /// <param name="filter">The object to filter names.</param>
    /// <param name="sourceDirectory">The source directory path.</param>
    /// <returns>A new instance of a <see cref="BaseEntry"/>.</returns>
    public BaseEntry CreateBaseEntry(string baseName, IFileFilter filter, string sourceDirectory)
    {
      ArgumentChecker.CheckNotNull(baseName, "baseName");
      ArgumentChecker.CheckNotNull(sourceDirectory, "sourceDirectory");

      lock (this)
      {
        BaseEntry baseEntry = this.fileVariantCreator.CreateBaseEntry(baseName, sourceDirectory, this.existingBackupDirectories);
        if (filter != null)
        {
          baseEntry.SetTag(filter);
        }
        
        return baseEntry;
      }
    }
    #endregion

    #region Protected Methods

    #region Method Overrides
    /// <inheritdoc />
    protected override void Initialize(IWorkerRunControl workerRunControl, IProgressMonitorTask workingTask)
    {
      // Don't standby while working.
      SystemUtilities.SetAllowStandbyInCurrentThread(false);

      // Start impersonation if needed for source directory access.
      if (this.Impersonator != null)
      {
        this.Logger.Debug("Starting impersonation");
        this.Impersonator.Impersonate();
      }

      workingTask.TotalWork = this.FileVariantStore.BaseEntries.Length;
      workingTask.SubtaskWork = 1;
      ((ScanStatusInfo)WorkerStatusInfo).FileStatistics.Clear();

      this.fileIndexIterator = new FileIndexIterator[this.existingBackupDirectories.Length];
      if (this.useFileIndex)
      {
        for (int i = 0; i < this.fileIndexIterator.Length; i++)
        {
          this.fileIndexIterator[i] = null;

          if (FileIndexReader.HasFileIndex(this.existingBackupDirectories[i], FileSystem))
          {
            bool localCopy = this.copyLocalIndexFiles;
            if (this.copyNetworkIndexFiles && DriveUtilities.IsNetworkDrive(this.existingBackupDirectories[i]))
            {
              localCopy = true;
            }

            if (localCopy)
            {
              this.Logger.Info("The backup '{0}' supports a file index ({1}). Index file locally use to increase scan performance.", this.existingBackupDirectories[i], "yes");
            }
            else
            {
              this.Logger.Info("The backup '{0}' supports a file index ({1}). Note: Index file locally use helps to increase scan performance.", this.existingBackupDirectories[i], "yes");
            }

            this.fileIndexIterator[i] = new FileIndexIterator(this.existingBackupDirectories[i], FileSystem, localCopy);
            this.fileIndexIterator[i].CheckExistence = this.AlwaysCheckExistenceOfScannedFiles;
          }
          else
          {
            this.Logger.Info("The backup '{0}' does not support a file index.", this.existingBackupDirectories[i]);
          }
        }
      }

      this.fileVariantIterator = null;
      this.baseEntryIterator = this.fileVariantStore.BaseEntries.GetEnumerator();
    }

    /// <inheritdoc />
    protected override bool Work(IWorkerRunControl workerRunControl, IProgressMonitorTask workingTask)
    {
      lock (this)
      {
        if (this.baseEntryIterator == null)
        {
          return true;
        }
      }

      while ((!IsStopRequested()) && ((this.fileVariantIterator != null) || this.baseEntryIterator.MoveNext()))
      {
        if (this.fileVariantIterator == null)
        {
          lock (this)
          {
            // start new base entry
            BaseEntry baseEntry = (BaseEntry)this.baseEntryIterator.Current;
            ((ScanStatusInfo)WorkerStatusInfo).CurrentBaseEntry = baseEntry;
            IFileIterator[] iterator = new IFileIterator[baseEntry.RootPaths.Length];
            for (int i = 0; i < iterator.Length; i++)
            {
              if ((i > 0) && (this.fileIndexIterator[i - 1] != null))
              {
                this.fileIndexIterator[i - 1].BaseName = baseEntry.Name;
                iterator[i] = this.fileIndexIterator[i - 1];
              }
              else
              {
                FileIterator.IFileAccessor fileAccessor;
                if (this.Impersonator == null)
                {
                  fileAccessor = new FileSystemFileAccessor(this.FileSystem);
                }
                else
                {
                  fileAccessor = new ImpersonatedFileSystemFileAccessor(this.FileSystem, this.Impersonator);
                }

                iterator[i] = new FileIterator.FileIterator(baseEntry.GetRootPath(i), baseEntry.Name, fileAccessor);
              }
            }

            this.fileVariantIterator = new FileVariantIterator(iterator);
            this.fileVariantIterator.FileFilter = baseEntry.GetTag<IFileFilter>();
            this.targetPathsStack.Clear();

            // start progress tasks
            this.progressMonitorTask = workingTask.StartTask(TASK_SCAN_BASEENTRY, 1, 10);
          }
        }

        // continue base entry
        while ((!IsStopRequested()) && this.fileVariantIterator.MoveNext())
        {
          if (ShouldBeTraversed(this.fileVariantIterator))
          {
            this.CheckPath(this.fileVariantIterator.Current);

            if (this.fileVariantIterator.HasScanError)
            {
              this.HandleError();
            }
            else if (this.fileVariantIterator.IsEnteringDirectory)
            {
              IFileChangeInfo info = this.fileVariantIterator.CurrentOriginalFileChangeInfo;
              if (info != null)
              {
                lock (this)
                {
                  this.targetPathsStack.Add(info);
                }
              }

              this.EnterDirectory();
            }
            else if (this.fileVariantIterator.IsDirectory)
            {
              this.FinishDirectory();
              if (this.targetPathsStack.Count > 0 && this.fileVariantIterator.CurrentOriginalFileChangeInfo != null)
              {
                lock (this)
                {
                  this.targetPathsStack.RemoveAt(this.targetPathsStack.Count - 1);
                }
              }
            }
            else
            {
              this.ProcessFile();
            }
          }
        }

        if (!IsStopRequested())
        {
          lock (this)
          {
            this.fileVariantIterator = null;
            this.progressMonitorTask.Finish();
            this.progressMonitorTask = null;
          }
        }
        else
        {
          return false;
        }
      } // while
      
      if (!IsStopRequested())
      {
        lock (this)
        {
          this.baseEntryIterator = null;
          return true;
        }
      }
      else
      {
        return false;
      }
    }

    /// <inheritdoc />
    protected override void Finalize(IWorkerRunControl workerRunControl, IProgressMonitorTask workingTask, bool failed)
    {
      foreach (FileIndexIterator index in this.fileIndexIterator)
      {
        if (index != null)
        {
          index.Close();
        }
      }

      if (this.Impersonator != null)
      {
        this.Impersonator.UndoImpersonation();
      }

      SystemUtilities.SetAllowStandbyInCurrentThread(true);
    }
    #endregion

    private void EnterDirectory()
    {
      this.Logger.Message(BackupMessages.ScanEnterDirectory, "Entering directory '{0}'.", this.fileVariantIterator.CurrentDirectory);

      // start new directory variants
      string path = this.fileVariantIterator.Current;
      if ((this.fileVariantCreator.CurrentDirectory != null) &&
       (!PathUtilities.GetParentPath(path).Equals(this.fileVariantCreator.CurrentDirectory.FullName)))
      {
        this.Logger.Warn("Directory '{0}' entered without finishing '{1}.", this.fileVariantIterator.Current, this.fileVariantCreator.CurrentDirectory.FullName);
        string[] pathSegments = PathUtilities.GetPathSegments(PathUtilities.GetRelativePath(this.fileVariantCreator.CurrentDirectory.FullName, path));
        for (int i = pathSegments.Length - 1; i >= 0; i--)
        {
          if (pathSegments[i].Equals(BaseEntry.ALL_ROOTS))
          {
            this.fileVariantCreator.FinishCurrentDirectory();
          }
        }
      }

      this.fileVariantCreator.CreateDirectory(path, this.fileVariantIterator.CurrentFileChangeInfos);
      IFileVariant variant = this.fileVariantCreator.CurrentFileVariant;
      ((ScanStatusInfo)WorkerStatusInfo).CurrentDirectory = variant.FullName;

      if (variant.OriginalFileChangeInfo != null)
      {
        // variant was added to DB
        ((ScanStatusInfo)WorkerStatusInfo).FileStatistics.AddFile(variant.FileType, variant.CompareState, (ulong)0);
      }

      if (this.fileVariantIterator.IsOrginalExisting)
      {
        IProgressMonitorTask task = this.progressMonitorTask.CurrentTask.StartTask(TASK_SCAN_DIRECTORY, 10, (this.fileVariantIterator.CurrentOriginalSubDirectoryCount.Value * 10) + 2, TASK_ARG_DIRECTORY, this.fileVariantIterator.Current);
        task.Worked(1);
      }

      if (this.directoryEntered != null)
      {
        this.directoryEntered(this.fileVariantCreator.CurrentBaseEntry, this.fileVariantCreator.CurrentDirectory);
      }
    }

    private void ProcessFile()
    {
      this.Logger.Message(BackupMessages.ScanProcessFile, "Processing file '{0}'.", this.fileVariantIterator.Current);

      // create new file variants
      this.fileVariantCreator.CreateFile(this.fileVariantIterator.Current, this.fileVariantIterator.CurrentFileChangeInfos);

      // update scan information
      IFileVariant fileVariant = this.fileVariantCreator.CurrentFileVariant;
      ((ScanStatusInfo)WorkerStatusInfo).CurrentFile = fileVariant.FullName;
      ((ScanStatusInfo)WorkerStatusInfo).FileStatistics.AddFile(fileVariant.FileType, fileVariant.CompareState, fileVariant.OriginalFileChangeInfo == null ? 0 : (ulong)fileVariant.OriginalFileChangeInfo.Length);
      this.Logger.Debug(fileVariant.ToString());

      if (!this.progressMonitorTask.CurrentTask.ID.Equals(TASK_SCAN_FILES))
      {
        IProgressMonitorTask task = this.progressMonitorTask.CurrentTask.StartTask(TASK_SCAN_FILES, 1, 1, TASK_ARG_DIRECTORY, this.fileVariantIterator.CurrentDirectory);
      }

      if (this.fileScanned != null)
      {
        this.fileScanned(this.fileVariantCreator.CurrentBaseEntry, this.fileVariantCreator.CurrentFileVariant);
      }
    }

    private void FinishDirectory()
    {
      this.Logger.Message(BackupMessages.ScanFinishDirectory, "Finishing directory '{0}'.", this.fileVariantIterator.CurrentDirectory);

      // finish directory variant
      this.fileVariantCreator.FinishCurrentDirectory();

      if (this.fileVariantIterator.IsOrginalExisting)
      {
        if (this.progressMonitorTask.CurrentTask.ID.Equals(TASK_SCAN_FILES))
        {
          this.progressMonitorTask.CurrentTask.Finish();
        }

        this.progressMonitorTask.CurrentTask.Finish();
      }

      if (this.directoryFinished != null)
      {
        BaseEntry baseEntry = this.fileVariantCreator.CurrentBaseEntry;
        IFileVariant directory = this.fileVariantCreator.CurrentDirectory;
        this.directoryFinished(baseEntry, directory);
      }
    }

    private void HandleError()
    {
      System.Exception exception = null;

      try
      {
        exception = this.fileVariantIterator.ScanError;
        this.HandleScanError(this.fileVariantIterator.Current, this.fileVariantIterator.SourceFileIterator.IsDirectory ? 
          this.fileVariantIterator.SourceFileIterator.CurrentDirectory : 
          this.fileVariantIterator.SourceFileIterator.CurrentFile,
          this.fileVariantIterator.IsDirectory, this.fileVariantIterator.IsEnteringDirectory, exception);
      }
      catch (System.Exception exc)
      {
        exception = exc;
      }

      base.ErrorProtocol.AddError(exception);

      if (this.directoryScanError != null)
      {
        this.directoryScanError(this.fileVariantStore.GetBaseEntry(this.fileVariantIterator.Current), this.fileVariantIterator.Current);
      }

      if (this.fileVariantIterator.IsDirectory && (this.fileVariantCreator.CurrentDirectory != null) && (SafeEquals.Equals(this.fileVariantIterator.CurrentDirectory, this.fileVariantCreator.CurrentDirectory.FullName)))
      {
        this.fileVariantCreator.RemoveCurrentDirectory();
        this.progressMonitorTask.CurrentTask.Cancel();
      }
    }

    /// <summary>
    /// Scans for unencodable path.
    /// </summary>
    /// <param name="path">The path to check.</param>
    private void CheckPath(string path)
    {
      if (path == null)
        return;

      try
      {
        var encoder = new System.Text.UTF8Encoding(false, true);

        encoder.GetBytes(path);
      }
      catch (System.Exception e)
      {
        base.ErrorProtocol.AddError(e);

        if (this.directoryScanError != null)
        {
          this.directoryScanError(this.fileVariantStore.GetBaseEntry(this.fileVariantIterator.Current), this.fileVariantIterator.Current);
        }
      }
    }

    /// <summary>
    /// Handles an exception occuring when scanning a path.
    /// </summary>
    /// <param name="name">The name of the path causing this error.</param>
    /// <param name="path">The path that could not be accessed.</param>
    /// <param name="isDirectory">
    ///   <c>true</c> if the path is a directory;
    ///   <c>false</c> otherwise.
    /// </param>
    /// <param name="isEntering">
    ///   <c>true</c> if this error occured when entering a directory.
    ///   <c>false</c> otherwise.
    /// </param>
    /// <param name="exception">The occured exception.</param>
    /// <returns>Returns the exception to be logged.</returns>
    protected virtual System.Exception HandleScanError(string name, string path, bool isDirectory, bool isEntering, System.Exception exception)
    {
      if (isDirectory)
      {
        this.Logger.Error("Error wile {0} path '{1}'.", isEntering ? "entering" : "finishing", path);
        throw new BackupException(TASK_SCAN_DIRECTORY, name, path, path, isEntering, exception);
      }
      else
      {
        this.Logger.Error("Error wile scanning file path '{0}'.", path);
        throw new BackupException("ScanFile", name, path, path, null, exception);
      }
    }

    /// <summary>
    /// Checks whether a <see cref="IFileVariant"/> should be traversed or not.
    /// </summary>
    /// <param name="iterator">the object to check</param>
    /// <returns><c>True</c> if it should be traversed, <c>false</c> if not</returns>
    protected virtual bool ShouldBeTraversed(FileVariantIterator iterator)
    {
      // should we skip deleted files
      if ((!iterator.IsOrginalExisting) && this.skipDeleted)
      {
        if (iterator.IsDirectory && iterator.IsEnteringDirectory)
        {
          iterator.SkipCurrentDirectory();
        }

        return false;
      }

      // should we skip linked directories
      if (iterator.IsDirectory && iterator.IsOrginalExisting && iterator.IsEnteringDirectory)
      {
        IFileChangeInfo[] changeInfos = iterator.CurrentFileChangeInfos;
        if ((changeInfos != null) && ((changeInfos[0].FileType == FileType.DirectoryJunction) || (changeInfos[0].FileType == FileType.DirectorySymbolicLink)))
        {
          string path;

          switch (this.IsTargetPathInList(0, changeInfos[0].TargetPaths, out path) ? this.InnerLinkBehaviour : this.OuterLinkBehaviour)
          {
            case LinkTraversalBehaviour.Crop:
              iterator.SkipCurrentDirectory();
              return false;

            case LinkTraversalBehaviour.Unroll:
            default:
              if (path != null)
              {
                if (PathUtilities.IsParentOrEqual(path, iterator.CurrentOriginalDirectoryPath) || this.IsPathInTargetPathStack(path))
                {
                  base.ErrorProtocol.AddWarning(new BackupException(TASK_SCAN_DIRECTORY, iterator.Current, iterator.Current, path, this.innerLinkBehaviour));
                  iterator.SkipCurrentDirectory();
                  return false;
                }
              }

              return true;

            case LinkTraversalBehaviour.Splice:
              this.EnterDirectory();
              iterator.SkipCurrentDirectory();
              // not entered again by the caller, so the info removed on leaving is added here
              lock (this)
              {
                this.targetPathsStack.Add(changeInfos[0]);
              }
              return false;
          }
        }
      }

      return true;
    }

    /// <summary>
    /// Determines if a path lies within a list of scanned paths.
    /// </summary>
    /// <param name="path">The path to check.</param>
    /// <returns><c>true</c> if <paramref name="path"/> has been scanned; otherwise <c>false</c>.</returns>
    /// <remarks>This method is not part of the public API and may change core.</remarks>
    private bool IsPathInTargetPathStack(string path)
    {
      lock (this)
      {
        for (int i = this.targetPathsStack.Count - 1; i >= 0; i--)
        {
          IFileChangeInfo changeInfo = this.targetPathsStack[i];
          if (changeInfo.TargetPaths.Length > 0)
          {
            foreach (string p in changeInfo.TargetPaths)
            {
              if (PathUtilities.IsParentOrEqual(p, path))
              {
                return true;
              }
            }
          }
        }

        return false;
      }
    }

    /// <summary>
    /// Determines if a path  lies within the existing directories (start index <paramref name="i"/>) 
    /// and returns the original path if any (== option splice).
    /// </summary>
    /// <param name="i">Index in existing directories to start with.</param>
    /// <param name="paths">Paths to check.</param>
    /// <param name="newPath">The corresponding new path if found, otherwise <c>null</c>.</param>
    /// <returns><c>true</c> if any path was found within the existing directories, otherwise <c>false</c>.</returns>
    /// <remarks>This method is not part of the public API and may change core.</remarks>
    private bool IsTargetPathInList(int i, IEnumerable<string> paths, out string newPath)
    {
      if (paths == null)
      {
        newPath = null;
        return false;
      }

      foreach (string path in paths)
      {
        if (!string.IsNullOrWhiteSpace(path))
        {
          if (this.fileVariantStore.FindBaseEntryForPath(i, path) != null)
          {
            newPath = path;
            return true;
          }
        }
      }

      newPath = null;
      return false;
    }
    #endregion
  }
}
