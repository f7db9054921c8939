using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using GardeNo.HardlinkBackup.Engine.FileShreds;
using GardeNo.Utilities;


namespace GardeNo.HardlinkBackup.Engine.DS
{
	/// <summary>
	/// One stored version of a file: its original name, change time, length, SHA-256 checksum,
	/// place in the store and storage format.
	/// </summary>
	public class FileVersion : IEquatable<FileVersion>
	{
		/// <summary>
		/// Index 0 is unused on purpose; Create passes the file name as argument 0 but the stored
		/// name starts with the timestamp.
		/// </summary>
		public const string FILEVERSION_NAME_PATTERN = "{1}_{2:X}_{3}.{4}";

		public const char FILEVERSION_NAME_PART_SEPARATOR = '_';

		public const int FILEVERSION_NAME_START_CHANGE_DATE = 0;

		/// <summary>
		/// The maximum different between two times that is accepted for them still being equal.
		/// </summary>
		public static readonly TimeSpan MAX_TIMEDIFFERENCE = TimeSpan.FromMilliseconds(1000);

		/// <summary>
		/// 15 timestamp characters plus the separator: the hex length always starts at index 16.
		/// </summary>
		public static readonly int FILEVERSION_NAME_START_LENGTH = 16;

		public const string FILETYPE_ENCRYPTED_EXTENSION = "hcr";

		public const string FILETYPE_COMPRESSED_EXTENSION = "gz";

		public const string TIMESTAMP_PATTERN = "yyyyMMdd-HHmmss";

		public const string LOG_TIMESTAMP_PATTERN = "yyyy-MM-dd HH:mm.ss";


		/// <summary>
		/// SHA-256 has 256 bits, so HASH_SIZE is 32 bytes, i.e. 64 hex characters in a version
		/// name.
		/// </summary>
		private readonly static int HASH_SIZE = new SHA256Managed().HashSize >> 3;

		/// <summary>
		/// A fixed culture keeps timestamps in version names the same regardless of the machine's
		/// regional settings.
		/// </summary>
		public readonly static CultureInfo CULTURE_INFO_EN = new CultureInfo("en");


		private readonly string _fullName;

		private long _length = -1;

		private readonly string _storePath;

		private readonly DateTime _versionTime;

		private readonly byte[] _checksum;

		private readonly StorageFormat _storageFormat;


        /// <summary>
        /// Creates a FileVersion object from version meta information
        /// </summary>
        /// <param name="fullName">file name</param>
        /// <param name="versionTime"></param>
        /// <param name="length">the initial length of the entry</param>
        /// <param name="checksum"></param>
        /// <param name="storePath">only used as path to file version in store directory</param>
        /// <param name="storageFormat">storage format of this FileVersion</param>
        public FileVersion(string fullName, DateTime versionTime, long length, byte[] checksum, string storePath, StorageFormat storageFormat = StorageFormat.Normal)
		{
			ArgumentChecker.CheckNotNull(fullName, "fullName");
			ArgumentChecker.CheckNotNull(storePath, "storePath");

			// Interned because many versions share the same full name, so they share one string
			// instance.
			_fullName = string.Intern(fullName);

			_versionTime = versionTime;
			_length = length;
			_checksum = checksum;
			_storePath = storePath;
			_storageFormat = storageFormat;
		}

        /// <summary>
        /// Creates a FileVersion object from version meta information
        /// </summary>
        /// <param name="fullName">file name</param>
        /// <param name="versionTime"></param>
        /// <param name="length">the initial length of the entry</param>
        /// <param name="checksumString"></param>
        /// <param name="storePath">The path to the file version in store directory.</param>
        /// <param name="storageFormat">storage format of this FileVersion</param>
        public FileVersion(string fullName, System.DateTime versionTime, long length, string checksumString, string storePath, StorageFormat storageFormat = StorageFormat.Normal) :
			this(fullName, versionTime, length, ParseChecksumString(checksumString), storePath, storageFormat)
		{
		}


