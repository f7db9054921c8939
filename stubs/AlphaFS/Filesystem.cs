// Stand-in for AlphaFS 2.1.3 (Alphaleonis.Win32.Filesystem: File, Directory, Path and the entry, link and stream
// types), which binds kernel32 and fails on Linux. Only the members the engine calls, with AlphaFS's signatures,
// doing the work over System.IO and Mono.Posix: entries, attributes and times from lstat and System.IO, symbolic
// links with symlink(2)/readlink(2), hard links with link(2) and the file-system scan in Volume.cs. Access control
// goes to System.IO, which throws PlatformNotSupportedException under Mono, as the callers expect from a volume
// without ACLs. Paths are plain paths here, so the PathFormat arguments change nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using Mono.Unix;
using Mono.Unix.Native;

namespace Alphaleonis.Win32.Filesystem
{
    public enum PathFormat { RelativePath = 0, FullPath = 1, LongFullPath = 2 }

    [Flags]
    public enum DirectoryEnumerationOptions { None = 0, Files = 1, Folders = 2, FilesAndFolders = Files | Folders }

    public enum ReparsePointTag : uint { None = 0, MountPoint = 0xA0000003, SymLink = 0xA000000C }

    public enum SymbolicLinkTarget { File = 0, Directory = 1 }

    public enum SymbolicLinkType { Absolute = 0, Relative = 1 }

    [Flags]
    public enum ExtendedFileAttributes
    {
        None = 0, Normal = 0x80, BackupSemantics = 0x02000000, NoBuffering = 0x20000000, Overlapped = 0x40000000
    }

    /// <summary>One directory entry as read by lstat; a symbolic link is a reparse point (SymLink tag).</summary>
    [Serializable]
    public sealed class FileSystemEntryInfo
    {
        internal FileSystemEntryInfo(string fullPath)
        {
            FullPath = System.IO.Path.GetFullPath(fullPath);
            Stat st = Native.LStat(FullPath);
            Attributes = System.IO.File.GetAttributes(FullPath);
            IsSymbolicLink = (st.st_mode & FilePermissions.S_IFMT) == FilePermissions.S_IFLNK;
            FileSize = IsDirectory || IsSymbolicLink ? 0 : st.st_size;
            LastWriteTimeUtc = Native.ToDateTime(st.st_mtime, st.st_mtime_nsec);
            LastAccessTimeUtc = Native.ToDateTime(st.st_atime, st.st_atime_nsec);
            // Linux keeps no birth time in stat; like Mono, the older of change and write time stands in.
            CreationTimeUtc = Native.ToDateTime(Math.Min(st.st_ctime, st.st_mtime), st.st_ctime < st.st_mtime ? st.st_ctime_nsec : st.st_mtime_nsec);
        }

        public string FullPath { get; }
        public string LongFullPath => FullPath;
        /// <summary>
        /// This stub always gives an empty name, whereas AlphaFS returns the entry's 8.3 short name
        /// where the volume keeps one.
        /// </summary>
        public string AlternateFileName => string.Empty;
        public FileAttributes Attributes { get; }
        public long FileSize { get; }
        public DateTime CreationTimeUtc { get; }
        public DateTime LastWriteTimeUtc { get; }
        public DateTime LastAccessTimeUtc { get; }
        public bool IsDirectory => (Attributes & FileAttributes.Directory) != 0;
        public bool IsReparsePoint => IsSymbolicLink;
        public bool IsSymbolicLink { get; }
        /// <summary>
        /// This stub always gives false, even on a mount boundary, unlike AlphaFS, which reports
        /// true for an entry with a mount-point reparse tag.
        /// </summary>
        public bool IsMountPoint => false;
        public ReparsePointTag ReparsePointTag => IsSymbolicLink ? ReparsePointTag.SymLink : ReparsePointTag.None;
    }

    public class LinkTargetInfo
    {
        internal LinkTargetInfo(string target)
        {
            PrintName = SubstituteName = target;
        }

        public string PrintName { get; }
        public string SubstituteName { get; }
    }

    public sealed class SymbolicLinkTargetInfo : LinkTargetInfo
    {
        internal SymbolicLinkTargetInfo(string target) : base(target)
        {
            LinkType = System.IO.Path.IsPathRooted(target) ? SymbolicLinkType.Absolute : SymbolicLinkType.Relative;
        }

        public SymbolicLinkType LinkType { get; }
    }

    /// <summary>A data stream of a file; Linux files have only the unnamed main stream.</summary>
    public sealed class AlternateDataStreamInfo
    {
        public string StreamName => string.Empty;
    }

    public static class Path
    {
        public static string GetFullPath(string path) => System.IO.Path.GetFullPath(path);
    }

    public static class File
    {
        public static bool Exists(string path) => System.IO.File.Exists(path);

        public static long GetSize(string path) => new System.IO.FileInfo(path).Length;

