using System;
using System.Linq;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.States;
using GardeNo.Progress;
using System.IO;
using GardeNo.Utilities;
using System.Collections.Generic;
using GardeNo.UI.Utilities;
using GardeNo.Win32;

namespace GardeNo.HardlinkBackup.Engine.Workers.Init {
  /// <summary>
  /// Worker to check the existens of a list of directories and creates intermediated directories.
  /// </summary>
  public class CheckDirectoriesExistsWorker : AbstractFileSystemWorker {

    /// <summary>
    /// Work task id for checking file access rights in <see cref="M:GardeNo.Worker.AbstractWorker.Work"/>
    /// </summary>
    public const string TASKID_INITIALIZE_CHECK_FILE_ACCESS = "Initialize.CheckFileAccess";

    /// <summary>
    /// Work task id for waiting for disk availability in <see cref="M:GardeNo.Worker.AbstractWorker.Work"/>
    /// </summary>
    public const string TASKID_INITIALIZE_WAIT_DRIVE_AVAILABLE = "Initialize.WaitDriveAvailable";

    /// <summary>
    /// Smallest free space to copy.
    /// </summary>
    public const long MIN_FREE_SPACE = 1024 * 1024;

    /// <summary>
    /// Root-Paths of directories to check
    /// </summary>
    private readonly string[] directories;

    /// <summary>
    /// The offline timeout to wait for availability
    /// </summary>
    private readonly TimeSpan offlineTimeout;

    /// <summary>
    /// Flag, if directories should be created
    /// </summary>
    private readonly bool allowCreate;

    /// <summary>
    /// Waiting for disks for accessablity.
    /// </summary>
    private bool waitForRootAvailable = true;

    /// <summary>
    /// Waiting for networks for accessablity.
    /// </summary>
    private readonly NetworkConnectionWatcherState networkConnectionWatcher;

    /// <summary>
    /// Roots already waited for. The set can be shared between workers through CheckedRootPaths, so
    /// each drive or share is waited for only once, even across workers.
    /// </summary>
    private ISet<string> checkedRootPaths = new HashSet<string>();

    /// <summary>
    /// A single-directory check never waits on a network watcher, only on the directory watcher.
    /// </summary>
    public CheckDirectoriesExistsWorker(string directory, bool allowCreate, TimeSpan offlineTimeout, FileSystem fileSystem) : this(new string[] { directory }, allowCreate, offlineTimeout, null, fileSystem) {
    }

    public CheckDirectoriesExistsWorker(IEnumerable<string> directories, bool allowCreate, TimeSpan offlineTimeout, NetworkConnectionWatcherState networkConnectionWatcher, FileSystem fileSystem) : base(ArgumentChecker.CheckNotNull(fileSystem, "fileSystem")) {
      ArgumentChecker.CheckNotNull(directories, "directories");
      this.directories = directories.ToArray();
      this.allowCreate = allowCreate;
      // Every entry must be non-null, which is checked after copying, so a lazy sequence is
      // enumerated only once.
      ArgumentChecker.CheckAllNotNull(this.directories, "directories");
      this.offlineTimeout = offlineTimeout;
      this.networkConnectionWatcher = networkConnectionWatcher;
  	  ProgressCalculator.TypicalDuration = TimeSpan.FromSeconds(2.0);
    }

    public ISet<string> CheckedRootPaths {
      get {
        return this.checkedRootPaths;
      }
      set {
        ArgumentChecker.CheckNotNull(value, "value");
        this.checkedRootPaths = value;
      }
    }

    /// <summary>
    /// Gets the directories to check.
    /// 
    /// Absolute local file system path only, UNC and Shadowcopy paths are not valid.
    /// </summary>
    /// <value>The directories.</value>
    public string[] Directories {
      get {
        return this.directories;
      }
    }

    /// <summary>
    /// Gets the offline timeout.
    /// </summary>
    /// <value>The offline timeout.</value>
    public TimeSpan OfflineTimeout {
      get {
        return this.offlineTimeout;
      }
    }

    /// <summary>
    /// Gets or sets a value indicating whether [wait for root available].
    /// </summary>
    /// <value><c>true</c> if [wait for root available]; otherwise, <c>false</c>.</value>
    public bool WaitForRootAvailable {
      get {
        return this.waitForRootAvailable;
      }
      set {
         this.waitForRootAvailable = value;
      }
    }

    /// <summary>
    /// method to implement work
    /// </summary>
    protected override bool Work() {
      // One work unit per directory, even though each one records several tasks.
      ProgressCalculator.TotalWork = Directories.Length;
      foreach (var directory in Directories) {
        var root = PathUtilities.GetRootPath(directory);
        // The root is added before the wait, so a root that timed out is not waited for again in
        // this or any sharing worker. The directory check that follows then fails if the root is
        // still offline.
        if (!checkedRootPaths.Contains(root) && WaitForRootAvailable) {
          checkedRootPaths.Add(root);
          WaitForDriveAvailable(root, OfflineTimeout);
        }
        // Free space is only checked where directories may be created, meaning target directories.
        // With MIN_FREE_SPACE at 1024 * 1024 the minimum is 1 MiB.
        CheckDirectory(directory, allowCreate);
        if (allowCreate) {
          CheckDiskSpace(directory, MIN_FREE_SPACE);
        }
      }
      return true;
    }

