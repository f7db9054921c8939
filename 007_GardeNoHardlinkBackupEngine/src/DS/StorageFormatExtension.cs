/*
 * Flag tests on StorageFormat: each method masks the value with one flag and is true when that
 * flag is set, whatever else is set; DataStoreIndex uses IsAlias to decide whether to resolve.
 */
namespace GardeNo.HardlinkBackup.Engine.DS
{
    public static class StorageFormatExtension
    {
        #region Public Methods

        public static bool IsCompressed(this StorageFormat storageFormat)
        {
            return (storageFormat & StorageFormat.Compressed) == StorageFormat.Compressed;
        }

        public static bool IsEncrypted(this StorageFormat storageFormat)
        {
            return (storageFormat & StorageFormat.Encrypted) == StorageFormat.Encrypted;
        }

        public static bool IsAlias(this StorageFormat storageFormat)
        {
            return (storageFormat & StorageFormat.Alias) == StorageFormat.Alias;
        }

        #endregion
    }
}
