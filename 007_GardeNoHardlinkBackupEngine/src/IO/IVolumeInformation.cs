/*
 * Describes a volume: its name, path, GUID, maximum component length and file system name, plus
 * its capabilities.
 */
namespace GardeNo.HardlinkBackup.Engine.IO
{
    public interface IVolumeInformation
    {
        string Name { get; }
        string FullPath { get; }
        string Guid { get; }
        int MaximumComponentLength { get; }
        string FileSystemName { get; }

        /// <summary>
        /// These boolean capability flags describe the volume's file system, for example case
        /// handling, named streams, reparse points, hard links and sparse files.
        /// </summary>
        bool PreservesCase { get; }
        bool SupportsCaseSensitiveFileNames { get; }
        bool SupportsFileCompression { get; }
        bool SupportsNamedStreams { get; }
        bool HasPersistentAccessControlLists { get; }
        bool IsReadOnly { get; }
        bool SupportsEncryption { get; }
        bool SupportsObjectIdentifiers { get; }
        bool SupportsReparsePoints { get; }
        bool SupportsHardLinks { get; }
        bool SupportsSparseFiles { get; }
        bool SupportsUnicodeFileNames { get; }
        bool IsCompressed { get; }
        bool SupportsDiskQuotas { get; }
    }
}
