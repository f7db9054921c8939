/*
 * Keeps the metadata of one backed-up file version together with the backup sets that refer to it
 * and a list of exchangeable attributes, and converts it to and from two '?'-separated strings.
 * The version string holds the path, hex UTC ticks, hex length and checksum. The store string
 * holds the store path, the hex format byte, '*'-joined attributes and '*'-joined set GUIDs in "N"
 * form. The string constructor parses exactly what ToFileVersionString and
 * ToFileVersionStoreString write. For alias storage formats the attribute list carries the
 * expected original path instead of attributes. TargetBackupSetHandler pairs a target root
 * directory with a backup set filled in by Collect.
 */
namespace GardeNo.HardlinkBackup.Engine
{
    using DS;
    using System;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using TO;
    using Utilities;
    using Utilities.Extensions;

    internal sealed class FileVersionInfo
    {
        /// <summary>
        /// Joins the list fields in the store string and must stay equal to the '*' the parsing
        /// constructor splits on.
        /// </summary>
        private static readonly string splitter = '*'.ToString();
        /// <summary>
        /// Shared empty arrays used when no list is supplied, so these fields do not end up null
        /// from those paths.
        /// </summary>
        private static readonly Guid[] emptyGuidList = new Guid[]{};
        private static readonly string[] emptyXAList = new string[]{};

        private readonly string backupFullFilename;
        private readonly DateTime backupFileTime;
        private readonly long backupLength;
        private readonly byte[] backupChecksum;
        private StorageFormat storageFormat;
        private readonly string storePath;
        private Guid[] backupSetIDList;
        /// <summary>
        /// For alias formats this holds the original path(s); otherwise it holds exchangeable
        /// attributes. Every constructor overwrites this initializer.
        /// </summary>
        private string[] exchangeableAttributes = emptyXAList;

        /// <summary>
        /// Alias-only constructor: it wraps the single path into a one-element array and delegates,
        /// so the field assignments finish before the checks below run.
        /// </summary>
        public FileVersionInfo(DS.FileVersion fileVersion, string expectedOriginalPath, params Guid[] backupIDList)
            : this(fileVersion, new [] { expectedOriginalPath }, backupIDList)
        {
            ArgumentChecker.CheckNotNull(expectedOriginalPath, "با اس یتچ ناوس عاگ مانشیم راگرد ود یذاذگرد خیرات");
            ArgumentChecker.CheckTrue(fileVersion.StorageFormat.IsAlias(), "با رتفرظ دوا مانشیم راگرد ود ور یذاذگرد خیرات");
        }

        /// <summary>
        /// Keeps a reference to the caller's path array rather than a copy, so later changes to
        /// that array show up here.
        /// </summary>
        public FileVersionInfo(DS.FileVersion fileVersion, string[] expectedOriginalPath, params Guid[] backupIDList)
        {
            backupFullFilename = fileVersion.FullName;
            backupFileTime = fileVersion.VersionTime;
            backupLength = fileVersion.Length;
            backupChecksum = fileVersion.Checksum;
            storageFormat = fileVersion.StorageFormat;
            storePath = fileVersion.StorePath;

            // Null or empty yields the shared empty array; otherwise Guid.Empty entries are
            // dropped, e.g. {A, Empty, B} becomes {A, B}. Duplicates are kept.
            if ((backupIDList == null) || (backupIDList.Length < 1))
            {
                backupSetIDList = emptyGuidList;
            }
            else
            {
                backupSetIDList = backupIDList
                                    .Where(e => (!Guid.Empty.Equals(e)))
                                    .ToArray();
            }

            if (expectedOriginalPath != null)
                exchangeableAttributes = expectedOriginalPath;
            else
                exchangeableAttributes = emptyXAList;
        }

