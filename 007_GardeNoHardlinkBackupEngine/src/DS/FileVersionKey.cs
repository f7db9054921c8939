/*
 * Holds one immutable version identity: a required path plus an optional length, modification time
 * and checksum, where a negative length, DateTime.MinValue and a null checksum each mean "absent".
 * RawVersionKey turns the three optional parts into one delimited string and RawKey puts the path
 * in front of it. FromRawVersionKey goes the other way: it splits a '?'-delimited string into
 * three hex tokens and builds a new key from them. Equals and GetHashCode both use the same four
 * fields, so equal keys always hash alike.
 */
namespace GardeNo.HardlinkBackup.Engine.DS
{
    using System;
    using System.Globalization;
    using System.Text;
    using GardeNo.Utilities;
    using GardeNo.Utilities.Extensions;

    /// <summary>
    /// No setters exist, so a key never changes after construction, which keeps its hash code
    /// stable while it sits in a dictionary or set.
    /// </summary>
    public class FileVersionKey
    {
        private readonly string full_name;
        private readonly long file_length;
        private readonly DateTime modification_time;
        private readonly byte[] checksum;

        /// <summary>
        ///     Initializes a new instance of the <see cref="FileVersionKey" /> class.
        /// </summary>
        /// <param name="fullName">The path to a file or directory
        ///     <b>Before BCD is removed, the path of a file has to be relative, where the directory separator char is:
        ///         <c>\</c>.</b>
        /// </param>
        /// <param name="fileLength">The file length (only for files, not directories).</param>
        /// <param name="modificationTime">The modification time (only for files, not directories).</param>
        /// <param name="checksum">The checksum (only for files, not directories).</param>
        public FileVersionKey(string fullName, long fileLength = -1, DateTime modificationTime = default(DateTime), byte[] checksum = null)
        {
            // The check rejects null and empty paths, which lets IsDirectory read the last
            // character without a bounds check.
            ArgumentChecker.CheckTrue(!string.IsNullOrEmpty(fullName), Locale.String(L.c0028b37));
            this.full_name = fullName;
            // Every negative length is stored as -1, so -5 and -1 give equal keys and produce the
            // same empty length field in RawVersionKey.
            this.file_length = fileLength < 0 ? -1 : fileLength;
            this.modification_time = modificationTime;
            // The array reference is stored as given, without a copy.
            this.checksum = checksum;
        }

        /// <summary>
        /// Goes through the main constructor, so the path check and length normalisation run again;
        /// the new key shares the same checksum array instance.
        /// </summary>
        public FileVersionKey(FileVersionKey copyFrom) : this(copyFrom.full_name, copyFrom.file_length, copyFrom
                                                                                                             .modification_time, copyFrom.checksum)
        {
        }

        /// <summary>
        ///     Gets the full name. Also known as: path.
        /// </summary>
        public string FullName
        {
            get
            {
                return this.full_name;
            }
        }

        public bool IsDirectory
        {
            get
            {
                // A path counts as a directory only when its last character is the separator, so
                // "a\b\" is a directory and "a\b" is not.
                return this.full_name[this.full_name.Length - 1] == PathUtilities.DIRECTORY_SEPARATOR_CHAR;
            }
        }


        /// <summary>
        ///     Gets the length of the file.
        /// </summary>
        /// <value>The length of the file.</value>
        public long FileLength
        {
            get
            {
                return this.file_length;
            }
        }

        public DateTime ModificationTime
        {
            get
            {
                return this.modification_time;
            }
        }

        public byte[] Checksum
        {
            get
            {
                return this.checksum;
            }
        }

        public string ChecksumString
        {
            get
            {
                // Returns null rather than an empty string when there is no checksum.
                return ToHexContinuousString(this.checksum);
            }
        }

        /// <summary>
        ///     Returns the string representation of the version key and its checksum.
        /// </summary>
        /// <returns>The string representation of the version key.</returns>
        public string RawVersionKey
        {
            get
            {
                // Absent values become empty fields, so a key with only a path yields just the two
                // separators and nothing between them.
                string fileLengthString = this.file_length < 0
                                              ? string.Empty
                                              : this.file_length.ToString(LockedStrings.c0023f761);
                // Ticks are written with the invariant culture; DateTime.MinValue, which is also
                // the constructor's default, is treated as "no time".
                string modificationTimeString = this.ModificationTime == DateTime.MinValue
                                                    ? string.Empty
                                                    : this.ModificationTime.Ticks.ToString(LockedStrings.c0023f761,
                                                                                           CultureInfo
                                                                                               .InvariantCulture);

                string checksumString = this.checksum == null ? string.Empty : ToHexContinuousString(this.checksum);

                return fileLengthString + LockedStrings.c0023f767 + modificationTimeString +
                       LockedStrings.c0023f767 + checksumString;
            }
        }

