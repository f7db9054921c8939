/*
 * Discovers and describes existing backup sets, each a subdirectory of a backup path that carries
 * an info file read through BackupSetInfo. FindBackupSets scans the subdirectories, skips those
 * whose name starts with the broken marker, gives index-only directories an info file, and returns
 * the sets newest first. MarkNewestBackupSetsAsUsed relies on that order. GetBackupDirectory
 * builds the path for a new set by passing a naming rule, the new set's info and the existing sets
 * to BackupSetDirectoryNameHelper. Use and Keep are flags for callers; of the code here, only
 * ToString reads Keep.
 */
using GardeNo.Utilities;
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace GardeNo.HardlinkBackup.Engine.Compatibility.Version1.x.Engine {

    /// <summary>
    /// Represents a previous, interrupted or finished backup set.
    /// </summary>
    [Serializable()]
    public class BackupSet {

        /// <summary>
        /// Any subdirectory whose name begins with this prefix is skipped by FindBackupSets, so a
        /// set renamed this way drops out of every scan and of the existence checks used for
        /// naming.
        /// </summary>
        public const string BROKEN_BACKUPSET_MARKER = "~";

        private string directory;
        private BackupSetInfo backupSetInfo;
        private bool hasIndex;

        private bool use = true;

        private bool keep = true;

        public string Directory {
            get { return directory; }
        }

        /// <summary>
        /// Gets the name (null if none) of the given backup.
        /// </summary>
        public string BackupName {
            get {
                return (backupSetInfo != null ? backupSetInfo.BackupName : null);
            }
        }

        public DateTime CreationDate {
            get {
                if (backupSetInfo != null) {
                    return backupSetInfo.BackupDate;
                }
                return DateTime.MinValue;
            }
        }

        public BackupOptions.LinkModeEnum LinkMode { get; set; }

        public bool Use {
            get { return use; }
            set { use = value; }
        }

        public bool Keep {
            get { return keep; }
            set { keep = value; }
        }

        public bool HasIndex {
            get { return hasIndex; }
        }

        /// <summary>
        /// Private, so instances come only through CreateBackupSet, which supplies info already
        /// read from disk. hasIndex is probed once here and is not refreshed if an index is later
        /// added or removed.
        /// </summary>
        private BackupSet(string directory, BackupSetInfo backupSetInfo) {
            ArgumentChecker.CheckNotNull(directory, "directory");
            ArgumentChecker.CheckNotNull(backupSetInfo, "backupSetInfo");
            this.directory = directory;
            this.backupSetInfo = backupSetInfo;
            this.hasIndex = FileIndex.HasFileIndex(directory);
        }
        /// <summary>Create a backup set from a existing directory.</summary>
        /// <returns>A backup set or <code>null</code>.</returns>
        public static BackupSet CreateBackupSet(string directory) {
            ArgumentChecker.CheckNotNull(directory, "directory");
            // This yields null when the directory or its info file is missing or the file does not
            // deserialize. FindBackupSets relies on that null to tell a set from an ordinary
            // folder.
            BackupSetInfo backupSetInfo = BackupSetInfo.ReadFromDirectory(directory);
            if (backupSetInfo == null) { return null; }
            return new BackupSet(directory, backupSetInfo);
        }

        /// <summary>
        /// Returns the display name (directory name and backup name).
        /// </summary>
        /// <returns>The display name.</returns>
        public string GetDisplayName() {
            string dirname = PathUtilities.GetLastPathSegment(directory);
            // The suffix is skipped when the folder name already contains the backup name
            // (case-sensitive). So a folder "X Weekly" named "Weekly" shows as "X Weekly", while a
            // folder "X" shows as "X (Weekly)".
            if (BackupName != null && !dirname.Contains(BackupName)) {
                return string.Format("{0} ({1})", dirname, BackupName);
            }
            else {
                return dirname;
            }
        }

        public override string ToString() {
            StringBuilder builder = new StringBuilder();
            // Unlike GetDisplayName, this always appends the name, with no space before the
            // parentheses, and flags sets not to keep, for example "X(Weekly) - remove".
            builder.Append(PathUtilities.GetLastPathSegment(directory));
            if (BackupName != null) {
                builder.AppendFormat("({0})", BackupName);
            }
            if (!keep) {
                builder.Append(" - remove");
            }

            return builder.ToString();
        }

        /// <summary>
        /// Finds all backup sets in a backup directory.
        /// </summary>
        /// <param name="backupPath">The path where to search for backup sets (sub directories).</param>
        /// <returns>Backup sets in the given path or an empty array.</returns>
        public static BackupSet[] FindBackupSets(string backupPath) {
            ArgumentChecker.CheckNotNull(backupPath, "backupPath");
            if (System.IO.Directory.Exists(backupPath)) {
                string[] directories = System.IO.Directory.GetDirectories(backupPath);
                List<BackupSet> backupsets = new List<BackupSet>();
                foreach (string directory in directories) {

                    // GetDirectories returns full paths, so the last segment is taken before
                    // testing the marker prefix.
                    if (Path.GetFileName(directory).StartsWith(BROKEN_BACKUPSET_MARKER)) { continue; }

                    BackupSet backupset = BackupSet.CreateBackupSet(directory);
                    // A directory with an index but no readable info file is handled in the older
                    // layout. An info file is built from the index's name and date with hard-link
                    // mode, written into the directory and read back. The scan therefore writes to
                    // disk, and later scans find the file directly.
                    if (backupset == null && FileIndex.HasFileIndex(directory)) {
                        // old hardlink backup
                        FileIndex.Reader indexerReader = FileIndex.ReadIndexinDirectory(directory);
                        BackupSetInfo backupInfo = new BackupSetInfo(indexerReader.BackupName);
                        backupInfo.BackupDate = indexerReader.CreationDate;
                        backupInfo.LinkMode = BackupOptions.LinkModeEnum.HardLink;
                        backupInfo.WriteToDirectory(directory);

                        backupset = BackupSet.CreateBackupSet(directory);
                    }

                    if (backupset != null) {
                        backupsets.Add(backupset);
                    }
                }
                // Newest first. Sets with equal dates have no guaranteed relative order, because
                // List.Sort is not stable.
                backupsets.Sort(CompareBackupSetsPerCreationDate);
                return backupsets.ToArray();
            }
            // A backup path that does not exist is not an error; it yields an empty array.
            return new BackupSet[0];

        }
        private static int CompareBackupSetsPerCreationDate(BackupSet b1, BackupSet b2) {
            // descending
            return b2.CreationDate.CompareTo(b1.CreationDate);
        }

        public static String GetBackupDirectory(String backupPath, DateTime backupTime, String backupName, String backupNamingRule) {
            // Only backupPath is required; a null or empty naming rule falls back to the default
            // below. Because existing sets are gathered through FindBackupSets, this call can
            // write info files into index-only directories.
            ArgumentChecker.CheckNotNull(backupPath, "backupPath");

            if (string.IsNullOrEmpty(backupNamingRule)) {
                // With this rule the name is year-month-day. The hour and minute are added only
                // when a set from the same day exists, and the seconds only when one also exists
                // in the same minute. A space and the backup name follow if there is a name. At
                // 14:05:09, with a same-day set at 09:30 and the name Weekly, this gives
                // YYYY-MM-DD_14.05 Weekly.
                backupNamingRule = "{YEAR}-{MONTH}-{DAY}{IF:EXISTS.BACKUP.DAY}_{HOUR}.{MINUTE}{IF:EXISTS.BACKUP.MINUTE}.{SECOND}{ENDIF}{ENDIF}{IF:HAS.BACKUPNAME} {BACKUPNAME}{ENDIF}";
            }

            if (!backupPath.EndsWith(Path.DirectorySeparatorChar.ToString())) {
                backupPath += Path.DirectorySeparatorChar.ToString();
            }

            BackupSetInfo backupSetInfo = new BackupSetInfo(backupName, backupTime);
            BackupSetDirectoryNameHelper backupDirectoryGenerator = new BackupSetDirectoryNameHelper(backupNamingRule, backupSetInfo, FindBackupSets(backupPath));

            return Path.Combine(backupPath, backupDirectoryGenerator.BackupDirectoryName);
        }

        /// <summary>
        /// Marks the first <paramref name="usedCount"/> entries of the given array of <see cref="BackupSet"/> as used, all others as unused (not to run).
        /// </summary>
        /// <param name="backupsets">Array of backups.</param>
        public static void MarkNewestBackupSetsAsUsed(BackupSet[] backupsets, int usedCount) {
            // Assumes newest-first order, as FindBackupSets returns it. With five sets and
            // usedCount 2, indices 0 and 1 get Use true and the other three false. A count of zero
            // or less clears every set, a count at or above the length marks them all, and every
            // element must be non-null.
            ArgumentChecker.CheckNotNull(backupsets, "backupsets");
            for (int index = 0; index < backupsets.Length; index++) {
                backupsets[index].Use = (index < usedCount);
            }
        }
    }
}
