using System;
using System.Collections.Generic;
using Alphaleonis.Win32.Vss;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.Engine.VSS
{
  /// <summary>
  /// One volume shadow copy set over the volumes added to it, made through AlphaVSS
  /// </summary>
  public class VssBackup : IDisposable
  {
    #region Fields

    private readonly IVssBackupComponents _backupComponents;
    private readonly Dictionary<string, Guid> _snapshotIds = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);

    #endregion

    #region Constructor

    /// <summary>
    /// Creates the backup components; throws when the system has no shadow copy service
    /// </summary>
    public VssBackup()
    {
      _backupComponents = VssUtils.LoadImplementation().CreateVssBackupComponents();
    }

    #endregion

    #region Properties

    /// <summary>
    /// The volumes added to the snapshot set
    /// </summary>
    public IEnumerable<string> Volumes => _snapshotIds.Keys;

    #endregion

    #region Methods

    /// <summary>
    /// Initializes the backup components, gathers the writers' metadata (waiting at most the
    /// given seconds) and starts the snapshot set
    /// </summary>
    public void Setup(int timeoutSeconds)
    {
      _backupComponents.InitializeForBackup(null);

      var gatherResult = _backupComponents.BeginGatherWriterMetadata(null, null);
      if (!gatherResult.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(timeoutSeconds)))
        throw new TimeoutException("Gathering the VSS writer metadata timed out");
      _backupComponents.EndGatherWriterMetadata(gatherResult);

      // A copy backup leaves the writers' backup history (e.g. log truncation) untouched.
      _backupComponents.SetBackupState(false, true, VssBackupType.Copy, false);
      _backupComponents.StartSnapshotSet();
    }

    /// <summary>
    /// Adds a volume (root path with trailing separator) to the snapshot set once; throws
    /// <see cref="VssVolumeNotSupportedException"/> for a volume without shadow copies
    /// </summary>
    public void AddVolume(string volume)
    {
      if (!_snapshotIds.ContainsKey(volume))
        _snapshotIds.Add(volume, _backupComponents.AddToSnapshotSet(volume, Guid.Empty));
    }

    /// <summary>
    /// Prepares the backup and takes the snapshots of all added volumes
    /// </summary>
    public void PrepareBackup()
    {
      _backupComponents.PrepareForBackup();
      _backupComponents.DoSnapshotSet();
    }

    public bool ContainsVolume(string volume) => _snapshotIds.ContainsKey(volume);

    /// <summary>
    /// The path inside the snapshot of its volume, e.g. C:\Data -> \\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy1\Data
    /// </summary>
    public string GetSnapshotPath(string path)
    {
      var volume = PathUtilities.GetRootPath(path);
      var snapshotRoot = _backupComponents.GetSnapshotProperties(_snapshotIds[volume]).SnapshotDeviceObject;

      return PathUtilities.GetSuffixedPathName(snapshotRoot) + path.Substring(volume.Length);
    }

    /// <summary>
    /// Releases the backup components, which deletes the snapshots of the set
    /// </summary>
    public void Dispose()
    {
      _backupComponents.Dispose();
    }

    #endregion
  }
}
