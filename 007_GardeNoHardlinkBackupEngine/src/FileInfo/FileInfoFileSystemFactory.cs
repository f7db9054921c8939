/*
 * Reads an entry from the file system and turns it into a file record, deciding whether it is a
 * plain file or directory, a symbolic link, a junction, another kind of reparse point or a
 * hard-linked file. Any exception during reading or sorting becomes an ErrorFileInfo instead of
 * being thrown. The path overload fetches the entry info and hands it to the entry overload. That
 * overload picks the type and targets and passes them to a private builder that fills in length
 * and attributes.
 */
using System;
using System.IO;
using System.Security;
using System.Security.AccessControl;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.HardlinkBackup.Engine.IO.Access;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;

namespace GardeNo.HardlinkBackup.Engine.FileInfo
{
    public static class FileInfoFileSystemFactory
    {
        /// <summary>
        /// Reparse point tags listed here are not treated as links: an entry with such a tag falls
        /// through to the plain directory or file branches.
        /// </summary>
        public static readonly uint[] IGNORED_REPARSE_POINT_TAGS = new uint[]
                                                                        {
                                                                            0xC0000014u,
                                                                            0x80000009u,
                                                                            0x80000013u,
                                                                            0x8000000Au,
                                                                            0x80000012u,
                                                                            0x8000000Bu,
                                                                            0xC0000004u,
                                                                            0x80000006u,
                                                                            0x80000014u,
                                                                            0xA0000003u,
                                                                            0x80000007u,
                                                                            0xA000000Cu,
                                                                            0x80000008u,
                                                                        };

        /// <summary>
        /// A null fileSystem falls back to FileSystem.Instance, which must also implement
        /// IFileAccessBasicRead; a failed cast is caught like any read failure. Hard links are
        /// never looked up on this path.
        /// </summary>
        public static IFileInfo CreateFileInfo(string path, bool isDirectory, IFileAccessInfoRead fileSystem)
        {
            ArgumentChecker.CheckNotNull(path, "path");
            try
            {
                if (fileSystem == null)
                    fileSystem = FileSystem.Instance;
                return CreateFileInfo(fileSystem.GetFileSystemEntryInfo(path), (IFileAccessBasicRead)fileSystem, false);
            }
            catch (Exception ex)
            {
                // For a directory a second lookup with the suffixed path is tried. If it also
                // fails, the first exception is kept, and the error record carries the suffixed
                // path.
                if (isDirectory)
                {
                    // try again with suffix
                    path = PathUtilities.GetSuffixedPathName(path);
                    try
                    {
                        return CreateFileInfo(fileSystem.GetFileSystemEntryInfo(path), (IFileAccessBasicRead)fileSystem, false);
                    }
                    catch
                    {
                        //swallow; the original exception is reported
                    }
                }
                // The error record's type follows the caller's isDirectory flag, since no entry
                // info is available.
                return new ErrorFileInfo(isDirectory ? FileType.Directory : FileType.File, path, ex);
            }
        }

