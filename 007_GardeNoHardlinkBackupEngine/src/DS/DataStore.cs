using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using GardeNo.HardlinkBackup.Engine.DS.Index;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.IO.FileAccess;
using GardeNo.Progress;
using GardeNo.Utilities;
using CopyResult = GardeNo.IO.FileAccess.CopyResult;
using ChangeResult = GardeNo.HardlinkBackup.Engine.DS.Index.DataStoreIndex.FileVersionChangeResult;

namespace GardeNo.HardlinkBackup.Engine.DS
{
    /// <summary>
    /// Deduplicating version store beside the backup sets of a target: every file version is kept
    /// once under RootDirectory\&lt;full name&gt;\&lt;time&gt;_&lt;length&gt;_&lt;checksum&gt;.&lt;ext&gt; and the
    /// index (datastore.idx) records which backup sets use it. A version whose content is already
    /// stored under another name becomes an alias of that version.
    /// </summary>
    public class DataStore : IDisposable
    {
        public const string ROOT_DIRECTORY_NAME = "DataStore";

        /// <summary>What a worker does with the store when it is done.</summary>
        public enum AutoCloseMode
        {
            /// <summary>Writes the settings and closes the index.</summary>
            Close,
            /// <summary>Keeps the index open for the next worker.</summary>
            LeaveOpen,
            /// <summary>Writes the settings and keeps the index open.</summary>
            UploadAndLeaveOpen
        }

        /// <summary>Deletes a stored version in a special form; true when it was handled.</summary>
        public delegate bool DeleteHandlerDelegate(FileVersion fileVersion, IFileAccessBasic fileAccess, IProgressMonitor progressMonitor);

        private readonly FileSystem fileSystem;
        private readonly object sync = new object();
        private DataStoreIndex index;
        private DataStoreSettingsTO settings = new DataStoreSettingsTO();

        public DataStore(string targetDirectory, FileSystem fileSystem, IFileAccessBasic fileAccess = null)
        {
            ArgumentChecker.CheckNotNull(targetDirectory, "targetDirectory");
            ArgumentChecker.CheckNotNull(fileSystem, "fileSystem");
            TargetDirectory = targetDirectory;
            RootDirectory = PathUtilities.CombinePaths(targetDirectory, ROOT_DIRECTORY_NAME);
            this.fileSystem = fileSystem;
            FileAccess = fileAccess ?? fileSystem;
        }

        public event DeleteHandlerDelegate DeleteHandler;

        public string TargetDirectory { get; }

        public string RootDirectory { get; }

        public string IndexFilePath => PathUtilities.CombinePaths(RootDirectory, DataStoreIndex.DEFAULT_INDEX_FILENAME);

        public string CacheDirectory => BackupSetCache.GetBackupSetCacheDirectory(RootDirectory);

        public IFileAccessBasic FileAccess { get; }

        public IDataStoreInfo Info => settings;

        public bool IsOpen => index != null;

        /// <summary>Opens the index; throws FileNotFoundException when there is none yet.</summary>
        public void Open()
        {
            lock (sync)
            {
                if (index != null)
                    return;
                if (!File.Exists(IndexFilePath))
                    throw new FileNotFoundException("No data store index", IndexFilePath);
                settings = DataStoreSettingsTO.Read(RootDirectory, fileSystem);
                index = new DataStoreIndex(IndexFilePath);
            }
        }

        /// <summary>Starts an empty index; the stored files are taken back in by ReIntegrateFile.</summary>
        public void CreateNew()
        {
            lock (sync)
            {
                index?.Dispose();
                fileSystem.EnsureDirectoryExists(RootDirectory);
                if (File.Exists(IndexFilePath))
                    File.Delete(IndexFilePath);
                settings = new DataStoreSettingsTO();
                index = new DataStoreIndex(IndexFilePath);
            }
        }

        public void AutoClose(AutoCloseMode autoCloseMode)
        {
            lock (sync)
            {
                if (index == null || autoCloseMode == AutoCloseMode.LeaveOpen)
                    return;
                settings.StoreRevision++;
                settings.Write(RootDirectory, fileSystem);
                if (autoCloseMode == AutoCloseMode.Close)
                {
                    index.Dispose();
                    index = null;
                }
            }
        }

        public void Dispose()
        {
            AutoClose(AutoCloseMode.Close);
        }

        public string GetStoreDirectoryOfName(string fullName)
        {
            return PathUtilities.CombinePaths(RootDirectory, fullName);
        }

        /// <summary>The version the given data would have in the store (stored or not).</summary>
        public FileVersion GetFileVersion(string fullName, DateTime changeDate, long length, byte[] checksum, string additionalFileExtension = null)
        {
            return FileVersion.Create(fullName, changeDate, length, checksum, StorageFormat.Normal, GetStoreDirectoryOfName(fullName), additionalFileExtension);
        }

