/*
 * Keeps a persistent index of backed-up file versions in one string-keyed B+ tree file, using
 * three kinds of keys. "kF" plus a full name lists that name's versions. "cs" plus a checksum
 * string lists the versions with that content. FilesTableEntry keys hold per-version records of
 * backup set ids, stream names, storage and alias target. AddUsedBy writes all three together, and
 * RemoveUsedBy and NarrowUsedBy delete them once no backup set is left. The FindFileVersions
 * overloads read a list, parse each item and keep only items that still have a per-version record,
 * from which they take storage details. The instance owns the tree and must be disposed.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using CSharpTest.Net.Collections;
using CSharpTest.Net.Serialization;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;

#endregion

namespace GardeNo.HardlinkBackup.Engine.DS.Index
{
    public class DataStoreIndex : IDisposable
    {
        #region Constants

        /// <summary>
        /// Name for the index file; the class itself only uses the path given to its constructor.
        /// </summary>
        public const string DEFAULT_INDEX_FILENAME = "datastore.idx";
        #endregion

        #region Private Members

        /// <summary>
        /// Shared empty result returned by the lookups when the name or checksum key is absent.
        /// </summary>
        private static readonly FileVersion[] EMPTY_FILEVERSIONS = new FileVersion[0];
        /// <summary>
        /// Holds the index file path. The parsers pass it to each new FileVersion in the slot that
        /// ResolveAlias fills with a data store id, and the Find methods then call ChangeStorage
        /// with the per-version record's values.
        /// </summary>
        private readonly string repoRoot;
        private static readonly string escapedQuestionMark = '?'.ToString();
        /// <summary>
        /// Separator used to rejoin list items after one has been removed.
        /// </summary>
        private static readonly string escapedStar = '*'.ToString();
        /// <summary>
        /// Single tree shared by the name lists, the checksum lists and the per-version records;
        /// the two lists are told apart by their "kF" and "cs" prefixes.
        /// </summary>
        private readonly BPlusTree<string, string> db;

        #endregion

        #region Constructors

        /// <summary>
        /// Opens the index file at indexFilePath, creating it when missing; a null path throws
        /// through ArgumentChecker.
        /// </summary>
        public DataStoreIndex(string indexFilePath)
        {
            ArgumentChecker.CheckNotNull(indexFilePath, "indexFilePath");

            repoRoot = indexFilePath;

            BPlusTree<string, string>.OptionsV2 options =
                new BPlusTree<string, string>.OptionsV2(PrimitiveSerializer.String, PrimitiveSerializer.String);

            // Sizes tree nodes from average key and value lengths of 16 and 24 bytes.
            options.CalcBTreeOrder(16, 24);
            // Creates the file on first use and opens the existing one otherwise.
            options.CreateFile = CreatePolicy.IfNeeded;
            options.FileName = indexFilePath;

            db = new BPlusTree<string, string>(options);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// <inheritdoc/>
        /// </summary>
        public void Dispose()
        {
            // Disposing the tree releases the index file.
            db.Dispose();
        }

        public IEnumerable<FileVersion> EnumerateAllFileVersions()
        {
            // Walks every key in the tree and keeps those FilesTableEntry.IsValidKey accepts, so
            // each version is built from a per-version record; the scan is lazy and a full pass
            // reads the whole index.
            return db.
            AsEnumerable().
            Where(e => FilesTableEntry.IsValidKey(e.Key)).
            Select(e =>
                       new FilesTableEntry(e.Key, e.Value).AsFileVersion()
                   );
        }

        /// <summary>
        /// Liefert alle zu <paramref name="fileVersion"/> passenden FileVersions als IEnumerable.
        /// Ist Length von <paramref name="fileVersion"/> &lt; 0 so wird das Attribut ignoriert.
        /// Sind VersionTime == DateTime.MinValue und Checksum == null, werden alle FileVersions zu FullName geliefert.
        /// </summary>
        public IEnumerable<FileVersion> FindFileVersions(FileVersion fileVersion, bool resolveAlias = false)
        {
            ArgumentChecker.CheckNotNull(fileVersion, "fileVersion");

            IEnumerable<FileVersion> enumerable;

            // No checksum and no time means every version of the name is returned, and Length is
            // then ignored even when it is non-negative.
            if (fileVersion.Checksum == null && fileVersion.VersionTime.Equals(DateTime.MinValue))
                enumerable = FindFileVersions(fileVersion.FullName);
            else if (fileVersion.Length < 0)
            {
                // Length below zero: match on time, checksum or both, whichever of them is set.
                if (fileVersion.Checksum == null)
                    enumerable = FindFileVersions(fileVersion.FullName).Where(e => FileVersion.CompareDateTime(fileVersion.VersionTime, e.VersionTime) == 0);
                else if (fileVersion.VersionTime.Equals(DateTime.MinValue))
                    enumerable = FindFileVersions(fileVersion.FullName).Where(e => FileVersion.SpanEquals(fileVersion.Checksum, e.Checksum));
                else
                    enumerable = FindFileVersions(fileVersion.FullName).Where(e => FileVersion.CompareDateTime(fileVersion.VersionTime, e.VersionTime) == 0 && FileVersion.SpanEquals(fileVersion.Checksum, e.Checksum));
            }
            else
            {
                // Length set: the same checks plus equal length. Example: a query with time T, no
                // checksum and Length 100 keeps stored versions of that name whose time compares
                // equal to T and whose length is 100.
                if (fileVersion.Checksum == null)
                    enumerable = FindFileVersions(fileVersion.FullName).Where(e => FileVersion.CompareDateTime(fileVersion.VersionTime, e.VersionTime) == 0 && fileVersion.Length == e.Length);
                else if (fileVersion.VersionTime.Equals(DateTime.MinValue))
                    enumerable = FindFileVersions(fileVersion.FullName).Where(e => FileVersion.SpanEquals(fileVersion.Checksum, e.Checksum) && fileVersion.Length == e.Length);
                else
                    enumerable = FindFileVersions(fileVersion.FullName).Where(e => FileVersion.CompareDateTime(fileVersion.VersionTime, e.VersionTime) == 0 && FileVersion.SpanEquals(fileVersion.Checksum, e.Checksum) && fileVersion.Length == e.Length);
            }

            // Alias versions are swapped for the versions they stand for, and those that cannot be
            // resolved are dropped.
            if (resolveAlias)
                enumerable = enumerable.Select(this.ResolveAlias).Where(e => e != null);

            return enumerable;
        }

        /// <summary>
        /// Liefert alle zu <paramref name="checksum"/> passenden FileVersions als IEnumerable.
        /// Ist <paramref name="length"/> &gt;= 0 wird nach den matchenden FileVersions mit dieser Length gefiltert.
        /// </summary>
        public IEnumerable<FileVersion> FindFileVersions(byte[] checksum, long length = -1, bool resolveAlias = false)
        {
            ArgumentChecker.CheckNotNull(checksum, "checksum");

            // The list string is read now, but the per-item parsing and record lookups run only
            // when the result is enumerated.
            if (this.db.TryGetValue(CreateChecksumKey(checksum), out string existingTableEntry))
            {
                // Each item holds name, time and length, and the checksum comes from the argument;
                // a negative length keeps every length.
                IEnumerable<FileVersion> enumerable =
                    existingTableEntry.
                        Split('*').
                        Select(e =>
                               {
                                   // An item that fails to parse becomes null and is dropped
                                   // below, rather than failing the whole lookup.
                                   try
                                   {
                                       return ParseTable1(e, checksum);
                                   }
                                   catch { }

                                   return null;
                               }
                              ).
                        Select(e =>
                               {
                                   if (e == null)
                                       return null;

                                   // Items without a per-version record are dropped. The rest take
                                   // data store and storage format from that record, which is also
                                   // what lets ResolveAlias see the Alias flag.
                                   FilesTableEntry filesTableEntry = FilesTable(FilesTableEntry.CreateKey(e));

                                   return filesTableEntry == null
                                              ? null
                                              : e.ChangeStorage(filesTableEntry.DataStoreGuid, filesTableEntry.StorageFormat);
                               }
                              ).
                        Where(e => e != null && (length < 0 || e.Length == length)); ;

                if (resolveAlias)
                    enumerable = enumerable.Select(this.ResolveAlias).Where(e => e != null);

                return enumerable;
            }

            return EMPTY_FILEVERSIONS;
        }

        /// <summary>
        /// Liefert alle zu <paramref name="fullName"/> passenden FileVersions als IEnumerable.
        /// </summary>
        public IEnumerable<FileVersion> FindFileVersions(string fullName)
        {
            ArgumentChecker.CheckNotNull(fullName, "fullName");

            // Same pattern as the checksum overload, applied to the name list, whose items hold
            // time, length and checksum.
            if (this.db.TryGetValue(CreateFilesKey(fullName), out string existingTableEntry))
            {
                return existingTableEntry.
                       Split('*').
                       Select(e =>
                              {
                                  try
                                  {
                                      return ParseFileVersionTable(fullName, e);
                                  }
                                  catch { }

                                  return null;
                              }
                             ).
                       Select(e =>
                              {
                                  if (e == null)
                                      return null;

                                  FilesTableEntry filesTableEntry = FilesTable(FilesTableEntry.CreateKey(e));

                                  return filesTableEntry == null
                                             ? null
                                             : e.ChangeStorage(filesTableEntry.DataStoreGuid, filesTableEntry.StorageFormat);
                              }
                             ).
                       Where(e => e != null);
            }

            return EMPTY_FILEVERSIONS;
        }

        /// <summary>
        /// Returns the backup set ids stored in the version's per-version record; it requires a
        /// checksum and a version time other than MinValue.
        /// </summary>
        public Guid[] GetUsedBy(FileVersion fileVersion)
        {
            ArgumentChecker.CheckNotNull(fileVersion, "fileVersion");
            ArgumentChecker.CheckNotNull(fileVersion.Checksum, "fileVersion.Checksum");
            ArgumentChecker.CheckFalse(fileVersion.VersionTime.Equals(DateTime.MinValue), "fileVersion.VersionTime != DateTime.MinValue");

            return FilesTable(FilesTableEntry.CreateKey(fileVersion)).BackupSetIds;
        }

        /// <summary>
        /// Reads and parses one per-version record, or returns null when the key is absent.
        /// </summary>
        private FilesTableEntry FilesTable(string key)
        {
            ArgumentChecker.CheckNotNull(key, "key");

            if (this.db.TryGetValue(key, out string value))
                return new FilesTableEntry(key, value);

            return null;
        }

        /// <summary>
        /// Non-alias versions come back unchanged. For an alias, the record supplies the original's
        /// name and time as set by AddAlias. The original's key is built from those plus the
        /// alias's length, checksum and data store, with the Alias bit cleared. Null is returned
        /// when the record, its original name or the original's record is missing, or when the name
        /// points back to the alias itself.
        /// </summary>
        public FileVersion ResolveAlias(FileVersion fileVersion)
        {
            ArgumentChecker.CheckNotNull(fileVersion, "fileVersion");

            if (fileVersion.StorageFormat.IsAlias())
            {
                FilesTableEntry alias = FilesTable(FilesTableEntry.CreateKey(fileVersion));

                if (alias == null)
                    return null;

                if (alias.OriginalName == null || alias.OriginalName.Equals(fileVersion.FullName, StringComparison.Ordinal))
                    return null;

                FileVersion original = new FileVersion(
                    alias.OriginalName,
                    alias.LastWriteTimeUtc,
                    alias.Length,
                    alias.Checksum,
                    alias.DataStoreGuid, alias.StorageFormat & ~StorageFormat.Alias
                    );

                FilesTableEntry originalEntry = FilesTable(FilesTableEntry.CreateKey(original));

                if (originalEntry == null)
                    return null;

                // An original that is itself an alias is followed recursively, so a chain resolves
                // to the first non-alias version.
                if (originalEntry.StorageFormat.IsAlias())
                    return ResolveAlias(originalEntry.AsFileVersion());

                return originalEntry.AsFileVersion();
            }

            return fileVersion;
        }

        /// <summary>
        /// Appends the version to its name list and, only when that list changed, to its checksum
        /// list. Returns FilesChanged when the name key was new, FileVersionsChanged when an item
        /// was appended, and NoChange when the identical item was already present.
        /// </summary>
        private FileVersionChangeResult AddFileVersion(FileVersion fileVersion)
        {
            ArgumentChecker.CheckNotNull(fileVersion, "fileVersion");
            ArgumentChecker.CheckNotNull(fileVersion.Checksum, "fileVersion.Checksum");
            ArgumentChecker.CheckFalse(fileVersion.VersionTime.Equals(DateTime.MinValue), "fileVersion.VersionTime != DateTime.MinValue");

            var key = CreateFilesKey(fileVersion.FullName);
            var newTableEntry = Table2Entry(fileVersion);

            if (this.db.TryGetValue(key, out string existingTableEntry))
            {
                // Exact string comparison of the encoded item prevents duplicates; a version that
                // differs only in length or checksum becomes a separate item.
                if (!existingTableEntry.Split('*').Any(e => e.Equals(newTableEntry)))
                {
                    this.db[key] = existingTableEntry + "*" + newTableEntry;
                    AddChecksum(fileVersion);
                    return FileVersionChangeResult.FileVersionsChanged;
                }

                return FileVersionChangeResult.NoChange;
            }

            this.db[key] = newTableEntry;
            AddChecksum(fileVersion);
            return FileVersionChangeResult.FilesChanged;
        }

        /// <summary>
        /// Same append-if-absent rule for the checksum list, whose items encode name, time and
        /// length.
        /// </summary>
        private FileVersionChangeResult AddChecksum(FileVersion fileVersion)
        {
            ArgumentChecker.CheckNotNull(fileVersion, "fileVersion");
            ArgumentChecker.CheckNotNull(fileVersion.Checksum, "fileVersion.Checksum");
            ArgumentChecker.CheckFalse(fileVersion.VersionTime.Equals(DateTime.MinValue), "fileVersion.VersionTime != DateTime.MinValue");

            string key = CreateChecksumKey(fileVersion.Checksum);
            string newTableEntry = Table1Entry(fileVersion);

            if (this.db.TryGetValue(key, out string existingTableEntry))
            {
                if (!existingTableEntry.Split('*').Any(e => e.Equals(newTableEntry)))
                {
                    this.db[key] = existingTableEntry + "*" + newTableEntry;
                    return FileVersionChangeResult.FileVersionsChanged;
                }

                return FileVersionChangeResult.NoChange;
            }

            this.db[key] = newTableEntry;
            return FileVersionChangeResult.FilesChanged;
        }

        /// <summary>
        /// Removes the version's item from its name list and deletes the key when the list becomes
        /// empty. It then removes the checksum item and the per-version record in every case, even
        /// when the name list held no such item; the result reports only the name-list change.
        /// </summary>
        public FileVersionChangeResult RemoveFileVersion(FileVersion fileVersion)
        {
            ArgumentChecker.CheckNotNull(fileVersion, "fileVersion");
            ArgumentChecker.CheckNotNull(fileVersion.Checksum, "fileVersion.Checksum");
            ArgumentChecker.CheckFalse(fileVersion.VersionTime.Equals(DateTime.MinValue), "fileVersion.VersionTime != DateTime.MinValue");

            string key = CreateFilesKey(fileVersion.FullName);
            FileVersionChangeResult result = FileVersionChangeResult.NoChange;

            if (this.db.TryGetValue(key, out string tableEntry))
            {
                var tableEntry2 = Table2Entry(fileVersion);

                // Example: list "A*B*C" minus B gives "A*C", which is shorter, so
                // FileVersionsChanged; list "B" gives an empty string, so the key is deleted.
                tableEntry2 = tableEntry.Split('*').Where(e => !e.Equals(tableEntry2)).ToString(escapedStar);

                if (string.IsNullOrEmpty(tableEntry2))
                {
                    this.db.Remove(key);
                    result = FileVersionChangeResult.FilesChanged;
                }
                else if (tableEntry.Length != tableEntry2.Length)
                {
                    this.db[key] = tableEntry2;
                    result = FileVersionChangeResult.FileVersionsChanged;
                }
            }
            else
            {
                result = FileVersionChangeResult.NoChange;
            }

            // Runs after the name-list update so that all three records of the version go
            // together.
            RemoveChecksum(fileVersion);
            this.db.Remove(FilesTableEntry.CreateKey(fileVersion));

            return result;
        }

        /// <summary>
        /// Mirror of the name-list removal for the checksum list; returns NoChange when the key or
        /// the item is absent.
        /// </summary>
        private FileVersionChangeResult RemoveChecksum(FileVersion fileVersion)
        {
            ArgumentChecker.CheckNotNull(fileVersion, "fileVersion");
            ArgumentChecker.CheckNotNull(fileVersion.Checksum, "fileVersion.Checksum");
            ArgumentChecker.CheckFalse(fileVersion.VersionTime.Equals(DateTime.MinValue), "fileVersion.VersionTime != DateTime.MinValue");

            FileVersionChangeResult result;
            string key = CreateChecksumKey(fileVersion.Checksum);

            if (this.db.TryGetValue(key, out string tableEntry))
            {
                string tableEntry2 = Table1Entry(fileVersion);

                tableEntry2 = tableEntry.Split('*').Where(e => !e.Equals(tableEntry2)).ToString(escapedStar);

                if (string.IsNullOrEmpty(tableEntry2))
                {
                    this.db.Remove(key);
                    result = FileVersionChangeResult.FilesChanged;
                }
                else if (tableEntry.Length != tableEntry2.Length)
                {
                    this.db[key] = tableEntry2;
                    result = FileVersionChangeResult.FileVersionsChanged;
                }
                else
                    result = FileVersionChangeResult.NoChange;
            }
            else
                result = FileVersionChangeResult.NoChange;

            return result;
        }

        /// <summary>
        /// Deletes every version of a name: each one's per-version record and checksum item, then
        /// the name list itself.
        /// </summary>
        public void RemoveFileVersions(string fullName)
        {
            ArgumentChecker.CheckNotNull(fullName, "fullName");

            // The name list is read before the loop starts, so deleting records inside it does not
            // change which items are visited; each item's record is checked before the item is
            // yielded.
            foreach (var fileVersion in FindFileVersions(fullName))
            {
                var key = FilesTableEntry.CreateKey(fileVersion);
                this.db.Remove(key);
                RemoveChecksum(fileVersion);
            }

            this.db.Remove(CreateFilesKey(fullName));
        }

        /// <summary>
        /// Marks the version as used by a backup set. With no record yet, the version joins the
        /// name and checksum lists and a new record is written holding this one set id and the
        /// stream names, and AddFileVersion's result is returned. Otherwise the set id and stream
        /// names are merged, and the record is rewritten only when either changed.
        /// </summary>
        public FileVersionChangeResult AddUsedBy(FileVersion fileVersion, Guid backupSetId,
            params string[] alternativeDataStreamNames)
        {
            bool changed = false;

            ArgumentChecker.CheckNotNull(fileVersion, "fileVersion");
            ArgumentChecker.CheckNotNull(backupSetId, "backupSetId");
            ArgumentChecker.CheckNotNull(fileVersion.Checksum, "fileVersion.Checksum");
            ArgumentChecker.CheckFalse(fileVersion.VersionTime.Equals(DateTime.MinValue), "fileVersion.VersionTime != DateTime.MinValue");

            var key = FilesTableEntry.CreateKey(fileVersion);

            var table = FilesTable(key);

            if (table == null)
            {
                FileVersionChangeResult result2 = AddFileVersion(fileVersion);
                table = new FilesTableEntry(fileVersion, alternativeDataStreamNames, new[] { backupSetId });
                this.db[key] = table.ToValueString();

                return result2;
            }

            // Non-short-circuit | makes both the set id and the stream names get merged even when
            // the first merge already reports a change.
            if (
                changed | table.AddBackupSetId(backupSetId) |
                table.AddAlternativeDataStreamName(alternativeDataStreamNames)
                )
            {
                this.db[key] = table.ToValueString();
                return FileVersionChangeResult.BackupSetIdsChanged;
            }

            return FileVersionChangeResult.NoChange;
        }

        /// <summary>
        /// Records <paramref name="alias"/> (with the Alias flag) as used by the backup set and
        /// standing for <paramref name="original"/>, which ResolveAlias then returns.
        /// </summary>
        public FileVersionChangeResult AddAlias(FileVersion alias, FileVersion original, Guid backupSetId)
        {
            // AddUsedBy leaves a record under this key in both of its branches, so reading it back
            // finds one.
            FileVersionChangeResult result = AddUsedBy(alias, backupSetId);
            FilesTableEntry table = FilesTable(FilesTableEntry.CreateKey(alias));
            table.OriginalName = original.FullName;
            // The original's time goes into LastWriteTimeUtc, which ResolveAlias uses as the
            // original's version time.
            table.LastWriteTimeUtc = original.VersionTime;
            this.db[table.Key] = table.ToValueString();
            // Returns AddUsedBy's result; writing the alias fields does not change it.
            return result;
        }

        /// <summary>
        /// Drops one backup set id from the record. When none remain, the whole version is removed
        /// via RemoveFileVersion and its result returned; otherwise the record is rewritten and
        /// BackupSetIdsChanged returned.
        /// </summary>
        public FileVersionChangeResult RemoveUsedBy(FileVersion fileVersion, Guid backupSetId)
        {
            ArgumentChecker.CheckNotNull(fileVersion, "fileVersion");
            ArgumentChecker.CheckNotNull(backupSetId, "backupSetId");
            ArgumentChecker.CheckNotNull(fileVersion.Checksum, "fileVersion.Checksum");
            ArgumentChecker.CheckFalse(fileVersion.VersionTime.Equals(DateTime.MinValue), "fileVersion.VersionTime != DateTime.MinValue");

            var key = FilesTableEntry.CreateKey(fileVersion);
            FilesTableEntry table = FilesTable(key);

            if (table != null && table.RemoveBackupSetId(backupSetId))
            {
                if (table.BackupSetIds.Length < 1)
                    return RemoveFileVersion(fileVersion);

                this.db[key] = table.ToValueString();
                return FileVersionChangeResult.BackupSetIdsChanged;
            }

            return FileVersionChangeResult.NoChange;
        }

        /// <summary>
        /// Like RemoveUsedBy, but keeps only the ids in keepBackupSetIds; with an empty set, a
        /// record that had any id loses them all and the version is removed.
        /// </summary>
        public FileVersionChangeResult NarrowUsedBy(FileVersion fileVersion, ISet<Guid> keepBackupSetIds)
        {
            ArgumentChecker.CheckNotNull(fileVersion, "fileVersion");
            ArgumentChecker.CheckNotNull(fileVersion.Checksum, "fileVersion.Checksum");
            ArgumentChecker.CheckFalse(fileVersion.VersionTime.Equals(DateTime.MinValue), "fileVersion.VersionTime != DateTime.MinValue");
            ArgumentChecker.CheckNotNull(keepBackupSetIds, "keepBackupSetIds");

            var key = FilesTableEntry.CreateKey(fileVersion);
            FilesTableEntry table = FilesTable(key);

            if (table != null && table.RestrictTo(keepBackupSetIds))
            {
                if (table.BackupSetIds.Length < 1)
                    return RemoveFileVersion(fileVersion);

                this.db[key] = table.ToValueString();
                return FileVersionChangeResult.BackupSetIdsChanged;
            }

            return FileVersionChangeResult.NoChange;
        }

        /// <summary>
        /// Returns null when the version has no record.
        /// </summary>
        public string[] GetAlternativeDataStreamNames(FileVersion fileVersion)
        {
            FilesTableEntry table = FilesTable(FilesTableEntry.CreateKey(fileVersion));
            return table == null
                ? null
                : table.AlternativeDataStreamNames;
        }

        /// <summary>
        /// Name-list key: "kF" followed by the full name.
        /// </summary>
        private static string CreateFilesKey(string fullName)
        {
            ArgumentChecker.CheckNotNull(fullName, "fullName");
            return string.Format("kF{0}", fullName);
        }

        /// <summary>
        /// Encodes a name-list item as time ticks, length and checksum string separated by '?',
        /// with an empty field for MinValue time, negative length or null checksum. X8 gives
        /// uppercase hex padded to at least 8 digits, e.g. length 255 becomes "000000FF".
        /// </summary>
        private static string Table2Entry(FileVersion fileVersion)
        {
            ArgumentChecker.CheckNotNull(fileVersion, "fileVersion");

            return
                ((fileVersion.VersionTime == DateTime.MinValue) ? string.Empty : fileVersion.VersionTime.Ticks.ToString("X8", CultureInfo.InvariantCulture)) +
                '?' +
                ((fileVersion.Length < 0) ? string.Empty : fileVersion.Length.ToString("X8")) +
                '?' +
                (fileVersion.Checksum == null ? string.Empty : fileVersion.ChecksumString);
        }

        /// <summary>
        /// Reverses Table2Entry: an empty time gives MinValue, an empty length gives -1 and an
        /// empty checksum gives null. Example: "?000000FF?" parses to time MinValue, length 255 and
        /// no checksum.
        /// </summary>
        private FileVersion ParseFileVersionTable(string fullName, string s)
        {
            ArgumentChecker.CheckNotNull(fullName, "fullName");
            ArgumentChecker.CheckNotNull(s, "s");

            int firstSeparator = s.IndexOf('?');
            int secondSeparator = s.IndexOf('?', firstSeparator + 1);
            // Fewer than two '?' throws, which the Find methods catch before dropping the item.
            ArgumentChecker.CheckTrue(firstSeparator >= 0 && secondSeparator >= 0, "Invalid table entry");

            return new FileVersion(
                       fullName,
                       firstSeparator < 1 ? DateTime.MinValue : new DateTime(long.Parse(s.Substring(0, firstSeparator), NumberStyles.HexNumber), DateTimeKind.Utc),
                       secondSeparator == firstSeparator + 1 ? -1L : long.Parse(s.Substring(firstSeparator + 1, secondSeparator - firstSeparator - 1), NumberStyles.HexNumber),
                       secondSeparator < s.Length - 1 ? s.Substring(secondSeparator + 1) : null,
                       repoRoot,
                       default(StorageFormat)
                   );
        }

        /// <summary>
        /// Checksum-list key: "cs" followed by FileVersion's string form of the checksum.
        /// </summary>
        private static string CreateChecksumKey(byte[] checksum)
        {
            ArgumentChecker.CheckNotNull(checksum, "checksum");
            return string.Format("cs{0}", FileVersion.ChecksumToString(checksum));
        }

        /// <summary>
        /// Checksum-list item: name, ticks and length separated by '?', with the same empty-field
        /// rules as Table2Entry; the checksum is implied by the key.
        /// </summary>
        private static string Table1Entry(FileVersion fileVersion)
        {
            ArgumentChecker.CheckNotNull(fileVersion, "fileVersion");

            return
                fileVersion.FullName + '?' +
                ((fileVersion.VersionTime == DateTime.MinValue) ? string.Empty : fileVersion.VersionTime.Ticks.ToString("X8", CultureInfo.InvariantCulture)) +
                '?' +
                ((fileVersion.Length < 0) ? string.Empty : fileVersion.Length.ToString("X8"));
        }

        /// <summary>
        /// Reverses Table1Entry: the name is everything before the first '?', an empty time gives
        /// MinValue and an empty length gives -1.
        /// </summary>
        private FileVersion ParseTable1(string s, byte[] checksum)
        {
            ArgumentChecker.CheckNotNull(checksum, "checksum");
            ArgumentChecker.CheckNotNull(s, "s");

            int firstSeparator = s.IndexOf('?');
            int secondSeparator = s.IndexOf('?', firstSeparator + 1);
            ArgumentChecker.CheckTrue(firstSeparator >= 0 && secondSeparator >= 0, "Invalid table entry");

            return new FileVersion(
                       s.Substring(0, firstSeparator),
                       secondSeparator == firstSeparator + 1 ? DateTime.MinValue : new DateTime(long.Parse(s.Substring(firstSeparator + 1, secondSeparator - firstSeparator - 1), NumberStyles.HexNumber), DateTimeKind.Utc),
                       secondSeparator < s.Length - 1 ? long.Parse(s.Substring(secondSeparator + 1), NumberStyles.HexNumber) : -1L,
                       checksum,
                       repoRoot,
                       default(StorageFormat)
                   );
        }

        /// <summary>
        /// <inheritdoc/>
        /// </summary>
        public override string ToString()
        {
            // Lists every key and value in key order, which reads the whole index.
            var builder = new StringBuilder();

            builder.Append(GetType().Name);
            builder.AppendLine(" [");
            foreach (var kvp in this.db)
            {
                builder.Append("   Key=");
                builder.Append(kvp.Key);
                builder.Append(", Value=");
                builder.Append(kvp.Value);
                builder.AppendLine(",");
            }
            builder.Append(']');

            return builder.ToString();
        }

        #region Entry Types

        /// <summary>
        /// Outcome reported by the add and remove methods: FilesChanged when a name or checksum key
        /// was created or deleted, FileVersionsChanged when a list item was added or removed, and
        /// BackupSetIdsChanged when only a per-version record changed.
        /// </summary>
        public enum FileVersionChangeResult
        {
            FilesChanged,
            FileVersionsChanged,
            BackupSetIdsChanged,
            NoChange
        }

        #endregion
        #endregion
    }
}
