/*
 * Holds a snapshot of one file system entry — path, alternate name, attributes, size, UTC
 * timestamps and link details — in readonly fields set once by a constructor. Values come either
 * argument by argument or from another IFilesystemEntryInfo. The local-time properties convert the
 * stored UTC values on every call, and FileName and IsRegularDirectory are computed from other
 * fields rather than stored.
 */
using System;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.Engine.IO
{
    /// <summary>
    /// Immutable container for a directory or file.
    /// </summary>
    [Serializable]
    public class FilesystemEntryInfo : IFilesystemEntryInfo
    {
        /// <summary>
        /// Stored as given; FileName derives the last path segment from it on every call.
        /// </summary>
        private readonly string filePath;
        private readonly System.IO.FileAttributes fileAttributes;
        private readonly long fileSize;
        private readonly string alternateFileName;
        private readonly DateTime createdUtc;
        private readonly DateTime lastAccessedUtc;
        private readonly DateTime lastModifiedUtc;
        /// <summary>
        /// The kind flags are stored independently as given; nothing here derives them from the
        /// attributes or checks them against each other.
        /// </summary>
        private readonly bool isDirectory;
        private readonly bool isFile;
        private readonly bool isReparsePoint;
        private readonly bool isMountPoint;
        private readonly bool isSymbolicLink;
        /// <summary>
        /// Stored as given and may be null.
        /// </summary>
        private readonly string linkTarget;


        /// <summary>
        /// Initializes a new instance of the <see cref="FilesystemEntryInfo"/> class.
        /// </summary>
        /// <param name="filePath">Long filename</param>
        /// <param name="alternateFileName"></param>
        /// <param name="attributes"></param>
        /// <param name="fileSize"></param>
        /// <param name="isDirectory"></param>
        /// <param name="isFile"></param>
        /// <param name="isReparsePoint"></param>
        /// <param name="isMountPoint"></param>
        /// <param name="isSymbolicLink"></param>
        /// <param name="linkTarget"></param>
        /// <param name="createdUtc"></param>
        /// <param name="lastModifiedUtc"></param>
        /// <param name="lastAccessedUtc"></param>
        public FilesystemEntryInfo(string filePath, string alternateFileName, System.IO.FileAttributes attributes, long fileSize, bool isDirectory, bool isFile, bool isReparsePoint, bool isMountPoint, bool isSymbolicLink, string linkTarget, DateTime createdUtc, DateTime lastModifiedUtc, DateTime lastAccessedUtc)
        {
            // Only filePath is checked; every other argument, including a null alternate name or
            // link target, is accepted.
            ArgumentChecker.CheckNotNull(filePath, "filePath");

            this.filePath = filePath;
            this.alternateFileName = alternateFileName;
            this.fileAttributes = attributes;
            this.fileSize = fileSize;
            this.isDirectory = isDirectory;
            this.isFile = isFile;
            this.isReparsePoint = isReparsePoint;
            this.isMountPoint = isMountPoint;
            this.isSymbolicLink = isSymbolicLink;
            this.linkTarget = linkTarget;
            this.createdUtc = createdUtc;
            this.lastModifiedUtc = lastModifiedUtc;
            this.lastAccessedUtc = lastAccessedUtc;
        }


        /// <summary>
        /// Copy contructor
        /// </summary>
        /// <param name="entryInfo">Existing object</param>
        /// <exception cref="ArgumentNullException"><paramref name="entryInfo"/> is <c>null</c>.</exception>
        public FilesystemEntryInfo(IFilesystemEntryInfo entryInfo)
        {
            ArgumentChecker.CheckNotNull(entryInfo, "entryInfo");

            // The source's UTC timestamps are copied, so conversion to local time stays in the
            // getters.
            this.fileAttributes = entryInfo.Attributes;
            this.filePath = entryInfo.FilePath;
            this.fileSize = entryInfo.FileSize;
            this.alternateFileName = entryInfo.AlternateFileName;
            this.createdUtc = entryInfo.CreatedUtc;
            this.lastAccessedUtc = entryInfo.LastAccessedUtc;
            this.lastModifiedUtc = entryInfo.LastModifiedUtc;
            this.isDirectory = entryInfo.IsDirectory;
            this.isFile = entryInfo.IsFile;
            this.isReparsePoint = entryInfo.IsReparsePoint;
            this.isMountPoint = entryInfo.IsMountPoint;
            this.isSymbolicLink = entryInfo.IsSymbolicLink;
            this.linkTarget = entryInfo.LinkTarget;
        }


        #region IFileSystemEntryInfo Members

        /// <summary>
        /// File attributes for the file
        /// </summary>
        public System.IO.FileAttributes Attributes
        {
            get { return fileAttributes; }
        }


        /// <summary>
        /// File name with path.
        /// </summary>
        public string FilePath
        {
            get { return filePath; }
        }


        /// <summary>
        /// File name without path.
        /// </summary>
        public string FileName
        {
            get
            {
                return PathUtilities.GetLastPathSegment(filePath);
            }
        }


        /// <summary>
        /// File size.
        /// </summary>
        public long FileSize
        {
            get { return fileSize; }
        }


        /// <summary>
        /// Alternate shortended file name for short path support.
        /// </summary>
        public string AlternateFileName
        {
            get { return alternateFileName; }
        }


        /// <summary>
        /// Timestamp when this file was created.
        /// </summary>
        public DateTime Created
        {
            // Converted on each read with the machine's current time zone, leaving the stored
            // field unchanged; a value of kind Unspecified is treated as UTC by ToLocalTime.
            get { return createdUtc.ToLocalTime(); }
        }


        /// <summary>
        /// Timestamp when this file was created.
        /// </summary>
        public DateTime CreatedUtc
        {
            get { return createdUtc; }
        }


        /// <summary>
        /// Last time this file was accessed.
        /// </summary>
        public DateTime LastAccessed
        {
            // Same per-read conversion as Created, so results can shift if the machine's time zone
            // changes.
            get { return lastAccessedUtc.ToLocalTime(); }
        }


        /// <summary>
        /// Timestamp of last modification of this file.
        /// </summary>
        public DateTime LastModified
        {
            get { return lastModifiedUtc.ToLocalTime(); }
        }


        /// <summary>
        /// Last time this file was accessed.
        /// </summary>
        public DateTime LastAccessedUtc
        {
            get { return lastAccessedUtc; }
        }


        /// <summary>
        /// Timestamp of last modification of this file.
        /// </summary>
        public DateTime LastModifiedUtc
        {
            get { return lastModifiedUtc; }
        }


        /// <summary>
        /// <c>True</c> if this is a directory.
        /// </summary>
        public bool IsDirectory
        {
            get { return isDirectory; }
        }


        /// <summary>
        /// <c>True</c> if this is a file.
        /// </summary>
        public bool IsFile
        {
            get { return isFile; }
        }


        /// <summary>
        /// True if this is a directory and <b>not</b> <see cref="IsReparsePoint"/>, <see cref="IsMountPoint"/>, nor <see cref="IsSymbolicLink"/>
        /// </summary>
        public bool IsRegularDirectory
        {
            get
            {
                // Example: a mount-point directory gives false, a directory with all three link
                // flags false gives true, and a non-directory always gives false.
                return IsDirectory && (!isMountPoint && !isReparsePoint && !isSymbolicLink);
            }
        }


        /// <summary>
        /// <c>True</c> if this is reparse point.
        /// </summary>
        public bool IsReparsePoint
        {
            get { return isReparsePoint; }
        }


        /// <summary>
        /// <c>True</c> if this is a mount point.
        /// </summary>
        public bool IsMountPoint
        {
            get { return isMountPoint; }
        }


        /// <summary>
        /// <c>True</c> if this is a symbolic link.
        /// </summary>
        public bool IsSymbolicLink
        {
            get { return isSymbolicLink; }
        }


        /// <summary>
        /// Fully qualified path that is the target of the link
        /// </summary>
        public string LinkTarget
        {
            get { return linkTarget; }
        }

        #endregion
    }
}
