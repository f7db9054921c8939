using GardeNo.Transfer;

namespace GardeNo.HardlinkBackup.Engine.FileShreds
{
    /// <summary>
    /// Parameters of storing shredded files; only the file extension of a shredded version in the
    /// data store is defined (read by DataStoreShreddedFileExtension and FileVersion).
    /// </summary>
    public class FileShredStrategy
    {
        public static readonly PropertyDefinition STORAGE_FILE_FILE_EXTENSION = PropertyDefinition.Register<StorageFileFileExtensionParam, FileShredStrategy>(
            "StorageFileFileExtension", new StorageFileFileExtensionParam(ShreddedFile.SHREDS_DIRECTORY_EXTENSION));

        public class StorageFileFileExtensionParam
        {
            public StorageFileFileExtensionParam(string fileExtension)
            {
                FileExtension = fileExtension;
            }

            /// <summary>The extension with its leading dot, e.g. ".shreds".</summary>
            public string FileExtension { get; }

            public override string ToString() => FileExtension;
        }
    }

    /// <summary>Message codes of the shred steps (the BackupException message doubles as its code).</summary>
    internal static class ResourceIdentifier
    {
        public const string BackupExcWithXFsoPaths = nameof(BackupExcWithXFsoPaths);
    }
}