        public static void Delete(string path, bool ignoreReadOnly)
        {
            if (ignoreReadOnly && System.IO.File.Exists(path))
                System.IO.File.SetAttributes(path, System.IO.File.GetAttributes(path) & ~FileAttributes.ReadOnly);
            System.IO.File.Delete(path);
        }

        public static void Move(string sourceFileName, string destinationFileName) => System.IO.File.Move(sourceFileName, destinationFileName);

        public static FileStream Open(string path, FileMode mode, System.IO.FileAccess access, FileShare share, ExtendedFileAttributes extendedAttributes, PathFormat pathFormat)
        {
            // Only the Overlapped flag reaches the stream, as FileOptions.Asynchronous.
            // NoBuffering and BackupSemantics are dropped and pathFormat is ignored, while AlphaFS
            // hands all the extended attributes on to CreateFile.
            return new FileStream(path, mode, access, share, 4096, (extendedAttributes & ExtendedFileAttributes.Overlapped) != 0 ? FileOptions.Asynchronous : FileOptions.None);
        }

        public static FileSystemEntryInfo GetFileSystemEntryInfo(string path) => new FileSystemEntryInfo(path);

        public static FileSystemEntryInfo GetFileSystemEntryInfo(string path, PathFormat pathFormat) => new FileSystemEntryInfo(path);

        /// <summary>All names of the file, itself included (see Volume.cs for the scan).</summary>
        public static IEnumerable<string> EnumerateHardlinks(string path) => HardlinkIndex.GetNames(System.IO.Path.GetFullPath(path));

        public static void CreateHardlink(string fileName, string existingFileName)
        {
            UnixMarshal.ThrowExceptionForLastErrorIf(Syscall.link(existingFileName, fileName));
        }

        public static void CreateSymbolicLink(string symlinkFileName, string targetFileName, SymbolicLinkTarget targetType)
        {
            // This stub ignores targetType, because symlink(2) takes no kind. AlphaFS uses it to
            // choose between a file link and a directory link.
            UnixMarshal.ThrowExceptionForLastErrorIf(Syscall.symlink(targetFileName, symlinkFileName));
        }

        public static LinkTargetInfo GetLinkTargetInfo(string path, PathFormat pathFormat)
        {
            // This stub always gives a SymbolicLinkTargetInfo whose PrintName equals
            // SubstituteName, and it ignores pathFormat. AlphaFS gives a plain LinkTargetInfo for
            // a mount point and a SubstituteName in NT form with its \??\ prefix.
            return new SymbolicLinkTargetInfo(new UnixSymbolicLinkInfo(path).ContentsPath);
        }

        public static IEnumerable<AlternateDataStreamInfo> EnumerateAlternateDataStreams(string path)
        {
            // This stub never looks at the path and always yields one unnamed stream, while
            // AlphaFS lists the streams the file actually has, named ones included.
            yield return new AlternateDataStreamInfo();
        }

        public static FileSecurity GetAccessControl(string path, AccessControlSections includeSections) => System.IO.File.GetAccessControl(path, includeSections);

        public static FileSecurity GetAccessControl(string path, AccessControlSections includeSections, PathFormat pathFormat) => System.IO.File.GetAccessControl(path, includeSections);

        /// <summary>
        /// This stub ignores includeSections, whereas AlphaFS writes only the sections it names.
        /// </summary>
        public static void SetAccessControl(string path, FileSystemSecurity fileSecurity, AccessControlSections includeSections) => System.IO.File.SetAccessControl(path, (FileSecurity)fileSecurity);

        public static void SetAccessControl(string path, FileSystemSecurity fileSecurity, AccessControlSections includeSections, PathFormat pathFormat) => SetAccessControl(path, fileSecurity, includeSections);

        public static void SetAttributes(string path, FileAttributes fileAttributes, PathFormat pathFormat) => System.IO.File.SetAttributes(path, fileAttributes);

        public static DateTime GetCreationTimeUtc(string path) => System.IO.File.GetCreationTimeUtc(path);
        public static DateTime GetCreationTimeUtc(string path, PathFormat pathFormat) => System.IO.File.GetCreationTimeUtc(path);
        public static DateTime GetLastWriteTimeUtc(string path) => System.IO.File.GetLastWriteTimeUtc(path);
        public static DateTime GetLastWriteTimeUtc(string path, PathFormat pathFormat) => System.IO.File.GetLastWriteTimeUtc(path);
        public static DateTime GetLastAccessTimeUtc(string path) => System.IO.File.GetLastAccessTimeUtc(path);
        public static DateTime GetLastAccessTimeUtc(string path, PathFormat pathFormat) => System.IO.File.GetLastAccessTimeUtc(path);
        public static void SetCreationTimeUtc(string path, DateTime time) => System.IO.File.SetCreationTimeUtc(path, time);
        public static void SetCreationTimeUtc(string path, DateTime time, PathFormat pathFormat) => System.IO.File.SetCreationTimeUtc(path, time);
        public static void SetLastWriteTimeUtc(string path, DateTime time, PathFormat pathFormat) => System.IO.File.SetLastWriteTimeUtc(path, time);
        public static void SetLastAccessTimeUtc(string path, DateTime time, PathFormat pathFormat) => System.IO.File.SetLastAccessTimeUtc(path, time);

