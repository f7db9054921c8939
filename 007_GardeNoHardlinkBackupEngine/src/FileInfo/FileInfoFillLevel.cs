namespace GardeNo.HardlinkBackup.Engine.FileInfo
{
    /// <summary>
    /// Defines how precise a <see cref="LongFileInfo"/> contains file information.
    /// </summary>
    [System.Flags]
    public enum FileInfoFillLevel : uint
    {
        /// <summary>
        /// No information is contained.
        /// This is the case, if, for example, the file is not found by a directory file iterator.
        /// </summary>
        Empty = 0,

        /// <summary>
        /// Only file path, name and file type is defined.
        /// </summary>
        FilePath = 1,

        /// <summary>
        /// <see cref="FileInfoFillLevel.FilePath"/> plus the <see cref="FileInfo.IFileInfo.Attributes"/> are defined.
        /// </summary>
        FileAttributes = 2,

        /// <summary>
        /// <see cref="FileInfoFillLevel.FileAttributes"/> plus the creation time is defined.
        /// </summary>
        CreationTime = 4,

        /// <summary>
        /// <see cref="FileInfoFillLevel.FileAttributes"/> plus the modification time is defined.
        /// </summary>
        ModificationTime = 8,

        /// <summary>
        /// <see cref="FileInfoFillLevel.FileAttributes"/> plus the access time is defined.
        /// </summary>
        AccessTime = 16,

        /// <summary>
        /// <see cref="FileInfoFillLevel.FileAttributes"/> plus the security is defined.
        /// </summary>
        Security = 32,

        /// <summary>
        /// <see cref="FileInfoFillLevel.FileAttributes"/> plus the<see cref="FileInfo.IFileInfo.Length"/> is defined.
        /// </summary>
        Length = 256,

        /// <summary>
        /// <see cref="FileInfoFillLevel.Length"/> plus <see cref="FileInfo.IFileInfo.Checksum"/> is defined.
        /// </summary>
        Checksum = 512,

        /// <summary>
        /// Everything must be defined.
        /// </summary>
        Extended = 4096,
    }
}
