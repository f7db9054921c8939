using System;
using Alphaleonis.Win32.Vss;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;
using GardeNo.HardlinkBackup.Engine.FileVariant;
using GardeNo.HardlinkBackup.Engine.VSS;
using GardeNo.Worker;

namespace GardeNo.HardlinkBackup.Engine.Workers.Init
{
  /// <summary>
  /// Prepares the shadow copy service for the backup
  /// </summary>
  public class ShadowCopyWorker
  {
    #region Constants

    /// <summary>
    /// The task id for initializing the volume shadow copy service
    /// </summary>
    public const String TASKID_INITIALIZE_VOLUME_SHADOW_COPY = "InitializeVolumeShadowCopy";

    /// <summary>
    /// The task id for preparing the shadow components
    /// </summary>
    public const String TASKID_PREPARE_VOLUME_SHADOW_COPY = "PrepareVolumeShadowCopy";

    /// <summary>
    /// The task id for releasing the shadow copy and corresponding resources
    /// </summary>
    public const String TASKID_RELEASE_VOLUME_SHADOW_COPY = "ReleaseVolumeShadowCopy";

    #endregion

    #region Fields

    private readonly MethodDelegateWorker _prepareVssBackup;
    private readonly MethodDelegateWorker _releaseVssBackup;
    private VssBackup _vssBackup;
    private FileVariantStore _fileVariantStore;

    #endregion

    #region Constructor

    /// <summary>
    /// Create a new worker for shadow copy handling
    /// </summary>
    /// <param name="fileVariantStore">The FileVariantStore where to prepare the volume shadow copy service for</param>
    public ShadowCopyWorker(FileVariantStore fileVariantStore)
    {
      ArgumentChecker.CheckNotNull(fileVariantStore, nameof(fileVariantStore));

      // Progress is split as 40 for creating and setting up VSS, 1 per base entry for adding
      // volumes, the rest of 50 for preparing, and 10 at the end.
      _prepareVssBackup = new MethodDelegateWorker(e =>
        {
          e.ProgressCalculator.TotalWork = 50 + _fileVariantStore.BaseEntries.Length + Math.Max(1, 50 - _fileVariantStore.BaseEntries.Length);
          e.Logger.Info("Prepare volume shadow copies");

          var jobPrepareVssBackup = e.RecordTask(TASKID_INITIALIZE_VOLUME_SHADOW_COPY, 40);

          try
          {
            // A failure here only records a warning and returns true, so the backup goes on
            // reading the live files without a shadow copy.
            _vssBackup = new VssBackup();
          }
          catch (Exception exception)
          {
            var supportException = new BackupException("Vss-Backup", "Vss-Backup not supported", null, null, null, exception);
            _prepareVssBackup.ErrorProtocol.AddWarning(supportException);
            jobPrepareVssBackup.Cancel();

            return true;
          }

          try
          {
            _vssBackup.Setup(100);
            jobPrepareVssBackup.Worked(40);

            foreach (var baseEntry in _fileVariantStore.BaseEntries)
            {
              var volume = PathUtilities.GetRootPath(baseEntry.OriginalPath);
              try
              {
                // A volume that refuses shadow copy is only logged; its base entries are reported
                // in the loop below and keep their original paths.
                _vssBackup.AddVolume(volume);
              }
              catch (VssVolumeNotSupportedException)
              {
                e.Logger.Warn("Volume {0} does not support Volume Shadow Copy.", volume);
              }

              // Each base entry closes the running task and opens a new one of weight 1, so the
              // task count follows the number of base entries.
              jobPrepareVssBackup.Finish();

              jobPrepareVssBackup = e.RecordTask(TASKID_PREPARE_VOLUME_SHADOW_COPY, 1, "Volumes", _vssBackup.Volumes.ToString("; ", "", ""));
            }

            jobPrepareVssBackup.Finish();

            // Weight is 50 minus the number of base entries, but at least 1; the total work above
            // grows accordingly when there are 50 or more base entries.
            jobPrepareVssBackup = e.RecordTask(TASKID_PREPARE_VOLUME_SHADOW_COPY, Math.Max(1, 50 - _fileVariantStore.BaseEntries.Length), "Volumes", _vssBackup.Volumes.ToString("; ", "", ""));

            _vssBackup.PrepareBackup();

            jobPrepareVssBackup.Finish();

            // Runs after PrepareBackup so snapshot paths exist; only base entries whose volume was
            // added get a replaced root path.
            foreach (var baseEntry in _fileVariantStore.BaseEntries)
            {
              var volume = PathUtilities.GetRootPath(baseEntry.OriginalPath);

              if (_vssBackup.ContainsVolume(volume))
              {
                var vssPath = _vssBackup.GetSnapshotPath(baseEntry.OriginalPath);

                e.Logger.Info("Using VSS: {0} -> {1}", vssPath, baseEntry.OriginalPath);

                // Root path index 0 is pointed at the snapshot so reads for this entry go to the
                // shadow copy instead of the live volume.
                baseEntry.SetReplaceRootPath(0, vssPath);
              }
              else
              {
                var exception = new BackupException("Volume shadow copy not supported", baseEntry.OriginalPath, baseEntry.OriginalPath, volume);
                _prepareVssBackup.ErrorProtocol.AddWarning(exception);
              }
            }

            e.ProgressCalculator.Worked(10);
          }
          catch (Exception exception)
          {
            var supportException = new BackupException("Vss-Backup", "Vss-Backup not supported", null, null, null, exception);
            _prepareVssBackup.ErrorProtocol.AddWarning(supportException);
            // Any failure after creation disposes the backup and clears the field, so the release
            // worker later skips it.
            _vssBackup.Dispose();
            _vssBackup = null;

            jobPrepareVssBackup.Cancel();
          }

          return true;
        }, TimeSpan.FromSeconds(10)
      );

      _releaseVssBackup = new MethodDelegateWorker(ReleaseVssBackup, TimeSpan.FromSeconds(1));

      SetFileVariantStore(fileVariantStore);
    }

    #endregion
    
    #region Properties

    /// <summary>
    /// The <see cref="IWorker"/> which should be executed for preparing the shadow copy
    /// </summary>
    public IWorker PrepareShadowCopyWorker => _prepareVssBackup;

    /// <summary>
    /// The <see cref="IWorker"/> which should be executed for releasing the shadow copy
    /// </summary>
    public IWorker ReleaseShadowCopyWorker => _releaseVssBackup;

    /// <summary>
    /// The <see cref="FileVariantStore"/> where to prepare the volume shadow copy service for 
    /// </summary>
    public FileVariantStore FileVariantStore => _fileVariantStore;

    #endregion


    #region Methods

    private void SetFileVariantStore(FileVariantStore fileVariantStore)
    {

      _fileVariantStore = fileVariantStore;
    }

    /// <summary>
    /// Does nothing when VSS was never created or was already released, so it can run after a
    /// failed prepare.
    /// </summary>
    private bool ReleaseVssBackup(IDelegateWorker worker)
    {
      if (_vssBackup != null)
      {
        worker.ProgressCalculator.TotalWork = 100;
        var jobReleaseVssBackup = worker.RecordTask(TASKID_RELEASE_VOLUME_SHADOW_COPY, 100);

        worker.Logger.Info("Release volume shadow copies");

        _vssBackup.Dispose();
        // Cleared so a second release does not dispose the same object twice.
        _vssBackup = null;

        jobReleaseVssBackup.Finish();
      }

      return true;
    }

    #endregion
  }
}
