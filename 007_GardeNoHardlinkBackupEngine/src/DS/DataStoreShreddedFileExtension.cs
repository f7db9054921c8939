/*
 * Adds shredded-file support to DataStore through extension methods. A shredded version is
 * recognised by comparing the extra extension of its store path with an extension that the static
 * constructor takes once from FileShredStrategy's default. RegisterShreddedFileDeleteHandler hooks
 * a delegate into DataStore.DeleteHandler. That delegate uses the other helpers to find sibling
 * versions and the shreds directory, so shreds still used by another version of the same file
 * survive a delete.
 */
using System.Collections.Generic;
using System.Linq;
using GardeNo.HardlinkBackup.Engine.FileShreds;
using GardeNo.IO.FileAccess;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.Engine.DS
{
    public static class DataStoreShreddedFileExtension
    {
        public static readonly string SHREDDED_FILE_STORAGE_FILE_EXTENSION;

        public const string SHREDS_DIRECTORY = "shreds";


        static DataStoreShreddedFileExtension()
        {
            // Drops the first character of the strategy's default extension so it matches
            // extensions read without a leading dot; an empty extension would make Substring(1)
            // throw and fail type initialization.
            SHREDDED_FILE_STORAGE_FILE_EXTENSION = ((FileShredStrategy.StorageFileFileExtensionParam)FileShredStrategy.STORAGE_FILE_FILE_EXTENSION.DefaultValue).
                FileExtension.
                Substring(1);
        }


        public static void RegisterShreddedFileDeleteHandler(this DataStore dataStore)
        {
            dataStore.DeleteHandler += (
                FileVersion fileVersion,
                IFileAccessBasic fileAccess,
                Progress.IProgressMonitor progressMonitor) =>
                {
                    // The handler reports false for versions that are not shredded or whose
                    // ShreddedFile cannot be read, and true only after it has deleted files.
                    if (fileVersion.IsShreddedFileVersion())
                    {
                        // read shredded file version, delete all its files and subtract its shred set from all other shredded files shred sets

                        var shreddedFile = ShreddedFile.Read(fileVersion.StorePath, fileAccess);
                        if (shreddedFile == null)
                        {
                            return false;
                        }

                        ISet<FileShred> deleteShreds = shreddedFile.GetShredSet();
                        // Subtraction must finish before any file is deleted: each other version
                        // of the same name removes its shreds from deleteShreds, so a shred shared
                        // by two versions is kept. The version being deleted is skipped by
                        // comparing FilePath.
                        foreach (IShreddedFile oldShreddedFile in
                            dataStore
                                .GetAllFileVersionsAsShreddedFile(fileVersion.FullName))
                        {
                            if (!oldShreddedFile.FilePath.Equals(shreddedFile.FilePath))
                            {
                                oldShreddedFile.SubtractFrom(deleteShreds);
                            }
                        }

                        foreach (FileShred shred in deleteShreds)
                        {
                            // delete every shred file. they are not deleted as version later as ptactically they do not represent 
                            // versions to be monitored (but this could be changes, of course but even here it would need to be moved later 
                            // from shreds directory as files not to be listed)
                            fileAccess.DeleteFile(shreddedFile.GetShredFileName(shred.Checksum), progressMonitor);
                        }

                        fileAccess.DeleteFile(shreddedFile.RestoreBatFileName, progressMonitor);
                        fileAccess.DeleteFile(shreddedFile.ShreddedFilePath, progressMonitor);

                        // Checked only after the deletes above, so the shreds directory is removed
                        // once its last entry is gone.
                        if (!fileAccess
                            .ListEntries(
                                dataStore.GetShredsDirectoryOfName(fileVersion.FullName))
                            .Any())
                        {
                            fileAccess
                                .DeleteDirectory(dataStore
                                    .GetShredsDirectoryOfName(fileVersion.FullName));
                        }

                        return true;
                    }

                    return false;
                };
        }

        public static string GetShredsDirectoryOfName(this DataStore dataStore, string fullName)
        {
            return PathUtilities.CombinePaths(dataStore.GetStoreDirectoryOfName(fullName), SHREDS_DIRECTORY);
        }

        public static FileVersion GetShreddedFileVersion(this DataStore dataStore, string fullName, System.DateTime changeDate, long length, byte[] checksum)
        {
            return
                dataStore
                    .GetFileVersion(
                    fullName,
                    changeDate,
                    length,
                    checksum,
                    SHREDDED_FILE_STORAGE_FILE_EXTENSION);
        }

        public static IEnumerable<IShreddedFile> GetAllFileVersionsAsShreddedFile(this DataStore dataStore, string fullName)
        {
            // The query is lazy: each enumeration lists the versions again and reads every
            // matching ShreddedFile through dataStore.FileAccess, dropping those for which Read
            // returns null.
            return
                dataStore
                    .FindAllFileVersions(fullName, true)
                    .Where(e => e.GetAdditionalStorageFileExtension(false).Equals(SHREDDED_FILE_STORAGE_FILE_EXTENSION))
                    .Select(e => ShreddedFile.Read(e.StorePath, dataStore.FileAccess))
                    .Where(e => e != null);
        }

        public static bool IsShreddedFileVersion(this FileVersion fileVersion)
        {
            return fileVersion.GetAdditionalStorageFileExtension(false).Equals(SHREDDED_FILE_STORAGE_FILE_EXTENSION);
        }
	}
}
