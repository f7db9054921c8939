/*
 * Coordinates a full backup as one parallel group of workers. A file scanner fills a
 * FileVariantStore, one main worker per target index follows the scanner, and secondary workers
 * follow each main worker. Each leader and follower pair is tied together by a
 * RubberBandCondition, whose leader and follower stop conditions are added to the two workers.
 * Workers are found again through role strings built from the target index. When a worker stops,
 * finishes or fails, the store is trimmed up to the lowest index still reported by a running
 * worker. Failures spread along the chain, and the whole group aborts once every main worker has
 * failed.
 */
using System;
using System.Linq;
using GardeNo.Utilities;
using GardeNo.Worker;
using GardeNo.HardlinkBackup.Engine.Workers.Scan;
using GardeNo.States;
using GardeNo.Logging;
using GardeNo.HardlinkBackup.Engine.FileVariant;
using GardeNo.HardlinkBackup.Engine.Options;

namespace GardeNo.HardlinkBackup.Engine.Workers.Full {
    public class ScanBackupWorker : AbstractParallelWorker<IFileVariantStoreWorker>, IIteratingWorker {
        /// <summary>
        /// The constructor registers the scanner under this role before any other worker, so
        /// FileScanner and Index can read it from Workers[0].
        /// </summary>
        public const string ROLE_SCANNER = "scanner";
        /// <summary>
        /// Secondary role name used for a target's optional worker, giving roles such as
        /// worker__2-optional.
        /// </summary>
        public const string ROLE_OPTIONAL = "optional";
        public const string MAIN_WORKER_ROLE_PREFIX = "worker_";
        /// <summary>
        /// Secondary roles add a dash and a name to this pattern, so IsMainWorkerRole and
        /// IsSecondaryWorkerRole tell the two kinds apart only by a dash after the prefix.
        /// </summary>
        public const string ROLE_PATTERN_MAIN_WORKER = MAIN_WORKER_ROLE_PREFIX + "_{0}";
        public const string ROLE_POST_BACKUP_PROCESSOR_WORKER = "post";

        public ScanBackupWorker(FileScanWorker scanner)
            : this(NAME, scanner) {
        }

        /// <summary>
        /// Read when AddMainWorker and AddSecondaryWorker configure their rubber band conditions;
        /// replacing the settings later does not reconfigure conditions already built.
        /// </summary>
        private ScanBackupSettingsTO scanBackupSettings = ScanBackupSettingsTO.Instance;
        /// <summary>
        /// Highest target index added so far, or -1 while no main worker exists; it bounds the loop
        /// in GetAllMainWorkersInAnyOfStates.
        /// </summary>
        private int maxTargetIndex = -1;

        public static readonly string NAME = typeof(ScanBackupWorker).Name;

        protected ScanBackupWorker(string name, FileScanWorker scanner)
            : base(name) {
            ArgumentChecker.CheckNotNull(scanner, "scanner");

            // Registered first, so it sits at Workers[0], where FileScanner and Index expect it.
            Add(scanner, ROLE_SCANNER);

            // Trims the store whenever the scanner enters one of the states accepted by
            // ScannerStateChanged.
            scanner.State.StateChanged += ScannerStateChanged;

            // Adds a cache size stop condition to the scanner, built from the store and the
            // CacheSizeState of the singleton settings. The ScanBackupSettings property cannot
            // have been replaced yet while the constructor runs.
            IConditionalBooleanState scannerStopCondition = new FileVariantStoreMaxCacheSizeBooleanState(scanner.FileVariantStore, ScanBackupSettingsTO.Instance.CacheSizeState);
            scanner.StopCondition.Add(scannerStopCondition);
            scannerStopCondition.StateChanged += (sender) => {
                Logger.Debug("{0} stops scanning index {1} at {2} cached files", scanner.Id, scanner.Index, scanner.FileVariantStore.CacheSize);
            };
        }

        /// <summary>
        /// Find the role based on the target index.
        /// Main workers have the role "worker__{n}" like "worker__0", "worker__1" etc.
        /// </summary>
        /// <param name="targetIndex"></param>
        /// <returns></returns>
        public static string GetMainWorkerRole(int targetIndex) {
            return String.Format(ROLE_PATTERN_MAIN_WORKER, targetIndex);
        }

        /// <summary>
        /// Adds a dash and the secondary name to the main role, so target 2 with "optional" gives
        /// worker__2-optional. An empty name gives the prefix worker__2- that GetSecondaryWorkers
        /// matches on.
        /// </summary>
        public static string GetSecondaryWorkerRole(int targetIndex, string secondaryRoleName) {
            ArgumentChecker.CheckNotNull(secondaryRoleName, "secondaryRoleName");

            return String.Format(ROLE_PATTERN_MAIN_WORKER, targetIndex) + '-' + secondaryRoleName;
        }

