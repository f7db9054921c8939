/*
 * Lists the files of one backup set and picks where the listing comes from. It uses a cached file
 * index when one exists, an older index format through static compatibility hooks when only that
 * is found, and otherwise a plain walk of the target directory. GetIndexIteratorExtent decides
 * which kind of index is present. GetFileIterator tries that kind and falls back to the directory
 * walk when it is missing, cannot be opened or throws.
 */
using System;
using System.Collections.Generic;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.IO.FileAccess;
using GardeNo.Utilities;
using GardeNo.HardlinkBackup.Engine.FileIterator;
using GardeNo.HardlinkBackup.Engine.Workers.Full;
using GardeNo.HardlinkBackup.Engine.Workers.Scan;
using GardeNo.Logging;
using GardeNo.Progress;
using GardeNo.IO;
using System.IO;
using GardeNo.HardlinkBackup.Engine.Workers.Restore;
using GardeNo.HardlinkBackup.Engine.Options;
using GardeNo.HardlinkBackup.Engine.FileVariant;

namespace GardeNo.HardlinkBackup.Engine.Workers.Index {
    public class BackupSetFiles : IEnumerable<IIteratedFileEntry> {
        private readonly IBackupSet backupSet;
        private readonly IFileAccessBasic fileAccess;
        /// <summary>
        /// Falls back to fileAccess when no separate cache access is given.
        /// </summary>
        private readonly IFileAccessBasic cacheFileAccess;
        private bool checkExistence = false;
        private ILogger logger;
        private IWorkTaskRecorder workTaskRecorder = new SimpleWorkTaskRecorder();

        /// <summary>
        /// Signature of the hook that opens an older index format and reports its file name through
        /// the out parameter.
        /// </summary>
        public delegate IFileIterator GetCompatibilityIndexIteratorDelegate(IBackupSet backupSet, IFileAccessBasic fileAccess, out string indexFileName, bool checkExistence, ILogger logger);

        /// <summary>
        /// Static hooks shared by every instance. While they are null, older index formats are
        /// neither detected nor opened.
        /// </summary>
        public static Func<IBackupSet, IFileAccessBasic, bool> CompatibilityHasIndex { get; set; }
        public static GetCompatibilityIndexIteratorDelegate GetCompatibilityIndexIterator { get; set; }

        public BackupSetFiles(IBackupSet backupSet, IFileAccessBasic fileAccess, IFileAccessBasic cacheFileAccess) {
            ArgumentChecker.CheckNotNull(backupSet, "backupSet");
            ArgumentChecker.CheckNotNull(fileAccess, "fileAccess");

            this.backupSet = backupSet;
            this.fileAccess = fileAccess;
            this.cacheFileAccess = cacheFileAccess != null ? cacheFileAccess : fileAccess;
        }

        public bool CheckExistence {
            get {
                return checkExistence;
            }
            set {
                checkExistence = value;
            }
        }

        public ILogger Logger {
            get {
                // Uses the global logger until one is set, and setting null restores that
                // fallback.
                return logger == null ? GardeNo.Logging.Logger.Instance : logger;
            }
            set {
                logger = value;
            }
        }

        public IWorkTaskRecorder WorkTaskRecorder {
            get {
                return workTaskRecorder;
            }
            set {
                workTaskRecorder = value;
            }
        }

        public bool HasFileIndex {
            get {
                // True for both the current and the older index format.
                return GetIndexIteratorExtent() != 0;
            }
        }

        /// <summary>
        /// Returns 1 for a current cached index, -1 for an index that only the compatibility hook
        /// recognizes, and 0 otherwise. Errors from either check are swallowed and count as not
        /// found, and the current format is preferred when both exist.
        /// </summary>
        private int GetIndexIteratorExtent() {
            try {
                if (CachedFileIndexReaderWriter.HasIndexFile(backupSet, fileAccess)) {
                    return 1;
                }
            } catch {
            }

            if (CompatibilityHasIndex != null) {
                try {
                    if (CompatibilityHasIndex(backupSet, fileAccess)) {
                        return -1;
                    }
                } catch {
                }
            }
            return 0;
        }

        public IBackupSet BackupSet {
            get {
                return backupSet;
            }
        }

        public IFileAccessBasic FileAccess {
            get {
                return fileAccess;
            }
        }

        public IFileAccessBasic CacheFileAccess {
            get {
                return cacheFileAccess;
            }
        }

        /// <summary>
        /// checks whether a file index is present, if true a file index iterator is returned
        /// otherwise a filetree iterator
        /// </summary>
        /// <param name="cacheDirectory">Directory that holds the cache file of the index iterator.
        /// A null or empty value uses the cache directory of the backup set.</param>
        /// <param name="indexFileName">The name of the index file, or null if no index file is used.</param>
        /// <param name="useIndex">Indicates whether index files should be used.</param>
        /// <returns></returns>
        public IFileIterator GetFileIterator(string cacheDirectory, out string indexFileName, bool useIndex = true) {
            if (String.IsNullOrEmpty(cacheDirectory)) {
                cacheDirectory = backupSet.CacheDirectory;
            }

            if (useIndex) {
                int indexIteratorExtent = GetIndexIteratorExtent();

                if (indexIteratorExtent == 1) {
                    // check for new index file types
                    try {
                        // If construction or OpenRead throws, control falls through to the
                        // directory walk below, which resets indexFileName to null.
                        FileIndexIterator fileIndexIterator = new FileIndexIterator(backupSet, cacheDirectory, fileAccess, cacheFileAccess, null);
                        indexFileName = fileIndexIterator.IndexFile;

                        fileIndexIterator.CheckExistence = checkExistence;
                        fileIndexIterator.Logger = Logger;
                        fileIndexIterator.WorkTaskRecorder = workTaskRecorder;
                        fileIndexIterator.OpenRead();

                        return fileIndexIterator;

                    } catch {
                    }
                } else if (indexIteratorExtent < 0) {
                    // check for old index file types
                    try {
                        // With no hook set, or when the hook throws, control also reaches the
                        // directory walk below.
                        if (GetCompatibilityIndexIterator != null) {
                            return GetCompatibilityIndexIterator(backupSet, fileAccess, out indexFileName, checkExistence, Logger);
                        }
                    } catch {
                    }

                }
            }

            // fail safe: return file iterator
            FileIterator.FileIterator fileIterator = new FileIterator.FileIterator(backupSet.TargetDirectory, null, fileAccess.ElevateTo<IFileAccessInfoRead>());

            fileIterator.ReadSecurityInfo = false;
            indexFileName = null;

            return fileIterator;
        }

        public IEnumerator<IIteratedFileEntry> GetEnumerator() {
            string indexFileName;
            // Uses the backup set's cache directory with index use allowed, and discards the index
            // file name.
            return GetFileIterator(null, out indexFileName);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }
    }
}
