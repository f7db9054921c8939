/*
 * Holds the shared names of the backup index format: the default index file name, the timestamp
 * pattern, and the XML-style element tags and attribute names. Derived classes use them when
 * reading and writing the index.
 */
namespace GardeNo.HardlinkBackup.Engine.Workers.Index
{
    public class FileIndexBase
    {
        public const string DEFAULT_INDEX_FILENAME = "index.hbi";

        /// <summary>
        /// A .NET custom format with a 24-hour clock and seven fractional-second digits, the full
        /// tick precision of DateTime; writing and parsing must use the same pattern.
        /// </summary>
        public const string TIMESTAMP_PATTERN = "yyyy-MM-dd HH:mm:ss.fffffff";

        /// <summary>
        /// These are protected, so only derived index classes see the tag and attribute names.
        /// </summary>
        protected const string TAG_FILEINDEX = "fileindex";
        protected const string TAG_DIRECTORY = "directory";
        protected const string TAG_JUNCTION = "junction";
        protected const string TAG_DIRECTORYSYMLINK = "directorysymlink";
        protected const string TAG_FILE = "file";
        protected const string TAG_HARDLINK = "hardlink";
        protected const string TAG_SYMLINK = "symlink";
        protected const string TAG_SHREDDEDFILE = "shreddedfile";
        protected const string TAG_TARGET = "target";

        protected const string ATT_VERSION = "version";
        protected const string ATT_CREATION_DATE = "creationDate";
        protected const string ATT_LENGTH = "length";
        protected const string ATT_NAME = "name";
        protected const string ATT_CHANGED = "changed";
        protected const string ATT_CHECKSUM = "checksum";
        protected const string ATT_TARGET = "target";
        protected const string ATT_PATH = "path";
        protected const string ATT_UNCHECKED = "unchecked";
    }
}