        public static bool IsMainWorkerRole(string role) {
            ArgumentChecker.CheckNotNull(role, "role");

            // Any role with the prefix and no dash after the prefix counts as a main role.
            return role.StartsWith(MAIN_WORKER_ROLE_PREFIX) && !IsSecondaryWorkerRole(role);
        }

        public static bool IsSecondaryWorkerRole(string role) {
            ArgumentChecker.CheckNotNull(role, "role");

            // The search for a dash starts after the prefix, so any match lies at or beyond the
            // prefix length, and > 0 simply means found. worker__1-post is secondary; worker__1 is
            // not.
            return role.StartsWith(MAIN_WORKER_ROLE_PREFIX) && role.IndexOf("-", MAIN_WORKER_ROLE_PREFIX.Length, StringComparison.InvariantCultureIgnoreCase) > 0;
        }

        /// <summary>
        /// <seealso cref="ScanBackupWorker.GetMainWorkerRole(int)"/> Holds roles in the form of "worker__{n}"
        /// with n starting at 0.
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="targetIndex"></param>
        public void AddMainWorker(IFileVariantStoreWorker worker, int targetIndex) {
            ArgumentChecker.CheckNotNull(worker, "worker");
            ArgumentChecker.CheckRange(targetIndex, 0, 10, "targetIndex");
            // Only one main worker is allowed per target index, and a duplicate is rejected before
            // anything is registered.
            ArgumentChecker.CheckTrue(FindFirstWorkerIndexForRole(GetMainWorkerRole(targetIndex)) < 0, "A worker with target index {0} has already been added.", targetIndex);

            Add(worker, GetMainWorkerRole(targetIndex));

            // The scanner leads and the main worker follows. The leader stop condition goes to the
            // scanner and the follower stop condition to the worker, both configured with the main
            // rubber band settings.
            RubberBandCondition workerChacheAndResultCapacityReachedCondition = new RubberBandCondition(FileScanner, worker);

            workerChacheAndResultCapacityReachedCondition.Logger = Logger;
            workerChacheAndResultCapacityReachedCondition.Configure(scanBackupSettings.CacheSizeState, scanBackupSettings.MainRubberBandCondition);

            FileScanner.StopCondition.Add(workerChacheAndResultCapacityReachedCondition.LeaderStopCondition);
            worker.StopCondition.Add(workerChacheAndResultCapacityReachedCondition.FollowerStopCondition);
            worker.State.StateChanged += (sender) => {
                switch (sender.Value) {
                    // Stopped is the state a worker waits in until its stop condition clears
                    // (e.g. it has caught up with the scanner); a failed (aborted) one stays down.
                    case WorkerState.Stopped:
                    case WorkerState.FinishedSuccessful:
                    case WorkerState.FinishedWithErrors:
                        TrimFileVariantStore();
                        break;
                    // A failed main worker aborts every worker registered under its secondary role
                    // prefix.
                    case WorkerState.Failed:
                        TrimFileVariantStore();
                        foreach (IFileVariantStoreWorker secondary in GetSecondaryWorkers(targetIndex)) {
                            secondary.Abort();
                        }
                        break;
                }
            };

            // Kept as a maximum so gaps are allowed: adding targets 0 and 3 makes the loop check 0
            // through 3 and skip the missing indices.
            maxTargetIndex = Math.Max(targetIndex, maxTargetIndex);
        }

        /// <summary>
        /// True when every registered main worker is in one of the given states. Missing target
        /// indices are skipped, so with no main workers the result is true.
        /// </summary>
        private bool GetAllMainWorkersInAnyOfStates(params WorkerState[] states) {
            for (int targetIndex = 0; targetIndex <= maxTargetIndex; targetIndex++) {
                IWorker worker = GetMainWorker(targetIndex);

                if (worker != null && !worker.WorkerState.IsInState(states)) {
                    return false;
                }
            }
            return true;
        }

        public IFileVariantStoreWorker GetMainWorker(int targetIndex) {
            int workerIndex = FindFirstWorkerIndexForRole(GetMainWorkerRole(targetIndex), -1);
            // Null when no worker carries the role.
            return workerIndex < 0 ? null : GetWorker(workerIndex);
        }

