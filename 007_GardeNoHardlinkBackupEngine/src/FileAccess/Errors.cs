/*
 * Message templates and words for file-system errors, used as composite format strings with {0}
 * and {1} filled by the caller; no other text exists for them.
 */
namespace GardeNo.HardlinkBackup.Engine.FileAccess
{
    /// <summary>
    /// The messages FileSystemEntryUtilities formats. No texts for them exist: each is its resource name followed
    /// by the placeholders the callers fill.
    /// </summary>
    internal static class Errors
    {
        internal const string GETTING_FILE_SYSTEM_SECURITY_OF_FILE_FAILED = "GETTING_FILE_SYSTEM_SECURITY_OF_FILE_FAILED: {0}";
        internal const string GETTING_FILE_SYSTEM_SECURITY_OF_DIRECTORY_FAILED = "GETTING_FILE_SYSTEM_SECURITY_OF_DIRECTORY_FAILED: {0}";
        internal const string GETTING_FILE_SYSTEM_SECURITY_FAILED = "GETTING_FILE_SYSTEM_SECURITY_FAILED: {0} {1}";
        internal const string GETTING_FILE_SYSTEM_ENTRY_INFO_FAILED = "GETTING_FILE_SYSTEM_ENTRY_INFO_FAILED: {0}";
        internal const string GETTING_FILE_TIME_FAILED = "GETTING_FILE_TIME_FAILED: {0}";
        internal const string GETTING_LAST_WRITE_TIME_FAILED = "GETTING_LAST_WRITE_TIME_FAILED: {0}";
        internal const string GETTING_LAST_ACCESS_TIME_FAILED = "GETTING_LAST_ACCESS_TIME_FAILED: {0}";
        internal const string DIRECTORY_SECURITY_MISSING = "DIRECTORY_SECURITY_MISSING: {0}";
        internal const string FILE_SECURITY_MISSING = "FILE_SECURITY_MISSING: {0}";
        /// <summary>
        /// The mismatch header has no placeholder and ends in a colon.
        /// </summary>
        internal const string SETTING_FILE_TIMES_MISMATCH = "SETTING_FILE_TIMES_MISMATCH:";
        /// <summary>
        /// The time-mismatch pieces start with a space, so each reads cleanly after the header or
        /// after the ',' separator, e.g. "SETTING_FILE_TIMES_MISMATCH: CREATION_TIME_MISMATCH a b".
        /// </summary>
        internal const string CREATION_TIME_MISMATCH = " CREATION_TIME_MISMATCH {0} {1}";
        internal const string MODIFICATION_TIME_MISMATCH = " MODIFICATION_TIME_MISMATCH {0} {1}";
        internal const string ACCESS_TIME_MISMATCH = " ACCESS_TIME_MISMATCH {0} {1}";
        internal const string FILE_TIME_MISMATCH_SEPARATOR = ",";
        internal const string FILE_TIME_MISMATCH_PATH = " FILE_TIME_MISMATCH_PATH {0}";
        internal const string SETTING_FILE_TIMES_FAILED = "SETTING_FILE_TIMES_FAILED: {0}";
        internal const string SETTING_CREATION_TIME_FAILED = "SETTING_CREATION_TIME_FAILED: {0}";
        internal const string SETTING_MODIFICATION_TIME_FAILED = "SETTING_MODIFICATION_TIME_FAILED: {0}";
        internal const string SETTING_ACCESS_TIME_FAILED = "SETTING_ACCESS_TIME_FAILED: {0}";
        /// <summary>
        /// The two placeholders here take two values, as in the mismatch pieces above.
        /// </summary>
        internal const string INVALID_CREATION_TIME = "INVALID_CREATION_TIME: {0} {1}";
        internal const string INVALID_MODIFICATION_TIME = "INVALID_MODIFICATION_TIME: {0} {1}";
        internal const string INVALID_ACCESS_TIME = "INVALID_ACCESS_TIME: {0} {1}";
    }

    /// <summary>
    /// Plain words without placeholders, for example for filling the {0} or {1} of
    /// GETTING_FILE_SYSTEM_SECURITY_FAILED.
    /// </summary>
    internal static class Strings
    {
        internal const string DIRECTORY = "DIRECTORY";
        internal const string FILE = "FILE";
    }
}