        /// <summary>
        /// The newest stored version of the name matching the given time (to the second), length
        /// (if &gt;= 0) and checksum (if not null); with checkExists only one whose file is there.
        /// </summary>
        public FileVersion FindFileVersion(string fullName, DateTime versionTime, long length, byte[] checksum, bool checkExists = false, bool resolveAlias = false)
        {
            lock (sync)
            {
                return Index.FindFileVersions(new FileVersion(fullName, versionTime, length, checksum, IndexFilePath), resolveAlias).
                    Where(e => !checkExists || FileAccess.FileExists(e.StorePath)).
                    OrderByDescending(e => e.VersionTime).FirstOrDefault();
            }
        }

        public FileVersion FindFileVersion(string fullName, DateTime versionTime, long length, bool checkExists, bool resolveAlias)
        {
            return FindFileVersion(fullName, versionTime, length, null, checkExists, resolveAlias);
        }

        public FileVersion FindFileVersion(string fullName, byte[] checksum, long length, bool checkExists, bool resolveAlias)
        {
            return FindFileVersion(fullName, DateTime.MinValue, length, checksum, checkExists, resolveAlias);
        }

        public IEnumerable<FileVersion> FindAllFileVersions(string fullName, bool resolveAlias)
        {
            lock (sync)
            {
                return Index.FindFileVersions(new FileVersion(fullName, DateTime.MinValue, -1, (byte[])null, IndexFilePath), resolveAlias).ToList();
            }
        }

        /// <summary>
        /// A stored version with the same content under another name, one with the same file name
        /// first, then the newest.
        /// </summary>
        public FileVersion FindBestDuplicate(FileVersion fileVersion)
        {
            lock (sync)
            {
                return Index.FindFileVersions(fileVersion.Checksum, fileVersion.Length, true).
                    Where(e => !e.FullName.Equals(fileVersion.FullName) && FileAccess.FileExists(e.StorePath)).
                    OrderByDescending(e => e.FileName.Equals(fileVersion.FileName)).ThenByDescending(e => e.VersionTime).FirstOrDefault();
            }
        }

        public FileVersion ResolveAlias(FileVersion fileVersion)
        {
            lock (sync)
            {
                return Index.ResolveAlias(fileVersion) ?? fileVersion;
            }
        }

        public IEnumerable<FileVersion> EnumerateAllFileVersions()
        {
            return Index.EnumerateAllFileVersions();
        }

        /// <summary>Copies the file into the store (once per content) and records its use by the backup set.</summary>
        public FileVersion StoreFileVersion(string sourcePath, string fullName, IFileAttributes attributes, string[] alternativeDataStreamNames, Guid backupSetId, IWorkTaskRecorder recorder = null)
        {
            string directory = GetStoreDirectoryOfName(fullName);
            FileAccess.EnsureDirectoryExists(directory);
            string tempPath = PathUtilities.CombinePaths(directory, Guid.NewGuid().ToString("N") + ".tmp");
            CopyFileOptions copyFileOptions = CopyFileOptions.CopyAttributes | CopyFileOptions.CalculateChecksum;
            if (alternativeDataStreamNames != null && alternativeDataStreamNames.Length > 0)
                copyFileOptions |= CopyFileOptions.AlternativeStreams;
            CopyResult copyResult = fileSystem.FileCopy(FileAccess, sourcePath, tempPath, copyFileOptions);
            FileVersion fileVersion = GetFileVersion(fullName, attributes.ModificationTime, copyResult.FileSize, copyResult.Checksum);
            if (FileAccess.FileExists(fileVersion.StorePath))
                FileAccess.DeleteFile(tempPath);
            else
                FileAccess.MoveFile(tempPath, fileVersion.StorePath);
            lock (sync)
            {
                Count(Index.AddUsedBy(fileVersion, backupSetId, alternativeDataStreamNames), fileVersion, 1);
            }
            return fileVersion;
        }

        /// <summary>Takes a file of a backup set into the store as a hard link instead of a copy.</summary>
        public FileVersion StoreLinkToFileVersion(string sourcePath, string fullName, byte[] checksum, Guid backupSetId, IWorkTaskRecorder recorder = null)
        {
            IFileSystemEntryInfo info = FileAccess.ElevateTo<IFileAccessInfoRead>().GetFileSystemEntryInfo(sourcePath);
            if (checksum == null)
            {
                using (Stream stream = FileAccess.OpenRead(sourcePath))
                using (var sha256 = new SHA256Managed())
                    checksum = sha256.ComputeHash(stream);
            }
            FileVersion fileVersion = GetFileVersion(fullName, info.ModificationTime, info.FileSize, checksum);
            if (!FileAccess.FileExists(fileVersion.StorePath))
            {
                FileAccess.EnsureDirectoryExists(GetStoreDirectoryOfName(fullName));
                FileAccess.ElevateTo<IFileAccessHardlink>().CreateHardlink(sourcePath, fileVersion.StorePath);
            }
            UseFileVersion(fileVersion, backupSetId);
            return fileVersion;
        }

