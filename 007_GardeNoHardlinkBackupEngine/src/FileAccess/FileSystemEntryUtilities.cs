/*
 * Builds IFileSystemEntryInfo snapshots of files and directories from AlphaFS entry data, and
 * writes such snapshots back onto disk. On the read side, the path-based or entry-based public
 * methods optionally read access control first. They then hand off to a private builder that
 * copies attributes, size, link target and UTC times. On the write side, timestamps, attributes
 * and access control are restored in that order, and a copy of the entry is returned. Both sides
 * gather most failures as exceptions in a list rather than throwing them, so one bad property does
 * not stop the others from being read or written.
 */
using System;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Text;
using Alphaleonis.Win32.Filesystem;
using File = Alphaleonis.Win32.Filesystem.File;
using Directory = Alphaleonis.Win32.Filesystem.Directory;
using FileSystemEntryInfo = GardeNo.IO.FileAccess.FileSystemEntryInfo;
using GardeNo.IO.FileAccess;
using GardeNo.Utilities;
using GardeNo.HardlinkBackup.Engine.IO;

namespace GardeNo.HardlinkBackup.Engine.FileAccess
{
    internal static class FileSystemEntryUtilities
    {
        /// <summary>
        /// Reads the access, owner and group sections only when includeFileSystemSecurity is set.
        /// If that read fails, security stays null and the error is wrapped as an ArgumentException
        /// in the list. Then the path-based builder is called with a directory hint of false.
        /// </summary>
        public static IFileSystemEntryInfo CreateFileSystemEntryInfoForFile(String fullPath,
            Boolean includeFileAttributes, Boolean includeCreationTime, Boolean includeModificationTime,
            Boolean includeAccessTime, Boolean includeFileSystemSecurity)
        {
            FileSystemSecurity fileSecurity = null;
            var exceptions = new List<Exception>();

            if (includeFileSystemSecurity)
                try
                {
                    fileSecurity = File.GetAccessControl(fullPath,
                        AccessControlSections.Access | AccessControlSections.Owner | AccessControlSections.Group);
                }
                catch (Exception ex)
                {
                    fileSecurity = null;
                    // The message gets the short path form, and the original exception is kept as
                    // the inner one.
                    exceptions.Add(new ArgumentException(
                        String.Format(Errors.GETTING_FILE_SYSTEM_SECURITY_OF_FILE_FAILED, fullPath.GetShortPath()), ex));
                }

            return CreateFileSystemEntryInfo(fullPath, false, fileSecurity, exceptions, includeFileAttributes,
                includeCreationTime, includeModificationTime, includeAccessTime);
        }

        /// <summary>
        /// Mirrors the file variant but uses Directory.GetAccessControl and passes a directory hint
        /// of true. The hint only counts when the entry itself cannot be read and a minimal entry
        /// is returned.
        /// </summary>
        public static IFileSystemEntryInfo CreateFileSystemEntryInfoForDirectory(String fullPath,
            Boolean includeFileAttributes, Boolean includeCreationTime, Boolean includeModificationTime,
            Boolean includeAccessTime, Boolean includeFileSystemSecurity)
        {
            FileSystemSecurity fileSecurity = null;
            var exceptions = new List<Exception>();

            if (includeFileSystemSecurity)
                try
                {
                    fileSecurity = Directory.GetAccessControl(fullPath,
                        AccessControlSections.Access | AccessControlSections.Owner | AccessControlSections.Group);
                }
                catch (Exception ex)
                {
                    fileSecurity = null;
                    exceptions.Add(new ArgumentException(
                        String.Format(Errors.GETTING_FILE_SYSTEM_SECURITY_OF_DIRECTORY_FAILED, fullPath.GetShortPath()),
                        ex));
                }

            return CreateFileSystemEntryInfo(fullPath, true, fileSecurity, exceptions, includeFileAttributes,
                includeCreationTime, includeModificationTime, includeAccessTime);
        }

