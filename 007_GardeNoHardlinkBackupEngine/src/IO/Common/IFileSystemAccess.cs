/*
 * Abstracts the file system for the backup engine. It lists entries, checks existence and size,
 * deletes, moves and creates items, and opens streams. It also probes capabilities, reads
 * alternate data streams and raw device bytes, handles hard links, junctions and symbolic links,
 * makes checksummed backup copies, and answers volume and disk-space queries.
 * InstallFilesystemServices hands the implementation a services object with a file system
 * instance, a checksum hash algorithm and a privilege runner.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GardeNo.IO.FileAccess;
using GardeNo.Progress;

namespace GardeNo.HardlinkBackup.Engine.IO.Common
{
    public interface IFileSystemAccess
    {
        void InstallFilesystemServices(IFilesystemServices filesystemServices);

        /// <summary>
        /// The three include flags pick the kinds of entry that are listed. searchPattern defaults
        /// to null and securityInfo to false.
        /// </summary>
        IEnumerable<IFileSystemEntryInfo> ListFileSystemEntries(string directory, bool includeDirectories, bool includeFiles, bool includeLinks, string searchPattern = null, bool securityInfo = false);
        string GetFullPath(string path);
        bool FileExists(string path);
        long GetFileSize(string path);
        bool DirectoryExists(string path);
        /// <summary>
        /// Delete, move, backup copy and checksum calls each take an optional progress monitor that
        /// defaults to null.
        /// </summary>
        void DeleteFile(string path, IProgressMonitor progressMonitor = null);
        void DeleteDirectory(string path, bool recursive = false, IProgressMonitor progressMonitor = null);
        void MoveFile(string sourceFile, string targetFile, IProgressMonitor progressMonitor = null);
        IFileSystemEntryInfo GetFileSystemEntryInfo(string path, bool securityInfo = false);
        void CreateDirectory(string path);

        /// <summary>
        /// A default CopyFileOptions and a bufferSize of -1 are used when the caller passes
        /// nothing.
        /// </summary>
        FileStream Open(
                string path,
                FileMode fileMode,
                System.IO.FileAccess fileAccess,
                FileShare share,
                CopyFileOptions copyFileOptions = default(CopyFileOptions),
                int bufferSize = -1);

        FileSystemCapabilities CheckFileSystemCapabilities(string path, FileSystemCapability requested, bool allowChecks);

        string[] GetAlternativeDataStreams(string path, bool names);

        IEnumerable<string> EnumerateHardlinks(string path);
        /// <summary>
        /// Each link creator defaults overwrite to false. Symbolic links also take
        /// targetIsDirectory, because Windows creates file and directory symbolic links as distinct
        /// kinds.
        /// </summary>
        void CreateHardlink(string sourceFile, string destinationFile, bool overwrite = false);
        void CreateJunctionPoint(string sourceFile, string destinationFile, bool overwrite = false);
        void CreateSymbolicLink(string sourceFile, string destinationFile, bool targetIsDirectory, bool overwrite = false);

        byte[] ReadFromDevice(string path, long offset, int length);


        /// <summary>
        /// Problems are returned as an array of exceptions, and the checksum is handed back through
        /// the out parameter.
        /// </summary>
        Exception[] BackupFileCopy(string sourceFile, string targetFile, bool copySecurity, out byte[] checksum, IProgressMonitor progressMonitor = null);
        byte[] CalcChecksumForFile(string filename, CopyFileOptions copyFileOptions, IProgressMonitor progressMonitor = null);


        IVolumeInformation GetVolumeInformationFor(string path);
        IDiskSpaceInfo GetDiskSpaceInfo(string path);

        /// <summary>
        /// CopyAttributes reads from a source path, while ApplyFileAttributes takes an
        /// IFileAttributes captured earlier. Both return the resulting entry info. By default they
        /// copy the attributes and all three dates but not the security info.
        /// </summary>
        IFileSystemEntryInfo CopyAttributes(string sourcePath, string targetPath, bool attributes = true, bool creationDate = true, bool modificationDate = true, bool lastAccessDate = true, bool securityInfo = false);
        IFileSystemEntryInfo ApplyFileAttributes(string targetPath, IFileAttributes fileAttributes, bool attributes = true, bool creationDate = true, bool modificationDate = true, bool lastAccessDate = true, bool securityInfo = false);
    }
}
