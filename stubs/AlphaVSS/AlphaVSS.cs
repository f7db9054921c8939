// Stand-in for AlphaVSS 1.x (Alphaleonis.Win32.Vss, Windows Volume Shadow Copy, not served on NuGet), with only
// the members the engine's VSS/VssBackup calls. It behaves as a machine without the shadow copy service:
// VssUtils.LoadImplementation throws UnsupportedOperatingSystemException, so ShadowCopyWorker records its
// "Vss-Backup not supported" warning and the backup reads the live files.
using System;
using System.Runtime.Serialization;

namespace Alphaleonis.Win32.Vss
{
    public static class VssUtils
    {
        /// <summary>Loads the platform's VSS implementation; there is none here.</summary>
        public static IVssImplementation LoadImplementation() => throw new UnsupportedOperatingSystemException();
    }

    public interface IVssImplementation
    {
        IVssBackupComponents CreateVssBackupComponents();
    }

    public interface IVssBackupComponents : IDisposable
    {
        void InitializeForBackup(string bstrXml);
        IVssAsyncResult BeginGatherWriterMetadata(AsyncCallback userCallback, object stateObject);
        void EndGatherWriterMetadata(IAsyncResult asyncResult);
        void SetBackupState(bool selectComponents, bool backupBootableSystemState, VssBackupType backupType, bool partialFileSupport);
        Guid StartSnapshotSet();
        Guid AddToSnapshotSet(string volumeName, Guid providerId);
        void PrepareForBackup();
        void DoSnapshotSet();
        VssSnapshotProperties GetSnapshotProperties(Guid snapshotId);
    }

    public interface IVssAsyncResult : IAsyncResult
    {
    }

    public enum VssBackupType
    {
        Copy = 5
    }

    public class VssSnapshotProperties
    {
        public string SnapshotDeviceObject { get; }
    }

    /// <summary>A volume that cannot take part in a shadow copy set.</summary>
    [Serializable]
    public class VssVolumeNotSupportedException : Exception
    {
        protected VssVolumeNotSupportedException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>No shadow copy service on this machine.</summary>
    [Serializable]
    public class UnsupportedOperatingSystemException : Exception
    {
        public UnsupportedOperatingSystemException() : base("Volume Shadow Copy Service is not available on this system.") { }

        protected UnsupportedOperatingSystemException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