        /// <summary>
        /// Checks run in a fixed order: a symbolic link or mount point is recognised before the
        /// general reparse test, so only other reparse points get the marker prefix. Example: an
        /// unlisted reparse file with link target T is stored with target REPARSE_POINT_LINK_MARKER
        /// + T. An empty link target yields a link record with no targets.
        /// </summary>
        public static IFileInfo CreateFileInfo(IFileSystemEntryInfo fileEntry, IFileAccessBasicRead fileSystem, bool readHardLinks)
        {
            ArgumentChecker.CheckNotNull(fileEntry, "fileEntry");
            string path = null; // ensure a file path of fileEntry is included for error fileinfos
            // Stays false if reading IsDirectory throws, so such a failure is recorded as a file.
            bool isDirectory = false;
            try
            {
                path = fileEntry.FilePath;
                isDirectory = fileEntry.IsDirectory;
                if (isDirectory)
                {
                    if (fileEntry.IsSymbolicLink)
                    {
                        if (string.IsNullOrEmpty(fileEntry.LinkTarget))
                        {
                            return CreateFileInfo(FileType.DirectorySymbolicLink, path, fileEntry);
                        }
                        else
                        {
                            return CreateFileInfo(FileType.DirectorySymbolicLink, path, fileEntry, null, fileEntry.LinkTarget);
                        }
                    }
                    else if (fileEntry.IsMountPoint)
                    {
                        if (string.IsNullOrEmpty(fileEntry.LinkTarget))
                        {
                            return CreateFileInfo(FileType.DirectoryJunction, path, fileEntry);
                        }
                        else
                        {
                            return CreateFileInfo(FileType.DirectoryJunction, path, fileEntry, null, fileEntry.LinkTarget);
                        }
                    }
                    else if (fileEntry.IsReparsePoint && IGNORED_REPARSE_POINT_TAGS.FindIndexOf(fileEntry.ReparsePointTag) < 0)
                    {
                        if (String.IsNullOrEmpty(fileEntry.LinkTarget))
                        {
                            return CreateFileInfo(FileType.DirectorySymbolicLink, path, fileEntry);
                        }
                        else
                        {
                            return CreateFileInfo(FileType.DirectorySymbolicLink, path, fileEntry, null, AbstractFileInfo.REPARSE_POINT_LINK_MARKER + fileEntry.LinkTarget);
                        }
                    }
                    else
                    {
                        return CreateFileInfo(FileType.Directory, path, fileEntry);
                    }
                }
                else
                {
                    if (fileEntry.IsSymbolicLink)
                    {
                        if (string.IsNullOrEmpty(fileEntry.LinkTarget))
                        {
                            return CreateFileInfo(FileType.FileSymbolicLink, path, fileEntry);
                        }
                        else
                        {
                            return CreateFileInfo(FileType.FileSymbolicLink, path, fileEntry, null, fileEntry.LinkTarget);
                        }
                    }
                    else if (fileEntry.IsReparsePoint && IGNORED_REPARSE_POINT_TAGS.FindIndexOf(fileEntry.ReparsePointTag) < 0)
                    {
                        if (String.IsNullOrEmpty(fileEntry.LinkTarget))
                        {
                            return CreateFileInfo(FileType.FileSymbolicLink, path, fileEntry);
                        }
                        else
                        {
                            return CreateFileInfo(FileType.FileSymbolicLink, path, fileEntry, null, AbstractFileInfo.REPARSE_POINT_LINK_MARKER + fileEntry.LinkTarget);
                        }
                    }
                    else if (readHardLinks && fileSystem.CanElevateTo<IFileAccessHardlink>())
                    {
                        string[] linkTargetPaths = fileSystem.ElevateTo<IFileAccessHardlink>().GetHardlinks(path);
                        if (linkTargetPaths.Length > 0)
                        {
                            return CreateFileInfo(FileType.FileHardlink, path, fileEntry, null, linkTargetPaths);
                        }
                        else
                        {
                            return CreateFileInfo(FileType.File, path, fileEntry);
                        }
                    }
                    else
                    {
                        return CreateFileInfo(FileType.File, path, fileEntry);
                    }
                }
            }
            catch (Exception ex)
            {
                // Uses the path and directory flag read before the failure.
                return new ErrorFileInfo(isDirectory ? FileType.Directory : FileType.File, path, ex);
            }
        }

        /// <summary>
        /// Directories, junctions and directory links get length 0; every other type, ShreddedFile
        /// included, uses the entry's FileSize. The security object is cast to ObjectSecurity and
        /// read as SDDL text with access, owner and group. A failing cast throws to the caller,
        /// which turns it into an error record. Every call in this class passes null for streams,
        /// so only link targets are recorded.
        /// </summary>
        private static FileInfo CreateFileInfo(FileType fileType, string path, IFileSystemEntryInfo fileEntry, string[] alternativeDataStreams = null, params string[] targetPaths)
        {
            ArgumentChecker.CheckNotNull(path, "path");
            ArgumentChecker.CheckNotNull(fileEntry, "fileEntry");

            long length;
            switch (fileType)
            {
                case FileType.Directory:
                case FileType.DirectoryJunction:
                case FileType.DirectorySymbolicLink:
                    length = 0;
                    break;
                case FileType.ShreddedFile:
                default:
                    length = fileEntry.FileSize;
                    break;
            }

            return new FileInfo(fileType, path, fileEntry.Attributes, fileEntry.CreationTime, fileEntry.ModificationTime, fileEntry.AccessTime, (ObjectSecurity)fileEntry.FileSystemSecurity, length, alternativeDataStreams, targetPaths);
        }
    }
}
