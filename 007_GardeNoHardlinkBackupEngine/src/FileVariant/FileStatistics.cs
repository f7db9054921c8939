/*
 * Accumulates counts and byte sizes of backup entries for one directory, indexed both by file type
 * and by compare state. Each category takes two adjacent slots, count then size, in two parallel
 * arrays. The count array holds entries added directly, and the subcount array holds totals pulled
 * from child statistics. Readers choose Direct, Subdirectory or All to sum one array or both. Enum
 * values are mapped to slots through fixed switch tables that throw ArgumentException for any
 * value they do not list, and equality, hashing and cloning all work on the array contents.
 */
using System;
using System.Linq;
using GardeNo.IO.FileInfo;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.Engine.FileVariant
{
    [Serializable()]
    public class FileStatistics : IFileStatistics, ICloneable, IEquatable<FileStatistics>
    {
        /// <summary>
        /// Two measures per category: slot offset 0 holds the entry count and offset 1 the summed
        /// size in bytes.
        /// </summary>
        private const int COUNT_MEASURES = 2;

        /// <summary>
        /// The order here must match GetFileTypeIndex, because AddSubDirectory walks this array by
        /// position while AddFile and the readers locate slots through the switch.
        /// </summary>
        private static readonly FileType[] FILETYPES = new FileType[]
            {FileType.ShreddedFile, FileType.Directory, FileType.DirectoryJunction, FileType.File, FileType.FileHardlink, FileType.FileSymbolicLink, FileType.DirectorySymbolicLink};

        /// <summary>
        /// Kept in the same order as GetFileCompareStateIndex, for the same reason as FILETYPES.
        /// </summary>
        private static readonly FileCompareState[] FILECOMPARESTATES = new FileCompareState[]
            {FileCompareState.NotExisting, FileCompareState.Unchanged, FileCompareState.Reverted, FileCompareState.New, FileCompareState.Changed, FileCompareState.Deleted,
             FileCompareState.DirectoryInternalHardlink, FileCompareState.DirectoryInternalHardlinkOrSymlinkTarget, FileCompareState.External};

        /// <summary>
        /// Layout: type slots first (7 types × 2 = 14), then compare-state slots (9 states × 2 =
        /// 18), 32 in total. For example, Changed has state index 4, so its count slot is 14 + 4*2
        /// = 22 and its size slot is 23.
        /// </summary>
        private static readonly int COUNT_FILETYPES_SIZE = FILETYPES.Length * COUNT_MEASURES;

        /// <summary>
        /// Written by AddFile, and by AddSubDirectory for the subdirectory entry itself; read for
        /// the Direct and All ranges.
        /// </summary>
        private readonly ulong[] count = new ulong[COUNT_FILETYPES_SIZE + (FILECOMPARESTATES.Length * COUNT_MEASURES)];
        /// <summary>
        /// Filled only in AddSubDirectory with the child's combined totals; read for the
        /// Subdirectory and All ranges.
        /// </summary>
        private readonly ulong[] subcount = new ulong[COUNT_FILETYPES_SIZE + (FILECOMPARESTATES.Length * COUNT_MEASURES)];

        public void Clear()
        {
            // Both arrays are reset to zero, which leaves the object equal to a newly constructed
            // one.
            lock (this)
            {
                for (int i = 0; i < count.Length; ++i)
                {
                    count[i] = 0;
                }

                for (int i = 0; i < subcount.Length; ++i)
                {
                    subcount[i] = 0;
                }
            }
        }

        public ulong TotalFilesCount
        {
            get { return GetTotalFileCount(FileCountRange.All); }
        }

        public ulong TotalFilesSize
        {
            get { return GetTotalFileSize(FileCountRange.All); }
        }

        public ulong TotalSubDirsCount
        {
            // With range All this adds direct subdirectories to every subdirectory copied in from
            // children, over whichever types FileTypeExtension.AllDirectoryTypes lists.
            get { return GetTotalDirectoryCount(FileCountRange.All); }
        }

        public ulong DirectSubDirsCount
        {
            get { return GetTotalDirectoryCount(FileCountRange.Direct); }
        }

        public ulong DirectFilesCount
        {
            get { return GetTotalFileCount(FileCountRange.Direct); }
        }

        public ulong DirectFilesSize
        {
            get { return GetTotalFileSize(FileCountRange.Direct); }
        }

        public ulong GetTotalFileCount(FileCountRange range = FileCountRange.Direct)
        {
            return GetFileCount(range, GardeNo.IO.FileInfo.FileTypeExtension.AllFileTypes);
        }

        public ulong GetTotalFileSize(FileCountRange range = FileCountRange.Direct)
        {
            return GetFileSize(range, GardeNo.IO.FileInfo.FileTypeExtension.AllFileTypes);
        }

        public ulong GetTotalDirectoryCount(FileCountRange range = FileCountRange.Direct)
        {
            return GetFileCount(range, GardeNo.IO.FileInfo.FileTypeExtension.AllDirectoryTypes);
        }

        public ulong GetTotalDirectorySize(FileCountRange range = FileCountRange.Direct)
        {
            return GetFileSize(range, GardeNo.IO.FileInfo.FileTypeExtension.AllDirectoryTypes);
        }

        /// <summary>
        /// Sums the count slot of each listed type, adding both arrays for All; for example range
        /// All with File adds count[6] and subcount[6]. An empty list returns 0.
        /// </summary>
        public ulong GetFileCount(FileCountRange range = FileCountRange.Direct, params FileType[] fileTypes)
        {
            ulong result = 0;
            foreach(FileType fileType in fileTypes)
            {
                int index = GetFileTypeIndex(fileType) * COUNT_MEASURES;
                if (range == FileCountRange.All || range == FileCountRange.Direct)
                {
                    result += this.count[index];
                }

                if (range == FileCountRange.All || range == FileCountRange.Subdirectory)
                {
                    result += this.subcount[index];
                }
            }
            return result;
        }

        public ulong GetFileSize(FileCountRange range = FileCountRange.Direct, params FileType[] fileTypes)
        {
            ulong result = 0;

            foreach (FileType fileType in fileTypes)
            {
                // The +1 moves to the size slot: FileHardlink has index 4, so its size sits at
                // slot 9.
                int index = GetFileTypeIndex(fileType) * COUNT_MEASURES + 1;

                if (range == FileCountRange.All || range == FileCountRange.Direct)
                {
                    result += this.count[index];
                }

                if (range == FileCountRange.All || range == FileCountRange.Subdirectory)
                {
                    result += this.subcount[index];
                }
            }

            return result;
        }

        public ulong GetFileCount(FileCountRange range = FileCountRange.Direct, params FileCompareState[] fileCompareStates)
        {
            ulong result = 0;
            foreach (FileCompareState fileCompareState in fileCompareStates)
            {
                // Compare-state slots start after the 14 type slots: Deleted, index 5, keeps its
                // count at slot 24.
                int index = COUNT_FILETYPES_SIZE + GetFileCompareStateIndex(fileCompareState) * COUNT_MEASURES;

                if (range == FileCountRange.All || range == FileCountRange.Direct)
                {
                    result += this.count[index];
                }

                if (range == FileCountRange.All || range == FileCountRange.Subdirectory)
                {
                    result += this.subcount[index];
                }
            }
            return result;
        }

        public ulong GetFileSize(FileCountRange range = FileCountRange.Direct, params FileCompareState[] fileCompareStates)
        {
            ulong result = 0;

            foreach (FileCompareState fileCompareState in fileCompareStates)
            {
                int index = COUNT_FILETYPES_SIZE + GetFileCompareStateIndex(fileCompareState) * COUNT_MEASURES + 1;

                if (range == FileCountRange.All || range == FileCountRange.Direct)
                {
                    result += this.count[index];
                }

                if (range == FileCountRange.All || range == FileCountRange.Subdirectory)
                {
                    result += this.subcount[index];
                }
            }

            return result;
        }

        /// <summary>
        /// Each file is recorded twice, once under its type and once under its compare state, so
        /// type totals and state totals each cover the same files.
        /// </summary>
        public void AddFile(FileType fileType, FileCompareState fileCompareState, ulong size)
        {
            int i = GetFileTypeIndex(fileType)*COUNT_MEASURES;
            this.count[i]++;
            this.count[i + 1] += size;

            AddFile(fileCompareState, size);
        }

        /// <summary>
        /// This overload touches only the compare-state slots, so a file added this way appears in
        /// no type total.
        /// </summary>
        public void AddFile(FileCompareState fileCompareState, ulong size)
        {
            int i = COUNT_FILETYPES_SIZE + GetFileCompareStateIndex(fileCompareState) * COUNT_MEASURES;
            count[i]++;
            count[i + 1] += size;
        }

        public void AddSubDirectory(FileType fileType, IFileStatistics fileStatistics)
        {
            ArgumentChecker.CheckNotNull(fileStatistics, "fileStatistics");

            // TotalFilesSize uses range All, so this size is the byte total of all files beneath
            // the subdirectory at any depth.
            ulong size = fileStatistics.TotalFilesSize;

            int i = GetFileTypeIndex(fileType) * COUNT_MEASURES;
            // The subdirectory itself counts as one direct entry of its own type; no compare-state
            // slot is incremented for it.
            count[i]++;
            count[i + 1] += size;

            // Copy data from subdirs
            for (int t = 0; t < FILETYPES.Length; ++t)
            {
                i = t * COUNT_MEASURES;
                // Each slot takes the child's direct plus nested values, so totals roll up level
                // by level: a child with 3 direct File entries and 2 nested ones adds 5 to
                // subcount[6].
                this.subcount[i] += fileStatistics.GetFileCount(FileCountRange.All, FILETYPES[t]);
                this.subcount[i + 1] += fileStatistics.GetFileSize(FileCountRange.All, FILETYPES[t]);
            }

            for (int t = 0; t < FILECOMPARESTATES.Length; ++t)
            {
                i = COUNT_FILETYPES_SIZE + t * COUNT_MEASURES;
                // Compare-state totals roll up the same way, with position t of FILECOMPARESTATES
                // matching state index t.
                subcount[i] += fileStatistics.GetFileCount(FileCountRange.All, FILECOMPARESTATES[t]);
                subcount[i + 1] += fileStatistics.GetFileSize(FileCountRange.All, FILECOMPARESTATES[t]);
            }
        }

        public bool Equals(FileStatistics other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // The arrays are compared element by element.
            return other.count.SequenceEqual(count) && other.subcount.SequenceEqual(subcount);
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

            // Because the type check is exact, an instance of a derived class never equals a
            // FileStatistics.
            if (obj.GetType() != typeof(FileStatistics))
            {
                return false;
            }

            return Equals((FileStatistics) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // GetHashCode uses the array contents, matching Equals.
                return ((count != null ? GetArrayHashCode(count) : 0) * 397) ^ (subcount != null ? GetArrayHashCode(subcount) : 0);
            }
        }

        public object Clone()
        {
            // The clone gets its own copies of the count and subcount arrays.
            FileStatistics clone = new FileStatistics();
            Array.Copy(count, clone.count, count.Length);
            Array.Copy(subcount, clone.subcount, subcount.Length);
            return clone;
        }

        private static int GetArrayHashCode(ulong[] values)
        {
            unchecked
            {
                // Every element is folded in with factor 31 starting from 17, so position matters
                // and equal values in different slots usually give different hashes.
                int hash = 17;
                foreach (ulong value in values)
                {
                    hash = hash * 31 + value.GetHashCode();
                }
                return hash;
            }
        }

        private static int GetFileTypeIndex(FileType fileType)
        {
            switch (fileType)
            {
                case FileType.ShreddedFile:
                    return 0;
                case FileType.Directory:
                    return 1;
                case FileType.DirectoryJunction:
                    return 2;
                case FileType.File:
                    return 3;
                case FileType.FileHardlink:
                    return 4;
                case FileType.FileSymbolicLink:
                    return 5;
                case FileType.DirectorySymbolicLink:
                    return 6;
                default:
                    // Any other FileType value throws, so AddFile, AddSubDirectory and the readers
                    // all fail on it instead of touching a slot.
                    throw new ArgumentException("Wrong file type");
            }
        }

        /// <summary>
        /// Unlike GetFileTypeIndex this is public; it maps each compare state to its position 0 to
        /// 8 in FILECOMPARESTATES.
        /// </summary>
        public static int GetFileCompareStateIndex(FileCompareState fileCompareState)
        {
            switch (fileCompareState)
            {
                case FileCompareState.NotExisting:
                    return 0;
                case FileCompareState.Unchanged:
                    return 1;
                case FileCompareState.Reverted:
                    return 2;
                case FileCompareState.New:
                    return 3;
                case FileCompareState.Changed:
                    return 4;
                case FileCompareState.Deleted:
                    return 5;
                case FileCompareState.DirectoryInternalHardlink:
                    return 6;
                case FileCompareState.DirectoryInternalHardlinkOrSymlinkTarget:
                    return 7;
                case FileCompareState.External:
                    return 8;
                default:
                    // An unlisted compare state throws here, which also makes AddFile fail after
                    // its type slots have already been incremented.
                    throw new ArgumentException("Wrong backup state");
            }
        }
    }
}