        /// <summary>
        ///     内部使用。包含全路径和<see cref="RawVersionKey" />的字符串。
        /// </summary>
        public string RawKey
        {
            get
            {
                return this.full_name + LockedStrings.c0023f767 + this.RawVersionKey;
            }
        }

        /// <summary>
        ///     Returns the string representation of the structure.
        /// </summary>
        /// <returns>The string representation.</returns>
        public override string ToString()
        {
            string checksumString = this.ChecksumString;

            // Absent length and time are shown as placeholder texts instead of -1 or the minimum
            // date.
            return string.Format(
                                 LockedStrings.c0023f769,
                                 this.FileLength < 0 ? LockedStrings.c0023f76d : this.FileLength.ToString(),
                                 this.ModificationTime.Equals(DateTime.MinValue)
                                     ? LockedStrings.c0023f76e
                                     : this.ModificationTime.ToString(LockedStrings.c0023f766),
                                 checksumString == null ? string.Empty : checksumString);
        }

        /// <summary>
        /// ArrayEquals compares the checksums by content, not by reference.
        /// </summary>
        protected bool Equals(FileVersionKey other)
        {
            return string.Equals(this.full_name, other.full_name) &&
                   this.file_length.Equals(other.file_length) &&
                   this.checksum.ArrayEquals(other.checksum) &&
                   this.modification_time.Equals(other.modification_time);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            // The exact types must match, so an instance of a derived class never equals a base
            // FileVersionKey that has the same fields.
            if (obj.GetType() != this.GetType())
            {
                return false;
            }
            return this.Equals((FileVersionKey)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = this.full_name != null ? this.full_name.GetHashCode() : 0;
                // Multiplying by 397 and XOR-ing mixes each field into the hash; inside the
                // unchecked block any overflow wraps around instead of throwing.
                hashCode = (hashCode * 397) ^ this.file_length.GetHashCode();
                hashCode = (hashCode * 397) ^ (this.checksum != null ? this.checksum.GetArrayHashCode() : 0);
                // DateTime hashing and equality use only ticks, so a UTC-kind time read from a raw
                // key still matches a local-kind time that has the same ticks.
                hashCode = (hashCode * 397) ^ this.modification_time.GetHashCode();
                return hashCode;
            }
        }

        public static FileVersionKey FromRawVersionKey(string fullName, string rawVersionKey)
        {
            ArgumentChecker.CheckNotNull(fullName, Locale.String(L.c0028b31));
            ArgumentChecker.CheckNotNull(rawVersionKey, Locale.String(L.c0028b37));

            string[] tokens = rawVersionKey.Split('?');
            // Exactly three tokens are required: the length, the time ticks and the checksum, all
            // in hex.
            ArgumentChecker.CheckTrue(tokens.Length == 3, Locale.String(L.c0028b39));

            // The ticks are marked as UTC when the date is rebuilt; a checksum token of any length
            // goes through FromHexContinuousString.
            return new FileVersionKey(fullName,
                                      tokens[0].Length == 0 ? -1 : long.Parse(tokens[0], NumberStyles.HexNumber),
                                      tokens[1].Length == 0
                                          ? DateTime.MinValue
                                          : new DateTime(long.Parse(tokens[1], NumberStyles.HexNumber), DateTimeKind.Utc),
                                      FromHexContinuousString(tokens[2]));
        }

        internal static string ToHexContinuousString(byte[] numbers)
        {
            if (numbers == null)
            {
                return null;
            }

            StringBuilder builder = new StringBuilder();
            foreach (byte c in numbers)
            {
                // Each byte's text is appended with no separator between bytes, so the result can
                // only be split again by fixed width.
                builder.Append(c.ToString(LockedStrings.c0023f789));
            }
            return builder.ToString();
        }

        internal static byte[] FromHexContinuousString(string hexString)
        {
            if (hexString == null)
            {
                return null;
            }
            // Two hex characters make one byte; with an odd length, the last character is dropped,
            // so "abc" gives one byte from "ab".
            byte[] numbers = new byte[hexString.Length / 2];
            for (int i = 0; i < numbers.Length; i++)
            {
                // For example, "0aff" gives {0x0A, 0xFF}; a character that is not hex makes
                // byte.Parse throw a FormatException.
                numbers[i] = byte.Parse(hexString.Substring(i * 2, 2), NumberStyles.HexNumber);
            }
            return numbers;
        }
    }
}