        /// <summary>
        /// Tries up to two ways of reading the entry. If both fail, it returns a minimal entry
        /// instead of throwing, so a caller always gets a result unless access is denied on the
        /// first attempt.
        /// </summary>
        private static IFileSystemEntryInfo CreateFileSystemEntryInfo(String fullPath, Boolean hintIsDirecotry,
            FileSystemSecurity fileSystemSecurity, List<Exception> exceptions, Boolean includeFileAttributes,
            Boolean includeCreationTime, Boolean includeModificationTime, Boolean includeAccessTime)
        {
            Alphaleonis.Win32.Filesystem.FileSystemEntryInfo e;
            try
            {
                // First attempt: the long path form read with PathFormat.LongFullPath.
                e = File.GetFileSystemEntryInfo(fullPath.GetLongPath(), PathFormat.LongFullPath);
                return CreateFileSystemEntryInfo(e, fileSystemSecurity, exceptions, includeFileAttributes,
                    includeCreationTime, includeModificationTime, includeAccessTime);
            }
            catch (UnauthorizedAccessException)
            {
                // Access denial on the first attempt reaches the caller unchanged and is neither
                // retried nor turned into a minimal entry.
                throw;
            }
            catch (Exception originalEx)
            {
                try
                {
                    // For the retry, a global-root path is mapped back to its origin path via
                    // ShadowCopyLocations and read in long format. Any other path is retried in
                    // short form with plain FullPath parsing.
                    if (fullPath.IsGlobalRootPath())
                        e = File.GetFileSystemEntryInfo(ShadowCopyLocations.GetOriginPathForShadowPath(fullPath),
                            PathFormat.LongFullPath);
                    else
                        e = File.GetFileSystemEntryInfo(fullPath.GetShortPath(), PathFormat.FullPath);
                    return CreateFileSystemEntryInfo(e, fileSystemSecurity, exceptions, includeFileAttributes,
                        includeCreationTime, includeModificationTime, includeAccessTime);
                }
                catch // As fallback return minimal information
                {
                    // The message names the short path, and its inner exception is the error of
                    // the first attempt, not of the retry.
                    exceptions.Add(new ArgumentException(String.Format(Errors.GETTING_FILE_SYSTEM_ENTRY_INFO_FAILED,
                        fullPath.GetShortPath()), originalEx));
                    // The minimal entry is built from the path, the caller's directory hint and a
                    // size of 0 only. Security and times are not part of it.
                    return new FileSystemEntryInfo(fullPath, hintIsDirecotry, 0L);
                }
            }
        }

        /// <summary>
        /// Serves entries already listed by AlphaFS. Security is read only when includeExtandedInfo
        /// is set, choosing the directory or file call by e.IsDirectory. Attributes and all three
        /// times are always requested from the builder, whatever the flag says.
        /// </summary>
        public static IFileSystemEntryInfo CreateFileSystemEntryInfo(Alphaleonis.Win32.Filesystem.FileSystemEntryInfo e,
            Boolean includeExtandedInfo)
        {
            FileSystemSecurity fileSecurity = null;
            var exceptions = new List<Exception>();

            if (includeExtandedInfo)
                try
                {
                    if (e.IsDirectory)
                        fileSecurity = Directory.GetAccessControl(e.LongFullPath,
                            AccessControlSections.Access | AccessControlSections.Owner | AccessControlSections.Group,
                            PathFormat.LongFullPath);
                    else
                        fileSecurity = Alphaleonis.Win32.Filesystem.File.GetAccessControl(e.LongFullPath,
                            AccessControlSections.Access | AccessControlSections.Owner | AccessControlSections.Group,
                            PathFormat.LongFullPath);
                }
                catch (Exception ex)
                {
                    fileSecurity = null;
                    // The message gets the short path and a word naming the entry kind, directory
                    // or file.
                    exceptions.Add(new ArgumentException(
                        String.Format(Errors.GETTING_FILE_SYSTEM_SECURITY_FAILED, e.FullPath.GetShortPath(),
                            e.IsDirectory ? Strings.DIRECTORY : Strings.FILE), ex));
                }

            return CreateFileSystemEntryInfo(e, fileSecurity, exceptions, true, true, true, true);
        }