        /// <summary>
        /// On the first call it creates and registers a placeholder when no optional worker was
        /// added. Later calls find the registered worker by role and return the same instance.
        /// </summary>
        public OptionalWorker GetOptionalWorker(int targetIndex) {
            ArgumentChecker.CheckRange(targetIndex, 0, 10, "targetIndex");

            IWorker mainWorker = GetMainWorker(targetIndex);

            if (mainWorker == null) {
                throw new ArgumentException(String.Format("Main worker with target index {0} not found.", targetIndex));
            }

            int workerIndex = FindFirstWorkerIndexForRole(GetSecondaryWorkerRole(targetIndex, ROLE_OPTIONAL));
            OptionalWorker optionalWorker;

            if (workerIndex < 0) {
                optionalWorker = new OptionalWorkerInternalDummy();
                Add((IFileVariantStoreWorker)optionalWorker, GetSecondaryWorkerRole(targetIndex, ROLE_OPTIONAL));
                // The placeholder's ExecutingOptionalWork state joins the main worker's stop
                // conditions.
                mainWorker.StopCondition.Add(((OptionalWorkerInternalDummy)optionalWorker).ExecutingOptionalWork);
            } else {
                // The cast throws if a worker of another type was registered under the optional
                // role.
                optionalWorker = (OptionalWorker)GetWorker(workerIndex);
            }
            return optionalWorker;
        }

        /// <summary>
        /// The secondary workers consume the main worker's output list and produce smaller
        /// but not necessarily ordered output lists. These workers do not collect runtime
        /// information but perform checks and tasks with deterministic outcome.
        /// </summary>
        /// <param name="secondary"></param>
        /// <param name="targetIndex"></param>
        /// <param name="secondaryRoleName"></param>
        public void AddSecondaryWorker(IFileVariantStoreWorker secondary, int targetIndex, string secondaryRoleName) {
            ArgumentChecker.CheckNotNull(secondary, "worker");
            ArgumentChecker.CheckRange(targetIndex, 0, 10, "targetIndex");

            // The main worker must exist first, because it becomes the leader of the new rubber
            // band.
            IFileVariantStoreWorker mainWorker = GetMainWorker(targetIndex);
            if (mainWorker == null) {
                throw new ArgumentException("No main worker present to secondary worker to.");
            }

            Add(secondary, GetSecondaryWorkerRole(targetIndex, secondaryRoleName));

            // Same pairing as for main workers, one level down: the main worker leads and the
            // secondary follows, configured with the secondary rubber band settings.
            RubberBandCondition workerChacheAndResultCapacityReachedCondition = new RubberBandCondition(mainWorker, secondary);

            workerChacheAndResultCapacityReachedCondition.Logger = Logger;
            workerChacheAndResultCapacityReachedCondition.Configure(scanBackupSettings.CacheSizeState, scanBackupSettings.SecondaryRubberBandCondition);

            mainWorker.StopCondition.Add(workerChacheAndResultCapacityReachedCondition.LeaderStopCondition);
            secondary.StopCondition.Add(workerChacheAndResultCapacityReachedCondition.FollowerStopCondition);
            secondary.State.StateChanged += (sender) => {
                switch (sender.Value) {
                    case WorkerState.Stopped:
                    case WorkerState.FinishedSuccessful:
                    case WorkerState.FinishedWithErrors:
                        TrimFileVariantStore();
                        break;
                    case WorkerState.Failed:
                        TrimFileVariantStore();
                        // A failed secondary aborts the main worker of its target.
                        GetMainWorker(targetIndex).Abort();
                        break;
                }
            };
        }

        private void ScannerStateChanged(IState<WorkerState> sender) {
            WorkerState state = sender.Value;

            // Trims on every WorkerState ordered at or below Stopped in the enum, except the
            // default value.
            if (state != default(WorkerState) && state <= WorkerState.Stopped) {
                TrimFileVariantStore();
            }
        }

        private IFileVariantStoreWorker[] GetSecondaryWorkers(int targetIndex) {
            int indexOfMainWorker = FindFirstWorkerIndexForRole(GetMainWorkerRole(targetIndex), 0);

            // An empty secondary name gives a prefix such as worker__1-. The trailing dash keeps
            // target 1 from matching worker__10-post, and workers without a role are skipped.
            string secondaryRolePrefix = GetSecondaryWorkerRole(targetIndex, "");

            return Workers.Where((worker, index) => GetWorkerSettings(index).Role != null && GetWorkerSettings(index).Role.StartsWith(secondaryRolePrefix)).ToArray();
        }

        public FileScanWorker FileScanner {
            get {
                // Relies on the constructor having registered the scanner as the first worker.
                return (FileScanWorker)Workers[0];
            }
        }

        public FileVariantStore FileVariantStore {
            get {
                return FileScanner.FileVariantStore;
            }
        }

