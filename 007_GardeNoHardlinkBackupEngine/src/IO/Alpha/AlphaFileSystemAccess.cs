/*
 * The engine's file system access over the AlphaFS API (Alphaleonis.Win32.Filesystem), which every program
 * installs through Factory. Entries are turned into engine records by FileSystemEntryUtilities. The methods carry
 * [RequirePrivilege]; Factory hands the access out wrapped in a DelegateFileSystemAccess, which raises those
 * privileges (and the file system's impersonation) around each call. Checksums use the hash algorithm of the
 * installed file system services.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alphaleonis.Win32.Filesystem;
using GardeNo.HardlinkBackup.Engine.FileAccess;
using GardeNo.HardlinkBackup.Engine.IO.Attributes;
using GardeNo.HardlinkBackup.Engine.IO.Common;
using GardeNo.HardlinkBackup.Engine.IO.Delegate;
using GardeNo.IO.FileAccess;
using GardeNo.Progress;
using GardeNo.Utilities;
using Directory = Alphaleonis.Win32.Filesystem.Directory;
using File = Alphaleonis.Win32.Filesystem.File;
using FileSystemEntryInfo = Alphaleonis.Win32.Filesystem.FileSystemEntryInfo;
using Path = Alphaleonis.Win32.Filesystem.Path;

namespace GardeNo.HardlinkBackup.Engine.IO.Alpha
{
    /// <summary>
    /// Maps the engine's file operations onto AlphaFS static calls and turns their results into
    /// engine records, progress tasks and capability sets. Deletes, moves, copies and checksum runs
    /// report to an optional progress monitor. Link creation can first clear the destination.
    /// BackupFileCopy hashes and writes the data in one pass, then copies attributes and times
    /// through CopyAttributes, GetFileSystemEntryInfo and ApplyFileAttributes. The only instance
    /// state is the installed file system services. InstallFilesystemServices must run before
    /// BackupFileCopy or CalcChecksumForFile, since both take their hash algorithm from it.
    /// </summary>
    public class AlphaFileSystemAccess : IFileSystemAccess
    {
        /// <summary>
        /// Create() gives a new DelegateFileSystemAccess around one shared AlphaFileSystemAccess.
        /// </summary>
        public static readonly IFileSystemAccessFactory Factory = new DelegateFileSystemAccess(new AlphaFileSystemAccess());

        /// <summary>
        /// Null until InstallFilesystemServices is called. It is read only when a checksum hash
        /// algorithm is created.
        /// </summary>
        private IFilesystemServices filesystemServices;

        public void InstallFilesystemServices(IFilesystemServices filesystemServices)
        {
            // A later call replaces the services for every following checksum on this instance.
            this.filesystemServices = filesystemServices;
        }

        /// <summary>
        /// Links are symbolic links and mount points; they are listed only with includeLinks, and then only when their
        /// kind (directory or file) is included.
        /// </summary>
        [RequirePrivilege(PrivilegeAccess.Read)]
        public IEnumerable<IFileSystemEntryInfo> ListFileSystemEntries(string directory, bool includeDirectories, bool includeFiles, bool includeLinks, string searchPattern = null, bool securityInfo = false)
        {
            // A null pattern becomes "*". Files and folders are always listed and filtered
            // afterwards; a directory link needs both includeDirectories and includeLinks.
            // Example: with directories on and files and links off, a plain folder passes, while a
            // mount point and a file are dropped. The Where and Select run only as the caller
            // iterates the result.
            return Directory.EnumerateFileSystemEntryInfos<FileSystemEntryInfo>(directory, searchPattern ?? "*", DirectoryEnumerationOptions.FilesAndFolders, PathFormat.FullPath)
                .Where(e => (e.IsDirectory ? includeDirectories : includeFiles) && (includeLinks || !(e.IsSymbolicLink || e.IsMountPoint)))
                .Select(e => FileSystemEntryUtilities.CreateFileSystemEntryInfo(e, securityInfo));
        }

        public string GetFullPath(string path)
        {
            // Relative paths resolve against the process's current directory.
            // GetFileSystemEntryInfo, EnumerateHardlinks, CreateJunctionPoint and
            // ApplyFileAttributes rely on this to work with absolute paths.
            return Path.GetFullPath(path);
        }

        [RequirePrivilege(PrivilegeAccess.Read)]
        public bool FileExists(string path)
        {
            return File.Exists(path);
        }

        [RequirePrivilege(PrivilegeAccess.Read)]
        public long GetFileSize(string path)
        {
            return File.GetSize(path);
        }

        [RequirePrivilege(PrivilegeAccess.Read)]
        public bool DirectoryExists(string path)
        {
            return Directory.Exists(path);
        }

        [RequirePrivilege(PrivilegeAccess.Write)]
        public void DeleteFile(string path, IProgressMonitor progressMonitor = null)
        {
            // The task counts one unit for the whole delete, with the file path as its "path"
            // argument.
            var task = progressMonitor?.StartTask(FileSystemProgressTaskIds.DELETE, 1, "path", path);
            // The true argument lets AlphaFS delete the file even when it is read-only.
            File.Delete(path, true);
            task?.Finish();
        }

        /// <summary>
        /// With a progress monitor, each directory removed recursively is a task of its own (argument "path"), worked
        /// once per entry; a symbolic link inside is removed, not followed.
        /// </summary>
        [RequirePrivilege(PrivilegeAccess.Write)]
        public void DeleteDirectory(string path, bool recursive = false, IProgressMonitor progressMonitor = null)
        {
            // Without recursion or without a monitor, one AlphaFS call does the work; its last
            // argument again ignores the read-only flag.
            if (!recursive || progressMonitor == null)
            {
                Directory.Delete(path, recursive, true);
                return;
            }

            // Only the directory's own entries are listed. ToArray fixes the count before anything
            // is deleted.
            var entries = Directory.EnumerateFileSystemEntryInfos<FileSystemEntryInfo>(path, "*", DirectoryEnumerationOptions.FilesAndFolders, PathFormat.FullPath).ToArray();
            // One unit per entry plus one for the directory itself. Example: 3 entries give a
            // total of 4; the loop works 3, and Finish closes the task after the folder is gone.
            var task = progressMonitor.StartTask(FileSystemProgressTaskIds.DELETE, entries.Length + 1, "path", path);
            foreach (var entry in entries)
            {
                // A symbolic link to a directory reports IsDirectory too. It goes to File.Delete,
                // so the content it points to is never recursed into.
                if (entry.IsDirectory && !entry.IsSymbolicLink)
                    DeleteDirectory(entry.FullPath, true, task);
                else
                    File.Delete(entry.FullPath, true);
                task.Worked(1);
            }

            // All contents are gone by now, so a non-recursive delete removes the empty folder.
            Directory.Delete(path, false, true);
            task.Finish();
        }

        [RequirePrivilege(PrivilegeAccess.Write)]
        public void MoveFile(string sourceFile, string targetFile, IProgressMonitor progressMonitor = null)
        {
            // The progress task names the source path.
            var task = progressMonitor?.StartTask(FileSystemProgressTaskIds.MOVE_FILE, 1, "path", sourceFile);
            File.Move(sourceFile, targetFile);
            task?.Finish();
        }

        [RequirePrivilege(PrivilegeAccess.Read)]
        public IFileSystemEntryInfo GetFileSystemEntryInfo(string path, bool securityInfo = false)
        {
            // Anything that is not an existing directory, a missing path included, goes to the
            // file branch.
            string fullPath = GetFullPath(path);
            return Directory.Exists(fullPath)
                ? FileSystemEntryUtilities.CreateFileSystemEntryInfoForDirectory(fullPath, true, true, true, true, securityInfo)
                : FileSystemEntryUtilities.CreateFileSystemEntryInfoForFile(fullPath, true, true, true, true, securityInfo);
        }

        [RequirePrivilege(PrivilegeAccess.Write)]
        public void CreateDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }

        /// <summary>
        /// Opened with backup semantics; Unbuffered and Async map to the matching AlphaFS flags. AlphaFS chooses the
        /// stream's buffer itself, so bufferSize is not passed on.
        /// </summary>
        [RequirePrivilege(PrivilegeAccess.Read)]
        public FileStream Open(string path, FileMode fileMode, System.IO.FileAccess fileAccess, FileShare share, CopyFileOptions copyFileOptions = CopyFileOptions.None, int bufferSize = -1)
        {
            // Backup semantics is always set, which also lets directories be opened. Example:
            // Unbuffered with Async gives BackupSemantics, NoBuffering and Overlapped; None gives
            // BackupSemantics alone.
            var attributes = ExtendedFileAttributes.BackupSemantics
                             | (copyFileOptions.Includes(CopyFileOptions.Unbuffered) ? ExtendedFileAttributes.NoBuffering : ExtendedFileAttributes.None)
                             | (copyFileOptions.Includes(CopyFileOptions.Async) ? ExtendedFileAttributes.Overlapped : ExtendedFileAttributes.None);
            // PathFormat.FullPath hands the path to AlphaFS as a full path, so callers should pass
            // absolute paths.
            return File.Open(path, fileMode, fileAccess, share, attributes, PathFormat.FullPath);
        }

        /// <summary>
        /// Read from the volume information; the write capabilities are determined only with allowChecks, by a probe
        /// file written into the path.
        /// </summary>
        [RequirePrivilege(PrivilegeAccess.Read)]
        public FileSystemCapabilities CheckFileSystemCapabilities(string path, FileSystemCapability requested, bool allowChecks)
        {
            // The volume is looked up through the mount root that contains the path.
            var volume = Volume.GetVolumeInfo(Volume.GetVolumePathName(path));
            // Each volume flag adds its capability bits. Reparse-point support also marks symbolic
            // links, and hard-link support marks both creating and reading hard links.
            var supported = (volume.CasePreservedNames ? FileSystemCapability.PreserveCaseNames : 0) | (volume.UnicodeOnDisk ? FileSystemCapability.SupportUnicodeNames : 0)
                            | (volume.PersistentAcls ? FileSystemCapability.PersistentAcls : 0) | (volume.Compression ? FileSystemCapability.SupportCompression : 0)
                            | (volume.SupportsSparseFiles ? FileSystemCapability.SupportsSparseFiles : 0) | (volume.SupportsEncryption ? FileSystemCapability.SupportsEncryption : 0)
                            | (volume.SupportsReparsePoints ? FileSystemCapability.SupportsReparsePoints | FileSystemCapability.SupportsSymLinks : 0)
                            | (volume.CaseSensitiveSearch ? FileSystemCapability.CaseSensitiveSearch : 0)
                            | (volume.SupportsHardLinks ? FileSystemCapability.SupportsHardLinks | FileSystemCapability.SupportsHardLinkRead : 0)
                            | (volume.NamedStreams ? FileSystemCapability.SupportsAlternativeDataStreams : 0) | (volume.ReadOnlyVolume ? FileSystemCapability.ReadOnly : 0);
            // Volume information cannot show these three bits; only the probe file can.
            var probed = FileSystemCapability.WriteAccess | FileSystemCapability.WritePermissions | FileSystemCapability.WriteCreationTime;
            if (allowChecks)
                supported |= ProbeWriteCapabilities(path);
            // These are the bits whose answer is known. Without checks, the probed bits are left
            // out.
            var determined = allowChecks ? FileSystemCapability.All : FileSystemCapability.All & ~probed;
            // Requested bits that are known but unsupported form the second set. Example: without
            // checks, requesting WriteAccess and SupportsHardLinks on a hard-link volume gives
            // SupportsHardLinks as the first set and nothing in the second, so WriteAccess stays
            // undetermined.
            return new FileSystemCapabilities(supported & requested, determined & ~supported & requested, requested);
        }

        private static FileSystemCapability ProbeWriteCapabilities(string path)
        {
            FileSystemCapability result = 0;
            // The 32-digit GUID in "N" format makes the probe name unique inside the directory.
            string probe = PathUtilities.CombinePaths(path, "~" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                // CreateNew never reuses an existing file. The stream is closed at once so the
                // following calls can work on the file.
                File.Open(probe, FileMode.CreateNew, System.IO.FileAccess.Write, FileShare.None, ExtendedFileAttributes.Normal, PathFormat.FullPath).Dispose();
                result |= FileSystemCapability.WriteAccess;
                // A fixed UTC time is written and read back. The bit is set only if the read value
                // is equal.
                var creationTime = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                File.SetCreationTimeUtc(probe, creationTime);
                if (File.GetCreationTimeUtc(probe) == creationTime)
                    result |= FileSystemCapability.WriteCreationTime;
                // The file's own access rules are written back unchanged, so only the right to
                // write permissions is tested.
                File.SetAccessControl(probe, File.GetAccessControl(probe, System.Security.AccessControl.AccessControlSections.Access), System.Security.AccessControl.AccessControlSections.Access);
                // The steps run in order, and the first exception skips the rest. Example: if
                // setting the creation time throws, WritePermissions stays unset even where ACLs
                // could be written.
                result |= FileSystemCapability.WritePermissions;
            }
            catch (Exception)
            {
                // what failed stays unsupported
            }
            finally
            {
                // This runs on success and on failure, and deletes the probe even if it is
                // read-only.
                if (File.Exists(probe))
                    File.Delete(probe, true);
            }

            return result;
        }

        /// <summary>
        /// The named streams besides the main one; their names or, without names, their stream paths.
        /// </summary>
        [RequirePrivilege(PrivilegeAccess.Read)]
        public string[] GetAlternativeDataStreams(string path, bool names)
        {
            // The main data stream has an empty name and is filtered out.
            return File.EnumerateAlternateDataStreams(path).Where(s => !string.IsNullOrEmpty(s.StreamName))
                .Select(s => names ? s.StreamName : PathUtilities.GetFilePathForAlternativeDataStream(path, s.StreamName)).ToArray();
        }

        /// <summary>
        /// The file's other names, the path itself left out.
        /// </summary>
        [RequirePrivilege(PrivilegeAccess.Read)]
        public IEnumerable<string> EnumerateHardlinks(string path)
        {
            string fullPath = GetFullPath(path);
            // Where the separator is a backslash, names compare without case; otherwise they
            // compare exactly.
            var comparison = System.IO.Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            // ToArray enumerates inside this call, within the scope the wrapper sets around it,
            // rather than when the caller iterates.
            return File.EnumerateHardlinks(fullPath).Where(name => !string.Equals(name, fullPath, comparison)).ToArray();
        }

        /// <summary>
        /// destinationFile becomes another name of the existing sourceFile.
        /// </summary>
        [RequirePrivilege(PrivilegeAccess.Write)]
        public void CreateHardlink(string sourceFile, string destinationFile, bool overwrite = false)
        {
            RemoveExisting(destinationFile, overwrite);
            // AlphaFS takes the new name first and the existing file second.
            File.CreateHardlink(destinationFile, sourceFile);
        }

        /// <summary>
        /// A junction is a directory link to the absolute source path.
        /// </summary>
        [RequirePrivilege(PrivilegeAccess.Write)]
        public void CreateJunctionPoint(string sourceFile, string destinationFile, bool overwrite = false)
        {
            RemoveExisting(destinationFile, overwrite);
            // The target is made absolute first, so a relative sourceFile is resolved against the
            // current directory, not the link's location.
            File.CreateSymbolicLink(destinationFile, GetFullPath(sourceFile), SymbolicLinkTarget.Directory);
        }

        /// <summary>
        /// destinationFile becomes a link pointing to sourceFile.
        /// </summary>
        [RequirePrivilege(PrivilegeAccess.Write)]
        public void CreateSymbolicLink(string sourceFile, string destinationFile, bool targetIsDirectory, bool overwrite = false)
        {
            RemoveExisting(destinationFile, overwrite);
            // sourceFile is passed unchanged, so a relative target stays relative in the link.
            File.CreateSymbolicLink(destinationFile, sourceFile, targetIsDirectory ? SymbolicLinkTarget.Directory : SymbolicLinkTarget.File);
        }

        /// <summary>
        /// An existing file or link at the path is removed for overwrite; otherwise the create call reports it.
        /// </summary>
        private static void RemoveExisting(string path, bool overwrite)
        {
            // Without overwrite, or when nothing is at the path, this does nothing.
            if (overwrite && (File.Exists(path) || Directory.Exists(path)))
            {
                // A real directory is deleted non-recursively, so a non-empty one makes the call
                // throw. Files and directory symbolic links go through File.Delete.
                if (Directory.Exists(path) && !File.GetFileSystemEntryInfo(path).IsSymbolicLink)
                    Directory.Delete(path, false, true);
                else
                    File.Delete(path, true);
            }
        }

        [RequirePrivilege(PrivilegeAccess.Read)]
        public byte[] ReadFromDevice(string path, long offset, int length)
        {
            // FileShare.ReadWrite allows reading while other handles have the target open for
            // writing.
            using (var stream = File.Open(path, FileMode.Open, System.IO.FileAccess.Read, FileShare.ReadWrite, ExtendedFileAttributes.BackupSemantics, PathFormat.FullPath))
            {
                var buffer = new byte[length];
                // An offset at or past the end makes the first Read return 0, and the result is
                // empty.
                stream.Position = offset;
                int read = 0, count;
                // Read may return fewer bytes than asked, so the loop continues until length bytes
                // are read or the data ends.
                while (read < length && (count = stream.Read(buffer, read, length - read)) > 0)
                    read += count;
                // Example: a length of 512 with 200 bytes left returns a 200-byte array.
                return read == length ? buffer : buffer.Take(read).ToArray();
            }
        }

        /// <summary>
        /// Copies content and checksum in one pass, then attributes and times (and security on request); failures of
        /// the latter are returned.
        /// </summary>
        [RequirePrivilege(PrivilegeAccess.Write)]
        public Exception[] BackupFileCopy(string sourceFile, string targetFile, bool copySecurity, out byte[] checksum, IProgressMonitor progressMonitor = null)
        {
            // The task total is the source size in bytes, and each chunk works its byte count.
            var task = progressMonitor?.StartTask(FileSystemProgressTaskIds.BACKUP_FILE_COPY, GetFileSize(sourceFile), "path", sourceFile);
            using (var hash = filesystemServices.CreateChecksumHashAlgorithm())
            {
                using (var source = Open(sourceFile, FileMode.Open, System.IO.FileAccess.Read, FileShare.Read))
                using (var target = Open(targetFile, FileMode.Create, System.IO.FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[AbstractDelegateFileSystemAccess.DEFAULT_COPY_BUFFER_SIZE];
                    // Each chunk is hashed and then written in the same order, so the checksum
                    // covers exactly the bytes written.
                    for (int count; (count = source.Read(buffer, 0, buffer.Length)) > 0;)
                    {
                        hash.TransformBlock(buffer, 0, count, null, 0);
                        target.Write(buffer, 0, count);
                        task?.Worked(count);
                    }
                }

                // The empty final block completes the hash; Hash can only be read after it.
                hash.TransformFinalBlock(new byte[0], 0, 0);
                checksum = hash.Hash;
            }

            task?.Finish();
            // The streams are already closed here, so no later write changes the times set now.
            // Attributes and all three times are copied, security only with copySecurity, and only
            // the warnings are returned.
            return CopyAttributes(sourceFile, targetFile, true, true, true, true, copySecurity).Warnings.ToArray();
        }

        [RequirePrivilege(PrivilegeAccess.Read)]
        public byte[] CalcChecksumForFile(string filename, CopyFileOptions copyFileOptions, IProgressMonitor progressMonitor = null)
        {
            // The whole file counts as one unit of work.
            var task = progressMonitor?.StartTask(FileSystemProgressTaskIds.CALC_CHECKSUM_FOR_FILE, 1, "path", filename);
            // copyFileOptions reach Open, so for example Unbuffered reads use NoBuffering.
            using (var hash = filesystemServices.CreateChecksumHashAlgorithm())
            using (var stream = Open(filename, FileMode.Open, System.IO.FileAccess.Read, FileShare.Read, copyFileOptions))
            {
                // ComputeHash reads the stream to its end.
                var checksum = hash.ComputeHash(stream);
                task?.Finish();
                return checksum;
            }
        }

        public IVolumeInformation GetVolumeInformationFor(string path)
        {
            var volume = Volume.GetVolumeInfo(Volume.GetVolumePathName(path));
            // The volume serial number is passed on as a string.
            return new VolumeInformation(volume.Name, volume.FullPath, volume.SerialNumber.ToString(), volume.MaximumComponentLength, volume.FileSystemName, volume.CasePreservedNames,
                volume.CaseSensitiveSearch, volume.Compression, volume.NamedStreams, volume.PersistentAcls, volume.ReadOnlyVolume, volume.SupportsEncryption, volume.SupportsObjectIds,
                volume.SupportsReparsePoints, volume.SupportsHardLinks, volume.SupportsSparseFiles, volume.UnicodeOnDisk, volume.VolumeIsCompressed, volume.VolumeQuotas);
        }

        public IDiskSpaceInfo GetDiskSpaceInfo(string path)
        {
            var diskSpace = Volume.GetDiskFreeSpace(path);
            return new DiskSpaceInfo(diskSpace.DriveName, diskSpace.FreeBytesAvailable, diskSpace.TotalNumberOfBytes, diskSpace.TotalNumberOfFreeBytes, diskSpace.SectorsPerCluster, diskSpace.BytesPerSector,
                (int)diskSpace.NumberOfFreeClusters, diskSpace.TotalNumberOfClusters);
        }

        [RequirePrivilege(PrivilegeAccess.Write)]
        public IFileSystemEntryInfo CopyAttributes(string sourcePath, string targetPath, bool attributes = true, bool creationDate = true, bool modificationDate = true, bool lastAccessDate = true, bool securityInfo = false)
        {
            // The source record is read with security only when securityInfo is set, then applied
            // to the target.
            return ApplyFileAttributes(targetPath, GetFileSystemEntryInfo(sourcePath, securityInfo), attributes, creationDate, modificationDate, lastAccessDate, securityInfo);
        }

        /// <summary>
        /// Failures to set a value are returned in the entry's warnings.
        /// </summary>
        [RequirePrivilege(PrivilegeAccess.Write)]
        public IFileSystemEntryInfo ApplyFileAttributes(string targetPath, IFileAttributes fileAttributes, bool attributes = true, bool creationDate = true, bool modificationDate = true, bool lastAccessDate = true, bool securityInfo = false)
        {
            // The record carries the target's full path with the given attributes, times and
            // optional security. Size, name and the other fields stay empty because only the
            // selected parts are written.
            var entry = new GardeNo.IO.FileAccess.FileSystemEntryInfo(GetFullPath(targetPath), Directory.Exists(targetPath), null, fileAttributes.Attributes, 0, null,
                fileAttributes.CreationTime, fileAttributes.ModificationTime, fileAttributes.AccessTime, securityInfo ? fileAttributes.SecurityDescription : null, false, false, false);
            // The flags choose which parts are written; the two trailing options are always off.
            return FileSystemEntryUtilities.ApplyFileSystemEntryInfo(entry, attributes, creationDate, modificationDate, lastAccessDate, securityInfo, false, false);
        }
    }
}