        /// <summary>
        /// Creates a FileVersion object from version meta information.
        /// Should only be used as an utility tool in the factory.
        /// </summary>
        /// <param name="fullName">file name</param>
        /// <param name="changeDate">the change date of the file</param>
        /// <param name="length">the initial length of the entry</param>
        /// <param name="checksum">the calculated checksum of the file</param>
        /// <param name="storageFormat">storage format of this FileVersion</param>
        /// <param name="storeDirectory">Only used as directory of the future target file in the store.</param>
        /// <param name="additionalFileExtension">optional file extension to append (f.e. "shreds")</param>
        public static FileVersion Create(string fullName, DateTime changeDate, long length, byte[] checksum, StorageFormat storageFormat, string storeDirectory, string additionalFileExtension = null)
		{
			ArgumentChecker.CheckNotNull(fullName, "fullName");
			ArgumentChecker.CheckNotNull(checksum, "checksum");
			// Only 32-byte checksums are accepted, so every name has a 64-character checksum part
			// that ParseFromFileName can cut out by length.
			ArgumentChecker.CheckTrue(checksum.Length == HASH_SIZE, "checksum");

			// Example: length 26, timestamp part "yyyyMMdd-HHmmss", and a .txt file give
			// "<timestamp>_1A_<64 hex>.txt", or ".gz.hcr" instead of ".txt" when encrypted and
			// compressed.
			string fileName = string.Format(
				FILEVERSION_NAME_PATTERN,
				PathUtilities.GetFileName(fullName, false),
				changeDate.ToString(TIMESTAMP_PATTERN, CULTURE_INFO_EN),
				length,
				ByteArrayToString(checksum),
				GetStoreFileExtension(fullName, storageFormat, additionalFileExtension));

			string storePath = PathUtilities.CombinePaths(storeDirectory, fileName);

			return new FileVersion(fullName, changeDate, length, checksum, storePath, storageFormat);
		}

        /// <summary>
        /// Creates the file version file extension based off the file name. 
        /// </summary>
        /// <param name="fullName"></param>
        /// <param name="storageFormat">the storage format of the data</param>
        /// <param name="additionalFileExtension">optional initial additional extension</param>
        /// <param name="alwaysKeepFileExtension">wether to always keep the original file name</param>
        /// <returns></returns>
        public static string GetStoreFileExtension(string fullName, StorageFormat storageFormat, string additionalFileExtension = null, bool alwaysKeepFileExtension = false)
        {
            // With no name there is no extension to build, and null is returned rather than an
            // empty string.
            if (string.IsNullOrEmpty(fullName))
            {
                return null;
            }

            var builder = new StringBuilder();
            // An encrypted version drops the original extension unless it is requested, so the
            // stored name does not show the file type.
            if (!storageFormat.IsEncrypted() || alwaysKeepFileExtension)
            {
                builder.Append(PathUtilities.GetFileExtension(fullName, false));
			}

			if (!string.IsNullOrEmpty(additionalFileExtension))
			{
				// Avoids a double dot when the extra extension already starts with one.
				if (builder.Length > 0 && !additionalFileExtension.StartsWith(".")) 
				{
					builder.Append(".");
                }

                builder.Append(additionalFileExtension);
            }

            // Order is fixed: original extension, extra extension, then "gz", then "hcr"; the
            // parsing code relies on .hcr being outermost.
            if (storageFormat.IsCompressed())
            {
                if (builder.Length > 0)
                {
                    builder.Append(".");
                }

                builder.Append(FILETYPE_COMPRESSED_EXTENSION);
            }

            if (storageFormat.IsEncrypted())
            {
                if (builder.Length > 0)
                {
                    builder.Append(".");
                }

                builder.Append(FILETYPE_ENCRYPTED_EXTENSION);
            }

            return builder.ToString();
		}