        /// <summary>Opens the stored file of the version for writing and records its use by the backup set.</summary>
        public Stream CreateInStore(FileVersion fileVersion, IFileAttributes attributes, Guid backupSetId, IProgressMonitor progressMonitor = null)
        {
            FileAccess.EnsureDirectoryExists(PathUtilities.GetParentPath(fileVersion.StorePath));
            Stream stream = FileAccess.Open(fileVersion.StorePath, FileMode.Create, System.IO.FileAccess.Write);
            UseFileVersion(fileVersion, backupSetId);
            return stream;
        }

        public void UseFileVersion(FileVersion fileVersion, Guid backupSetId)
        {
            lock (sync)
            {
                Count(Index.AddUsedBy(fileVersion, backupSetId), fileVersion, 1);
            }
        }

        /// <summary>Hard links the stored file to the target path (e.g. into the backup set).</summary>
        public void LinkFileVersion(FileVersion fileVersion, string targetPath, IProgressMonitor progressMonitor = null)
        {
            if (!FileAccess.FileExists(fileVersion.StorePath))
                throw new FileNotFoundException("Stored file version is missing", fileVersion.StorePath);
            FileAccess.EnsureDirectoryExists(PathUtilities.GetParentPath(targetPath));
            FileAccess.ElevateTo<IFileAccessHardlink>().CreateHardlink(fileVersion.StorePath, targetPath, true);
        }

        /// <summary>The link target as written to the link scripts (which make it relative to their root).</summary>
        public string GetLinkToPath(FileVersion fileVersion, string targetPath)
        {
            return targetPath;
        }

        /// <summary>
        /// Drops the just stored version for the backup set and records it as an alias of the
        /// original with the same content, which the backup set then uses.
        /// </summary>
        public void ReplaceWithAlias(FileVersion fileVersion, FileVersion original, Guid backupSetId)
        {
            lock (sync)
            {
                ChangeResult removed = Index.RemoveUsedBy(fileVersion, backupSetId);
                Count(removed, fileVersion, -1);
                if (removed != ChangeResult.BackupSetIdsChanged && FileAccess.FileExists(fileVersion.StorePath))
                    FileAccess.DeleteFile(fileVersion.StorePath);
                FileVersion alias = fileVersion.ChangeStorage(original.StorePath, original.StorageFormat | StorageFormat.Alias);
                Count(Index.AddAlias(alias, original, backupSetId), alias, 1);
                Count(Index.AddUsedBy(original, backupSetId), original, 1);
            }
        }

        /// <summary>Keeps only the given backup sets as users; true when no set uses the version any more.</summary>
        public bool CleanUpFileVersionWithoutDelete(FileVersion fileVersion, ISet<Guid> keepBackupSetIds)
        {
            lock (sync)
            {
                ChangeResult result = Index.NarrowUsedBy(fileVersion, keepBackupSetIds);
                Count(result, fileVersion, -1);
                return result == ChangeResult.FilesChanged || result == ChangeResult.FileVersionsChanged;
            }
        }

        /// <summary>Deletes the stored file of a version (the registered handlers first).</summary>
        public void DeleteFileVersion(FileVersion fileVersion, IProgressMonitor progressMonitor = null)
        {
            if (DeleteHandler != null && DeleteHandler.GetInvocationList().Cast<DeleteHandlerDelegate>().Any(e => e(fileVersion, FileAccess, progressMonitor)))
                return;
            if (FileAccess.FileExists(fileVersion.StorePath))
                FileAccess.DeleteFile(fileVersion.StorePath, progressMonitor);
        }

        /// <summary>
        /// Takes a file found under RootDirectory back into the index; its backup sets are unknown
        /// (an empty id) until a backup set that uses it is linked.
        /// </summary>
        public FileVersion ReIntegrateFile(string path)
        {
            string fullName = PathUtilities.GetRelativePath(RootDirectory, PathUtilities.GetParentPath(path));
            FileVersion fileVersion = FileVersion.ParseFromFileName(fullName, path, out string streamName);
            if (fileVersion == null)
                throw new InvalidDataException(string.Format("'{0}' is no file version", path));
            lock (sync)
            {
                Count(Index.AddUsedBy(fileVersion, Guid.Empty, streamName), fileVersion, 1);
            }
            return fileVersion;
        }

        private DataStoreIndex Index
        {
            get
            {
                if (index == null)
                    throw new InvalidOperationException("The data store is not open");
                return index;
            }
        }

        private void Count(ChangeResult result, FileVersion fileVersion, int sign)
        {
            if (result == ChangeResult.FilesChanged)
                settings.FileCount += sign;
            if (result != ChangeResult.FilesChanged && result != ChangeResult.FileVersionsChanged)
                return;
            if (fileVersion.StorageFormat.IsAlias())
            {
                settings.FileAliasCount += sign;
                settings.FileAliasSize += sign * fileVersion.Length;
            }
            else
            {
                settings.FileVersionCount += sign;
                settings.FileVersionSize += sign * fileVersion.Length;
            }
        }
    }
}
