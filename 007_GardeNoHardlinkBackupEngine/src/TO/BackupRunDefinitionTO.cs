/*
 * Holds one backup definition together with an observable list of backup targets, one per absolute
 * target directory of the definition, and answers questions across all targets, such as every
 * existing set or the latest set. The constructor seeds the targets, and UpdateBackupTargets later
 * reconciles them by index when the definition's directories change. RefreshBackupTargets runs
 * that reconciliation before reloading each target's existing backup sets, optionally in parallel
 * or on a background task. UpdateBackupTargetDirectories then stamps each target's pending backup
 * set with the run time and its output directory. Several accessors snapshot or change the target
 * list under a lock on the instance itself.
 */
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;
using GardeNo.Transfer;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.Logging;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.Engine.TO
{
    /// <summary>
    /// Is used to define a set of backup directories and a target for the backup.
    /// </summary>
    [Serializable]
    [DataContract]
    public class BackupRunDefinitionTO : AbstractDeepTO
    {
        /// <summary>
        /// Chains to the main constructor with a freshly created definition, so the initial targets
        /// come from that definition's directories.
        /// </summary>
        public BackupRunDefinitionTO() : this(new BackupDefinitionTO()) { }

        /// <summary>
        /// Requires a non-null definition and creates one target per entry of its absolute target
        /// directory list, in the same order; UpdateBackupTargets later relies on this
        /// index-to-index pairing between directories and targets.
        /// </summary>
        public BackupRunDefinitionTO(BackupDefinitionTO backupDefinition)
        {
            ArgumentChecker.CheckNotNull(backupDefinition, "backupDefinition");
            BackupDefinition = backupDefinition;
            string[] targetDirs = BackupDefinition.TargetDirectoriesAbsolute;
            for (int i = 0; i < targetDirs.Length; i++)
            {
                BackupTargets.Add(new BackupTargetTO(targetDirs[i]));
            }
        }

        #region bindable properties

        /// <summary>
        /// Bindable property key for the definition, registered with no default value; the setter
        /// is private, so outside code cannot swap the definition directly.
        /// </summary>
        public static readonly PropertyDefinition BACKUP_DEFINITION_PROPERTY =
            PropertyDefinition.Register<BackupDefinitionTO, BackupRunDefinitionTO>("BackupDefinition", null);

        [DataMember]
        public BackupDefinitionTO BackupDefinition
        {
            get => GetPropertyValue<BackupDefinitionTO>(BACKUP_DEFINITION_PROPERTY);
            private set => SetPropertyValue(BACKUP_DEFINITION_PROPERTY, value);
        }

        /// <summary>
        /// Serialized form of the target list. The getter returns a snapshot copy under the lock.
        /// The setter empties the existing collection and refills it rather than replacing it, so
        /// anything already holding BackupTargets keeps seeing the current contents. A null array
        /// leaves the list empty.
        /// </summary>
        [DataMember]
        public BackupTargetTO[] BackupTargetsAsArray
        {
            get
            {
                lock (this) return BackupTargets.ToArray();
            }
            set
            {
                lock (this)
                {
                    BackupTargets.Clear();
                    if (value != null)
                    {
                        ObservableCollection<BackupTargetTO> bt = BackupTargets;
                        foreach (BackupTargetTO item in value) bt.Add(item);
                    }
                }
            }
        }

        /// <summary>
        /// Registered with a factory that builds an empty ObservableCollection, which lets the
        /// constructor add targets to BackupTargets without creating the collection itself.
        /// </summary>
        public static readonly PropertyDefinition BACKUP_TARGETS_PROPERTY =
            PropertyDefinition.Register<ObservableCollection<BackupTargetTO>, BackupRunDefinitionTO>("BackupTargets",
                                                                                                     () =>
                                                                                                     new ObservableCollection
                                                                                                         <BackupTargetTO>());

        public ObservableCollection<BackupTargetTO> BackupTargets =>
            GetPropertyValue<ObservableCollection<BackupTargetTO>>(BACKUP_TARGETS_PROPERTY);
        #endregion

        /// <summary>
        /// One element per target in list order: the pending set whose date and directory
        /// UpdateBackupTargetDirectories fills in.
        /// </summary>
        public BackupSetTO[] TargetBackupSets
        {
            get
            {
                lock (this)
                {
                    return BackupTargets.Select(t => t.TargetBackupSetTO).ToArray();
                }
            }
        }

        /// <summary>
        /// Flattens the existing sets of every target into one array, target by target, without
        /// sorting or removing duplicates.
        /// </summary>
        public BackupSetTO[] AllExistingBackupSets
        {
            get
            {
                lock (this)
                {
                    List<BackupSetTO> ebs = new List<BackupSetTO>();
                    foreach (BackupTargetTO bt in BackupTargets)
                    {
                        ebs.AddRange(bt.ExistingBackupSets);
                    }
                    return ebs.ToArray();
                }
            }
        }

        /// <summary>
        /// Returns the first target whose existing sets contain an entry equal to backupSet by the
        /// == operator, or null when none matches; it reads the live collection without taking the
        /// lock.
        /// </summary>
        public BackupTargetTO FindBackupTargetForBackupSet(BackupSetTO backupSet)
        {
            return BackupTargets.FirstOrDefault(btt => btt.ExistingBackupSets.FirstOrDefault(bst => bst == backupSet) != null);
        }

        /// <summary>
        /// Each target's LastBackupSet is a candidate. A null current choice is replaced by the
        /// next candidate; otherwise a candidate wins only when the current choice compares greater
        /// than it, so ties keep the earlier target's set. Example: for candidates null, S1, S2
        /// with S1.CompareTo(S2) &gt; 0, the choice goes null, S1, S2 and S2 is returned. No
        /// targets, or only null candidates, gives null.
        /// </summary>
        public BackupSetTO LastBackupSet
        {
            get
            {
                lock (this)
                {
                    BackupSetTO r = null;
                    foreach (BackupTargetTO backupTarget in BackupTargets)
                    {
                        BackupSetTO bs = backupTarget.LastBackupSet;
                        if (r == null) r = bs;
                        else if (bs != null)
                        {
                            r = r.CompareTo(bs) > 0 ? bs : r;
                        }
                    }
                    return r;
                }
            }
        }

        /// <summary>
        /// Same selection rule as LastBackupSet, applied to each target's LastCompleteBackupSet.
        /// </summary>
        public BackupSetTO LastCompleteBackupSet
        {
            get
            {
                lock (this)
                {
                    BackupSetTO r = null;
                    foreach (BackupTargetTO backupTarget in BackupTargets)
                    {
                        BackupSetTO bs = backupTarget.LastCompleteBackupSet;
                        if (r == null) r = bs;
                        else
                        {
                            if (bs != null)
                                r = r.CompareTo(bs) > 0 ? bs : r;
                        }
                    }
                    return r;
                }
            }
        }

        /// <summary>
        /// Builds one MarkedBackupSetInfo per marked set of each target, passing the target
        /// directory and two flags from the set's position in that target's list: the third
        /// argument is true for the last entry and the fourth is true for the first. For three
        /// marked sets the pairs are (false, true), (false, false), (true, false); a single set
        /// gets (true, true). It iterates a locked snapshot from BackupTargetsAsArray.
        /// </summary>
        public MarkedBackupSetInfo[] AllMarkedBackupSetInfos
        {
            get
            {
                List<MarkedBackupSetInfo> result = new List<MarkedBackupSetInfo>();
                foreach (BackupTargetTO bt in BackupTargetsAsArray)
                {
                    BackupSetTO[] bss = bt.MarkedBackupSets;
                    for (int i = 0; i < bss.Length; i++)
                    {
                        BackupSetTO bs = bss[i];
                        MarkedBackupSetInfo mbsi = new MarkedBackupSetInfo(bt.TargetDirectory, bs, i >= bss.Length - 1, i == 0);
                        result.Add(mbsi);
                    }
                }
                return result.ToArray();
            }
        }

        /// <summary>
        /// Same construction as AllMarkedBackupSetInfos, over each target's sets marked for
        /// deletion.
        /// </summary>
        public MarkedBackupSetInfo[] AllMarkedForDeletionBackupSetInfos
        {
            get
            {
                List<MarkedBackupSetInfo> result = new List<MarkedBackupSetInfo>();
                foreach (BackupTargetTO bt in BackupTargetsAsArray)
                {
                    BackupSetTO[] bss = bt.MarkedBackupSetsForDeletion;
                    for (int i = 0; i < bss.Length; i++)
                    {
                        BackupSetTO bs = bss[i];
                        MarkedBackupSetInfo mbsi = new MarkedBackupSetInfo(bt.TargetDirectory, bs, i >= bss.Length - 1, i == 0);
                        result.Add(mbsi);
                    }
                }
                return result.ToArray();
            }
        }

        protected override void OnPropertyChanged(string propertyName)
        {
            base.OnPropertyChanged(propertyName);
        }

        /// <summary>
        /// Clears the definition's content and empties the target list; the definition object and
        /// the collection instance themselves are kept.
        /// </summary>
        public override void Clear()
        {
            BackupDefinition.Clear();
            BackupTargets.Clear();
        }

        #region methods

        /// <summary>
        /// Runs RefreshBackupTargets on a task from the default task factory and returns at once
        /// without waiting for or exposing the task. The file system argument is null and parallel
        /// reloading stays allowed, so finishedAction runs on the worker thread after all targets
        /// have reloaded.
        /// </summary>
        public void RefreshBackupTargetsAsync(Action finishedAction, bool readSummary = false, Action<BackupSetTO> foundBackupSetAction = null)
        {
            Action innerFinishedAction = finishedAction;
            bool innerReadSummary = readSummary;
            Action<BackupSetTO> innerFoundBackupSetAction = foundBackupSetAction;
            Task.Factory.StartNew(() => RefreshBackupTargets(innerFinishedAction, null, innerReadSummary, innerFoundBackupSetAction));
        }

        /// <summary>
        /// Synchronizes the targets with the definition first, then reloads each target's existing
        /// sets for the definition's backup mode from a snapshot array rather than from the
        /// observable collection. With allowParallel the targets reload concurrently through
        /// Parallel.ForEach, so foundBackupSetAction may be called from several threads at once.
        /// The sequential branch also passes false as a final argument that the parallel branch
        /// leaves at its default. finishedAction runs only after every target has returned and is
        /// skipped if a reload throws.
        /// </summary>
        public void RefreshBackupTargets(Action finishedAction = null, FileSystem fileSystem = null, bool readSummary = false, Action<BackupSetTO> foundBackupSetAction = null, bool allowParallel = true)
        {
            Logger.Log(LogLevel.Debug, "Reloading backup sets for backup {0}...", BackupDefinition.FileName);

            using (Logger.LogTiming("BRD.RefreshBackupTargets()"))
            {
                UpdateBackupTargets();
                BackupTargetTO[] bts = BackupTargets.ToArray();
                if (allowParallel)
                {
                    Parallel.ForEach(bts,
                                     bt => bt.ReloadExistingBackupSets(BackupDefinition.BackupMode, fileSystem, readSummary, foundBackupSetAction));
                }
                else
                {
                    foreach (BackupTargetTO bt in bts)
                    {
                        bt.ReloadExistingBackupSets(BackupDefinition.BackupMode, fileSystem, readSummary, foundBackupSetAction, false);
                    }
                }
                finishedAction?.Invoke();
            }
        }

        /// <summary>
        /// Reconciles the target list with the definition's absolute target directories position by
        /// position, so a target already in place keeps its loaded state when its directory is
        /// unchanged.
        /// </summary>
        public void UpdateBackupTargets()
        {
            Logger.Log(LogLevel.Debug, "Updating backup targets for backup {0}...", BackupDefinition.FileName);

            using (Logger.LogTiming("BRD.UpdateBackupTargets()"))
            {
                string[] td = BackupDefinition.TargetDirectoriesAbsolute;
                ObservableCollection<BackupTargetTO> ot = BackupTargets;

                // do the update for all targets being already in ot:
                for (int i = 0; i < Math.Min(td.Length, ot.Count); i++)
                {
                    BackupTargetTO newTarget;
                    // A blank directory gets an empty target, and a null target or one whose
                    // directory differs by ordinal string comparison gets a fresh target; in both
                    // cases the old pending set's backup name is copied over.
                    if (string.IsNullOrWhiteSpace(td[i]))
                    {
                        newTarget = new BackupTargetTO();
                        if (ot[i] != null) newTarget.TargetBackupSetTO.BackupName = ot[i].TargetBackupSetTO.BackupName;
                    }
                    else
                    {
                        if (ot[i] == null || !Equals(ot[i].TargetDirectory, td[i]))
                        {
                            newTarget = new BackupTargetTO(td[i]);
                            if (ot[i] != null) newTarget.TargetBackupSetTO.BackupName = ot[i].TargetBackupSetTO.BackupName;
                        }
                        else newTarget = ot[i];
                    }

                    // assign target by index, so a notify changed is forced
                    lock (this)
                    {
                        if (i < ot.Count)
                        {
                            ot[i] = newTarget;
                            continue;
                        }
                        if (i == ot.Count)
                        {
                            ot.Add(newTarget);
                        }
                    }
                }

                // update new targets...
                // if before remaining arrays are longer, than we need to remove them
                if (td.Length < ot.Count)
                {
                    // Example: old targets A, B, C and directories A, X leave index 0 as A and
                    // replace index 1 with a new X target carrying B's backup name; C is then
                    // removed here from the end, and the method returns because nothing remains to
                    // append.
                    while (td.Length < ot.Count)
                    {
                        lock (this)
                        {
                            ot.RemoveAt(ot.Count - 1);
                        }
                    }
                    return;
                }

                // if there are new arrays coming, than we need to create new targets
                if (td.Length > ot.Count)
                {
                    // Appends a target for each directory beyond the existing targets, an empty
                    // one for a blank entry; these get no backup name because there is no earlier
                    // target at that index.
                    for (int i = ot.Count; i < td.Length; i++)
                    {
                        BackupTargetTO newTarget;
                        if (string.IsNullOrWhiteSpace(td[i]))
                        {
                            newTarget = new BackupTargetTO();
                        }
                        else
                        {
                            newTarget = new BackupTargetTO(td[i]);
                        }
                        lock (this)
                        {
                            ot.Add(newTarget);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses the current local time as the backup time.
        /// </summary>
        public void UpdateBackupTargetDirectories(Func<BackupSetTO, BackupSetTO[], string> calculateTargetDirectoryName)
        {
            UpdateBackupTargetDirectories(calculateTargetDirectoryName, DateTime.Now);
        }

        /// <summary>
        /// Stamps each target's pending set with backupTime and sets its output directory. Mirror
        /// mode writes straight into the target root and never calls the callback, although the
        /// callback must still be non-null. Other modes ask the callback for a subdirectory name
        /// from the pending set and that target's existing sets, then combine it with the target
        /// root, so a root T and a returned name N give T combined with N.
        /// </summary>
        public void UpdateBackupTargetDirectories(Func<BackupSetTO, BackupSetTO[], string> calculateTargetDirectoryName, DateTime backupTime)
        {
            ArgumentChecker.CheckNotNull(calculateTargetDirectoryName, "calculateTargetDirectoryName");

            lock (this)
            {
                if (BackupDefinition.BackupMode == BackupMode.Mirror)
                {
                    foreach (BackupTargetTO backupTarget in BackupTargets)
                    {
                        backupTarget.TargetBackupSetTO.BackupDate = backupTime;
                        backupTarget.TargetBackupSetTO.TargetDirectory = backupTarget.TargetDirectory;
                    }
                    return;
                }
                foreach (BackupTargetTO backupTarget in BackupTargets)
                {
                    backupTarget.TargetBackupSetTO.BackupDate = backupTime;
                    string dir = calculateTargetDirectoryName(backupTarget.TargetBackupSetTO, backupTarget.ExistingBackupSets);
                    backupTarget.TargetBackupSetTO.TargetDirectory = PathUtilities.CombinePaths(backupTarget.TargetDirectory, dir);
                }
            }
        }

        #endregion
    }
}