        /// <summary>
        /// Cuts off encryption and compression file extensions and returns them both.
        /// </summary>
        /// <param name="fullName"></param>
        /// <param name="storePath">may be null</param>
        /// <param name="cutExtensions">the cut extensions that hat been cut after storePath</param>
        /// <returns></returns>
        private static string CutCryptExtensions(string fullName, string storePath, out string cutExtensions)
        {
            if (string.IsNullOrEmpty(storePath))
            {
                cutExtensions = string.Empty;
                return storePath;
            }

            cutExtensions = string.Empty;

            // cut crypto and gzip extensions
            string extensions;

            // .hcr is cut first, then .gz, and each cut part is put in front of what was cut
            // before, so ".gz.hcr" keeps its order.
            storePath = CutCryptExtension(fullName, storePath, ".hcr", out extensions);
            cutExtensions = extensions + cutExtensions;

            storePath = CutCryptExtension(fullName, storePath, ".gz", out extensions);
            cutExtensions = extensions + cutExtensions;

            return storePath;
        }

        private static string CutCryptExtension(string fullName, string storePath, string extension, out string cutExtension)
        {
            // The extension is not cut if the original name itself ends with it, e.g. a stored
            // "a.gz" file that was never compressed by the store.
            if (storePath.EndsWith(extension) && !fullName.EndsWith(extension))
            {
                cutExtension = extension;
                return storePath.Substring(0, storePath.Length - extension.Length);
            }
            cutExtension = string.Empty;
            return storePath;
        }


        /// <summary>
        /// The name of the file without path and extension and without crypt extension.
        /// </summary>
        public string FullName
		{
			get { return _fullName; }
		}

		/// <summary>
		/// Reference to the version file.
		/// </summary>
		public string StorePath
		{
			get { return _storePath; }
		}

        /// <summary>
        /// The file name from original file.
        /// </summary>
        public string FileName
        {
            get { return PathUtilities.GetFileName(_fullName, false); }
        }

        /// <summary>
        /// The name of the file without path and without crypt extension and without a dot.
        /// </summary>
        public string FileExtension
        {
            get { return PathUtilities.GetFileExtension(_fullName, false); }
        }

        /// <summary>
        /// The name of the file without path and without crypt extension and with a dot.
        /// </summary>
        public string FileExtensionWithDot
        {
            get { return PathUtilities.GetFileExtension(_fullName, true); }
        }

        /// <summary>
        /// The exact time of when the change has occurred.
        /// </summary>
        public DateTime VersionTime
		{
			get { return _versionTime; }
		}

		/// <summary>
		/// The exact version time for this file version.
		/// </summary>
		public string VersionTimeAsString
		{
			get { return _versionTime.ToString(LOG_TIMESTAMP_PATTERN); }
		}

        /// <summary>
        /// The length of the file.
        /// </summary>
        public long Length
		{
			get { return _length; }
		}

		public byte[] Checksum
		{
			get { return _checksum; }
		}

		public string ChecksumString
		{
			get { return ByteArrayToString(_checksum); }
		}

		public StorageFormat StorageFormat
		{
			get { return _storageFormat; }
		}


        /// <summary>
        /// Gets the file extension that the StorePath has in addition to the FullName.
        /// Included the storageFormat specific extensions .gz or .hcr. (always removed first so the front part is found quickly)
        /// </summary>
        /// <param name="includeStorageFormatExtensions">Wether to include the quickly found storage format extensions .gz and .hcr</param>
        /// <returns></returns>
        public string GetAdditionalStorageFileExtension(bool includeStorageFormatExtensions)
        {
            string cryptExtensionsOnly, storageFormatExtensions;

            // Strips the storage-format extensions first so that the last remaining extension is
            // the extra one, e.g. "shreds".
            cryptExtensionsOnly = PathUtilities.GetFileExtension(CutCryptExtensions(_fullName, _storePath, out storageFormatExtensions), false);
            
            // in case the full name has the crypt extension as suffix
            // remove it to get a clean result
            if (PathUtilities.GetFileExtension(_fullName, false).Equals(cryptExtensionsOnly))
            {
                cryptExtensionsOnly = string.Empty;
            }

            return includeStorageFormatExtensions ? cryptExtensionsOnly + storageFormatExtensions : cryptExtensionsOnly;
        }

