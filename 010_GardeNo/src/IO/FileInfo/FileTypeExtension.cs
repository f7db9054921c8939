namespace GardeNo.IO.FileInfo
{
    /// <summary>
    /// Extensions for the <see cref="FileType"/> enumeration.
    /// </summary>
    public static class FileTypeExtension
    {
        /// <summary>
        /// All file types except any directory types.
        /// </summary>
        public static FileType[] AllFileTypes = new FileType[]
        {
            FileType.File,
            FileType.FileHardlink,
            FileType.FileSymbolicLink,
            FileType.ShreddedFile
        };

        /// <summary>
        /// All directory types.
        /// </summary>
        public static FileType[] AllDirectoryTypes = new FileType[]
        {
            FileType.Directory,
            FileType.DirectoryJunction,
            FileType.DirectorySymbolicLink
        };

        /// <summary>
        /// Indicates whether the file type is not one of the directory types.
        /// </summary>
        /// <param name="fileType">The indicated file type.</param>
        /// <returns>Returns <c>true</c> when <paramref name="fileType" /> is not a directory type.</returns>
        public static bool IsFile(this FileType fileType)
        {
            // Any type that is not a directory type counts as a file, including ShreddedFile and
            // any value not listed.
            return !IsDirectory(fileType);
        }

        /// <summary>
        /// Indicates whether the specified file type is one of the directory token entries.
        /// </summary>
        /// <param name="fileType">The indicated file type.</param>
        /// <returns>Returns <c>true</c> when <paramref name="fileType" /> is one of <see cref="FileType.Directory"/>,
        /// <see cref="FileType.DirectoryJunction"/> or <see cref="FileType.DirectorySymbolicLink"/>.</returns>
        public static bool IsDirectory(this FileType fileType)
        {
            switch (fileType)
            {
                case FileType.Directory:
                case FileType.DirectoryJunction:
                case FileType.DirectorySymbolicLink:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Indicates whether the file type points points to a symbolic file.
        /// </summary>
        /// <param name="fileType">The indicated file type.</param>
        /// <returns>Returns <c>true</c> when <paramref name="fileType" /> is one of <see cref="FileType.FileHardlink" />,
        /// <see cref="FileType.FileSymbolicLink" /> or <see cref="FileType.DirectorySymbolicLink" />.</returns>
        public static bool IsLink(this FileType fileType)
        {
            // DirectoryJunction is not counted as a link, although it is a directory type.
            return fileType == FileType.FileHardlink || fileType == FileType.FileSymbolicLink || fileType == FileType.DirectorySymbolicLink;
        }

        /// <summary>
        /// Check for compatibility beetwen different file types inside of a file system.
        /// </summary>
        /// <param name="fileType">The file type</param>
        /// <param name="other">The other file type</param>
        /// <returns>Returns an integer calculated by the factors listed below.</returns>
        /// <list type="">
        /// <listheader>
        ///     <term>Value</term>
        ///     <description>Description</description>
        /// </listheader>
        /// <item>
        /// <term>0</term>
        /// <description><paramref name="fileType" /> and <paramref name="other" /> are the same</description>
        /// </item>
        /// <item>
        /// <term>1</term>
        /// <description><paramref name="fileType" /> and <paramref name="other" /> differ, but both are <see cref="FileType.File"/> or <see cref="FileType.FileHardlink"/>.</description>
        /// </item>
        /// <item>
        /// <term>2</term>
        /// <description><paramref name="fileType" /> and <paramref name="other" /> differ, but both are <see cref="IsDirectory(FileType)"/>.</description>
        /// </item>
        /// <item>
        /// <term>3</term>
        /// <description><paramref name="fileType" /> and <paramref name="other" /> are imcompatible.</description>
        /// </item>
        /// </list>
        public static int GetCompatibility(this FileType fileType, FileType other)
        {
            if (fileType == other)
            {
                return 0;
            }

            // A file type and a directory type are always incompatible (3).
            if (fileType.IsDirectory() != other.IsDirectory())
            {
                return 3;
            }

            // Only File paired with FileHardlink, in either order, returns 1; every other
            // differing pair on the same side returns 2, file types included.
            switch (fileType)
            {
                case FileType.Directory:
                case FileType.DirectoryJunction:
                case FileType.DirectorySymbolicLink:
                case FileType.FileSymbolicLink:
                case FileType.ShreddedFile:
                    return 2;
                default:
                    return other == FileType.File || other == FileType.FileHardlink ? 1 : 2;
            }
        }
    }
}