    /// <summary>
    /// Gets the DriveType text.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <returns>DriveType text.</returns>
    private string GetDriveTypeText(string path) {
      try {
        string fullPath = path;
        // A shadow copy path has no drive letter of its own, so it is mapped back to its origin
        // path to get the drive type; UNC paths are always reported as network.
        if (PathUtilities.IsGlobalRootPath(fullPath)) {
          fullPath = ShadowCopyLocations.GetOriginPathForShadowPath(fullPath);
        } else if (PathUtilities.IsUNCPath(fullPath)) {
          return DriveTypeInformation.Network;
        }
        switch (DriveUtilities.GetDriveInfoFor(fullPath).DriveType) {
          case DriveType.Removable:
            return DriveTypeInformation.Removeable;
          case DriveType.Fixed:
            return DriveTypeInformation.Fixed;
          case DriveType.Network:
            return DriveTypeInformation.Network;
          case DriveType.CDRom:
            return DriveTypeInformation.CdRom;
          case DriveType.Ram:
            return DriveTypeInformation.Ram;
          default:
          case DriveType.Unknown:
            return DriveTypeInformation.Unkown;
        }
      } catch {
        return DriveTypeInformation.Unkown;
      }
    }

    /// <summary>
    /// Records the task check directory.
    /// </summary>
    /// <param name="directory">The directory.</param>
    /// <param name="allowCreate">if set to <c>true</c> [allow create].</param>
    private void CheckDirectory(string directory, bool allowCreate) {
      using (var recorder = RecordTask(TASKID_INITIALIZE_CHECK_FILE_ACCESS, 1, Message.Directory, directory)) {
        Logger.Info(Message.CheckDirectory, ParentRole == null ? string.Empty : ParentRole, directory, GetDriveTypeText(directory));
        try {
          bool exists = FileSystem.DirectoryExists(directory);
          if (!exists) {
            if (allowCreate) {
              // A failed create is only logged; the existence check right after decides whether to
              // throw, which also covers a directory created concurrently by someone else.
              try {
                Logger.Info(Message.CheckDirectoryNotExistsCreate, directory);
                FileSystem.CreateDirectory(directory);
              } catch (Exception ex) {
                Logger.Exception(ex, Message.CheckDirectoryNotExistsCreateFailed, directory );
              }
              exists = FileSystem.DirectoryExists(directory);
            }
            if (!exists) {
              throw new BackupException(ErrorMessage.CheckSpecialDirectoryNotExists, directory, null, directory, ParentRole);
            }
          }
          recorder.Finish();
        } catch {
          recorder.Cancel();
          throw;
        }
      }
    }

    /// <summary>
    /// Records the task wait for a networkpath to be available.
    /// </summary>
    /// <param name="rootPath">The root path.</param>
    /// <param name="maximumTimeout">The maximum timeout.</param>
    private bool WaitForDriveAvailable(string rootPath, TimeSpan maximumTimeout) {
      using (var recorder = RecordTask(TASKID_INITIALIZE_WAIT_DRIVE_AVAILABLE, 1, Message.RootPathName, rootPath, Message.MaximumTimeout, maximumTimeout))
      using (var driveLetter = new DirectoryExistsWatcherState(rootPath, FileSystem)) {
       try {
        AbstractBooleanState driveWatcher;
        if (networkConnectionWatcher != null) {
          // With a network watcher, both the network and the root directory must be available
          // before the wait ends.
          driveWatcher = ANDConditionalBooleanState.Create(new IConditionalBooleanState[] { networkConnectionWatcher, driveLetter });
        } else {
          driveWatcher = driveLetter;
        }
        // When the drive is already available, the task is finished at once.
        if (driveWatcher.GetValue(true)) {
          recorder.Finish();
          return true;
        } else {
          Logger.Info(Message.WaitForDriveAvailable, rootPath, maximumTimeout.ToNiceString(true));
          // wait for directory exists
          if (driveWatcher.WaitForValue(true, maximumTimeout, StopAbortCancellationToken)) {
            recorder.Finish();
            return true;
          } else {
            // On timeout this throws only if a stop was requested; otherwise it returns false, and
            // the caller ignores that result.
            CheckIsStopRequested();
            recorder.Cancel();
            return false;
          }
        }
       } catch {
         recorder.Cancel();
         throw;
       }
      }
    }

    /// <summary>
    /// Records the task Check Disk Space.
    /// </summary>
    /// <param name="rootPath">The path.</param>
  	/// <param name="minFreeBytes">The minimum Free Bytes</param>
    private void CheckDiskSpace(string rootPath, long minFreeBytes) {
      using (var recorder = RecordTask(TASKID_INITIALIZE_CHECK_FILE_ACCESS, 1, Message.Directory, rootPath)) {
        try {
          // Compares the free bytes available to the caller, which can be fewer than the total
          // free bytes on the volume.
          if (FileSystem.GetDiskSpaceInfo(rootPath).FreeBytesAvailable < minFreeBytes) {
            throw new BackupException(ErrorMessage.CheckTargetDiskSpace, rootPath, null, rootPath,
              minFreeBytes.ConvertByteToByteUnitString());
          }
          recorder.Finish();
        } catch {
          recorder.Cancel();
          throw;
        }
      }
    }
  }
}