        /// <summary>
        /// Turns an AlphaFS entry into the project's FileSystemEntryInfo. Each time that is not
        /// requested, or whose read throws, stays at NO_FILETIME. A failing read adds an
        /// ArgumentException naming the short path, and the remaining properties are still read.
        /// </summary>
        private static IFileSystemEntryInfo CreateFileSystemEntryInfo(Alphaleonis.Win32.Filesystem.FileSystemEntryInfo e,
            FileSystemSecurity fileSecurity, List<Exception> exceptions, Boolean includeFileAttributes,
            Boolean includeCreationTime, Boolean includeModificationTime, Boolean includeAccessTime)
        {
            ArgumentChecker.CheckNotNull(e, nameof(e));
          
            var creationTime = FileSystemEntryInfo.NO_FILETIME;
            var modificationTime = FileSystemEntryInfo.NO_FILETIME;
            var accessTime = FileSystemEntryInfo.NO_FILETIME;
            // The callers in this class always pass a list; a null one is replaced so that ToArray
            // below has something to work on.
            if (exceptions == null)
                exceptions = new List<Exception>();

            // The short form is used only in error messages; the result stores LongFullPath.
            var path = e.LongFullPath.GetShortPath();

            // When attributes are not requested, a placeholder of Directory or Normal still
            // records the entry kind. For example, a hidden read-only file is then stored with
            // Normal only.
            var fileAttributes = includeFileAttributes ? e.Attributes : (e.IsDirectory ? System.IO.FileAttributes.Directory : System.IO.FileAttributes.Normal);

            if (includeCreationTime)
            {
                try
                {
                    creationTime = e.CreationTimeUtc;
                }
                catch (Exception ex)
                {
                    creationTime = FileSystemEntryInfo.NO_FILETIME;
                    exceptions.Add(new ArgumentException(string.Format(Errors.GETTING_FILE_TIME_FAILED, path), ex));
                }
            }

            if (includeModificationTime)
            {
                try
                {
                    modificationTime = e.LastWriteTimeUtc;
                }
                catch (Exception ex)
                {
                    modificationTime = FileSystemEntryInfo.NO_FILETIME;
                    exceptions.Add(new ArgumentException(string.Format(Errors.GETTING_LAST_WRITE_TIME_FAILED, path), ex));
                }
            }

            if (includeAccessTime)
            {
                try
                {
                    accessTime = e.LastAccessTimeUtc;
                }
                catch (Exception ex)
                {
                    accessTime = FileSystemEntryInfo.NO_FILETIME;
                    exceptions.Add(new ArgumentException(string.Format(Errors.GETTING_LAST_ACCESS_TIME_FAILED, path), ex));
                }
            }

            // The link target comes from the same entry through CreateSymbolicTargetPath, and the
            // reparse, mount-point and symlink flags are copied as reported.
            return new FileSystemEntryInfo(e.LongFullPath, e.IsDirectory, e.AlternateFileName, fileAttributes,
                e.FileSize, CreateSymbolicTargetPath(e.LongFullPath, e), creationTime, modificationTime, accessTime, fileSecurity,
                e.IsReparsePoint, e.IsMountPoint, e.IsSymbolicLink, exceptions.ToArray());
        }

