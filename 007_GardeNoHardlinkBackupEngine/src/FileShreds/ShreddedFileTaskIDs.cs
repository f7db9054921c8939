/*
 * Holds three progress task IDs for shred processing, verification and synchronization, plus the
 * argument key names that go with them. Keeping them as constants means every place that builds or
 * reads these tasks uses identical strings.
 */
namespace GardeNo.HardlinkBackup.Engine.FileShreds
{
    public static class ShreddedFileTaskIDs
    {
        public const string SHRED_PROCESS_BLOCK = "ShredProcessBlock";
        public const string SHRED_VERIFY_BLOCK = "ShredVerifyBlock";
        public const string SYNCHRONIZE_SHREDDED_FILE = "SynchronizeShreddedFile";

        public const string ARG_SHRED_NUMBER = "ShredNumber";
        public const string ARG_SHRED_CHECKSUM = "ShredChecksum";
        public const string ARG_SHRED_ORIGIN = "ShredOrigin";
        public const string ARG_SHRED_FILEPATH = "ShredFilePath";
        public const string ARG_SHRED_EXISTING_FILEPATH = "ShredExistingFilePath";
        public const string ARG_SHRED_EXISTING_SHRED_FILEPATH = "ShredExistingShredFilePath";
        public const string ARG_SHRED_EXISTING_SHRED_NUMBER = "ShredExistingShredNumber";

    }
}
