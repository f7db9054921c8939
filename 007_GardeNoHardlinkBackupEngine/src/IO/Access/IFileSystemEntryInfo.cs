/*
 * Describes one file system entry as returned by the listing and lookup methods of
 * IFileAccessInfoRead: its paths and names, size, link target, attributes, timestamps, directory,
 * file, reparse point, mount point and symbolic link flags, and its security in several forms. Has
 * flags sit beside the security and each timestamp so a caller can check them before reading those
 * values. Warnings gathers exceptions for the entry, and CopyTo returns an entry for another path
 * that can carry those warnings plus further ones.
 */
namespace GardeNo.HardlinkBackup.Engine.IO.Access
{
    using System.Collections.Generic;
    using System.IO;
    using System.Security.AccessControl;

    public interface IFileSystemEntryInfo
    {
        #region Properties

        string FilePath { get; }

        string LongFullPath { get; }

        string FileName { get; }

        long FileSize { get; }

        string AlternateFileName { get; }

        string LinkTarget { get; }

        FileAttributes Attributes { get; }

        System.DateTime CreationTime { get; }

        System.DateTime ModificationTime { get; }

        System.DateTime AccessTime { get; }

        bool IsDirectory { get; }

        bool IsFile { get; }

        bool HasInheritedPermissions { get; }

        FileSystemSecurity FileSystemSecurity { get; }

        DirectorySecurity DirectorySecurity { get; }

        FileSecurity FileSecurity { get; }        
        
        string SecurityDescription { get; }

        bool IsRegularDirectory { get; }

        bool IsReparsePoint { get; }

        bool IsMountPoint { get; }

        bool IsSymbolicLink { get; }

        uint ReparsePointTag { get; }

        IEnumerable<System.Exception> Warnings { get; }

        bool HasFileSystemSecurity { get; }

        bool HasCreationTime { get; }

        bool HasModificationTime { get; }

        bool HasAccessTime { get; }

        #endregion Properties

        IFileSystemEntryInfo CopyTo(string path, bool includeWarnings = false, IEnumerable<System.Exception> additionalWarnings = null);
    }
}