        /// <summary>
        /// Only reparse points tagged MountPoint or SymLink get a target. Ordinary entries, other
        /// reparse tags and any exception while reading the link give null. A relative symbolic
        /// link target is combined with the link's parent directory and normalized; for example, a
        /// link C:\a\lnk with target x yields C:\a\x.
        /// </summary>
        private static String CreateSymbolicTargetPath(String longFullPath, Alphaleonis.Win32.Filesystem.FileSystemEntryInfo e)
        {
            try
            {
                if (e.IsReparsePoint &&
                    ((e.ReparsePointTag == Alphaleonis.Win32.Filesystem.ReparsePointTag.MountPoint) ||
                     (e.ReparsePointTag == Alphaleonis.Win32.Filesystem.ReparsePointTag.SymLink)))
                {
                    var target = File.GetLinkTargetInfo(longFullPath, PathFormat.LongFullPath);
                    var targetpath = GetLinkTargetPath(target);
                    // No usable name in the link data means no target.
                    if (targetpath == null)
                        return null;

                    if (target is Alphaleonis.Win32.Filesystem.SymbolicLinkTargetInfo &&
                        ((Alphaleonis.Win32.Filesystem.SymbolicLinkTargetInfo)target).LinkType ==
                        Alphaleonis.Win32.Filesystem.SymbolicLinkType.Relative)
                        return
                            PathUtilities.NormalizePath(
                                PathUtilities.CombinePaths(
                                    PathUtilities.GetParentPath(longFullPath, false).GetShortPath(),
                                    targetpath));
                    else
                        return GetLinkTargetPath(target);
                }

                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Prefers SubstituteName and falls back to PrintName when that is null or empty, which is
        /// the reverse of the order in LinkTargetInfoUtilities. It returns null when both are
        /// empty, otherwise the cleaned short form.
        /// </summary>
        private static String GetLinkTargetPath(LinkTargetInfo target)
        {
            var path = target.SubstituteName;
            if (String.IsNullOrEmpty(path))
                path = target.PrintName;

            if (!String.IsNullOrEmpty(path))
                return PathUtilities.GetCleanPathName(path.GetShortPath());

            return null;
        }

        /// <summary>
        /// Writes the stored times, attributes and security of entry onto its LongFullPath. It
        /// returns what entry.CopyTo gives for that same path, with the collected errors passed in.
        /// Denied access while setting security is rethrown unless ignoreUnauthorizedAccess is set,
        /// and attribute failures always propagate.
        /// </summary>
        public static IFileSystemEntryInfo ApplyFileSystemEntryInfo(IFileSystemEntryInfo entry,
            Boolean restoreFileAttributes, Boolean restoreCreationTime, Boolean restoreModificationTime,
            Boolean restoreAccessTime, Boolean restoreFileSystemSecurity, Boolean ignoreUnauthorizedAccess,
            Boolean ignoreCreationTimeMismatch)
        {
            ArgumentChecker.CheckNotNull(entry, nameof(entry));

            var exceptions = new List<Exception>();
            var path = entry.LongFullPath;
            // The entry must also implement IFileAttributes, or this cast throws before anything
            // is written.
            var attributes = (IFileAttributes)entry;

            // A time the entry does not have is dropped from the request, so NO_FILETIME values
            // are never written.
            if (restoreCreationTime && !entry.HasCreationTime)
                restoreCreationTime = false;
            if (restoreModificationTime && !entry.HasModificationTime)
                restoreModificationTime = false;
            if (restoreAccessTime && !entry.HasAccessTime)
                restoreAccessTime = false;

            // Only when all three times remain are they set together; otherwise each is set and
            // checked alone. For example, with creation and modification requested but no stored
            // access time, restoreAccessTime turns false and the two are set separately.
            if (restoreCreationTime & restoreModificationTime & restoreAccessTime)
            {
                RestoreAllTimestamps(entry, attributes, path, ignoreCreationTimeMismatch, exceptions);
            }
            else
            {
                if (restoreCreationTime)
                    RestoreCreationTime(entry, attributes, path, ignoreCreationTimeMismatch, exceptions);
                if (restoreModificationTime)
                    RestoreModificationTime(entry, attributes, path, exceptions);
                if (restoreAccessTime)
                    RestoreAccessTime(entry, attributes, path, exceptions);
            }

            // Attributes are set after the times and outside any try block, so a failure here
            // propagates to the caller and skips the security step.
            if (restoreFileAttributes)
                File.SetAttributes(path, attributes.Attributes, PathFormat.LongFullPath);

            // Security is written only when asked for and the entry reports having it. Missing
            // security data despite that flag is raised as IllegalStateException and then
            // collected like any other failure.
            if (restoreFileSystemSecurity && entry.HasFileSystemSecurity)
            {
                if (entry.IsDirectory)
                {
                    try
                    {
                        if (entry.DirectorySecurity == null)
                            throw new IllegalStateException(String.Format(Errors.DIRECTORY_SECURITY_MISSING,
                                path.GetShortPath()));

                        // Access and group go in one call, then owner in a second one. A failure
                        // in the owner call therefore leaves the new access and group sections in
                        // place.
                        Directory.SetAccessControl(path, entry.DirectorySecurity,
                            AccessControlSections.Access | AccessControlSections.Group, PathFormat.LongFullPath);
                        Directory.SetAccessControl(path, entry.DirectorySecurity, AccessControlSections.Owner,
                            PathFormat.LongFullPath);
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        // Denied access is rethrown unless ignoreUnauthorizedAccess is set, in
                        // which case it is only collected.
                        if (!ignoreUnauthorizedAccess)
                            throw;
                        exceptions.Add(ex);
                    }
                    catch (Exception ex)
                    {
                        exceptions.Add(ex);
                    }
                }
                else
                {
                    try
                    {
                        if (entry.FileSecurity == null)
                            throw new IllegalStateException(String.Format(Errors.FILE_SECURITY_MISSING,
                                path.GetShortPath()));

                        // Same two-step write for files: access and group first, owner second.
                        File.SetAccessControl(path, entry.FileSecurity,
                            AccessControlSections.Access | AccessControlSections.Group, PathFormat.LongFullPath);
                        File.SetAccessControl(path, entry.FileSecurity, AccessControlSections.Owner,
                            PathFormat.LongFullPath);
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        if (!ignoreUnauthorizedAccess)
                            throw;
                        exceptions.Add(ex);
                    }
                    catch (Exception ex)
                    {
                        exceptions.Add(ex);
                    }
                }
            }

            // The returned copy, not the argument, carries the errors of this run.
            return entry.CopyTo(entry.LongFullPath, true, exceptions);
        }

        /// <summary>
        /// Sets all three times in one AlphaFS call and reads them back through TimestampsDiffer.
        /// If they still differ, it sets them again one by one through System.IO on the short path
        /// and checks again. If they differ after that, it adds one ArgumentException describing
        /// each mismatch. Any exception on the way is collected as SETTING_FILE_TIMES_FAILED
        /// instead.
        /// </summary>
        private static void RestoreAllTimestamps(IFileSystemEntryInfo entry, IFileAttributes attributes, String path,
            Boolean ignoreCreationTimeMismatch, List<Exception> exceptions)
        {
            try
            {
                if (entry.IsDirectory)
                    Directory.SetTimestampsUtc(path, attributes.CreationTime, attributes.AccessTime,
                        attributes.ModificationTime, PathFormat.LongFullPath);
                else
                    File.SetTimestampsUtc(path, attributes.CreationTime, attributes.AccessTime,
                        attributes.ModificationTime, PathFormat.LongFullPath);

                // Matching read-back ends the method without recording anything.
                if (!TimestampsDiffer(path, attributes, ignoreCreationTimeMismatch))
                    return;

                // Second attempt: System.IO setters on the short path, creation then write then
                // access.
                var shortPath = path.GetShortPath();
                if (entry.IsDirectory)
                {
                    System.IO.Directory.SetCreationTimeUtc(shortPath, attributes.CreationTime);
                    System.IO.Directory.SetLastWriteTimeUtc(shortPath, attributes.ModificationTime);
                    System.IO.Directory.SetLastAccessTimeUtc(shortPath, attributes.AccessTime);
                }
                else
                {
                    System.IO.File.SetCreationTimeUtc(shortPath, attributes.CreationTime);
                    System.IO.File.SetLastWriteTimeUtc(shortPath, attributes.ModificationTime);
                    System.IO.File.SetLastAccessTimeUtc(shortPath, attributes.AccessTime);
                }

                if (!TimestampsDiffer(path, attributes, ignoreCreationTimeMismatch))
                    return;

                // Builds the mismatch report. Each differing time adds its expected and actual
                // value, a separator goes only between parts, and the path is appended last.
                // Creation time is left out when ignoreCreationTimeMismatch is set.
                var message = new StringBuilder(Errors.SETTING_FILE_TIMES_MISMATCH);
                var appended = false;

                var actual = File.GetCreationTimeUtc(path);
                if (FileSystemEntryInfo.CompareFileTimes(actual, attributes.CreationTime) != 0 &&
                    !ignoreCreationTimeMismatch)
                {
                    message.Append(String.Format(Errors.CREATION_TIME_MISMATCH, attributes.CreationTime, actual));
                    appended = true;
                }

                actual = File.GetLastWriteTimeUtc(path);
                if (FileSystemEntryInfo.CompareFileTimes(actual, attributes.ModificationTime) != 0)
                {
                    if (appended)
                        message.Append(Errors.FILE_TIME_MISMATCH_SEPARATOR);
                    message.Append(String.Format(Errors.MODIFICATION_TIME_MISMATCH, attributes.ModificationTime,
                        actual));
                    appended = true;
                }

                actual = File.GetLastAccessTimeUtc(path);
                if (FileSystemEntryInfo.CompareFileTimes(actual, attributes.AccessTime) != 0)
                {
                    if (appended)
                        message.Append(Errors.FILE_TIME_MISMATCH_SEPARATOR);
                    message.Append(String.Format(Errors.ACCESS_TIME_MISMATCH, attributes.AccessTime, actual));
                }

                message.Append(String.Format(Errors.FILE_TIME_MISMATCH_PATH, path.GetShortPath()));
                // The report is collected, not thrown, even when all the setter calls succeeded.
                exceptions.Add(new ArgumentException(message.ToString()));
            }
            catch (Exception ex)
            {
                exceptions.Add(new ArgumentException(String.Format(Errors.SETTING_FILE_TIMES_FAILED,
                    path.GetShortPath()), ex));
            }
        }

        /// <summary>
        /// Returns true when the access or modification time on disk differs from the stored one.
        /// It also returns true when the creation time on disk matches neither the stored creation
        /// time nor the stored modification time and creation mismatches are not ignored. For
        /// example, with stored creation 10:00 and modification 11:00, a disk creation time of
        /// 11:00 does not count as differing.
        /// </summary>
        private static Boolean TimestampsDiffer(String path, IFileAttributes attributes,
            Boolean ignoreCreationTimeMismatch)
        {
            var creationTime = File.GetCreationTimeUtc(path);
            var modificationTime = File.GetLastWriteTimeUtc(path);
            var accessTime = File.GetLastAccessTimeUtc(path);

            return (FileSystemEntryInfo.CompareFileTimes(creationTime, attributes.CreationTime) != 0 &&
                    FileSystemEntryInfo.CompareFileTimes(creationTime, attributes.ModificationTime) != 0 &&
                    !ignoreCreationTimeMismatch) ||
                   FileSystemEntryInfo.CompareFileTimes(accessTime, attributes.AccessTime) != 0 ||
                   FileSystemEntryInfo.CompareFileTimes(modificationTime, attributes.ModificationTime) != 0;
        }

        /// <summary>
        /// Sets the creation time, reads it back and compares. An ArgumentOutOfRangeException is
        /// reported as an invalid creation time together with the value; any other exception is
        /// reported as a failed set.
        /// </summary>
        private static void RestoreCreationTime(IFileSystemEntryInfo entry, IFileAttributes attributes, String path,
            Boolean ignoreCreationTimeMismatch, List<Exception> exceptions)
        {
            try
            {
                Boolean restored;
                if (entry.IsDirectory)
                {
                    Directory.SetCreationTimeUtc(path, attributes.CreationTime, PathFormat.LongFullPath);
                    // Directories compare with CompareFileTimes, the same check used for files.
                    restored = FileSystemEntryInfo.CompareFileTimes(
                                   Directory.GetCreationTimeUtc(path, PathFormat.LongFullPath),
                                   attributes.CreationTime) == 0;
                }
                else
                {
                    File.SetCreationTimeUtc(path, attributes.CreationTime, PathFormat.LongFullPath);
                    restored = FileSystemEntryInfo.CompareFileTimes(
                                   File.GetCreationTimeUtc(path, PathFormat.LongFullPath), attributes.CreationTime) == 0;
                }

                // Unlike the modification and access variants, a mismatch here is reported only
                // when creation mismatches are not ignored.
                if (!restored && !ignoreCreationTimeMismatch)
                    exceptions.Add(new ArgumentException(String.Format(Errors.SETTING_CREATION_TIME_FAILED,
                        path.GetShortPath())));
            }
            catch (ArgumentOutOfRangeException ex)
            {
                exceptions.Add(new ArgumentException(String.Format(Errors.INVALID_CREATION_TIME,
                    path.GetShortPath(), attributes.CreationTime), ex));
            }
            catch (Exception ex)
            {
                exceptions.Add(new ArgumentException(String.Format(Errors.SETTING_CREATION_TIME_FAILED,
                    path.GetShortPath()), ex));
            }
        }

        /// <summary>
        /// Same set, read-back and compare steps as for the creation time, applied to the last
        /// write time. A mismatch is always collected.
        /// </summary>
        private static void RestoreModificationTime(IFileSystemEntryInfo entry, IFileAttributes attributes,
            String path, List<Exception> exceptions)
        {
            try
            {
                Boolean restored;
                if (entry.IsDirectory)
                {
                    Directory.SetLastWriteTimeUtc(path, attributes.ModificationTime, PathFormat.LongFullPath);
                    restored = FileSystemEntryInfo.CompareFileTimes(
                                   Directory.GetLastWriteTimeUtc(path, PathFormat.LongFullPath),
                                   attributes.ModificationTime) == 0;
                }
                else
                {
                    File.SetLastWriteTimeUtc(path, attributes.ModificationTime, PathFormat.LongFullPath);
                    restored = FileSystemEntryInfo.CompareFileTimes(
                                   File.GetLastWriteTimeUtc(path, PathFormat.LongFullPath),
                                   attributes.ModificationTime) == 0;
                }

                // There is no ignore flag here; any difference after setting becomes an error
                // entry.
                if (!restored)
                    exceptions.Add(new ArgumentException(String.Format(Errors.SETTING_MODIFICATION_TIME_FAILED,
                        path.GetShortPath())));
            }
            catch (ArgumentOutOfRangeException ex)
            {
                exceptions.Add(new ArgumentException(String.Format(Errors.INVALID_MODIFICATION_TIME,
                    path.GetShortPath(), attributes.ModificationTime), ex));
            }
            catch (Exception ex)
            {
                exceptions.Add(new ArgumentException(String.Format(Errors.SETTING_MODIFICATION_TIME_FAILED,
                    path.GetShortPath()), ex));
            }
        }

        /// <summary>
        /// Same set, read-back and compare steps for the last access time, with a mismatch always
        /// collected and out-of-range values reported with the value.
        /// </summary>
        private static void RestoreAccessTime(IFileSystemEntryInfo entry, IFileAttributes attributes, String path,
            List<Exception> exceptions)
        {
            try
            {
                Boolean restored;
                if (entry.IsDirectory)
                {
                    Directory.SetLastAccessTimeUtc(path, attributes.AccessTime, PathFormat.LongFullPath);
                    restored = FileSystemEntryInfo.CompareFileTimes(
                                   Directory.GetLastAccessTimeUtc(path, PathFormat.LongFullPath),
                                   attributes.AccessTime) == 0;
                }
                else
                {
                    File.SetLastAccessTimeUtc(path, attributes.AccessTime, PathFormat.LongFullPath);
                    restored = FileSystemEntryInfo.CompareFileTimes(
                                   File.GetLastAccessTimeUtc(path, PathFormat.LongFullPath),
                                   attributes.AccessTime) == 0;
                }

                if (!restored)
                    exceptions.Add(new ArgumentException(String.Format(Errors.SETTING_ACCESS_TIME_FAILED,
                        path.GetShortPath())));
            }
            catch (ArgumentOutOfRangeException ex)
            {
                exceptions.Add(new ArgumentException(String.Format(Errors.INVALID_ACCESS_TIME,
                    path.GetShortPath(), attributes.AccessTime), ex));
            }
            catch (Exception ex)
            {
                exceptions.Add(new ArgumentException(String.Format(Errors.SETTING_ACCESS_TIME_FAILED,
                    path.GetShortPath()), ex));
            }
        }
    }
}
