/*
 * Describes a file cut into blocks ("shreds") named by their checksums. It records which blocks
 * repeat inside the file or are marked shared, and stores that description as gzip-compressed XML
 * next to the file. Shreds enter through AppendShred or InsertShred, which keep the slot list, the
 * checksum-to-indices index, the shared counter and the total size in step. Write serializes
 * through WriteXml. Read decompresses, lets ReadXml rebuild the state by appending each stored
 * shred, and then resolves the shreds directory, searching hardlinks of the description when the
 * expected directory is missing. Static helpers map checksums to shred file paths, pick block
 * sizes, and add or strip the description suffix.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using GardeNo.IO.FileAccess;
using GardeNo.IO.FileInfo;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.Utilities;
using GardeNo.Utilities.Command;
using GardeNo.Utilities.Extensions;
using FileAttributes = GardeNo.IO.FileInfo.FileAttributes;

namespace GardeNo.HardlinkBackup.Engine.FileShreds
{
    /// <summary>
    /// Holds the block layout of one file and is its own XML form: XmlSerializer calls ReadXml and
    /// WriteXml instead of mapping fields. Several members lock on the instance while they touch
    /// the slot list and the index.
    /// </summary>
    [XmlRoot(ElementName = "shreddedFile")]
    [System.Runtime.Serialization.DataContractAttribute]
    public class ShreddedFile : IShreddedFile, IEnumerable<FileShred>, IXmlSerializable
    {
        /// <summary>
        /// Version written for new descriptions. ReadXml falls back to VERSION_1_0 when the
        /// attribute is absent, and only 1.0 selects the older shred path layout.
        /// </summary>
        public static readonly Version VERSION = new Version(1, 2);
        public static readonly Version VERSION_1_1 = new Version(1, 1);
        public static readonly Version VERSION_1_0 = new Version(1, 0);

        public const int SHREDDED_FILE_DIRECTORY_COUNT = 257;
        public const string SHREDS_DIRECTORY_EXTENSION = ".shreds";
        public const string FILE_SHRED_EXTENSION = ".shred";
        public const string SHREDDED_FILE_EXTENSION = ".shredded";

        private static readonly int[] NO_INDICES = new int[0];
        private static readonly string[] EMPTY_STRING_ARRAY = new string[0];

        /// <summary>
        /// Parallel to MAX_BLOCKS: GetIdealBlockSizeFor walks both arrays by the same index, so
        /// they must keep equal length and ascending order.
        /// </summary>
        public static readonly int[] BLOCK_SIZES = new int[]
            {
                4*1024, 100*1024, 256*1024, 512*1024, 1*1024*1024, 2*1024*1024, 4*1024*1024, 6*1024*1024,
                8*1024*1024, 16*1024*1024, 32*1024*1024
            };

        /// <summary>
        /// Largest block count accepted for the block size at the same index in BLOCK_SIZES.
        /// </summary>
        public static readonly int[] MAX_BLOCKS = new int[]
            {
                1024,
                1024,
                2048,
                2048,
                4096,
                4096,
                8192,
                8192,
                16384,
                16384,
                32768
            };

        private Version version = VERSION;

        /// <summary>
        /// Path of the original file; the description itself lives at this path plus a suffix.
        /// </summary>
        private string path;
        /// <summary>
        /// Explicit shreds directory; null means FileShredsDir derives it from the path. ReadXml
        /// may store it as a relative path, and Read resolves it to a full path.
        /// </summary>
        private string shredsDirPath;
        /// <summary>
        /// Sum of all appended shred lengths, including repeated ones, so it matches the file
        /// length.
        /// </summary>
        private long size;
        private int blockSize;
        private string checksum;

        private FileAttributes attributs = new FileAttributes();

        /// <summary>
        /// One slot per block index. A checksum seen again puts the same FileShred instance into a
        /// further slot, and gaps left by InsertShred hold null.
        /// </summary>
        private readonly List<FileShred> shreds = new List<FileShred>();
        /// <summary>
        /// Maps each distinct checksum to its block indices in the order added. The first index
        /// points at the slot whose instance every repeat reuses.
        /// </summary>
        private readonly Dictionary<string, int[]> shredsCache = new Dictionary<string, int[]>();

        /// <summary>
        /// Number of distinct shreds first added with the shared flag, lowered again by
        /// UnshareShred.
        /// </summary>
        private int sharedShredsCount;

        public ShreddedFile()
        {
        }

        /// <summary>
        /// The shreds path is optional; without it FileShredsDir is derived from filePath.
        /// </summary>
        public ShreddedFile(string filePath, string shredsPath = null)
        {
            ArgumentChecker.CheckNotNull(filePath, w.kz(136431008));
            this.path = filePath;
            this.shredsDirPath = shredsPath;
        }

        /// <summary>
        /// Resets the layout before a rebuild while keeping path and shredsDirPath. A block length
        /// of zero or less falls back to the smallest entry of BLOCK_SIZES, 4096 bytes.
        /// </summary>
        internal void Clear(int blocklength = 0)
        {
            size = 0;
            sharedShredsCount = 0;
            checksum = null;
            blockSize = blocklength <= 0 ? BLOCK_SIZES[0] : blocklength;
            shreds.Clear();
            shredsCache.Clear();
        }

        public ShreddedFile CopyTo(string path)
        {
            ArgumentChecker.CheckNotNull(path, w.kz(136433422));
            // The copy gets the new path but this file's resolved shreds directory, so it keeps
            // pointing at the same shred files.
            ShreddedFile shreddedFile = new ShreddedFile(path, FileShredsDir);
            shreddedFile.size = size;
            shreddedFile.version = this.version;
            shreddedFile.blockSize = this.blockSize;
            shreddedFile.attributs.CopyFrom(this.attributs);
            shreddedFile.checksum = this.checksum;
            // Only references are copied, so both files share the FileShred objects. An Origin
            // change made through one, as by UnshareShred, shows in the other.
            shreddedFile.shreds.AddRange(this.shreds);
            foreach (var e in shredsCache)
            {
                shreddedFile.shredsCache.Add(e.Key, e.Value);
            }

            shreddedFile.sharedShredsCount = this.sharedShredsCount;
            return shreddedFile;
        }

        public Version Version
        {
            get { return version; }
        }

        public string FilePath
        {
            get { return path; }
        }

        public string ShreddedFilePath
        {
            get { return path == null ? null : path + SHREDDED_FILE_EXTENSION; }
        }

        public string RestoreBatFileName
        {
            get
            {
                // The script sits inside the shreds directory and is named after the file name
                // with a fixed suffix.
                var name = PathUtilities.GetFileName(path, true);
                return PathUtilities.CombinePaths(FileShredsDir, name + w.kz(136431025));
            }
        }

        public string FileShredsDir
        {
            get
            {
                // An explicit directory wins. Otherwise the directory is the file path plus
                // SHREDS_DIRECTORY_EXTENSION, or null when there is no path.
                if (shredsDirPath != null)
                {
                    return shredsDirPath;
                }

                if (FilePath == null)
                {
                    return null;
                }

                return FilePath + SHREDS_DIRECTORY_EXTENSION;
            }
        }

        public long Length
        {
            get { return size; }
        }

        public int BlockLength
        {
            get { return this.blockSize; }
        }

        public byte[] Checksum
        {
            // Converted on each access from the hex text held in ChecksumAsString, so each get
            // returns a new array.
            get { return StringToChecksum(ChecksumAsString); }
            internal set { ChecksumAsString = ChecksumToString(value); }
        }

        public string ChecksumAsString
        {
            get { return checksum; }
            internal set { checksum = value; }
        }

        public IFileAttributes FileAttributes
        {
            get { return attributs; }
        }

        internal FileAttributes FileAttributesWritable
        {
            get { return attributs; }
        }

        public IList<FileShred> Shreds
        {
            get { return shreds; }
        }

        public int ShredsCount
        {
            get { return shreds.Count; }
        }

        public int SingleShredsCount
        {
            // Distinct shreds not marked shared. Example: slots A, B, A, C with only C added as
            // shared give 3 cache entries and 1 shared, so 2 single shreds, and
            // DuplicateShredsCount is 4 − 3 = 1.
            get { return shredsCache.Count - sharedShredsCount; }
        }

        public int SharedShredsCount
        {
            get { return sharedShredsCount; }
        }

        public int DuplicateShredsCount
        {
            // Slots beyond the first occurrence of each checksum. Null gap slots from InsertShred
            // also count here, because they raise shreds.Count.
            get { return shreds.Count - shredsCache.Count; }
        }

        public void AppendShred(string checksum, int length, bool shared)
        {
            // Adds the block after the last slot, so repeated calls build the file in order.
            InsertShred(shreds.Count, checksum, length, shared);
        }

        /// <summary>
        /// Places a shred at blockIndex. A known checksum reuses its existing FileShred, which must
        /// have the same length. That instance is promoted to Duplicate, or to SharedDuplicate if
        /// it was shared, so every slot holding it shows the new origin. A new checksum gets a
        /// fresh instance that is Shared or Single by the flag. The list grows with null slots up
        /// to blockIndex, and size always grows by length.
        /// </summary>
        public FileShred InsertShred(int blockIndex, string checksum, int length, bool shared)
        {
            ArgumentChecker.CheckNotNull(checksum, w.kz(136432594));
            ArgumentChecker.CheckRange(length, 0, long.MaxValue, w.kz(136431550));
            ArgumentChecker.CheckRange(blockIndex, 0, int.MaxValue, w.kz(136436304));

            FileShred additionalShred;
            ShredOrigin origin = shared ? ShredOrigin.Shared : ShredOrigin.Single;
            lock (this)
            {
                var indices = GetFileShredIndices(checksum);

                if (indices.Length > 0)
                {
                    additionalShred = GetFileShred(indices[0]);
                    if (additionalShred.Length != length)
                    {
                        ArgumentChecker.Fail(w.kz(136436323));
                    }

                    switch (additionalShred.Origin)
                    {
                        case ShredOrigin.Single:
                        case ShredOrigin.Duplicate:
                            origin = ShredOrigin.Duplicate;
                            break;
                        case ShredOrigin.Shared:
                        case ShredOrigin.SharedDuplicate:
                            origin = ShredOrigin.SharedDuplicate;
                            break;
                    }

                    while (shreds.Count <= blockIndex)
                    {
                        shreds.Add(null);
                    }

                    additionalShred.Origin = origin;
                    shreds[blockIndex] = additionalShred;
                    // The cached index array is replaced by the result of Add, which records this
                    // block as a further occurrence.
                    shredsCache[checksum] = shredsCache[checksum].Add(blockIndex);
                }
                else
                {
                    additionalShred = new FileShred(checksum, length, origin);
                    shredsCache.Add(checksum, new[] {blockIndex});
                    while (shreds.Count <= blockIndex)
                    {
                        shreds.Add(null);
                    }

                    shreds[blockIndex] = additionalShred;
                }

                // Only a first occurrence can still be Shared here, since repeats become
                // SharedDuplicate, so each shared checksum is counted once.
                if (origin == ShredOrigin.Shared)
                {
                    sharedShredsCount++;
                }

                size += length;
            }

            return additionalShred;
        }

        /// <summary>
        /// Returns the instance of the first occurrence, or null when the checksum is unknown.
        /// </summary>
        public FileShred GetFileShred(string checksum)
        {
            ArgumentChecker.CheckNotNull(checksum, w.kz(136432594));
            lock (this)
            {
                var indices = GetFileShredIndices(checksum);

                if (indices.Length > 0)
                {
                    return GetFileShred(indices[0]);
                }

                return null;
            }
        }

        /// <summary>
        /// Demotes Shared to Single and SharedDuplicate to Duplicate, and lowers the shared counter
        /// but never below zero; other origins are left as they are. Since repeats share one
        /// instance, every slot of that checksum changes at once.
        /// </summary>
        public void UnshareShred(FileShred shred)
        {
            ArgumentChecker.CheckNotNull(shred, w.kz(136436280));

            if (shred.Origin == ShredOrigin.Shared)
            {
                sharedShredsCount = Math.Max(0, sharedShredsCount - 1);
                shred.Origin = ShredOrigin.Single;
            }
            else if (shred.Origin == ShredOrigin.SharedDuplicate)
            {
                sharedShredsCount = Math.Max(0, sharedShredsCount - 1);
                shred.Origin = ShredOrigin.Duplicate;
            }
        }

        /// <summary>
        /// Returns the cached array itself rather than a copy, or the shared empty array when the
        /// checksum is unknown.
        /// </summary>
        public int[] GetFileShredIndices(string checksum)
        {
            ArgumentChecker.CheckNotNull(checksum, w.kz(136432594));
            lock (this)
            {
                int[] indices;
                if (shredsCache.TryGetValue(checksum, out indices))
                {
                    return indices;
                }

                return NO_INDICES;
            }
        }

        /// <summary>
        /// Looks up the first occurrence of a checksum. A shredLength of zero or more must match
        /// its length, otherwise the result is null with no indices; -1 accepts any length. For
        /// example, a cached 4096-byte shred asked for with 100 yields null and an empty array.
        /// </summary>
        public FileShred GetFileShred(out int[] indices, string checksum, int shredLength = -1)
        {
            ArgumentChecker.CheckNotNull(checksum, w.kz(136432594));
            lock (this)
            {
                FileShred fileShred = null;
                if (shredsCache.TryGetValue(checksum, out indices))
                {
                    fileShred = GetFileShred(indices[0]);
                    if (shredLength >= 0 && fileShred.Length != shredLength)
                    {
                        fileShred = null;
                        indices = NO_INDICES;
                    }
                }
                else
                {
                    indices = NO_INDICES;
                }

                return fileShred;
            }
        }

        /// <summary>
        /// Direct slot access; the value can be null for a gap left by InsertShred.
        /// </summary>
        public FileShred GetFileShred(int index)
        {
            ArgumentChecker.CheckRange(index, 0, shreds.Count, w.kz(136436420));
            lock (this)
            {
                return shreds[index];
            }
        }

        /// <summary>Creates a set of <see cref="FileShred"/>s.</summary>
        public ISet<FileShred> GetShredSet()
        {
            // Slots that reuse one instance add it only once, so the set holds one entry per
            // distinct shred.
            var set = new HashSet<FileShred>();
            lock (this)
            {
                foreach (var fileShred in shreds)
                {
                    set.Add(fileShred);
                }
            }

            return set;
        }

        /// <summary>
        /// Subtracts the set of <see cref="FileShred"/>s included in this file from another set.
        /// </summary>
        /// <param name="shredset">The set to subtract from.</param>
        /// <returns>Number of shreds removed from the given set.</returns>
        public int SubtractFrom(ISet<FileShred> shredset)
        {
            ArgumentChecker.CheckNotNull(shredset, w.kz(136436432));
            int removedShreds = 0;
            lock (this)
            {
                // A repeated shred is removed at its first slot only; later Remove calls return
                // false and are not counted.
                foreach (var fileShred in shreds)
                {
                    if (shredset.Remove(fileShred))
                    {
                        removedShreds++;
                    }
                }
            }

            return removedShreds;
        }

        public bool ContainsShred(string checksum)
        {
            return GetFileShred(checksum) != null;
        }

        public string GetShredFileName(string checksum)
        {
            // Version 1.0 descriptions use the older three-level layout below the shreds
            // directory; all other versions use the two-level one.
            if (version.Equals(VERSION_1_0))
            {
                return GetShredFileNameOld(FileShredsDir, checksum);
            }

            return GetShredFileName(FileShredsDir, checksum);
        }

        public IFileInfo CreateShreddedFileInfo()
        {
            // Builds an entry of type ShreddedFile from the stored attributes and length, and
            // attaches this object as Extended, so the entry carries the full shred list.
            var fileInfo = FileInfoFactory.CreateFileInfo(
                FileType.ShreddedFile, path, FileAttributes.Attributes, FileAttributes.CreationTime,
                FileAttributes.ModificationTime, FileAttributes.AccessTime, FileAttributes.SecurityDescription, Length,
                null, EMPTY_STRING_ARRAY);
            fileInfo.Checksum = Checksum;
            fileInfo.Extended = this;
            return fileInfo;
        }

        /// <summary>
        /// Writes to the file path plus a fixed suffix, which is appended only when missing. The
        /// parent directory is created first, and the file is created or overwritten and opened
        /// without sharing.
        /// </summary>
        public void Write(IFileAccessBasic fileSystem = null)
        {
            ArgumentChecker.CheckNotNull(FilePath, w.kz(136436449));
            if (fileSystem == null)
            {
                fileSystem = FileSystem.Instance;
            }

            var shredFilePath = FilePath;
            if (!shredFilePath.EndsWith(w.kz(136430173)))
            {
                shredFilePath = FilePath + w.kz(136430173);
            }

            var parentPath = PathUtilities.GetParentPath(shredFilePath);
            fileSystem.EnsureDirectoryExists(parentPath);
            // Write(Stream) has already closed the stream it returns, so this Dispose only
            // releases it again.
            Write(fileSystem.Open(shredFilePath, FileMode.Create, System.IO.FileAccess.Write, FileShare.None)).Dispose();
        }

        /// <summary>
        /// Compresses with gzip and lets XmlSerializer call WriteXml. Closing the writer also
        /// closes the gzip stream and the stream passed in, which flushes the compressed data. The
        /// returned gzip stream is therefore already closed.
        /// </summary>
        public Stream Write(Stream stream)
        {
            ArgumentChecker.CheckNotNull(stream, w.kz(136436462));
            stream = new GZipStream(stream, CompressionMode.Compress);

            TextWriter sw = new StreamWriter(stream, Encoding.UTF8);
            try
            {
                var ser = new XmlSerializer(typeof (ShreddedFile));
                ser.Serialize(sw, this);
            }
            finally
            {
                sw.Close();
            }

            return stream;
        }

        /// <summary>
        /// Recreates the restore script from scratch: an existing one is deleted first, and the new
        /// one is opened with CreateNew.
        /// </summary>
        public void WriteRestoreBat(IFileAccessBasic fileSystem = null)
        {
            ArgumentChecker.CheckNotNull(FilePath, w.kz(136436449));
            if (fileSystem == null)
            {
                fileSystem = FileSystem.Instance;
            }

            var batfilename = this.RestoreBatFileName;

            var parent = PathUtilities.GetParentPath(batfilename);
            fileSystem.EnsureDirectoryExists(parent);

            if (fileSystem.FileExists(batfilename))
            {
                fileSystem.DeleteFile(batfilename);
            }

            string filename, lastfilename = null;

            var writer = new BatchCommandFileWriter();

            writer.OpenFile(fileSystem.Open(batfilename, FileMode.CreateNew, System.IO.FileAccess.ReadWrite, FileShare.None), Encoding.Default);
            try
            {
                writer.WriteCommand(ShellCommands.Echo, string.Format("@echo off\r\n\r\nrem restore for '{0}'\r\n", FilePath));

                // The destination is the file name under a fixed relative prefix. It is kept in a
                // script variable so every command refers to it.
                var dest = w.kz(136431687) + PathUtilities.DIRECTORY_SEPARATOR + PathUtilities.GetFileName(path, true);
                writer.WriteCommand(ShellCommands.Set, writer.Variable(w.kz(136436406)), dest);
                // In the script, the first shred is copied to the destination and each later shred is
                // appended to it with a copy command. The shred files stay in place, as a shred may
                // recur in this file or be shared with other versions.
                foreach (var fs in Shreds)
                {
                    // Shred paths are written below a fixed relative root, so the script resolves
                    // them from where it runs.
                    filename = GetShredFileName(w.kz(136430108), fs.Checksum);
                    if (lastfilename == null)
                    {
                        writer.WriteCommand(ShellCommands.Copy, filename, writer.Variable(w.kz(136436406)));
                    }
                    else
                    {
                        writer.WriteCommand(ShellCommands.CopyPlusWithOptions, writer.Variable(w.kz(136436406)), filename,
                            writer.Variable(w.kz(136436406)), w.kz(136436549));
                    }

                    lastfilename = filename;
                }
            }
            finally
            {
                writer.CloseFile();
            }
        }

        public static bool IsShreddedFile(string fileName, IFileAccessBasicRead fileSystem = null)
        {
            // Checks the suffix first, then does a full Read, so the whole description is
            // decompressed and parsed; any read failure counts as false.
            return fileName.EndsWith(w.kz(136430173)) && Read(fileName, fileSystem) != null;
        }

        public static string GetShreddedFilePath(string filePath)
        {
            // Adds the fixed suffix only when it is missing, so calling it twice gives the same
            // path; GetOriginalFilePath strips it again.
            if (filePath.EndsWith(w.kz(136430173)))
            {
                return filePath;
            }

            return filePath + w.kz(136430173);
        }

        public static string GetOriginalFilePath(string shreddedFilePath)
        {
            if (shreddedFilePath.EndsWith(w.kz(136430173)))
            {
                return shreddedFilePath.Substring(0, shreddedFilePath.Length - w.kz(136430173).Length);
            }

            return shreddedFilePath;
        }

        public static ShreddedFile Read(string fileName, IFileAccessBasicRead fileAccess = null)
        {
            // Accepts the path with or without the description suffix. Returns null when the
            // description is missing or when anything in opening or parsing throws.
            ArgumentChecker.CheckNotNull(fileName, w.kz(136436557));

            if (fileAccess == null)
            {
                fileAccess = FileSystem.Instance;
            }

            string shreddedFilePath;

            if (fileName.EndsWith(w.kz(136430173)))
            {
                shreddedFilePath = fileName;
                fileName = fileName.Substring(0, fileName.Length - w.kz(136430173).Length);
            }
            else
            {
                shreddedFilePath = fileName + w.kz(136430173);
            }

            if (!fileAccess.FileExists(shreddedFilePath))
            {
                return null;
            }

            try
            {
                TextReader reader =
                    new StreamReader(new GZipStream(
                        fileAccess.OpenRead(shreddedFilePath, FileShare.Read), CompressionMode.Decompress),
                        Encoding.UTF8);
                try
                {
                    var ser = new XmlSerializer(typeof (ShreddedFile));
                    var shreddedFile = (ShreddedFile) ser.Deserialize(reader);
                    // The path is not serialized, so it is set here to the original file path,
                    // without the suffix.
                    shreddedFile.path = fileName;
                    var relativeShredsPath = shreddedFile.shredsDirPath;
                    // A stored shreds path is relative to the description's folder, so it is
                    // resolved against the parent of the original file path.
                    if (relativeShredsPath != null)
                    {
                        shreddedFile.shredsDirPath = PathUtilities.NormalizePath(
                            PathUtilities.CombinePaths(PathUtilities.GetParentPath(fileName), relativeShredsPath));
                    }

                    // When the shreds directory is missing, each hardlink of the description is
                    // tried as a location. The stored relative path, or the default directory
                    // name, is applied next to that link, and the first existing directory wins.
                    // If none exists, the value from before the search is put back.
                    if (!fileAccess.DirectoryExists(shreddedFile.FileShredsDir) &&
                        fileAccess.CanElevateTo<IFileAccessHardlink>())
                    {
                        // try to find the ".shreds" directory in a-nother location
                        var defaultDir = shreddedFile.shredsDirPath;

                        var elevatedAccess = fileAccess.ElevateTo<IFileAccessHardlink>();
                        string foundHardlink = null;
                        foreach (var hardlink in elevatedAccess.GetHardlinks(shreddedFile.ShreddedFilePath))
                        {
                            if (relativeShredsPath != null)
                            {
                                shreddedFile.shredsDirPath = PathUtilities.NormalizePath(
                                    PathUtilities.CombinePaths(PathUtilities.GetParentPath(hardlink), relativeShredsPath));
                            }
                            else
                            {
                                shreddedFile.shredsDirPath = GetOriginalFilePath(hardlink) + SHREDS_DIRECTORY_EXTENSION;
                            }

                            if (elevatedAccess.DirectoryExists(shreddedFile.shredsDirPath))
                            {
                                foundHardlink = hardlink;
                                break;
                            }
                        }

                        if (foundHardlink == null)
                        {
                            shreddedFile.shredsDirPath = defaultDir;
                        }
                    }

                    return shreddedFile;
                }
                finally
                {
                    reader.Close();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static string ChecksumToString(byte[] checksum)
        {
            if (checksum == null)
            {
                return null;
            }

            // Formats each byte with a fixed format string and joins the results; null gives null.
            // StringToChecksum reads the text back two characters per byte.
            var builder = new StringBuilder();
            foreach (var b in checksum)
            {
                builder.Append(b.ToString(w.kz(136430249)));
            }

            return builder.ToString();
        }

        public static byte[] StringToChecksum(string checksumString)
        {
            if (checksumString == null)
            {
                return null;
            }

            // Reads two hex digits per byte, so "0aff" gives the bytes 0x0A and 0xFF. An odd final
            // character is ignored, because the length is halved with integer division.
            var retval = new byte[checksumString.Length/2];
            for (var i = 0; i < retval.Length; i++)
            {
                retval[i] = byte.Parse(checksumString.Substring(i*2, 2), NumberStyles.HexNumber);
            }

            return retval;
        }

        private static string GetShredFileName(string root, string checksum)
        {
            ArgumentChecker.CheckNotNull(checksum, w.kz(136432594));
            // Puts each shred in a folder named after the first two checksum characters. Checksum
            // "ab12cd" gives ab, then ab12cd.shred, below root when root is given.
            var fileName = PathUtilities.CombinePaths(checksum.Substring(0, 2),
                checksum.Substring(0) + FILE_SHRED_EXTENSION);
            if (root != null)
            {
                return PathUtilities.CombinePaths(root, fileName);
            }

            return fileName;
        }

        private static string GetShredFileNameOld(string root, string checksum)
        {
            ArgumentChecker.CheckNotNull(checksum, w.kz(136432594));
            // Older layout with one more level, taken from checksum characters 2 to 5: "ab12cdef"
            // gives ab, then 12cd, then ab12cdef.shred. The checksum needs at least six
            // characters.
            var dirname = PathUtilities.CombinePaths(checksum.Substring(0, 2), checksum.Substring(2, 4));
            var filename = checksum.Substring(0) + FILE_SHRED_EXTENSION;

            if (root != null)
            {
                return PathUtilities.CombinePaths(PathUtilities.CombinePaths(root, dirname), filename);
            }

            return PathUtilities.CombinePaths(dirname, filename);
        }

        public static string GetShreddedFileNameForShredFile(string shredFilePath)
        {
            ArgumentChecker.CheckNotNull(shredFilePath, w.kz(136436585));
            // Walks up from a shred file to find its description. Two levels up fits the current
            // layout and three levels up the older one. The first folder ending in the fixed
            // suffix has that suffix stripped to give the result; if neither does, null is
            // returned. A path without the shred suffix fails the check.
            ArgumentChecker.CheckTrue(shredFilePath.EndsWith(w.kz(136436570)), w.kz(136436605), shredFilePath);
            var dir = PathUtilities.GetParentPath(PathUtilities.GetParentPath(shredFilePath));
            if (!dir.EndsWith(w.kz(136436290)))
            {
                dir = PathUtilities.GetParentPath(dir);
                if (dir == null || !dir.EndsWith(w.kz(136436290)))
                {
                    return null;
                }
            }

            return dir.Substring(0, dir.Length - w.kz(136436290).Length);
        }

        public static bool IsValidShredFilePath(string shredFilePath)
        {
            // Same walk as GetShreddedFileNameForShredFile, but it only reports whether the path
            // ends in the shred suffix and sits two or three levels below a folder with the fixed
            // suffix.
            ArgumentChecker.CheckNotNull(shredFilePath, w.kz(136436585));
            if (!shredFilePath.EndsWith(w.kz(136436570)))
            {
                return false;
            }

            var dir = PathUtilities.GetParentPath(PathUtilities.GetParentPath(shredFilePath));
            if (dir.EndsWith(w.kz(136436290)))
            {
                return true;
            }

            dir = PathUtilities.GetParentPath(dir);
            return dir.EndsWith(w.kz(136436290));
        }

        public static long GetShredCount(long fileSize)
        {
            // Number of blocks at the ideal block size, rounded up. A file of 10,485,760 bytes
            // gets 102,400-byte blocks: 102 full blocks plus a remainder of 40,960 bytes give 103.
            var blocksize = GetIdealBlockSizeFor(fileSize);
            return fileSize/blocksize + (fileSize%blocksize > 0 ? 1 : 0);
        }

        public static int GetIdealBlockSizeFor(long filesize)
        {
            // Picks the smallest block size whose block count, rounded down, stays within the
            // matching limit. 4,194,304 bytes gives 1,024 blocks of 4,096, exactly the limit, so
            // 4,096 is chosen; 10,485,760 bytes needs 2,560 such blocks and moves on to 102,400.
            // Empty or negative sizes get the smallest size, and files beyond every limit get the
            // largest.
            if (filesize <= 0)
            {
                return BLOCK_SIZES[0];
            }

            for (var i = 0; i < BLOCK_SIZES.Length; i++)
            {
                if (filesize/BLOCK_SIZES[i] <= MAX_BLOCKS[i])
                {
                    return BLOCK_SIZES[i];
                }
            }

            return BLOCK_SIZES[BLOCK_SIZES.Length - 1];
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            // Reads the root attributes first, then the nested file attributes, then the shred
            // list. Shreds are rebuilt with AppendShred in stored order, so origins, counters and
            // size are recomputed rather than read. From a stored origin only whether it is Shared
            // or SharedDuplicate is kept, and a missing origin means not shared.
            var size = long.Parse(reader.GetAttribute(w.kz(136431550)), NumberStyles.Integer);
            var blocksize = int.Parse(reader.GetAttribute(w.kz(136436523)), NumberStyles.Integer);
            var checksum = reader.GetAttribute(w.kz(136432594));
            string versionText;
            // Without a version attribute the description is treated as 1.0, which switches
            // GetShredFileName to the older layout.
            if ((versionText = reader.GetAttribute(w.kz(136436541))) == null)
            {
                version = VERSION_1_0;
            }
            else
            {
                version = Version.Parse(versionText);
            }

            var shredsDir = reader.GetAttribute(w.kz(136433422));
            if (!string.IsNullOrEmpty(shredsDir))
            {
                this.shredsDirPath = shredsDir;
            }

            reader.ReadStartElement();
            attributs = (FileAttributes)
                        new XmlSerializer(typeof (FileAttributes)).Deserialize(reader);
            // Clear must come after the attributes are read but before the shreds are appended,
            // since it empties the list and sets the block length from the stored value.
            Clear(blocksize);
            reader.ReadStartElement(w.kz(136430189));
            while (reader.IsStartElement(w.kz(136436280)))
            {
                var shredLength = int.Parse(reader.GetAttribute(w.kz(136431550)), NumberStyles.Integer);
                var shredChecksum = reader.GetAttribute(w.kz(136432594));
                ShredOrigin origin;
                string origintext = reader.GetAttribute(w.kz(136436683));
                bool shared = false;
                if (origintext != null)
                {
                    origin = (ShredOrigin) System.Enum.Parse(typeof (ShredOrigin), origintext);
                    shared = origin == ShredOrigin.Shared || origin == ShredOrigin.SharedDuplicate;
                }

                AppendShred(shredChecksum, shredLength, shared);
                // Handles both self-closing and non-empty shred elements, so the reader ends up at
                // the next sibling.
                if (reader.IsEmptyElement)
                {
                    reader.Read();
                }
                else
                {
                    reader.Read();
                    reader.ReadEndElement();
                }
            }

            // Assigned after the loop, because Clear has reset the checksum to null.
            this.checksum = checksum;
            // The stored size must equal the sum of the appended shred lengths. A mismatch fails
            // the read, which Read turns into null.
            if (size != this.size)
            {
                ArgumentChecker.FailState(w.kz(136436694), size, this.size);
            }

            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            // Writes the root attributes, the file attributes and then one element per filled
            // slot. The version is written with two components, and the shreds directory relative
            // to the file's folder. The three count attributes are not read back by ReadXml.
            writer.WriteAttributeString(w.kz(136431550), size.ToString());
            writer.WriteAttributeString(w.kz(136436523), blockSize.ToString());
            writer.WriteAttributeString(w.kz(136432594), checksum);
            writer.WriteAttributeString(w.kz(136436541), version.ToString(2));
            if (shredsDirPath != null)
            {
                writer.WriteAttributeString(w.kz(136433422),
                    PathUtilities.GetRelativePath(PathUtilities.GetParentPath(path), shredsDirPath, relativeIndicator: w.kz(136431687)));
            }

            new XmlSerializer(typeof (FileAttributes)).Serialize(writer, attributs);

            writer.WriteStartElement(w.kz(136430189));
            writer.WriteAttributeString(w.kz(136436646), ShredsCount.ToString());
            writer.WriteAttributeString(w.kz(136436658), SharedShredsCount.ToString());
            writer.WriteAttributeString(w.kz(136435777), DuplicateShredsCount.ToString());
            foreach (var fs in shreds)
            {
                // Null gap slots are skipped, so a reload appends the remaining shreds without
                // gaps.
                if (fs != null)
                {
                    writer.WriteStartElement(w.kz(136436280));
                    writer.WriteAttributeString(w.kz(136432594), fs.Checksum);
                    writer.WriteAttributeString(w.kz(136431550), fs.Length.ToString());
                    writer.WriteAttributeString(w.kz(136436683), fs.Origin.ToString());
                    writer.WriteEndElement();
                }
            }

            writer.WriteEndElement();
        }

        public IEnumerator<FileShred> GetEnumerator()
        {
            // Enumerates the slots in order, including null gaps and repeated instances.
            return shreds.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
