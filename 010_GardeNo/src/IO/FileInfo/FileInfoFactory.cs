namespace GardeNo.IO.FileInfo
{
    using GardeNo.IO.FileAccess;
    using GardeNo.Utilities;

    using System;
    using System.IO;
    using System.Security.AccessControl;

    /// <summary>
    /// Creates instances of <see cref="IFileInfo"/>.
    /// </summary>
    public static class FileInfoFactory
    {
        /// <summary>
        /// Creates an instance of <see cref="IFileInfo"/> with partialy empty content.
        /// </summary>
        /// <param name="fileType">The file type.</param>
        /// <param name="path">The full path and file name to add.</param>
        /// <param name="modificationTime">The modification time.</param>
        /// <param name="fileLength">Size in bytes of the file.</param>
        /// <param name="alternativeDataStreams">All stream names of alternate data streams other than the main data stream 'as is'.</param>
        /// <param name="targetPaths">The targets for symbolic or hard link.</param>
        /// <returns>Returns an instance of IFileInfo.</returns>
        public static IFileInfo CreateFileInfo(
                FileType fileType,
                string path,
                DateTime modificationTime,
                long fileLength = -1,
                string[] alternativeDataStreams = null,
                params string[] targetPaths)
        {
            // FileInfo's range check expects a length of 0 or more, so a negative (unknown)
            // fileLength such as the default of -1 is passed on as 0.
            return CreateFileInfo(
                    fileType,
                    path,
                    default(System.IO.FileAttributes),
                    DateTime.MinValue,
                    modificationTime,
                    DateTime.MinValue,
                    (FileSystemSecurity)null,
                    Math.Max(0L, fileLength),
                    alternativeDataStreams,
                    targetPaths);
        }

        /// <summary>
        /// Creates an instance of <see cref="IFileInfo"/>.
        /// </summary>
        /// <param name="fileType">The file type.</param>
        /// <param name="path">The full path and file name to add.</param>
        /// <param name="attributes">The OS file attributes.</param>
        /// <param name="creationTime">The creation time.</param>
        /// <param name="modificationTime">The modification time.</param>
        /// <param name="accessTime">The access time.</param>
        /// <param name="objectSecurity">The security object, when not <see langword="null" /> this is preferred to reading securityDescription.</param>
        /// <param name="fileLength">Size in bytes of the file.</param>
        /// <param name="alternativeDataStreams">All stream names of alternate data streams other than the main data stream 'as is'.</param>
        /// <param name="targetPaths">The targets for symbolic or hard link.</param>
        /// <returns>Returns an instance of IFileInfo.</returns>
        public static IFileInfo CreateFileInfo(
                FileType fileType,
                string path,
                System.IO.FileAttributes attributes,
                DateTime creationTime,
                DateTime modificationTime,
                DateTime accessTime,
                FileSystemSecurity objectSecurity,
                long fileLength,
                string[] alternativeDataStreams,
                params string[] targetPaths)
        {
            // FileInfo checks that fileLength is 0 or more and forces the length of directory
            // types to 0.
            return new FileInfo(
                    fileType,
                    path,
                    attributes,
                    creationTime,
                    modificationTime,
                    accessTime,
                    objectSecurity,
                    fileLength,
                    alternativeDataStreams,
                    targetPaths);
        }

        /// <summary>
        /// Creates an instance of <see cref="IFileInfo"/>.
        /// </summary>
        /// <param name="fileType">The file type.</param>
        /// <param name="path">The full path and file name to add.</param>
        /// <param name="attributes">The OS file attributes.</param>
        /// <param name="creationTime">The creation time.</param>
        /// <param name="modificationTime">The modification time.</param>
        /// <param name="accessTime">The access time.</param>
        /// <param name="securityDescription">The security object, when not <see langword="null" /> this is preferred to reading securityDescription.</param>
        /// <param name="fileLength">Size in bytes of the file.</param>
        /// <param name="alternativeDataStreams">All stream names of alternate data streams other than the main data stream 'as is'.</param>
        /// <param name="targetPaths">The targets for symbolic or hard link.</param>
        /// <returns>Returns an instance of IFileInfo.</returns>
        public static IFileInfo CreateFileInfo(
                FileType fileType,
                string path,
                System.IO.FileAttributes attributes,
                DateTime creationTime,
                DateTime modificationTime,
                DateTime accessTime,
                string securityDescription,
                long fileLength,
                string[] alternativeDataStreams = null,
                params string[] targetPaths)
        {
            // Unlike the security-object overload, directories keep the given length here.
            return new FileInfo(fileType, path, attributes, creationTime, modificationTime, accessTime, securityDescription, fileLength, alternativeDataStreams, targetPaths);
        }

        /// <summary>
        /// Creates an instance of <see cref="IFileInfo"/>.
        /// </summary>
        /// <param name="fileType">The file type.</param>
        /// <param name="path">The full path and file name to add.</param>
        /// <param name="fileAttributes">The basic file attributes.</param>
        /// <param name="fileLength">Size in bytes of the file.</param>
        /// <param name="alternativeDataStreams">The alternative data streams.</param>
        /// <param name="targetPaths">The targets for symbolic or hard link.</param>
        /// <returns>Returns an instance of IFileInfo.</returns>
        public static IFileInfo CreateFileInfo(
                FileType fileType,
                string path,
                IFileAttributes fileAttributes,
                long fileLength,
                string[] alternativeDataStreams = null,
                params string[] targetPaths)
        {
            // A negative length becomes -1 here, and a null attributes argument leaves the
            // attributes cleared.
            return new FileInfo(fileType, path, fileAttributes, fileLength, alternativeDataStreams, targetPaths);
        }

        /// <summary>
        /// Creates an <see cref="IFileInfo"/> instance that encapsules an error.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="isDirectory">Is the file searcher entering a directory?</param>
        /// <param name="e">The <see cref="Exception" /> instance.</param>
        /// <returns>Returns an instance of IFileInfo.</returns>
        public static IFileInfo CreateErrorFileInfo(string path, bool isDirectory, Exception e)
        {
            // The error record gets only the basic directory or file type; link types are never
            // reported for errors.
            return new ErrorFileInfo(isDirectory ? FileType.Directory : FileType.File, path, e);
        }
    }
}
