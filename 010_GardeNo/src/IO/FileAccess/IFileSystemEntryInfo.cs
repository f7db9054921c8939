/*
 * Describes one file system entry: its path forms, size, link target, kind flags, security objects
 * and any warnings gathered for it. The Has flags tell whether the security and each timestamp are
 * present, so check them before using those values. CopyTo gives the same information under
 * another path.
 */
using System;
using System.Collections.Generic;
using System.Security.AccessControl;

namespace GardeNo.IO.FileAccess
{
    /// <summary>Information about a file system entry.</summary>
    public interface IFileSystemEntryInfo : IFileAttributes
    {
        string FilePath { get; }
        string LongFullPath { get; }
        string FileName { get; }
        long FileSize { get; }
        string AlternateFileName { get; }
        string LinkTarget { get; }
        bool IsDirectory { get; }
        bool IsFile { get; }
        bool HasInheritedPermissions { get; }
        FileSystemSecurity FileSystemSecurity { get; }
        DirectorySecurity DirectorySecurity { get; }
        FileSecurity FileSecurity { get; }
        bool IsRegularDirectory { get; }
        bool IsReparsePoint { get; }
        bool IsMountPoint { get; }
        bool IsSymbolicLink { get; }
        IEnumerable<Exception> Warnings { get; }
        bool HasFileSystemSecurity { get; }
        bool HasCreationTime { get; }
        bool HasModificationTime { get; }
        bool HasAccessTime { get; }
        /// <summary>
        /// The warning parameters decide which warnings the copy carries.
        /// </summary>
        IFileSystemEntryInfo CopyTo(string path, bool includeWarnings = false, IEnumerable<Exception> additionalWarnings = null);
    }
}
