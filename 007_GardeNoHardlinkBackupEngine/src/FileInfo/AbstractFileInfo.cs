/*
 * Holds the part of a file record shared by all kinds: the location, any link targets and any
 * alternate data stream entries, packed into one string array, plus an untyped extra value.
 * Subclasses supply attributes, length, checksum and error state. The array is filled once in the
 * constructor and only read afterwards by the path properties. CompareTo, Equals and GetHashCode
 * decide whether two records describe the same content, checking in turn whether each is a file,
 * the modification time within the attribute tolerance, the length and then the checksum bytes.
 * Static helpers turn checksums into hex text and back.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Schema;
using System.Xml.Serialization;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;
using GardeNo.Utilities.Serialization;

namespace GardeNo.HardlinkBackup.Engine.FileInfo
{
    [Serializable]
    public abstract class AbstractFileInfo : IComparable<IFileInfo>, IFileInfo
    {
        /// <summary>
        /// Prefix put in front of a link target read from a reparse point that is neither a
        /// symbolic link nor a mount point; the rest of the string is the target as read.
        /// </summary>
        public const string REPARSE_POINT_LINK_MARKER = "$$REP";

        /// <summary>
        /// Slots 0 and 1 of paths hold the parent directory and the file name. Every slot from
        /// index 2 on holds a link target or a stream entry, in that order. TargetPaths and the
        /// stream properties split that tail with PathUtilities.IsAlternativeDataStreamName, not by
        /// position.
        /// </summary>
        private const int PATH_DIRECTORY_INDEX = 0;
        private const int PATH_FILENAME_INDEX = 1;
        private const int PATH_TARGETS_START_INDEX = 2;
        private static readonly string[] EMPTY_STRING_ARRAY = new string[0];
        private readonly string[] paths;
        private readonly FileType fileType;
        private object extened;

        /// <summary>
        /// A null targetPaths or stream array counts as empty, but the argument checks reject a
        /// null element inside either one before anything is stored. Every stored string passes
        /// through IdentityCache.Get. Example: two targets and one stream give an array of 5 slots:
        /// directory, name, target, target, stream entry.
        /// </summary>
        protected AbstractFileInfo(FileType fileType, string path, string[] alternativeDataStreams = null, params string[] targetPaths)
        {
            ArgumentChecker.CheckNotNull(path, "path");
            ArgumentChecker.CheckAllNotNull(targetPaths, "targetPaths");
            ArgumentChecker.CheckAllNotNull(alternativeDataStreams, "alternativeDataStreams");

            this.fileType = fileType;

            int targetPathsCount = targetPaths == null ? 0 : targetPaths.Length;
            int alternativeDataStreamsCount = alternativeDataStreams == null ? 0 : alternativeDataStreams.Length;
            paths = new string[PATH_TARGETS_START_INDEX + targetPathsCount + alternativeDataStreamsCount];
            paths[PATH_DIRECTORY_INDEX] = IdentityCache.Get(PathUtilities.GetParentPath(path));

            // eventually keep long path syntax
            if (string.IsNullOrEmpty(paths[PATH_DIRECTORY_INDEX]) && !PathUtilities.HasSimpleDirectoryPrefix(path))
            {
                // The whole cleaned and shortened path goes into the file name slot here, instead
                // of only its last segment.
                paths[PATH_FILENAME_INDEX] = IdentityCache.Get(PathUtilities.GetShortPath(PathUtilities.GetCleanPathName(path)));
            }
            else
            {
                paths[PATH_FILENAME_INDEX] = IdentityCache.Get(PathUtilities.GetFileName(path, true));
            }

            //adding target path paths
            for (int i = 0; i < targetPathsCount; i++)
            {
                paths[PATH_TARGETS_START_INDEX + i] = IdentityCache.Get(targetPaths[i]);
            }

            //adding alternative data stream paths
            for (int i = 0; i < alternativeDataStreamsCount; i++)
            {
                string name = PathUtilities.GetAlternativeDataStreamName(alternativeDataStreams[i], false);
                paths[PATH_TARGETS_START_INDEX + targetPathsCount + i] = IdentityCache.Get(string.Format("{0}{1}", GardeNo.IO.MountManager.ADS_PREFIX, name));
            }
        }

        /// <summary>
        /// Rebuilt on every read by combining slots 0 and 1; the result is not cached.
        /// </summary>
        public string FilePath
        {
            [DebuggerStepThrough]
            get { return PathUtilities.CombinePaths(paths[PATH_DIRECTORY_INDEX], paths[PATH_FILENAME_INDEX]); }
        }

        public string FileName
        {
            [DebuggerStepThrough]
            get { return paths[PATH_FILENAME_INDEX]; }
        }

        public FileType FileType
        {
            [DebuggerStepThrough]
            get { return fileType; }
        }

        public string ChecksumAsString
        {
            [DebuggerStepThrough]
            get { return ChecksumToString(Checksum); }
            [DebuggerStepThrough]
            set { Checksum = StringToChecksum(value); }
        }

        public string DirectoryPath
        {
            [DebuggerStepThrough]
            get { return paths[PATH_DIRECTORY_INDEX]; }
        }

        /// <summary>
        /// Worked out on each read from which values differ from their empty defaults, so it
        /// changes when Checksum or Extended is set later. Zero ticks in FileAttributes read back
        /// as DateTime.MinValue, so unset times add no flag. Example: an ErrorFileInfo has all-zero
        /// attributes, Length -1 and no checksum, so at most the FilePath flag is set.
        /// </summary>
        public virtual FileInfoFillLevel FillLevel
        {
            [DebuggerStepThrough]
            get
            {
                FileInfoFillLevel fillLevel = FileInfoFillLevel.Empty;
                if (FilePath != null)
                    fillLevel |= FileInfoFillLevel.FilePath;
                if (Attributes.Attributes != 0)
                    fillLevel |= FileInfoFillLevel.FileAttributes;
                if (!Attributes.CreationTime.Equals(DateTime.MinValue))
                    fillLevel |= FileInfoFillLevel.CreationTime;
                if (!Attributes.ModificationTime.Equals(DateTime.MinValue))
                    fillLevel |= FileInfoFillLevel.ModificationTime;
                if (!Attributes.AccessTime.Equals(DateTime.MinValue))
                    fillLevel |= FileInfoFillLevel.AccessTime;
                if (Attributes.SecurityDescription != null)
                    fillLevel |= FileInfoFillLevel.Security;
                if (Length >= 0)
                    fillLevel |= FileInfoFillLevel.Length;
                if (Checksum != null)
                    fillLevel |= FileInfoFillLevel.Checksum;
                if (Extended != null)
                    fillLevel |= FileInfoFillLevel.Extended;
                return fillLevel;
            }
        }

        public abstract IFileAttributes Attributes { get; }

        /// <summary>
        /// True only if every requested flag is present. Example: with FillLevel = FilePath |
        /// Length, asking for FilePath | Checksum masks to FilePath, which differs from the
        /// request, so the result is false.
        /// </summary>
        public bool IsFillLevelAtLeast(FileInfoFillLevel fillLevel)
        {
            return (FillLevel & fillLevel) == fillLevel;
        }

        public abstract bool HasError { get; }

        public abstract Exception Error { get; }

        public abstract long Length { get; }

        /// <summary>
        /// Entries are told apart from link targets with PathUtilities.IsAlternativeDataStreamName
        /// and then cut down to the bare stream name.
        /// </summary>
        public string[] AlternativeDataStreamNames
        {
            [DebuggerStepThrough]
            get
            {
                return
                    paths
                    .Skip(PATH_TARGETS_START_INDEX)
                    .Where(x => PathUtilities.IsAlternativeDataStreamName(x))
                    .ToArray()
                    .Select(x => PathUtilities.GetAlternativeDataStreamName(x, false))
                    .ToArray();
            }
        }

        /// <summary>
        /// Each stream entry is appended directly to the cleaned directory path; this code adds no
        /// separator.
        /// </summary>
        public string[] AlternativeDataStreamFilePaths
        {
            [DebuggerStepThrough]
            get
            {
                string filePath = PathUtilities.GetCleanPathName(FilePath);
                return
                    paths
                    .Skip(PATH_TARGETS_START_INDEX)
                    .Where(x => PathUtilities.IsAlternativeDataStreamName(x))
                    .Select(x => filePath + x)
                    .ToArray();
            }
        }

        /// <summary>
        /// Returns, in constructor order, every slot from index 2 on that is not recognised as a
        /// stream entry.
        /// </summary>
        public string[] TargetPaths
        {
            [DebuggerStepThrough]
            get
            {
                if (paths.Length < PATH_TARGETS_START_INDEX)
                {
                    return EMPTY_STRING_ARRAY;
                }
                return
                    paths
                    .Skip(PATH_TARGETS_START_INDEX)
                    .Where(x => !PathUtilities.IsAlternativeDataStreamName(x))
                    .ToArray();
            }
        }

        public object Extended
        {
            [DebuggerStepThrough]
            get { return extened; }
            [DebuggerStepThrough]
            set { extened = value; }
        }

        /// <summary>
        /// A direct cast. A wrong type throws InvalidCastException, and a null Extended throws when
        /// T is a value type but yields null when T is a reference type.
        /// </summary>
        public T GetExtended<T>()
        {
            return (T)Extended;
        }

        public abstract IFileInfo CopyTo(string path);

        /// <summary>
        /// Checksum and Extended are copied as a pair; the checksum array is assigned by reference,
        /// not cloned.
        /// </summary>
        public void CopyChecksumFrom(IFileInfo source)
        {
            ArgumentChecker.CheckNotNull(source, "source");
            Checksum = source.Checksum;
            Extended = source.Extended;
        }

        public abstract byte[] Checksum { get; set; }

        public abstract IFileInfo CopyTo(FileType fileType, string path, params string[] targetPaths);

        public abstract IFileInfo CopyToWithStreams(FileType fileType, string path, params string[] streamNames);

        /// <summary>
        /// Orders in tiers and stops at the first difference. A file (per FileTypeExtension.IsFile)
        /// sorts after a non-file. Next comes modification time, equal within the attribute
        /// tolerance, then length, where the longer record sorts first. Checksum bytes are compared
        /// only when lengths match and both checksums exist with the same size; otherwise the
        /// records count as equal. Example: times 0.3 s apart and lengths 100 and 200 give 0 for
        /// the time, so this shorter record returns 1.
        /// </summary>
        public int CompareTo(IFileInfo other)
        {
            ArgumentChecker.CheckNotNull(other, "other");

            int result;
            if (FileTypeExtension.IsFile(fileType))
            {
                if (FileTypeExtension.IsFile(other.FileType))
                {
                    result = 0;
                }
                else
                {
                    result = 1;
                }
            }
            else if (FileTypeExtension.IsFile(other.FileType))
            {
                result = -1;
            }
            else
            {
                result = 0;
            }
            if (result != 0)
            {
                return result;
            }

            result = Attributes.CompareModificationTimeTo(other.Attributes);
            if (result == 0)
            {
                if (Length == other.Length)
                {
                    if (Checksum != null && other.Checksum != null && Checksum.Length == other.Checksum.Length)
                        return CompareChecksums(Checksum, other.Checksum);
                    else
                        return 0;
                }
                else if (Length > other.Length)
                {
                    return -1;
                }
                else
                {
                    return 1;
                }
            }
            return result;
        }

        /// <summary>
        /// Null sorts before non-null and a shorter array before a longer one; otherwise the first
        /// differing byte decides, compared as unsigned values. Example: {01, 7F} against {01, 80}
        /// returns -1 at index 1.
        /// </summary>
        private int CompareChecksums(byte[] x, byte[] y)
        {
            if (x == y)
            {
                return 0;
            }
            else if (x == null)
            {
                return -1;
            }
            else if (y == null)
            {
                return 1;
            }

            if (x.Length < y.Length)
            {
                return -1;
            }
            else if (x.Length > y.Length)
            {
                return 1;
            }

            for (var n = 0; n < x.Length; n++)
            {
                if (x[n] != y[n])
                {
                    return (x[n] < y[n]) ? -1 : 1;
                }
            }

            return 0;
        }

        public override string ToString()
        {
            return string.Format("{{ {0} - {1} - ({2}) - ({3}) }}", FileType, FilePath, Length, Attributes.ModificationTime.ToString("s"));
        }

        /// <summary>
        /// Writes two upper-case hex digits per byte with no separators, so {0x0A, 0xFF} gives
        /// "0AFF". A null checksum stays null and an empty array gives an empty string.
        /// </summary>
        public static string ChecksumToString(byte[] checksum)
        {
            if (checksum == null)
            {
                return null;
            }

            var sb = new StringBuilder();
            foreach (var b in checksum)
            {
                sb.Append(b.ToString("X2"));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Reverses ChecksumToString, parsing two characters per byte as hex, which also accepts
        /// lower case. The byte count is Length / 2, so an odd trailing character is ignored: "0AF"
        /// yields the single byte 0x0A. A pair that is not hex makes byte.Parse throw.
        /// </summary>
        public static byte[] StringToChecksum(string checksumString)
        {
            if (checksumString == null)
            {
                return null;
            }

            var ba = new byte[checksumString.Length / 2];
            for (int n = 0; n < ba.Length; n++)
            {
                ba[n] = byte.Parse(checksumString.Substring(n * 2, 2), NumberStyles.HexNumber);
            }

            return ba;
        }

        /// <summary>
        /// Equality means CompareTo returns 0, so it inherits the time tolerance and ignores
        /// checksums that are missing or of different sizes.
        /// </summary>
        protected bool Equals(IFileInfo other)
        {
            return CompareTo(other) == 0;
        }

        /// <summary>
        /// Records of different runtime types are never equal, so a FileInfo never equals an
        /// ErrorFileInfo, even with the same data.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((IFileInfo)obj);
        }

        /// <summary>
        /// Combines whether the record is a file and its length by multiplying by 397 and
        /// XOR-ing; modification time and checksum are left out because Equals tolerates
        /// differences in them. unchecked lets the multiplication wrap on overflow instead of throwing.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = FileTypeExtension.IsFile(fileType).GetHashCode();
                hashCode = (hashCode * 397) ^ Length.GetHashCode();
                return hashCode;
            }
        }
    }
}