        public static void SetTimestampsUtc(string path, DateTime creationTimeUtc, DateTime lastAccessTimeUtc, DateTime lastWriteTimeUtc, PathFormat pathFormat)
        {
            System.IO.File.SetCreationTimeUtc(path, creationTimeUtc);
            System.IO.File.SetLastAccessTimeUtc(path, lastAccessTimeUtc);
            System.IO.File.SetLastWriteTimeUtc(path, lastWriteTimeUtc);
        }
    }

    public static class Directory
    {
        public static bool Exists(string path) => System.IO.Directory.Exists(path);

        public static DirectoryInfo CreateDirectory(string path) => System.IO.Directory.CreateDirectory(path);

        /// <summary>Removes the directory; with recursive its content too, where a symbolic link is removed, not followed.</summary>
        public static void Delete(string path, bool recursive, bool ignoreReadOnly)
        {
            if (recursive && (System.IO.File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0)
                foreach (var entry in EnumerateFileSystemEntryInfos<FileSystemEntryInfo>(path, "*", DirectoryEnumerationOptions.FilesAndFolders, PathFormat.FullPath))
                    if (entry.IsDirectory && !entry.IsSymbolicLink)
                        Delete(entry.FullPath, true, ignoreReadOnly);
                    else
                        File.Delete(entry.FullPath, ignoreReadOnly);
            System.IO.Directory.Delete(path, false);
        }

        /// <summary>The entries of one directory (not recursive) as FileSystemEntryInfo or as path strings.</summary>
        public static IEnumerable<T> EnumerateFileSystemEntryInfos<T>(string path, string searchPattern, DirectoryEnumerationOptions options, PathFormat pathFormat)
        {
            return System.IO.Directory.EnumerateFileSystemEntries(path, searchPattern)
                .Select(p => new FileSystemEntryInfo(p))
                .Where(e => (options & (e.IsDirectory ? DirectoryEnumerationOptions.Folders : DirectoryEnumerationOptions.Files)) != 0)
                .Select(e => (T)(typeof(T) == typeof(string) ? (object)e.FullPath : e));
        }

        public static DirectorySecurity GetAccessControl(string path, AccessControlSections includeSections) => System.IO.Directory.GetAccessControl(path, includeSections);

        public static DirectorySecurity GetAccessControl(string path, AccessControlSections includeSections, PathFormat pathFormat) => System.IO.Directory.GetAccessControl(path, includeSections);

        public static void SetAccessControl(string path, DirectorySecurity directorySecurity, AccessControlSections includeSections, PathFormat pathFormat) => System.IO.Directory.SetAccessControl(path, directorySecurity);

        public static DateTime GetCreationTimeUtc(string path, PathFormat pathFormat) => System.IO.Directory.GetCreationTimeUtc(path);
        public static DateTime GetLastWriteTimeUtc(string path, PathFormat pathFormat) => System.IO.Directory.GetLastWriteTimeUtc(path);
        public static DateTime GetLastAccessTimeUtc(string path, PathFormat pathFormat) => System.IO.Directory.GetLastAccessTimeUtc(path);
        public static void SetCreationTimeUtc(string path, DateTime time, PathFormat pathFormat) => System.IO.Directory.SetCreationTimeUtc(path, time);
        public static void SetLastWriteTimeUtc(string path, DateTime time, PathFormat pathFormat) => System.IO.Directory.SetLastWriteTimeUtc(path, time);
        public static void SetLastAccessTimeUtc(string path, DateTime time, PathFormat pathFormat) => System.IO.Directory.SetLastAccessTimeUtc(path, time);

        public static void SetTimestampsUtc(string path, DateTime creationTimeUtc, DateTime lastAccessTimeUtc, DateTime lastWriteTimeUtc, PathFormat pathFormat)
        {
            System.IO.Directory.SetCreationTimeUtc(path, creationTimeUtc);
            System.IO.Directory.SetLastAccessTimeUtc(path, lastAccessTimeUtc);
            System.IO.Directory.SetLastWriteTimeUtc(path, lastWriteTimeUtc);
        }
    }

    internal static class Native
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static Stat LStat(string path)
        {
            Stat st;
            if (Syscall.lstat(path, out st) != 0)
            {
                var error = Stdlib.GetLastError();
                if (error == Errno.ENOENT || error == Errno.ENOTDIR)
                    throw new FileNotFoundException("Could not find file '" + path + "'.", path);
                UnixMarshal.ThrowExceptionForError(error);
            }
            return st;
        }

        public static DateTime ToDateTime(long seconds, long nanoseconds) => Epoch.AddSeconds(seconds).AddTicks(nanoseconds / 100);
    }
}