        public FileVersion ChangeChecksum(long length, byte[] checksum)
		{
			// A new checksum or length changes the stored name, so a new version is built in the
			// same directory with the same extra extension.
			return Create(_fullName, _versionTime, length, checksum, _storageFormat, PathUtilities.GetParentPath(_storePath, false), GetAdditionalStorageFileExtension(false));
		}

		public FileVersion ChangeStorage(string storePath, StorageFormat attributes)
		{
			// Only the storage changes; name, time, length and checksum stay, so the result equals
			// this version.
			return new FileVersion(_fullName, _versionTime, _length, _checksum, storePath, attributes);
		}


		/// <summary>
		/// Parses the essential meta data of a file version from a log line.
		/// </summary>
		/// <param name="fullName">The file's full name without version meta data.</param>
		/// <param name="path">contains the full path to the file version in the zip store directory</param>
		/// <param name="streamName">contains the Zip entry name with alternative data stream</param>
		public static FileVersion ParseFromFileName(string fullName, string path, out string streamName)
		{
			ArgumentChecker.CheckNotNull(path, "path");

			string file;
			// The stream part is split off first, so that the checks below see only the file name.
			streamName = PathUtilities.GetAlternativeDataStreamName(path, true, out file);

			// check part separator
			if (file.Length < FILEVERSION_NAME_START_LENGTH || file[FILEVERSION_NAME_START_LENGTH - 1] != FILEVERSION_NAME_PART_SEPARATOR)
			{
				streamName = null;
				return null;
			}
			StorageFormat storageFormat = StorageFormat.Normal;

			// search on end of name for extensions
			string cutExtension = PathUtilities.GetFileExtension(fullName, true);

			// An encrypted name no longer carries the original extension, so the compression check
			// must not expect it.
			if (IsEncryptedFileVersionName(file))
			{
				storageFormat |= StorageFormat.Encrypted;
				cutExtension = null;
			}

			if (IsCompressedFileVersionName(file, cutExtension))
			{
				storageFormat |= StorageFormat.Compressed;
			}

			System.DateTime changeDate;
			int indexPathSeparator;
			long length;
			try
			{
				// date-string.Length == 15
				changeDate = System.DateTime.ParseExact(file.Substring(0, 15), TIMESTAMP_PATTERN, CULTURE_INFO_EN);

				// The length is hex and ends at the next separator after index 16.
				indexPathSeparator = file.IndexOf(FILEVERSION_NAME_PART_SEPARATOR, FILEVERSION_NAME_START_LENGTH);
				if (indexPathSeparator < 0)
				{
					streamName = null;
					return null;
				}

				length = long.Parse(file.Substring(FILEVERSION_NAME_START_LENGTH, indexPathSeparator - FILEVERSION_NAME_START_LENGTH), NumberStyles.HexNumber);
			}
			catch (FormatException)
			{
				streamName = null;
				return null;
			}

			// Takes exactly 64 hex characters after the length; a shorter rest throws
			// ArgumentOutOfRangeException, which is not caught here.
			byte[] checksum = ParseChecksumString(file.Substring(indexPathSeparator + 1, HASH_SIZE * 2).ToLowerInvariant());

			return new FileVersion(fullName, changeDate, length, checksum, path, storageFormat);
		}

        public static bool IsEncryptedFileVersionName(string storePath)
        {
            return
                !string.IsNullOrEmpty(storePath)
                && (storePath.EndsWith(".hcr") || storePath.EndsWith(FileShredStrategy.STORAGE_FILE_FILE_EXTENSION.DefaultValue.ToString()));
        }

        public static bool IsCompressedFileVersionName(string storePath, string realExtension = null)
        {
            // With a real extension the check becomes e.g. ".txt.gz", so a file that was itself
            // named ".gz" is not taken as compressed.
            var extension = realExtension != null ? realExtension + "." : ".";

            return 
                !string.IsNullOrEmpty(storePath)
                && (storePath.EndsWith(extension + "gz") || storePath.EndsWith(extension + "gz.hcr"));
        }

		public override string ToString()
		{
			return string.Format(
				"{0} FullFileName='{1}' VersionTime='{2}' Length='{3}' StorageFormat='{4}' Checksum='{5}'",
				GetType().Name,
				_fullName,
				_versionTime,
				_length,
				_storageFormat,
				ChecksumString);
		}

