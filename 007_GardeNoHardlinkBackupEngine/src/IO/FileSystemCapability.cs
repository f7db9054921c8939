namespace GardeNo.HardlinkBackup.Engine.IO
{
    /// <summary>
    /// Options of the filesystem and properties of files at the filesystem.
    /// </summary>
    [System.Serializable]
    [System.Flags]
    public enum FileSystemCapability
    {
        /// <summary>
        /// No capabilities
        /// </summary>
        None = 0,
        All = 987007,

        /// <summary>
        /// Maintains both file case on create and case by enumeration.
        /// </summary>
        PreserveCaseNames = 1,

        /// <summary>
        /// Supports Unicode characters in names.
        /// </summary>
        SupportUnicodeNames = 2,

        /// <summary>
        /// Backs Access Control Lists(ACLs).
        /// </summary>
        PersistentAcls = 4,

        /// <summary>
        /// Supports compression.
        /// </summary>
        SupportCompression = 8,

        /// <summary>
        /// Backs sparse files.
        /// </summary>
        SupportsSparseFiles = 16,

        /// <summary>
        /// Supports reparse points.
        /// </summary>
        SupportsReparsePoints = 32,

        /// <summary>
        /// Encrypted by NTFS - Encrypting File System(EFS).
        /// </summary>
        SupportsEncryption = 64,

        SupportsHardLinks = 256,

        SupportsHardLinkRead = 512,

        /// <summary>
        /// Similar to soft links or Windows shortcuts. A directory or file can point to another one by Symbolic Linking.
        /// </summary>
        SupportsSymLinks = 1024,

        /// <summary>
        /// Support named data streams.
        /// </summary>
        SupportsAlternativeDataStreams = 2048,

        /// <summary>
        /// Volume is read-only.
        /// </summary>
        ReadOnly = 65536,

        WriteAccess = 131072,

        WritePermissions = 262144,

        WriteCreationTime = 524288,
    }
}
