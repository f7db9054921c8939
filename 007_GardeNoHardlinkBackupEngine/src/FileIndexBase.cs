using System;

namespace GardeNo.HardlinkBackup.Engine
{
	/// <summary>
	/// Base class for indexing functions.
	/// </summary>
	public class FileIndexBase
	{
		/// <summary>
		/// Default file name for file index information.
		/// </summary>
		public const String DEFAULT_INDEX_FILENAME = "index.hbi";

		/// <summary>
		/// Pattern for date time.
		/// </summary>
		public const String TIMESTAMP_PATTERN = "yyyy-MM-dd HH:mm:ss.fffffff";

		/// <summary>
		/// Tag for file index element.
		/// </summary>
		protected const String TAG_FILEINDEX = "fileindex";

		/// <summary>
		/// Tag for directory element.
		/// </summary>
		protected const String TAG_DIRECTORY = "directory";

		/// <summary>
		/// Tag for junction element.
		/// </summary>
		protected const String TAG_JUNCTION = "junction";

		/// <summary>
		/// Tag for directory symlink element.
		/// </summary>
		protected const String TAG_DIRECTORYSYMLINK = "directorysymlink";

		/// <summary>
		/// Tag for file element.
		/// </summary>
		protected const String TAG_FILE = "file";

		/// <summary>
		/// Tag for hardlink element.
		/// </summary>
		protected const String TAG_HARDLINK = "hardlink";

		/// <summary>
		/// Tag for symlink element.
		/// </summary>
		protected const String TAG_SYMLINK = "symlink";

		/// <summary>
		/// Tag for target element.
		/// </summary>
		protected const String TAG_TARGET = "target";

		/// <summary>
		/// Attribute name for version.
		/// </summary>
		protected const String ATT_VERSION = "version";

		/// <summary>
		/// Attribute name for creation date.
		/// </summary>
		protected const String ATT_CREATION_DATE = "creationDate";

		/// <summary>
		/// Attribute name for file length.
		/// </summary>
		protected const String ATT_LENGTH = "length";

		/// <summary>
		/// Attribute name for element name.
		/// </summary>
		protected const String ATT_NAME = "name";

		/// <summary>
		/// Attribute name for changed content.
		/// </summary>
		protected const String ATT_CHANGED = "changed";

		/// <summary>
		/// Attribute name for check sum.
		/// </summary>
		protected const String ATT_CHECKSUM = "checksum";

		/// <summary>
		/// Attribute name for syslink target.
		/// </summary>
		protected const String ATT_TARGET = "target";

		/// <summary>
		/// Attribute name for path.
		/// </summary>
		protected const String ATT_PATH = "path";
	}
}