		public bool Equals(FileVersion other)
		{
			if (other == null)
			{
				return false;
			}

			if (ReferenceEquals(this, other))
			{
				return true;
			}

			// Equality ignores storage format and store path, and treats times less than a second
			// apart as equal.
			return
				string.Equals(_fullName, other._fullName)
				&& (CompareDateTimes(_versionTime, other._versionTime) == 0)
				&& _length == other._length
				&& BytesEqual(_checksum, other._checksum);
		}

		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}

			if (ReferenceEquals(this, obj))
			{
				return true;
			}

			if (obj.GetType() != this.GetType())
			{
				return false;
			}

			return Equals((FileVersion)obj);
		}

		/// <summary>
		/// The version time is left out of the hash because equal versions may differ in time by up
		/// to a second.
		/// </summary>
		public override int GetHashCode()
		{
			unchecked
			{
				int checksumHash = 0;
				if (_checksum != null)
				{
					foreach (var b in _checksum)
					{
						// Unchecked, so the rolling hash may overflow without throwing.
						checksumHash = checksumHash * 31 + b;
					}
				}

				return 
					((_fullName != null ? _fullName.GetHashCode() : 0) * 397 
					^  _length.GetHashCode()) * 397
					^ checksumHash;
			}
		}


		internal static string ByteArrayToString(byte[] bytes)
		{
			if (bytes == null)
			{
				return null;
			}

			var result = new StringBuilder();
			foreach (var b in bytes)
			{
				// Uppercase hex, two characters per byte; parsing is case-insensitive, so
				// lowercase names are read back as well.
				result.Append(b.ToString("X02"));
			}
			return result.ToString();
		}

		internal static byte[] ParseChecksumString(string checksum)
		{
			if (checksum == null)
			{
				return null;
			}

			// An odd-length string loses its last character; non-hex characters throw
			// FormatException.
			var result = new byte[checksum.Length / 2];
			for (var i = 0; i < result.Length; i++)
			{
				result[i] = byte.Parse(checksum.Substring(i * 2, 2), NumberStyles.HexNumber);
			}
			return result;
		}

		internal static bool BytesEqual(byte[] first, byte[] second)
		{
			if (first == null && second == null)
			{
				return true;
			}

			if (first == null || second == null)
			{
				return false;
			}

			if (first.Length != second.Length)
			{
				return false;
			}

			for (var i = 0; i < first.Length; i++)
			{
				if (first[i] != second[i])
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Compares two dates, treating them as equal if their difference is less than <see cref="MAX_TIMEDIFFERENCE"/>.
		/// </summary>
		/// <param name="first">the first time</param>
		/// <param name="second">the second time</param>
		/// <returns>0 if the times are equal, 1 if the first is later, -1 otherwise.</returns>
		internal static int CompareDateTimes(DateTime first, DateTime second)
		{
			ArgumentChecker.CheckNotNull(first, "first");
			ArgumentChecker.CheckNotNull(second, "second");
			ArgumentChecker.CheckNotNull(second, "second");

			// Example: times 900 ms apart compare as equal (0), while 1000 ms apart give 1 or -1.
			long diffTicks = first.Ticks - second.Ticks;

			if (Math.Abs(diffTicks) < MAX_TIMEDIFFERENCE.Ticks)
			{
				return 0;
			}
			else if (diffTicks >= 0)
			{
				return 1;
			}
			else
			{
				return -1;
			}
		}

		// Names the index and HelperData use for the helpers above.
		internal static int CompareDateTime(DateTime first, DateTime second) => CompareDateTimes(first, second);

		internal static bool SpanEquals(byte[] first, byte[] second) => BytesEqual(first, second);

		internal static string ChecksumToString(byte[] checksum) => ByteArrayToString(checksum);

		internal static string checksumToString(byte[] checksum) => ByteArrayToString(checksum);

		internal static byte[] checksumFromString(string checksum) => ParseChecksumString(checksum);
	}
}