        public ScanBackupSettingsTO ScanBackupSettings {
            get {
                return scanBackupSettings;
            }
            set {
                ArgumentChecker.CheckNotNull(value, "Value of ScanBackupSettings");
                scanBackupSettings = value;
            }
        }

        /// <summary>
        /// Gives the lowest index still in use. It starts at the scanner's index and lowers it to
        /// the index of any non-terminated worker, skipping the optional placeholder. A scanner at
        /// 500, a main worker at 320 and a secondary at 300 give 300. A scanner index of 0 is
        /// returned unchanged.
        /// </summary>
        public ulong Index {
            get {
                ulong index = FileScanner.Index;

                if (index > 0) {
                    for (int i = 1; i < Workers.Count; i++) {
                        var worker = Workers[i];

                        if (!worker.WorkerState.IsTerminated() && ((worker as OptionalWorkerInternalDummy) == null)) {
                            if (worker.Index < index) {
                                index = Workers[i].Index;
                            }
                        }
                    }
                }
                return index;
            }
        }

        /// <summary>
        /// Drops cached file variants below Index, the lowest index that any running worker still
        /// reports.
        /// </summary>
        private void TrimFileVariantStore() {
            using (ITimingLogger timingLogger = Logger.LogTiming("TrimFileVariantStore")) {
                try {
                    ulong trimIndex = Index;

                    // An index of 0 leaves nothing below it to drop.
                    if (trimIndex <= 0) {
                        timingLogger.Cancel();
                        return;
                    }

                    // Trimming waits until at least 10 entries lie between the cache start and the
                    // trim index. With a cache start of 100, Index 105 gives 5 and returns, while
                    // Index 150 trims to 150.
                    if (trimIndex - FileVariantStore.CacheStartIndex < 10) {
                        // nothing new to trim
                        timingLogger.Cancel();
                        return;
                    }
                    Logger.Debug("Trim cache to {0} (scan index {1}, last cache element {2}, size reduction {3}).", trimIndex, FileScanner.Index, FileVariantStore.Count, FileVariantStore.Count - trimIndex);

                    FileVariantStore.Trim(trimIndex);

                    timingLogger.SetMessage("Trimming cache finished.");
                } catch (Exception e) {
                    Logger.Exception(e, "Failed to set cache trim index. Thist Error will be rethrown (ScanBackupworkerBase)");
                    throw e;
                }
            }
        }

        protected override void Initialize() {
            Logger.Info("Preparing full backup");
        }

        protected override bool Work() {
            var hasWorked = base.Work();

            // Aborts the whole group only once every main worker has failed; a single failed main
            // worker takes down only its own secondaries.
            if (hasWorked && GetAllMainWorkersInAnyOfStates(WorkerState.Failed)) {
                Abort();
            }
            return hasWorked;
        }

        protected override void Finalize(bool failed) {
            if (failed) {
                Logger.Info("Finishing full backup with error");
            } else {
                Logger.Info("Finishing full index");
            }
            // Make sure that the cache is cleared when returning so the cache can be freed by GC when needed
            FileVariantStore.Trim(FileVariantStore.Count);
        }

        #region serialisation
        /// <summary>
        /// Stores the full name of the file at the current Index, where the slowest running worker
        /// stood. Nothing is added when the store has no entry at that index.
        /// </summary>
        protected override void SaveState(WorkerSerialState serialState) {
            base.SaveState(serialState);

            ulong index = Index;

            IFileVariant fileVariant = FileVariantStore[index];

            if (fileVariant != null) {
                serialState.AddValue("index_file_name", fileVariant.FullName);
            }
        }

        protected override void RestoreState(WorkerSerialState serialState) {
            // Only the base state is restored; the saved file name is not read back here.
            base.RestoreState(serialState);
        }
        #endregion
        #region internal helper classe
        /// <summary>
        /// Placeholder optional worker with no store. It reports int.MaxValue as its index, so it
        /// could not lower the minimum in Index even if Index did not skip it.
        /// </summary>
        private class OptionalWorkerInternalDummy : OptionalWorker, IFileVariantStoreWorker {
            public OptionalWorkerInternalDummy(string name = null)
                : base(name) {
            }

            public ulong Index {
                get {
                    return int.MaxValue;
                }
            }

            public FileVariantStore FileVariantStore {
                get {
                    return null;
                }
            }

            /// <summary>
            /// Ignores any given reason and always aborts with a fixed one.
            /// </summary>
            public override void Abort(string stopReason = null) {
                base.Abort("OptionalWorkerInternalDummy will be aborted automatically.");
            }
        }
        #endregion
    }
}
