/*
 * Converts one index record between its key/value string form and typed fields. The string
 * constructor splits a stored key and value into fields; the FileVersion constructor builds a new
 * record, and ToValueString writes the value back in the order the string constructor reads it.
 * Key is fixed once built, while the lists of backup set ids and stream names change through the
 * Add, Remove and RestrictTo methods, each of which reports whether anything changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.Engine.DS.Index
{
    /// <summary>
    /// The per-version record of the index. Key: "fV" + "path?ticks?length?checksum" (hex). Value:
    /// "storePath?storageFormat?originalName?originalTicks?backupSetIds?streamNames", the ids joined
    /// by ',' and the stream names by '*'. Only aliases have an original name; their original ticks
    /// are the version time of the version they stand for.
    /// </summary>
    public class FilesTableEntry
    {
        private const string KEY_PREFIX = "fV";

        private readonly List<Guid> backupSetIds;
        private readonly List<string> alternativeDataStreamNames;

        public FilesTableEntry(string key, string value)
        {
            ArgumentChecker.CheckTrue(IsValidKey(key), "key");
            Key = key;
            string[] keyParts = key.Substring(KEY_PREFIX.Length).Split('?');
            string[] valueParts = value.Split('?');
            // Every key part except the last three is joined back with '?', so a name that itself
            // holds a '?' survives: for "fVa?b?1F?10?ab" the name is "a?b", the ticks 0x1F and the
            // length 16.
            FullName = string.Join("?", keyParts, 0, keyParts.Length - 3);
            VersionTime = new DateTime(long.Parse(keyParts[keyParts.Length - 3], NumberStyles.HexNumber), DateTimeKind.Utc);
            Length = long.Parse(keyParts[keyParts.Length - 2], NumberStyles.HexNumber);
            Checksum = FileVersion.ParseChecksumString(keyParts[keyParts.Length - 1]);
            DataStoreGuid = valueParts[0];
            StorageFormat = (StorageFormat)byte.Parse(valueParts[1], CultureInfo.InvariantCulture);
            OriginalName = valueParts[2].Length == 0 ? null : valueParts[2];
            LastWriteTimeUtc = new DateTime(long.Parse(valueParts[3], NumberStyles.HexNumber), DateTimeKind.Utc);
            // An empty id segment gives an empty list, because RemoveEmptyEntries drops the single
            // empty piece.
            backupSetIds = valueParts[4].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(Guid.Parse).ToList();
            alternativeDataStreamNames = valueParts[5].Split(new[] { '*' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        public FilesTableEntry(FileVersion fileVersion, string[] alternativeDataStreamNames, Guid[] backupSetIds)
        {
            Key = CreateKey(fileVersion);
            FullName = fileVersion.FullName;
            // A new record is not an alias yet, so its original ticks start equal to its own
            // version time.
            VersionTime = LastWriteTimeUtc = fileVersion.VersionTime;
            Length = fileVersion.Length;
            Checksum = fileVersion.Checksum;
            DataStoreGuid = fileVersion.StorePath;
            StorageFormat = fileVersion.StorageFormat;
            // Distinct keeps each backup set id only once, as AddBackupSetId also does later.
            this.backupSetIds = backupSetIds.Distinct().ToList();
            this.alternativeDataStreamNames = new List<string>();
            // Routing through AddAlternativeDataStreamName skips null and empty names and repeats,
            // and accepts a null array.
            AddAlternativeDataStreamName(alternativeDataStreamNames);
        }

        public string Key { get; }
        public string FullName { get; }
        public DateTime VersionTime { get; }
        public long Length { get; }
        public byte[] Checksum { get; }

        /// <summary>The path of the stored file (for an alias, the path of its original).</summary>
        public string DataStoreGuid { get; }

        public StorageFormat StorageFormat { get; }

        /// <summary>The name of the version an alias stands for; null for other versions.</summary>
        public string OriginalName { get; set; }

        /// <summary>The version time of the original; the own version time for other versions.</summary>
        public DateTime LastWriteTimeUtc { get; set; }

        /// <summary>
        /// Both array properties return new arrays, so callers can't change the lists inside the
        /// record.
        /// </summary>
        public Guid[] BackupSetIds => backupSetIds.ToArray();

        public string[] AlternativeDataStreamNames => alternativeDataStreamNames.ToArray();

        public static bool IsValidKey(string key)
        {
            return key != null && key.StartsWith(KEY_PREFIX, StringComparison.Ordinal);
        }

        public static string CreateKey(FileVersion fileVersion)
        {
            // "X8" pads to at least eight hex digits and longer values take more (length 255 gives
            // "000000FF"); parsing uses HexNumber, so the width makes no difference when reading
            // back.
            return KEY_PREFIX + fileVersion.FullName + '?' + fileVersion.VersionTime.Ticks.ToString("X8", CultureInfo.InvariantCulture) + '?' +
                   fileVersion.Length.ToString("X8", CultureInfo.InvariantCulture) + '?' + fileVersion.ChecksumString;
        }

        public FileVersion AsFileVersion()
        {
            return new FileVersion(FullName, VersionTime, Length, Checksum, DataStoreGuid, StorageFormat);
        }

        public bool AddBackupSetId(Guid backupSetId)
        {
            if (backupSetIds.Contains(backupSetId))
                return false;
            backupSetIds.Add(backupSetId);
            return true;
        }

        public bool RemoveBackupSetId(Guid backupSetId)
        {
            return backupSetIds.Remove(backupSetId);
        }

        /// <summary>Keeps only the given backup sets; true when one was dropped.</summary>
        public bool RestrictTo(ISet<Guid> keepBackupSetIds)
        {
            // RemoveAll returns how many ids were dropped, so an empty keep set gives true
            // whenever any id was present.
            return backupSetIds.RemoveAll(e => !keepBackupSetIds.Contains(e)) > 0;
        }

        public bool AddAlternativeDataStreamName(params string[] names)
        {
            bool changed = false;
            foreach (string name in names ?? new string[0])
            {
                if (!string.IsNullOrEmpty(name) && !alternativeDataStreamNames.Contains(name))
                {
                    alternativeDataStreamNames.Add(name);
                    changed = true;
                }
            }
            return changed;
        }

        public string ToValueString()
        {
            // A null OriginalName is written as an empty segment, which the string constructor
            // turns back into null.
            return DataStoreGuid + '?' + ((byte)StorageFormat).ToString(CultureInfo.InvariantCulture) + '?' + OriginalName + '?' +
                   LastWriteTimeUtc.Ticks.ToString("X8", CultureInfo.InvariantCulture) + '?' + string.Join(",", backupSetIds) + '?' +
                   string.Join("*", alternativeDataStreamNames);
        }
    }
}
