using System;
using GardeNo.Utilities.Extensions;

namespace GardeNo.IO.FileAccess {
    /// <summary>
    /// Capability of a file system.
    /// </summary>
    [Flags, Serializable]
    public enum FileSystemCapability {
        /// <summary>
        /// No capability.
        /// </summary>
        None = 0,

        /// <summary>
        /// All capabilities.
        /// </summary>
        All = PreserveCaseNames | SupportUnicodeNames | PersistentAcls | SupportCompression | SupportsSparseFiles |
              SupportsReparsePoints | SupportsEncryption | CaseSensitiveSearch | SupportsHardLinks | SupportsHardLinkRead |
              SupportsSymLinks | SupportsAlternativeDataStreams | ReadOnly | WriteAccess | WritePermissions | WriteCreationTime,

        /// <summary>
        /// The file system preserves the case of file names when it places a name on disk.
        /// </summary>
        PreserveCaseNames = 1,

        /// <summary>
        /// The file system supports Unicode in file names as described in the following specification: Unicode In File Names.
        /// </summary>
        SupportUnicodeNames = 2,

        /// <summary>
        /// The file system preserves and enforces access control lists (ACL).
        /// </summary>
        PersistentAcls = 4,

        /// <summary>
        /// The file system supports file-based compression.
        /// This is mutual exclusive with volume-based compression.
        /// </summary>
        SupportCompression = 8,

        /// <summary>
        /// The file system supports sparse files.
        /// </summary>
        SupportsSparseFiles = 0x10,

        /// <summary>
        /// The file system supports reparse points.
        /// </summary>
        SupportsReparsePoints = 0x20,

        /// <summary>
        /// The file system supports the Encrypted File System (EFS).
        /// The files can be encypted.
        /// </summary>
        SupportsEncryption = 0x40,

        /// <summary>
        /// The specified volume supports case-sensitive file names.
        /// </summary>
        CaseSensitiveSearch = 0x80,

        /// <summary>
        /// The specified volume supports hard links.
        /// </summary>
        SupportsHardLinks = 0x100,

        /// <summary>
        /// The specified volume supports hard link reading.
        /// </summary>
        SupportsHardLinkRead = 0x200,

        /// <summary>
        /// The specified volume supports symbolic by filesystem.
        /// </summary>
        SupportsSymLinks = 0x400,

        /// <summary>
        /// The specified volume supports named streams.
        /// </summary>
        SupportsAlternativeDataStreams = 0x800,

        /// <summary>
        /// The filesystem can set file to read-only.
        /// This attribute is only settable on file basis while for directory it is ignored. 
        /// The read-only attribute of a directory will be always false, wenn a directory 
        /// object is queried by its previous set attributes.
        /// </summary>
        ReadOnly = 0x10000,

        /// <summary>
        /// The filesystem can set file to archive.
        /// </summary>
        WriteAccess = 0x20000,

        /// <summary>
        /// The filesystem can set file to hidden.
        /// </summary>
        WritePermissions = 0x40000,

        /// <summary>
        /// The filesystem can set file/directory to hidden.
        /// </summary>
        WriteCreationTime = 0x80000,

        // Names the engine's workers use for the members above.
        AccessControlList = PersistentAcls, SecurityFile = PersistentAcls,
        SecurityFileFAT = WriteAccess,
        ArchiveBit = WriteAccess,
        FileBasicInfo = WriteCreationTime,
        CaseSensitive = CaseSensitiveSearch,
        FileCompression = SupportCompression,
        HardLinks = SupportsHardLinks, Hardlinks = SupportsHardLinks,
        Junctions = SupportsReparsePoints, ExtendedSymbolicLinks = SupportsReparsePoints,
        Symlinks = SupportsSymLinks, SymbolicLinksDirectory = SupportsSymLinks, ReparsePointsOrSynbolicLinks = SupportsSymLinks,
        MetaData = SupportsAlternativeDataStreams, ExtendedAttributes = SupportsAlternativeDataStreams,
    }
}
