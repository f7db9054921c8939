namespace GardeNo.IO.FileInfo
{
    using GardeNo.IO.FileAccess;
    using GardeNo.Utilities;

    using System;
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// Creates instances of <see cref="IFileInfo"/>.
    /// </summary>
    public static class FileInfoFileAccessFactory
    {
        /// <summary>
        /// Creates file information by reading it from a <see cref="FileSystem"/>.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="isDirectory">Is the file searcher entering a directory?.</param>
        /// <param name="fileSystem">The <see cref="FileSystem" /> instance to read the information from.</param>
        /// <returns>Returns an instance of IFileInfo.</returns>
        public static IFileInfo CreateFileInfo(string path, bool isDirectory, IFileAccessInfoRead fileSystem)
        {
            ArgumentChecker.CheckNotNull(path, "path");
            ArgumentChecker.CheckNotNull(fileSystem, "fileSystem");
            try
            {
                // Hard links are not read on this path.
                return CreateFileInfo(fileSystem.GetFileSystemEntryInfo(path, false), fileSystem, false);
            }
            catch (Exception e)
            {
                if (isDirectory)
                {
                    // On failure a directory is tried once more with its suffixed path name; any
                    // error from that retry is discarded.
                    path = PathUtilities.GetSuffixedPathName(path);
                    try
                    {
                        return CreateFileInfo(fileSystem.GetFileSystemEntryInfo(path, false), fileSystem, false);
                    }
                    catch
                    {
                    }
                }

                // The error record carries the first exception and, for directories, the suffixed
                // path.
                return FileInfoFactory.CreateErrorFileInfo(path, isDirectory, e);
            }
        }

        /// <summary>
        /// Creates file information by reading it from a <see cref="IFileAccessBasicRead"/>.
        /// </summary>
        /// <param name="fileEntry">The file system entry from an instance of <see cref="IFileAccessBasicRead" /> to read the information from.</param>
        /// <param name="fileSystem">The <see cref="IFileAccessBasicRead" /> to read additional information from.</param>
        /// <param name="readHardLinks">if set to <c>true</c> will read all hard links of a file if <see cref="IFileInfo.FileType"/> is <see cref="FileType.File"/>.</param>
        /// <returns>Returns an instance of IFileInfo.</returns>
        [SuppressMessage("ReSharper", "All")]
        public static IFileInfo CreateFileInfo(IFileSystemEntryInfo fileEntry, IFileAccessBasicRead fileSystem, bool readHardLinks = false)
        {
            ArgumentChecker.CheckNotNull(fileEntry, "fileEntry");
            ArgumentChecker.CheckNotNull(fileSystem, "fileSystem");
            // Kept outside the try so the catch can report whatever path and directory flag were
            // read before the failure.
            string path = null;
            bool isDir = false;
            try
            {
                path = fileEntry.FilePath;
                isDir = fileEntry.IsDirectory;
                if (isDir)
                {
                    // For directories a symbolic link is checked before a mount point, so an entry
                    // flagged as both is reported as a symbolic link.
                    if (fileEntry.IsSymbolicLink)
                    {
                        // Note: If we retrieved a symbolic link by explicite request the target may not exist
                        return string.IsNullOrEmpty(fileEntry.LinkTarget)
                                ? CreateFileInfo(FileType.DirectorySymbolicLink, path, fileEntry, null, System.Array.Empty<string>())
                                : CreateFileInfo(FileType.DirectorySymbolicLink, path, fileEntry, null, new[] { fileEntry.LinkTarget });
                    }

                    if (fileEntry.IsMountPoint)
                    {
                        // Note: If we retrieved a junction by explicite request the target may not exist
                        return string.IsNullOrEmpty(fileEntry.LinkTarget)
                                ? CreateFileInfo(FileType.DirectoryJunction, path, fileEntry, null, System.Array.Empty<string>())
                                : CreateFileInfo(FileType.DirectoryJunction, path, fileEntry, null, new[] { fileEntry.LinkTarget });
                    }

                    return CreateFileInfo(FileType.Directory, path, fileEntry, null, System.Array.Empty<string>());
                }

                if (fileEntry.IsSymbolicLink)
                {
                    // Note: If we retrieved a symbolic link by explicite request the target may not exist
                    return string.IsNullOrEmpty(fileEntry.LinkTarget)
                            ? CreateFileInfo(FileType.FileSymbolicLink, path, fileEntry, null, System.Array.Empty<string>())
                            : CreateFileInfo(FileType.FileSymbolicLink, path, fileEntry, null, new[] { fileEntry.LinkTarget });
                }
                else
                {
                    // Hard links are looked up only when requested and the file system supports
                    // elevating to IFileAccessHardlink; otherwise the entry is a plain file.
                    if (readHardLinks && fileSystem.CanElevateTo<IFileAccessHardlink>())
                    {
                        string[] hardLinks = fileSystem.ElevateTo<IFileAccessHardlink>().GetHardlinks(path);
                        // An empty hard-link list yields a plain file rather than a hard link
                        // without targets.
                        if (hardLinks.Length == 0)
                        {
                            return CreateFileInfo(FileType.File, path, fileEntry, null, System.Array.Empty<string>());
                        }

                        return CreateFileInfo(FileType.FileHardlink, path, fileEntry, null, hardLinks);
                    }

                    return CreateFileInfo(FileType.File, path, fileEntry, null, System.Array.Empty<string>());
                }
            }
            catch (Exception e)
            {
                return FileInfoFactory.CreateErrorFileInfo(path, isDir, e);
            }
        }

        /// <summary>
        /// Creates file information by reading it from a <see cref="FileSystem"/>.
        /// </summary>
        /// <param name="fileType">The file type.</param>
        /// <param name="path">The full path and file name to add.</param>
        /// <param name="fileEntry">The file system entry from an instance of <see cref="IFileAccessBasicRead" /> to read the information from.</param>
        /// <param name="alternativeDataStreams">All stream names of alternate data streams other than the main data stream <see langword="as is" />.</param>
        /// <param name="targetPaths">The targets for symbolic or hard link.</param>
        /// <returns>Returns an instance of IFileInfo.</returns>
        private static IFileInfo CreateFileInfo(
                FileType fileType,
                string path,
                IFileSystemEntryInfo fileEntry,
                string[] alternativeDataStreams,
                string[] targetPaths)
        {
            ArgumentChecker.CheckNotNull(path, "path");
            ArgumentChecker.CheckNotNull(fileEntry, "fileEntry");

            // Alternate data streams are always passed as null by this class's callers.
            return FileInfoFactory.CreateFileInfo(
                    fileType,
                    path,
                    fileEntry.Attributes,
                    fileEntry.CreationTime,
                    fileEntry.ModificationTime,
                    fileEntry.AccessTime,
                    fileEntry.FileSystemSecurity,
                    fileEntry.FileSize,
                    alternativeDataStreams,
                    targetPaths);
        }
    }
}