        /// <summary>
        /// Rebuilds an instance from the two strings produced by ToFileVersionString and
        /// ToFileVersionStoreString. Each must split into exactly four fields.
        /// </summary>
        public FileVersionInfo(string fileVersionStr, string storeFormatStr)
        {
            ArgumentChecker.CheckNotNull(fileVersionStr, "Versions-Informations");
            ArgumentChecker.CheckNotNull(storeFormatStr, "رفس نگرات ناموترونس امرفناوس");

            string[] parts = fileVersionStr.Split('?');
            ArgumentChecker.CheckTrue(parts.Length == 4, "نآ رود دنیوس ینسرتبآ یذاذگرد خیرات ر نمتسد داgetSetName", fileVersionStr);
            backupFullFilename = parts[0];
            // Ticks are always read as UTC. An empty time field means DateTime.MinValue and an
            // empty length means -1, undoing how the serializer writes those values; e.g. length
            // "1a" parses to 26.
            backupFileTime = (string.IsNullOrEmpty(parts[1])) ? DateTime.MinValue : new DateTime(long.Parse(parts[1], NumberStyles.HexNumber), DateTimeKind.Utc);
            backupLength = (string.IsNullOrEmpty(parts[2])) ? -1 : long.Parse(parts[2], NumberStyles.HexNumber);
            backupChecksum = DS.FileVersion.checksumFromString(parts[3]);

            parts = storeFormatStr.Split('?');
            ArgumentChecker.CheckTrue(parts.Length == 4, "Versions-Informations '{0}' stored backup {0} are incorrect", storeFormatStr);
            storePath = parts[0];
            // The format is a hex byte cast straight to the enum.
            storageFormat = (StorageFormat)byte.Parse(parts[1], NumberStyles.HexNumber);
            if (string.IsNullOrEmpty(parts[2]))
                exchangeableAttributes = emptyXAList;
            else
                exchangeableAttributes = parts[2].Split('*');
            if (string.IsNullOrEmpty(parts[3]))
                backupSetIDList = emptyGuidList;
            else
                backupSetIDList = parts[3].Split('*')
                                    .Select(e => { Guid result; return (Guid.TryParse(e, out result)) ? result : Guid.Empty; })
                                    .Where(e => (!e.Equals(Guid.Empty)))
                                    .ToArray();
        }

        public string getOriginalPath()
        {
            return backupFullFilename;
        }
        public DateTime getFileTime()
        {
            return backupFileTime;
        }
        public long getLength()
        {
            return backupLength;
        }
        public byte[] getChecksum()
        {
            return backupChecksum;
        }
        public string getStorePath()
        {
            return storePath;
        }
        public StorageFormat getStorageFormat()
        {
            return storageFormat;
        }
        /// <summary>
        /// Alias records return no attributes because their list holds the original path instead.
        /// </summary>
        public string[] getExchangeAttributes()
        {
            if (!getStorageFormat().IsAlias())
                return exchangeableAttributes;
            return emptyXAList;
        }
        /// <summary>
        /// Uses First, which throws if an alias record was built with an empty path list.
        /// </summary>
        public string getOriginalPathAttribute()
        {
            if (getStorageFormat().IsAlias())
                return exchangeableAttributes.First();
            return null;
        }

        public Guid[] getBackupSetIDList()
        {
            return backupSetIDList;
        }

        /// <summary>
        /// Rejects Guid.Empty and IDs already present, and returns true only when the list actually
        /// grew.
        /// </summary>
        public bool AddBackupSet(Guid guid)
        {
            if (guid.Equals(Guid.Empty)) return false;
            if (!getBackupSetIDList().Any(e => (e.Equals(guid))))
            {
                backupSetIDList = getBackupSetIDList().Add(guid);
                return true;
            }
            return false;
        }

