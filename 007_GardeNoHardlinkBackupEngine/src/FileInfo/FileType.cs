namespace GardeNo.HardlinkBackup.Engine.FileInfo
{
    /// <summary>
    /// Gets the file type.
    /// </summary>
    [System.Serializable]
    public enum FileType
    {
        /// <summary>
        /// The file is a directory.
        /// </summary>
        Directory = 0,

        /// <summary>
        /// The file exists only once and the content is saved once on the filesystem (single file).
        /// </summary>
        File = 1,

        /// <summary>
        /// The backup file with another filename is linked to the original file (hardlinked). So it is either the file copy with another filenname or the original.
        /// NOTE: hardlinks cannot be detected via Alphafs until the file was opened. Therefore don't use a scan file iterator to detect file hardlinks and don't trust file hardlinks from scan files. If you open a file, the reference count and so the hardlinks is set correctly.
        /// </summary>
        FileHardlink = 2,

        /// <summary>
        /// A file contains a symbolic link. The file is a small file without content and contains a relative or absolute link to another file.
        /// </summary>
        FileSymbolicLink = 3,

        /// <summary>
        /// The directory is a link (see NTFS junction points).
        /// </summary>
        DirectoryJunction = 4,

        /// <summary>
        /// The directory is a symbolic link. A file contains a symbolic link. The file is a small file without content and contains a relative or absolute link to another file or directory.
        /// </summary>
        DirectorySymbolicLink = 5,

        ShreddedFile = 6
    }
}
