/*
 * Base for file descriptions that store the path split into parent directory and name, plus
 * optional target paths and alternate data stream entries, all in one interned string array.
 * Subclasses supply the attributes, length, checksum and error state. This class derives the fill
 * level from them, converts checksums to and from hex, and orders entries by kind, modification
 * time, length and checksum. Equals is built on that ordering, so two entries are equal when
 * CompareTo returns 0. Extended carries arbitrary application data alongside the entry and is
 * copied together with the checksum.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using GardeNo.IO.FileAccess;
using GardeNo.Utilities;


namespace GardeNo.IO.FileInfo
{
	[Serializable]
	public abstract class AbstractFileInfo : IFileInfo
	{
		/// <summary>
		/// Index 0 holds the parent directory and index 1 the name, followed by the target paths
		/// and then the prefixed stream entries; the getters below rely on this order.
		/// </summary>
		private readonly string[] paths;
		private readonly FileType fileType;
		/// <summary>
		/// Backs Extended and is the only mutable field here.
		/// </summary>
		private object extened;

		public abstract IFileAttributes Attributes { get; }
		public abstract bool HasError { get; }
		public abstract Exception Error { get; }
		public abstract long Length { get; }
		public abstract byte[] Checksum { get; set; }

		/// <summary>
		/// Copies the file information (CreationTime, LastWriteTime, LastAccessTime, Attributes, Security, FileSize)
		/// but does not copy any checksums.
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		public abstract IFileInfo CopyTo(string path);
		public abstract IFileInfo CopyTo(FileType fileType, string path, params string[] targetPaths);
		public abstract IFileInfo CopyToWithStreams(FileType fileType, string path, params string[] streamNames);

		public abstract void CopySecurityFrom(IFileInfo source);


		/// <summary>
		/// Shared empty result for TargetPaths.
		/// </summary>
		private static readonly string[] so = new string[0];
		protected AbstractFileInfo(FileType fileType, string path,
			string[] alternativeDataStreams = null, params string[] targetPaths)
		{
			ArgumentChecker.CheckNotNull(path, nameof(path));
			ArgumentChecker.CheckAllNotNull(targetPaths, nameof(targetPaths));
			ArgumentChecker.CheckAllNotNull(alternativeDataStreams, nameof(alternativeDataStreams));

			this.fileType = fileType;

			// A null array counts as empty, so the path array always has at least the two slots
			// for parent and name.
			int targetPathsCount = targetPaths == null ? 0 : targetPaths.Length;
			int alternativeDataStreamsCount = alternativeDataStreams == null ? 0 : alternativeDataStreams.Length;

			paths = new string[2 + targetPathsCount + alternativeDataStreamsCount];

			// Interning lets the many entries in one directory share a single parent string
			// instance.
			paths[0] = string.Intern(PathUtilities.GetParentPath(path, false));
			// When the path has no parent and no simple directory prefix, the whole cleaned path
			// in short form is kept as the name instead of a name extracted from it.
			if (!string.IsNullOrEmpty(paths[0]) || PathUtilities.HasSimpleDirectoryPrefix(path))
			{
				paths[1] = string.Intern(PathUtilities.GetFileName(path, true));
			}
			else
			{
				paths[1] = string.Intern(PathUtilities.GetShortPath(PathUtilities.GetCleanPathName(path)));
			}

			for (int idx = 0; idx < targetPathsCount; idx++)
			{
				paths[2 + idx] = string.Intern(targetPaths[idx]);
			}

			for (int idx = 0; idx < alternativeDataStreamsCount; idx++)
			{
				// Stream entries carry the stream prefix so the getters can tell them apart from
				// target paths.
				string streamName = PathUtilities.GetAlternativeDataStreamName(alternativeDataStreams[idx], false);
				paths[2 + targetPathsCount + idx] = string.Intern(MountManager.ADS_PREFIX + streamName);
			}
		}

		/// <summary>
		/// file path of the file system entry
		/// </summary>
		public string FilePath
		{
			// Rebuilt from parent and name on each call.
			get { return PathUtilities.CombinePaths(paths[0], paths[1]); }
		}

		/// <summary>
		/// file name without directory path
		/// </summary>
		public string FileName
		{
			get { return paths[1]; }
		}

		/// <summary>
		/// DirectoryPath of the file system entry's parent directory 
		/// </summary>
		public string DirectoryPath
		{
			get { return paths[0]; }
		}

		public FileType FileType
		{
			get { return fileType; }
		}

		/// <summary>
		/// sets/gets the checksum in hexadecimal representation
		/// </summary>
		public string ChecksumAsString
		{
			get { return ChecksumToString(Checksum); }
			set { Checksum = StringToChecksum(value); }
		}

		/// <summary>
		/// an enumeration of the fields which are filled with valid values
		/// </summary>
		public virtual FileInfoFillLevel FillLevel
		{
			get
			{
				// Each flag is set when its value differs from the empty marker: zero attributes,
				// DateTime.MinValue times, null security, checksum or Extended, or a negative
				// length.
				FileInfoFillLevel result = FileInfoFillLevel.Empty;
				if (FilePath != null)
				{
					result |= FileInfoFillLevel.FilePath;
				}
				if (Attributes.Attributes != 0)
				{
					result |= FileInfoFillLevel.FileAttributes;
				}
				if (!Attributes.CreationTime.Equals(DateTime.MinValue))
				{
					result |= FileInfoFillLevel.CreationTime;
				}
				if (!Attributes.ModificationTime.Equals(DateTime.MinValue))
				{
					result |= FileInfoFillLevel.ModificationTime;
				}
				if (!Attributes.AccessTime.Equals(DateTime.MinValue))
				{
					result |= FileInfoFillLevel.AccessTime;
				}
				if (Attributes.SecurityDescription != null)
				{
					result |= FileInfoFillLevel.Security;
				}
				// A length of 0 still counts as filled; only negative values such as -1 mean
				// unknown.
				if (Length >= 0)
				{
					result |= FileInfoFillLevel.Length;
				}
				if (Checksum != null)
				{
					result |= FileInfoFillLevel.Checksum;
				}
				if (Extended != null)
				{
					result |= FileInfoFillLevel.Extended;
				}

				return result;
			}
		}

		/// <summary>
		/// returns true if at least the listed fill levels are filled with valid data
		/// </summary>
		/// <param name="fillLevel">The fill level to check.</param>
		/// <returns>returns true if all given fill levels are filled</returns>
		public bool IsFillLevelAtLeast(FileInfoFillLevel fillLevel)
		{
			// True only when every requested flag is set: with FilePath and Length filled, asking
			// for FilePath gives true, but asking for FilePath with Checksum gives false; an empty
			// request is always true.
			return (FillLevel & fillLevel) == fillLevel;
		}

		/// <summary>
		/// extracts all names of existing alternative data streams
		/// </summary>
		public string[] AlternativeDataStreamNames
		{
			get
			{
				// Keeps only the prefixed stream entries after the first two slots and strips the
				// prefix again.
				return paths.Skip(2).Where(e => PathUtilities.IsAlternativeDataStreamName(e, false))
					.ToArray().Select(e => PathUtilities.GetAlternativeDataStreamName(e, false)).ToArray();
			}
		}

		/// <summary>
		/// builds the paths of the alternative data streams from the path array
		/// </summary>
		public string[] AlternativeDataStreamFilePaths
		{
			get
			{
				string cleanPath = PathUtilities.GetCleanPathName(FilePath);
				// Each path is the cleaned file path concatenated directly with a prefixed stream
				// entry.
				return paths.Skip(2).Where(e => PathUtilities.IsAlternativeDataStreamName(e, false))
					.Select(e => cleanPath + e).ToArray();
			}
		}

		/// <summary>
		/// extracts additional target paths from the path array
		/// </summary>
		public string[] TargetPaths
		{
			get
			{
				if (paths.Length < 2)
				{
					return so;
				}

				// Every entry after the name that is not a stream entry is a target path, kept in
				// the order given to the constructor.
				return paths.Skip(2).Where(e => !PathUtilities.IsAlternativeDataStreamName(e, false)).ToArray();
			}
		}

		/// <summary>
		/// additional field for applications to store arbitrary information for a e.g. a file system entry
		/// </summary>
		public object Extended
		{
			get { return extened; }
			set { extened = value; }
		}

		/// <summary>
		/// additional field for applications to store arbitrary information for a e.g. a file system entry
		/// </summary>
		public T GetExtended<T>()
		{
			// Throws InvalidCastException when Extended holds another type, and fails for a value
			// type T when Extended is null.
			return ((T)Extended);
		}

		/// <summary>
		/// copy the checksum/fingerprint to the current object
		/// </summary>
		/// <param name="source">the source object containing the checksum</param>
		public void CopyChecksumFrom(IFileInfo source)
		{
			// Overwrites both checksum and Extended, so null values on the source clear them here.
			ArgumentChecker.CheckNotNull(source, nameof(source));

			Checksum = source.Checksum;
			Extended = source.Extended;
		}


		/// <summary>
		/// A file sorts after a non-file; then modification time decides with a tolerance, then
		/// length with the larger entry first, then checksum only when both exist and have equal
		/// length; otherwise 0. For example two files with the same time, this one 100 bytes and
		/// the other 200, give 1.
		/// </summary>
		public int CompareTo(IFileInfo other)
		{
			ArgumentChecker.CheckNotNull(other, nameof(other));

			// first time, we compare the file type if one of the objects is a file and the other isn't
			int compareFileType = FileTypeExtension.IsFile(fileType) && !FileTypeExtension.IsFile(other.FileType) ? 1 :
				!FileTypeExtension.IsFile(fileType) && FileTypeExtension.IsFile(other.FileType) ? -1 : 0;
			if (compareFileType != 0)
			{
				return compareFileType;
			}

			int compare = CompareFileAttributes(Attributes, other.Attributes);
			if (compare == 0)
			{
				if (Length == other.Length)
				{
					// Without comparable checksums, entries with equal time and length count as
					// equal, so Equals returns true for them.
					if ((Checksum != null) && (other.Checksum != null) && (Checksum.Length == other.Checksum.Length))
					{
						return CompareFileChecksums(Checksum, other.Checksum);
					}

					// if checksum not available, only length and time stamps will matter
					return 0;
				}

				return Length > other.Length ? -1 : 1;
			}
			return compare;
		}

		/// <summary>
		/// Orders checksums by length first, then byte by byte as unsigned values: {0x01,0x80}
		/// against {0x01,0x7f} gives 1 at the second byte.
		/// </summary>
		private static int CompareFileChecksums(byte[] thisChecksum, byte[] otherChecksum)
		{
			if (ReferenceEquals(thisChecksum, otherChecksum))
			{
				return 0;
			}

			if (thisChecksum == null)
			{
				return -1; // null is less than everything else
			}

			if (otherChecksum == null)
			{
				return 1;
			}

			if (thisChecksum.Length < otherChecksum.Length)
			{
				return -1;
			}

			if (thisChecksum.Length > otherChecksum.Length)
			{
				return 1;
			}

			for (int idx = 0; idx < thisChecksum.Length; idx++)
			{
				if (thisChecksum[idx] != otherChecksum[idx])
				{
					return thisChecksum[idx] < otherChecksum[idx] ? -1 : 1;
				}
			}

			// checksum is equal!
			return 0;
		}

		private static int CompareFileAttributes(IFileAttributes thisAttributes, IFileAttributes otherAttributes)
		{
			ArgumentChecker.CheckNotNull(thisAttributes, nameof(thisAttributes));
			ArgumentChecker.CheckNotNull(otherAttributes, nameof(otherAttributes));

			// Two FileAttributes instances use their own comparison; any other pair compares
			// modification ticks with FileAttributes.MAX_TIMEDIFFERENCE as the allowance.
			if ((thisAttributes is FileAttributes) && (otherAttributes is FileAttributes))
			{
				return ((FileAttributes) thisAttributes).CompareModificationTimeTo((FileAttributes) otherAttributes);
			}

			long compare = thisAttributes.ModificationTime.Ticks - otherAttributes.ModificationTime.Ticks;

			if (Math.Abs(compare) < FileAttributes.MAX_TIMEDIFFERENCE.Ticks)
			{
				return 0;
			}

			return compare > 0 ? 1 : -1;
		}


		public override string ToString()
		{
			return string.Format("{0}: {1} size={2} date={3}",
				FileType, FilePath, Length, Attributes.ModificationTime.ToString("yyyy-MM-dd HH:mm:ss"));
		}

		/// <summary>
		/// Writes two lowercase hex digits per byte, so {0x0a,0xff} gives 0aff; null stays null.
		/// </summary>
		public static string ChecksumToString(byte[] checksum)
		{
			if (checksum == null)
			{
				return null;
			}

			StringBuilder stringBuilder = new StringBuilder();
			foreach (byte aByte in checksum)
			{
				stringBuilder.Append(aByte.ToString("x2"));
			}

			return stringBuilder.ToString();
		}

		/// <summary>
		/// Reads two hex digits per byte, so 0aff gives {0x0a,0xff}; an odd trailing digit is
		/// dropped, and a non-hex pair makes byte.Parse throw FormatException.
		/// </summary>
		public static byte[] StringToChecksum(string checksumString)
		{
			if (checksumString == null)
			{
				return null;
			}

			byte[] result = new byte[checksumString.Length/2];
			for (int idx = 0; idx < result.Length; idx++)
			{
				result[idx] = byte.Parse(checksumString.Substring(idx*2, 2), NumberStyles.HexNumber);
			}

			return result;
		}

		protected bool Equals(IFileInfo other)
		{
			// Equality follows CompareTo, so it inherits the time tolerance and ignores the paths.
			return CompareTo(other) == 0;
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

			// Entries of different runtime types are never equal, even when CompareTo would return
			// 0.
			if (obj.GetType() != GetType())
			{
				return false;
			}

			return Equals((IFileInfo) obj);
		}

		public override int GetHashCode()
		{
			// Built from length only, since Equals tolerates time differences and may ignore the checksum.
			return Length.GetHashCode();
		}
	}
}
