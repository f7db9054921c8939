/*
 * Describes one backup set: a wrapper around a BackupSetHbsTO that holds the persisted metadata
 * (id, date, name, mode, status, managing mode, summary, definition), plus extra state kept
 * through registered property definitions. Write saves the metadata to the target directory and,
 * when needed, to a cache directory derived from the target's parent. A cached copy records the
 * real target path, so Read can rebuild it and flag it unavailable. CreateLogger builds file log
 * adapters for the target and cache whose file streams are redirected by AttachLogAdapter, and
 * Write brings them online. FindAllBackupSets scans a backup path and its cache tree, merges
 * copies by target directory and sorts them newest first.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.IO.FileAccess;
using GardeNo.Logging;
using GardeNo.Transfer;
using GardeNo.Utilities;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;


namespace GardeNo.HardlinkBackup.Engine.TO {
    [Serializable]
    [DataContract]
    public class BackupSetTO : AbstractDeepTO, IBackupSet, IBackupSetHbs, IComparable<BackupSetTO>, IComparable {
        /// <summary>
        /// Limit for CollectBackupSetsRec, where the root has depth 0. Directories at depths 0
        /// through 5 are read as possible sets, but subdirectories are listed only below depth 5.
        /// </summary>
        private const int MAX_BACKUPSET_RECURSION_DEPTH = 5;

        /// <summary>
        /// The {0} slot is filled by the log adapter when it builds a name; Read fills it with "*"
        /// to find an existing log file by wildcard.
        /// </summary>
        public const string BACKUPLOG_FILENAME_PATTERN = "backup_{0}.log";
        public const string BACKUPLOG_ADAPTER_NAME_PATTERN = "BackupLog_{0}";
        public const string ATTACHED_LOGADAPTER_NAME_PATTERN = "AttachedLog_{0}";

        /// <summary>
        /// Not serialized, so a deserialized instance has no logger until CreateLogger runs;
        /// CloseLogger sets it back to null.
        /// </summary>
        [NonSerialized]
        private InstanceLogger logger;

        /// <summary>
        /// The factory lambda supplies a fresh BackupSetHbsTO, so BackupSetHBS can be read before
        /// any value has been assigned.
        /// </summary>
        public static readonly PropertyDefinition BACKUP_SET_HBS_PROPERTY = PropertyDefinition.Register<BackupSetHbsTO, BackupSetTO>( "BackupSetHBS", () => new BackupSetHbsTO( ) );
        public static readonly PropertyDefinition TARGET_DIRECTORY_PROPERTY = PropertyDefinition.Register<string, BackupSetTO>("TargetDirectory", null, "BackupSetHBS");
        public static readonly PropertyDefinition LOG_FILE_PROPERTY = PropertyDefinition.Register<string, BackupSetTO>("LogFile", null);
        public static readonly PropertyDefinition IS_UNAVAILABLE_PROPERTY = PropertyDefinition.Register<bool, BackupSetTO>("IsUnavailable", false);
        public static readonly PropertyDefinition IS_PROTECTED_PROPERTY = PropertyDefinition.Register<bool, BackupSetTO>("IsProtected", false);
        public static readonly PropertyDefinition IS_COMPATIBLE_PROPERTY = PropertyDefinition.Register<bool, BackupSetTO>("IsCompatible", true);
        public static readonly PropertyDefinition MARKED_PROPERTY = PropertyDefinition.Register<MarkMode, BackupSetTO>("Marked", MarkMode.Unmarked, "BackupSetHBS");
        public static readonly PropertyDefinition MARKED_FOR_DELETION_PROPERTY = PropertyDefinition.Register<MarkMode, BackupSetTO>("MarkedForDeletion", MarkMode.Unmarked, "BackupSetHBS");

        public static readonly CompatibilityDeserializer<BackupSetTO> COMPATIBILITY_DESERIALIZER = new CompatibilityDeserializer<BackupSetTO>();


        public BackupSetTO() : base()  {
            Guid id = Id; // force ID creation
        }    
        
        public BackupSetTO(string directory, BackupSetHbsTO backupSetHbs = null) : base() {
            ArgumentChecker.CheckNotNull(directory, "directory");
            TargetDirectory = directory;
            if (backupSetHbs != null) BackupSetHBS = backupSetHbs;
            Guid id = Id; // force ID creation
        }

        /// <summary>
        /// Chaining to the parameterless constructor creates the BackupSetHbsTO before BackupName
        /// writes into it.
        /// </summary>
        public BackupSetTO(string directory, string backupname = null) : this() {
            ArgumentChecker.CheckNotNull(directory, "directory");
            TargetDirectory = directory;
            BackupName = backupname;
        }

        /// <summary>
        /// Replaces the Guid stored in BackupSetHBS, which is what Id returns, so the next Write
        /// persists the new identity.
        /// </summary>
        public void NewId() {
            BackupSetHBS.Id = Guid.NewGuid( );
        }

        [DataMember]
        private BackupSetHbsTO BackupSetHBS {
            get { return GetPropertyValue<BackupSetHbsTO>(BACKUP_SET_HBS_PROPERTY); }
            set { SetPropertyValue(BACKUP_SET_HBS_PROPERTY, value); }
        }


        [DataMember]
        public string TargetDirectory {
            get { return GetPropertyValue<string>(TARGET_DIRECTORY_PROPERTY); }
            // string.Intern throws on null, so TargetDirectory can never be set to null; the
            // constructors check this up front.
            set { SetPropertyValue(TARGET_DIRECTORY_PROPERTY, string.Intern(value)); }
        }

        public string CacheDirectory {
            // Builds the path as the cache root for the target's parent directory, combined with
            // the target's last segment turned into a file name. For example, a target "D:\B\set1"
            // uses the cache directory for "D:\B" plus the converted form of "set1".
            get {
                if (TargetDirectory == null) return null;
                return PathUtilities.CombinePaths(BackupSetCache.GetBackupSetCacheDirectory( PathUtilities.GetParentPath( TargetDirectory )), BackupSetCache.PathName2FileName( PathUtilities.GetLastPathSegment( TargetDirectory ) ) );
            }
        }

        [DataMember]
        public string LogFile {
            get { return GetPropertyValue<string>(LOG_FILE_PROPERTY); }
            // The property keeps the full path, while the persisted BackupSetHBS keeps only the
            // file name; Read later combines that name with TargetDirectory again.
            private set {
                SetPropertyValue(LOG_FILE_PROPERTY, value);
                if (value != null)
                    BackupSetHBS.LogFile = PathUtilities.GetFileName(value, true);
                else
                    BackupSetHBS.LogFile = null;
            }
        }
        
        /// <summary>
        /// Prunes old backup logs with the same limit and pattern in both the target and the cache
        /// directory.
        /// </summary>
        public void MaintainLogDirectory(int maxLogFiles) {
            FileLogAdapter.MaintainLogDirectory(maxLogFiles, TargetDirectory, BACKUPLOG_FILENAME_PATTERN);
            FileLogAdapter.MaintainLogDirectory(maxLogFiles, CacheDirectory, BACKUPLOG_FILENAME_PATTERN);
        }

        public ILogger Logger { get { return logger; } }

        [DataMember]
        public bool IsUnavailable {
            get { return GetPropertyValue<bool>(IS_UNAVAILABLE_PROPERTY); }
            private set { SetPropertyValue(IS_UNAVAILABLE_PROPERTY, value); }
        }

        [DataMember]
        public bool IsProtected {
            get { return GetPropertyValue<bool>(IS_PROTECTED_PROPERTY); }
            // Changing protection recomputes ManagingMode, which may also clear a deletion mark
            // (see UpdateBackupSetManagingMode).
            set { SetPropertyValue(IS_PROTECTED_PROPERTY, value); UpdateBackupSetManagingMode(); }
        }

        [DataMember]
        public bool IsCompatible {
            get { return GetPropertyValue<bool>(IS_COMPATIBLE_PROPERTY); }
            set { SetPropertyValue(IS_COMPATIBLE_PROPERTY, value); }
        }

        public bool IsMarked {
            // MarkedByRule also counts as marked, but assigning true always stores plain Marked.
            get { return Marked == MarkMode.Marked || Marked == MarkMode.MarkedByRule; }
            set { Marked = (value ? MarkMode.Marked : MarkMode.Unmarked); }
        }

        public bool IsMarkedForDeletion {
            get { return MarkedForDeletion == MarkMode.Marked || MarkedForDeletion == MarkMode.MarkedByRule; }
            set { MarkedForDeletion = (value ? MarkMode.Marked : MarkMode.Unmarked); }
        }

        [DataMember]
        public MarkMode Marked {
            get { return GetPropertyValue<MarkMode>(MARKED_PROPERTY); }
            set { SetPropertyValue(MARKED_PROPERTY, value); }
        }

        [DataMember]
        public MarkMode MarkedForDeletion {
            get { return GetPropertyValue<MarkMode>(MARKED_FOR_DELETION_PROPERTY); }
            set { SetPropertyValue(MARKED_FOR_DELETION_PROPERTY, value); UpdateBackupSetManagingMode(); }
        }

        public bool IsBackupComplete {
            // Requires the set to be compatible and its status to be Completed or Modified;
            // IsBackupFinished also accepts Failed.
            get { return IsCompatible && (BackupStatus == BackupStatus.Completed || BackupStatus == BackupStatus.Modified); }
        }

        public bool IsBackupFinished {
            get { return IsBackupComplete || BackupStatus == BackupStatus.Failed; }
        }

        /// <summary>
        /// Only an explicit Marked deletion selects Delete, and it wins over protection.
        /// MarkedByRule on an unprotected set yields Auto. A protected set gets Manual, and its
        /// deletion mark is cleared through SetPropertyValue rather than the MarkedForDeletion
        /// setter, which would run this method again. ManagingMode is assigned only when the mode
        /// actually changes.
        /// </summary>
        private void UpdateBackupSetManagingMode() {
            var newMode = BackupSetManagingMode.Auto;
            if (MarkedForDeletion == MarkMode.Marked) newMode = BackupSetManagingMode.Delete;
            else if (IsProtected) {
                newMode = BackupSetManagingMode.Manual;
                SetPropertyValue(MARKED_FOR_DELETION_PROPERTY, MarkMode.Unmarked);
            }
            if (newMode != ManagingMode) ManagingMode = newMode;
        }


        public bool Exists( FileSystem fileSystem = null ) {
            return BackupSetHbsTO.Exists(TargetDirectory, fileSystem);
        }

        /// <summary>
        /// Returns shouldWriteToTarget, not whether the cache write succeeded: true when the target
        /// write reported false or allowCreate is set. If the target step throws before that flag
        /// is computed, false is returned, the set is flagged unavailable and the cache copy is
        /// written instead.
        /// </summary>
        public bool Write( FileSystem fileSystem = null, bool allowCreate = true, bool forceWriteToCache = false ) {
            if( string.IsNullOrWhiteSpace(TargetDirectory) ) throw new IllegalStateException("Target directory must not be null or empty");
            if( fileSystem == null ) fileSystem = FileSystem.Instance;

            bool wasWritten = false;
            bool shouldWriteToTarget = false;

            try {
                // Loads a summary that exists on disk into BackupSetHBS before the metadata is
                // written.
                EnsureSummaryRead( fileSystem );
                wasWritten = BackupSetHBS.Write( TargetDirectory, fileSystem, allowCreate );
                shouldWriteToTarget = !wasWritten || allowCreate;
                
                // The target log adapter is brought online only after the target metadata step has
                // run, so a pending log file is opened in a directory that has just been written.
                var logAdapter = GetLogAdapter(false, out var logger);
                if (logAdapter != null && !logAdapter.IsOnline && shouldWriteToTarget) {
                    logAdapter.GoOnline();
                }
            }
            catch (Exception) {
                IsUnavailable = true;
                forceWriteToCache = true;
            }

            // A cache copy that already exists is always rewritten, so it stays in step with the
            // target.
            forceWriteToCache |= BackupSetHbsTO.Exists(CacheDirectory, null);

            if( forceWriteToCache) {
                // Stored only for the duration of the cache write, so the cached copy points back
                // to the real target. Read uses this to restore TargetDirectory and IsUnavailable;
                // the finally block keeps the value out of later target writes.
                BackupSetHBS.BackupSetDirectory = TargetDirectory;
                try {
                    wasWritten = BackupSetHBS.Write(CacheDirectory, fileSystem, allowCreate);
                    var logAdapter = GetLogAdapter(true, out var logger);
                    if (logAdapter != null && !logAdapter.IsOnline && (!wasWritten || allowCreate))
                        logAdapter.GoOnline();
                } catch (Exception e) {
                    if (Logger != null) Logger.Exception(e, "Could not write BackupSet to cache: {0}", CacheDirectory);
                } finally {
                    BackupSetHBS.BackupSetDirectory = null;
                }               
            }

            return shouldWriteToTarget;
        }

        /// <summary>
        /// Removes the cache folder of this set and then walks up, deleting parent folders that
        /// hold no subfolder, stopping at the cache root. Errors are logged, not thrown.
        /// </summary>
        public void ClearCache( FileSystem fileSystem = null) {
            if( fileSystem == null ) fileSystem = FileSystem.Instance;
            try {
                var logAdapter = GetLogAdapter(true, out var logger);
                // Removes the cache log adapter from the log manager first, because its log file
                // lives inside the directory that is about to be deleted.
                if (logAdapter != null) logger.LogManager.Uninstall(logAdapter.Name);
                var dir = CacheDirectory;
                // Locking on the interned path serializes concurrent clears of the same cache
                // directory, since equal path strings resolve to one interned object.
                lock( string.Intern(dir) ) {
                    if( fileSystem.DirectoryExists( dir ) ) {
                        fileSystem.DeleteDirectory(dir, true);
                        var parent = PathUtilities.GetParentPath(dir);
                        // Walks upward while the path is longer than the cache root. Each parent
                        // that lists no subdirectories is deleted, so empty branches left by this
                        // set disappear but the root itself is kept.
                        while (parent.Length > BackupSetCache.BackupSetsCacheDir.Length) {
                            if (fileSystem.ListDirectories(parent, true).Length == 0) fileSystem.DeleteDirectory(parent, true);
                            parent = PathUtilities.GetParentPath(parent);
                        }
                    }
                }
            } catch( Exception e ) {
                Logger?.Exception(LogLevel.Important, e, "Could not clear cache", CacheDirectory);
            }
        }

        /// <summary>
        /// Disposes any previous log manager before building a new one. logAdapters holds the
        /// target adapter at index 0 and, when includeCache is set, the cache adapter at index 1.
        /// An attached adapter is installed but not returned in the array. Adapter names start with
        /// "BackupLog_" and the directory, which GetLogAdapter relies on.
        /// </summary>
        public ILogger CreateLogger( bool includeCache, ILogAdapter attachedLogAdapter, out FileLogAdapter[] logAdapters, string logFileNamePattern = null, bool allowAppend = false) {
            if (logFileNamePattern==null) logFileNamePattern = BACKUPLOG_FILENAME_PATTERN;
            InstanceLogger oldLogger = (InstanceLogger)Logger;
            if( oldLogger != null ) {
                logger = null;
                oldLogger.LogManager.Dispose();
            }
            DefaultLogManager logManager = new DefaultLogManager();
            logAdapters = new FileLogAdapter[ includeCache ? 2 : 1];
            FileLogAdapter logAdapter = new FileLogAdapter(string.Format("BackupLog_{0}", TargetDirectory), TargetDirectory, logFileNamePattern, BackupDate, allowAppend );
            logAdapters[0] = logAdapter;
            AttachLogAdapter( false, logAdapter, logFileNamePattern );
            logManager.Install(logAdapter);
            if (includeCache) {
                logAdapter = new FileLogAdapter(string.Format("BackupLog_{0}", CacheDirectory), CacheDirectory, logFileNamePattern, BackupDate, allowAppend);
                logAdapters[1] = logAdapter;
                AttachLogAdapter(true, logAdapter, logFileNamePattern);
                logManager.Install(logAdapter);
            }
            if( attachedLogAdapter != null ) {
                logManager.Install( attachedLogAdapter );
            }
            // The local variable is reused to hold the new logger, which becomes the instance
            // logger and is returned.
            oldLogger = new InstanceLogger(logManager);
            logger = oldLogger;
            return oldLogger;
        }

        public void CloseLogger() {
            InstanceLogger oldLogger = (InstanceLogger)Logger;
            if( oldLogger != null ) {
                logger = null;
                oldLogger.LogManager.Dispose( );
            }
        }
        /// <summary>
        /// Forces buffered entries out of every installed adapter without closing them.
        /// </summary>
        public void FlushLogger() {
            InstanceLogger oldLogger = (InstanceLogger)Logger;
            if( oldLogger != null ) {
                oldLogger.LogManager.Flush();
            }
        }

        /// <summary>
        /// Finds an adapter by name prefix, using "BackupLog_" plus the parent of the chosen
        /// directory. A target "D:\B\set1" yields the adapter "BackupLog_D:\B\set1", which matches
        /// the prefix "BackupLog_D:\B". The first match in install order wins, and the target
        /// adapter is installed before the cache one. Returns null when there is no logger or the
        /// lookup throws.
        /// </summary>
        private FileLogAdapter GetLogAdapter(bool cache, out InstanceLogger logger) {
            logger = (InstanceLogger)Logger;
            try {
                if (logger != null) {
                    var startWith = string.Format("BackupLog_{0}", PathUtilities.GetParentPath(cache ? CacheDirectory : TargetDirectory));
                    return logger.LogManager.LogAdapters.FirstOrDefault(e => e.Name.StartsWith(startWith)) as FileLogAdapter;
                }
                return null;
            } catch {
                return null;
            }
        }

        public FileLogAdapter TargetDirectoryLogAdapter {
            get {
                return GetLogAdapter(false, out var logger );
            }
        }

        public FileLogAdapter CacheDirectoryLogAdapter {
            get {
                return GetLogAdapter(true, out var logger);
            }
        }


        /// <summary>
        /// Reads or toggles only the target directory adapter; the cache adapter is left as it is.
        /// A Debug line is logged before each state change.
        /// </summary>
        public bool LoggerOnline {
            get {
                InstanceLogger logger;
                FileLogAdapter logAdapter = GetLogAdapter(false, out logger);
                return logAdapter != null && logAdapter.IsOnline;
            }
            set {
                InstanceLogger logger;
                FileLogAdapter logAdapter = GetLogAdapter(false, out logger);
                if( logAdapter != null ) {
                    if( value ) {
                        if( !logAdapter.IsOnline ) {
                            Logger.Debug("Going online with {0}", logAdapter.FileName);
                            logAdapter.GoOnline();
                        }
                    } else {
                        if( logAdapter.IsOnline ) {
                            Logger.Debug("Going offline with {0}", logAdapter.FileName);
                            logAdapter.GoOffline();
                        }
                    }
                }
            }
        }

        private void AttachLogAdapter(bool cache, FileLogAdapter fileLogAdapter, string logFileNamePattern) {
            ArgumentChecker.CheckNotNull( fileLogAdapter, "LogAdapter");
            // Ignores the file name proposed by the adapter and recomputes it from the directory,
            // the pattern and BackupDate. For the target, the name is also stored in LogFile,
            // which reaches the persisted metadata on the next Write. The parent directory is
            // created if missing, and FileShare.Read lets other readers open the log while it is
            // being written.
            fileLogAdapter.CreateFileStreamFunction = (string givenFilename, bool append, out Stream stream) => {
                String filename = givenFilename = FileLogAdapter.GetFilename(cache ? CacheDirectory : TargetDirectory, logFileNamePattern, BackupDate);
                if( !cache ) LogFile = filename;
                Logger.Info("{0} logfile: {1}", append ? "Appending to" : "Creating", filename );
                String directory = PathUtilities.GetParentPath(filename);
                if( !Directory.Exists( directory ) ) Directory.CreateDirectory(directory);
                stream = new FileStream(filename, append ? FileMode.Append : FileMode.Create, System.IO.FileAccess.Write, FileShare.Read );
                return filename;
            };
        }

        /// <summary>
        /// Returns null when the directory holds no set metadata. Any exception, including one
        /// raised while building the result, falls back to the compatibility deserializer.
        /// </summary>
        public static BackupSetTO Read(string directory, bool includeSummary = true, FileSystem fileSystem = null) {
            ArgumentChecker.CheckNotNull(directory, "directory");
            if (fileSystem == null) fileSystem = FileSystem.Instance;
            try {
                BackupSetHbsTO backupSetHbs = BackupSetHbsTO.Read(directory, includeSummary, fileSystem);
                if (backupSetHbs == null) return null;
                BackupSetTO backupSet = new BackupSetTO(directory, backupSetHbs);
                // BackupSetDirectory is present only in cache copies. The set takes its real
                // target from it and is flagged unavailable when it was read from a different
                // directory.
                if (backupSetHbs.BackupSetDirectory != null) {
                    backupSet.TargetDirectory = backupSetHbs.BackupSetDirectory;
                    backupSet.IsUnavailable = !directory.Equals(backupSetHbs.BackupSetDirectory);
                } else {
                    backupSet.TargetDirectory = directory;
                }
                if (backupSetHbs.LogFile != null) {
                    backupSet.LogFile = PathUtilities.CombinePaths(backupSet.TargetDirectory, backupSetHbs.LogFile);
                } else {
                    // Without a stored log name, the first file in the directory matching
                    // "backup_*.log" is used, or null when there is none.
                    backupSet.LogFile = fileSystem.ListEntries(directory, false, true, false, string.Format(BACKUPLOG_FILENAME_PATTERN, "*")).FirstOrDefault();
                }
                // The order matters: setting MarkedForDeletion and then IsProtected runs
                // UpdateBackupSetManagingMode twice. Delete stays Delete because the explicit mark
                // wins; Manual re-protects the set and clears the mark; Auto stays Auto.
                if (backupSet.ManagingMode == BackupSetManagingMode.Delete) {
                    backupSet.MarkedForDeletion = MarkMode.Marked;
                }
                backupSet.IsProtected = backupSet.ManagingMode == BackupSetManagingMode.Manual;
                return backupSet;
            } catch (Exception) {
                return COMPATIBILITY_DESERIALIZER.Read(directory, fileSystem);
            }
        }

        /// <summary>
        /// Reads from the cache copy when the target is unavailable, and takes over only the
        /// summary, keeping the rest of the in-memory metadata. If reading throws, the
        /// compatibility deserializer is tried on the target directory.
        /// </summary>
        public void ReadSummary( GardeNo.IO.FileAccess.IFileAccessBasic fileSystem = null) {
            if (string.IsNullOrEmpty(TargetDirectory)) return;
            try {
                BackupSetHbsTO temp;
                if ( IsUnavailable )
                    temp = BackupSetHbsTO.Read(CacheDirectory, true, fileSystem);
                else
                    temp = BackupSetHbsTO.Read(TargetDirectory, true, fileSystem);
                if (temp != null && temp.BackupSummary != null) {
                    BackupSetHBS.BackupSummary = temp.BackupSummary;
                }
            } catch {
                var old = COMPATIBILITY_DESERIALIZER.Read(TargetDirectory, fileSystem);
                if ( old != null && old.BackupSummary != null ) {
                    BackupSetHBS.BackupSummary = old.BackupSummary;
                }
            }
        }

        /// <summary>
        /// Reads the summary at most once while it is loaded, and reports whether one is now
        /// present.
        /// </summary>
        public bool EnsureSummaryRead(GardeNo.IO.FileAccess.IFileAccessBasic fileSystem = null) {
            if (TargetDirectory == null) return false;
            if (BackupSummary == null) ReadSummary(fileSystem);
            return BackupSummary != null;
        }

        /// <summary>
        /// Checks without loading, unlike EnsureSummaryRead.
        /// </summary>
        public bool IsSummaryRead { get { return TargetDirectory != null && BackupSummary != null; } }

        public void CreateSummary() {
            BackupSetHBS.BackupSummary = new BackupSummaryTO();
        }

        /// <summary>
        /// Scans the backup path first and its cache tree second, one after the other. Sets are
        /// merged by target directory and sorted with CompareTo, newest first.
        /// </summary>
        public static BackupSetTO[] FindAllBackupSets(String backupPath, FileSystem fileSystem = null, bool readSummary = false, Action<BackupSetTO> foundBackupSetAction = null, bool allowParallel = true) {
            ArgumentChecker.CheckNotNull(backupPath, "backupPath");
            if (fileSystem == null) fileSystem = FileSystem.Instance;
            Dictionary<String, BackupSetTO> backupSets = new Dictionary<string, BackupSetTO>( );
                CollectBackupSetsRec(backupPath, backupSets, fileSystem, readSummary, foundBackupSetAction, allowParallel, 0);
                CollectBackupSetsRec(BackupSetCache.GetBackupSetCacheDirectory(backupPath), backupSets, fileSystem, readSummary, foundBackupSetAction, allowParallel, 0);
            var result = backupSets.Values.ToArray( );
            Array.Sort(result);
            return result;
        }

        /// <summary>
        /// Only directories that are not themselves a backup set are searched further. Any
        /// exception silently skips that directory and its subtree. With allowParallel, subtrees
        /// are searched concurrently, so the dictionary is locked and the callback may run on
        /// several threads.
        /// </summary>
        private static void CollectBackupSetsRec(string directory, IDictionary<string,BackupSetTO> backupSets, FileSystem fileSystem, bool readSummary, Action<BackupSetTO> foundBackupSetAction, bool allowParallel, int recursionDepth) {
            try {
                if (!fileSystem.DirectoryExists(directory)) return;
                if (recursionDepth > MAX_BACKUPSET_RECURSION_DEPTH) return;
                BackupSetTO backupSet = BackupSetTO.Read(directory, readSummary, fileSystem);
                if (backupSet != null) {
                    bool added = false;
                    lock (backupSets) {
                        // A cached copy uses its real target as the key. When a copy is found a
                        // second time, the later one replaces the entry and is marked available.
                        // The callback fires only on the first find, because added becomes true
                        // only on replacement.
                        if (!backupSets.ContainsKey(backupSet.TargetDirectory)) {
                            backupSets.Add(backupSet.TargetDirectory, backupSet);
                        } else {
                            backupSet.IsUnavailable = false;
                            backupSets[backupSet.TargetDirectory] = backupSet;
                            added = true;
                        }
                    }
                    if (foundBackupSetAction != null && !added) foundBackupSetAction( backupSet );
                } else {
                    if (recursionDepth >= MAX_BACKUPSET_RECURSION_DEPTH) return;
                    var subDirectories = fileSystem.ListDirectories(directory, false);
                        if( allowParallel ) {
                            Parallel.ForEach(subDirectories, d => {
                                CollectBackupSetsRec( d, backupSets, fileSystem, readSummary, foundBackupSetAction, true, recursionDepth + 1 );
                            });
                        }
                        else {
                            foreach( var d in subDirectories ) CollectBackupSetsRec( d, backupSets, fileSystem, readSummary, foundBackupSetAction, false, recursionDepth + 1 );
                        }
                }
            } catch {
                /* don't care */
            }
        }

        /// <summary>
        /// Sorts newer sets first: when this set's date is later,
        /// other.BackupDate.CompareTo(BackupDate) is negative, so this set comes first. Equal dates
        /// fall back to a descending ordinal comparison of target directories. A null directory
        /// sorts last, and a null other sorts after this set.
        /// </summary>
        public int CompareTo(BackupSetTO other) {
            if (other == null) return -1;
            int dateCompare = other.BackupDate.CompareTo(BackupDate);
            if (dateCompare == 0) {
                if (TargetDirectory == other.TargetDirectory) return 0;
                if (TargetDirectory == null) return 1;
                if (other.TargetDirectory == null) return -1;
                return String.CompareOrdinal(other.TargetDirectory, TargetDirectory);
            } else {
                return dateCompare;
            }
        }

        /// <summary>
        /// Any argument that is not a BackupSetTO throws, and this includes null.
        /// </summary>
        public int CompareTo(Object obj) {
            if (obj is BackupSetTO) return CompareTo(obj as BackupSetTO);
            throw new ArgumentException(String.Format("Object {0} not comparable to BackupSetHBS", obj));
        }

        public override string ToString() {
            // The name in parentheses is left out when blank, and the date is formatted as
            // yyyyMMdd-HHmmss.
            return string.Format("{0} [{1}{2}] {3:yyyyMMdd-HHmmss} {4} {5}", GetType().Name, TargetDirectory, string.IsNullOrWhiteSpace(BackupName) ? string.Empty : $" ({BackupName})", BackupDate, BackupMode, BackupStatus);
        }

        public Guid Id { get { return this.BackupSetHBS.Id; } }
        /// <summary>
        /// Stored in UTC inside BackupSetHBS and exposed in local time, so the setter converts back
        /// before storing.
        /// </summary>
        public DateTime BackupDate { get { return BackupSetHBS.BackupDate.ToLocalTime(); } set  { BackupSetHBS.BackupDate = value.ToUniversalTime(); } }
        public string BackupName { get { return BackupSetHBS.BackupName; } set { BackupSetHBS.BackupName = value; } }
        public BackupMode BackupMode { get { return BackupSetHBS.BackupMode; } set { BackupSetHBS.BackupMode=value; } }
        public BackupStatus BackupStatus { get { return BackupSetHBS.BackupStatus; } set { BackupSetHBS.BackupStatus = value; } }
        public BackupSetManagingMode ManagingMode { get { return BackupSetHBS.ManagingMode; } set { BackupSetHBS.ManagingMode=value; } }
        public BackupSummaryTO BackupSummary { get { return BackupSetHBS.BackupSummary; } }
        public BackupDefinitionTO BackupDefinition { get { return BackupSetHBS.BackupDefinition; } set { BackupSetHBS.BackupDefinition = value; } }

        /// <summary>
        /// Orders by date only, newest first. Sets with equal dates compare as 0 regardless of
        /// directory, unlike CompareTo.
        /// </summary>
        public class Comparer : IComparer<BackupSetTO>, IComparer {
            public int Compare(BackupSetTO x, BackupSetTO y) {
                return y.BackupDate.CompareTo(x.BackupDate);
            }

            public int Compare(object x, object y) {
                return this.Compare((BackupSetTO)x, (BackupSetTO)y);
            }
        }
    }
}