        public bool RemoveBackupSet(Guid guid)
        {
            if (getBackupSetIDList().Any(e => (e.Equals(guid))))
            {
                backupSetIDList = getBackupSetIDList().Remove(guid);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Keeps only the IDs contained in the set. For example, {A, B, C} with set {B} becomes {B}
        /// and returns true, because the length shrank.
        /// </summary>
        public bool RetainBackupSets(System.Collections.Generic.ISet<Guid> set)
        {
            ArgumentChecker.CheckNotNull(set, "موگ فادناوس مانشیم راگرد دناورذس ینغنملا بصنی گرا");
            var ids = getBackupSetIDList();
            backupSetIDList = ids.Where(set.Contains).ToArray();
            return ids.Length != getBackupSetIDList().Length;
        }

        public bool AddExchangeableAttributes(string[] exchangeableAttributes)
        {
            // Returns true if at least one new attribute was appended. A repeat inside the
            // argument is skipped because Contains sees the already-updated list.
            if ((exchangeableAttributes == null) || (exchangeableAttributes.Length < 1)) return false;
            var result = false;
            foreach (var attr in exchangeableAttributes)
            {
                // Reads the stored list directly, so for an alias record the stored original path
                // stays first and the added attributes follow it.
                if (this.exchangeableAttributes.Contains(attr)) continue;
                this.exchangeableAttributes = this.exchangeableAttributes.Add(attr);
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Carries only the file metadata. Backup set IDs and exchangeable attributes are not part
        /// of the result.
        /// </summary>
        public DS.FileVersion ToFileVersion()
        {
            return new DS.FileVersion(getOriginalPath(), getFileTime(), getLength(), getChecksum(), getStorePath(), getStorageFormat());
        }

        public string ToFileVersionString()
        {
            // MinValue time, negative length and null checksum are written as empty fields so the
            // parser can restore them. Ticks and length are lowercase hex, e.g. length 26 becomes
            // "1a".
            return backupFullFilename
                + "?"
                + ((getFileTime() == DateTime.MinValue) ? string.Empty : backupFileTime.Ticks.ToString("x", CultureInfo.InvariantCulture))
                + "?"
                + ((getLength() < 0) ? string.Empty : backupLength.ToString("x"))
                + "?"
                + ((getChecksum() == null) ? string.Empty : DS.FileVersion.checksumToString(backupChecksum));
        }
        /// <summary>
        /// The lists are rendered through ToString extensions with the '*' splitter, and GUIDs use
        /// "N" (32 hex digits, no hyphens), matching what the parsing constructor splits and
        /// parses.
        /// </summary>
        public string ToFileVersionStoreString()
        {
            var sb = new StringBuilder();
            sb.Append(storePath);
            sb.Append('?');
            sb.Append(((byte)storageFormat).ToString("x"));
            sb.Append('?');
            sb.Append(exchangeableAttributes.ToString(splitter));
            sb.Append('?');
            sb.Append(backupSetIDList.ToString(e => e.ToString("N"), splitter));
            return sb.ToString();
        }

        /// <summary>
        /// Static counterpart of ToFileVersionString that works directly on a DS.FileVersion and
        /// uses its ChecksumString.
        /// </summary>
        public static string buildFileVersionString(DS.FileVersion fv)
        {
            ArgumentChecker.CheckNotNull(fv, "لدh");
            return fv.FullName
                + "?"
                + ((fv.VersionTime == DateTime.MinValue) ? string.Empty : fv.VersionTime.Ticks.ToString("x", CultureInfo.InvariantCulture))
                + "?"
                + ((fv.Length < 0) ? string.Empty : fv.Length.ToString("x"))
                + "?"
                + ((fv.Checksum == null) ? string.Empty : fv.ChecksumString);
        }

        /// <summary>
        /// Validates by trial-parsing the time, length and checksum fields, and turns any parse
        /// exception into false. The path field is not checked.
        /// </summary>
        public static bool IsValidFileVersionString(string str)
        {
            string[] parts = str.Split('?');
            if (parts.Length != 4) return false;
            try
            {
                if (!string.IsNullOrEmpty(parts[1]))
                    long.Parse(parts[1], NumberStyles.HexNumber);
                if (!string.IsNullOrEmpty(parts[2]))
                    long.Parse(parts[2], NumberStyles.HexNumber);
                DS.FileVersion.checksumFromString(parts[3]);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Starts with an empty BackupSetTO, so TargetBackupSetName and TargetBackupSet only reflect
    /// real data after Collect has run.
    /// </summary>
    internal sealed class TargetBackupSetHandler : IBackupTarget
    {
        private readonly string targetDir;
        private readonly BackupSetTO targetBackupSet;
        public TargetBackupSetHandler(string targetDir)
        {
            ArgumentChecker.CheckNotNull(targetDir, "لدh");
            this.targetDir = targetDir;
            this.targetBackupSet = new BackupSetTO();
        }

        public string TargetDirectory { get { return targetDir; } }
        /// <summary>
        /// Expresses the collected backup set's directory relative to the target root.
        /// </summary>
        public string TargetBackupSetName { get { return PathUtilities.GetRelativePath(targetDir, targetBackupSet.TargetDirectory, false); } }
        public IBackupSet TargetBackupSet { get { return targetBackupSet; } }

        public void Collect(BackupSetTO targetBackupSet)
        {
            ArgumentChecker.CheckNotNull(targetBackupSet, "ینسرتبآ مانشیم راگرد");
            // The field is readonly, so the held instance is updated through CopyFrom instead of
            // being replaced, and references previously returned by TargetBackupSet remain the
            // same object.
            this.targetBackupSet.CopyFrom(targetBackupSet);
        }
    }
}
