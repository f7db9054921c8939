/*
 * Describes a backup target directory and the backup sets found under it. ReloadExistingBackupSets
 * scans the directory through BackupSetTO.FindAllBackupSets, flags sets whose mode does not fit
 * the current mode as incompatible and stores the result in ExistingBackupSets. The filter
 * properties, the marking methods and GetOldestBackupSetToDelete all work on that stored array, so
 * a reload has to come first, and until then they see an empty array. Marking and the "last"
 * properties work from index 0 onward, so their results depend on the order in which
 * FindAllBackupSets returns the sets.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.Transfer;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.Engine.TO
{
    /// <summary>
    /// Only the members with DataMember (the directory, the target set and the existing sets) take
    /// part in data contract serialization.
    /// </summary>
    [Serializable]
    [DataContract]
    public class BackupTargetTO : AbstractDeepTO, IBackupTarget
    {
    #region Constructors

        /// <summary>
        /// Leaves TargetDirectory unset; ReloadExistingBackupSets then stores an empty array
        /// without scanning.
        /// </summary>
        public BackupTargetTO()
        {
        }

        /// <summary>
        /// An empty directory is rejected before anything is stored.
        /// </summary>
        public BackupTargetTO(string targetDirectory)
        {
            ArgumentChecker.CheckNotEmpty(targetDirectory,
                "targetDirectory");

            TargetDirectory = targetDirectory;
        }
    #endregion

    #region Properties

        public static readonly PropertyDefinition TARGET_DIRECTORY_PROPERTY
            = PropertyDefinition.Register<string, BackupTargetTO>(
                "TargetDirectory");

        [DataMember]
        public string TargetDirectory
        {
            get { return GetPropertyValue<string>(TARGET_DIRECTORY_PROPERTY); }
            // Within this class only the constructor assigns it.
            private set { SetPropertyValue(TARGET_DIRECTORY_PROPERTY, value); }
        }

        public static readonly PropertyDefinition BACKUP_SET_PROPERTY
            = PropertyDefinition.Register<BackupSetTO, BackupTargetTO>(
                "TargetBackupSet", () => new BackupSetTO());

        [DataMember]
        public BackupSetTO TargetBackupSetTO
        {
            get
            {
                return GetPropertyValue<BackupSetTO>(
                    BACKUP_SET_PROPERTY);
            }
            private set
            {
                SetPropertyValue(
                    BACKUP_SET_PROPERTY, value);
            }
        }

        /// <summary>
        /// Exposes the same object as TargetBackupSetTO through the IBackupSet interface.
        /// </summary>
        public IBackupSet TargetBackupSet
        {
            get
            {
                return TargetBackupSetTO;
            }
        }

        /// <summary>
        /// Requires the target set's directory to begin with TargetDirectory, otherwise the check
        /// in GetBackupSetName fails.
        /// </summary>
        public string TargetBackupSetName
        {
            get { return GetBackupSetName(TargetBackupSetTO); }
        }

        /// <summary>
        /// Returns the set's directory relative to TargetDirectory, after checking
        /// case-insensitively that the set's path starts with the target path.
        /// </summary>
        public string GetBackupSetName(BackupSetTO backupSet)
        {
            ArgumentChecker.CheckNotNull(backupSet, "backupSet");
            ArgumentChecker.CheckTrue(
                backupSet.TargetDirectory.StartsWith(TargetDirectory,
                    StringComparison.InvariantCultureIgnoreCase),
                string.Format(
                    "BackupSetTO is not part of the BackupTarget ({0} is not in {1})",
                    backupSet.TargetDirectory, TargetDirectory));

            return
                PathUtilities
                    .GetRelativePath(
                        TargetDirectory, backupSet.TargetDirectory);
        }

        /// <summary>
        /// Registered with an empty array as default, so the filter properties and loops work
        /// before any reload.
        /// </summary>
        public static readonly PropertyDefinition
            EXISTING_BACKUP_SETS_PROPERTY
                = PropertyDefinition
                    .Register<BackupSetTO[], BackupTargetTO>(
                    "ExistingBackupSets", new BackupSetTO[0]);

        [DataMember]
        public BackupSetTO[] ExistingBackupSets
        {
            get
            {
                return
                    GetPropertyValue<BackupSetTO[]>(
                        EXISTING_BACKUP_SETS_PROPERTY);
            }
            private set
            {
                SetPropertyValue(
                    EXISTING_BACKUP_SETS_PROPERTY,
                    value);
            }
        }

        /// <summary>
        /// Each read filters the stored array again and returns a new array.
        /// </summary>
        public BackupSetTO[] ExistingBackupSetsNotToDelete
        {
            get
            {
                return ExistingBackupSets
                    .Where(e => !e.IsMarkedForDeletion).ToArray();
            }
        }

        /// <summary>
        /// True when at least one set is not flagged IsUnavailable; false for an empty array.
        /// </summary>
        public bool HasNonCachedExistingBackupSets
        {
            get
            {
                return ExistingBackupSets
                    .Any(e => !e.IsUnavailable);
            }
        }

        public BackupSetTO[] MarkedBackupSets
        {
            get
            {
                return
                    ExistingBackupSets.Where(e => e.IsMarked)
                        .ToArray();
            }
        }

        public BackupSetTO[] MarkedBackupSetsForDeletion
        {
            get
            {
                return
                    ExistingBackupSets
                        .Where(e => e.IsMarkedForDeletion)
                        .ToArray();
            }
        }
    #endregion

    #region Methods

        /// <summary>
        /// Replaces ExistingBackupSets with a fresh scan. The callback sets compatibility on each
        /// set as it is found and then passes the set to the caller's action.
        /// </summary>
        public void ReloadExistingBackupSets(BackupDefinition.BackupMode backupMode,
            FileSystem fileSystem = null, bool readSummary = false,
            Action<BackupSetTO> foundBackupSetAction = null,
            bool allowParallel = true)
        {
            // A missing or whitespace directory gives an empty list without touching the file
            // system.
            if (string.IsNullOrWhiteSpace(TargetDirectory))
                ExistingBackupSets = new BackupSetTO[0];
            else
            {
                // Stays true until the first Move set has been handled, so only Move sets
                // delivered after it are flagged. Example in Hardlink mode, sets delivered as Move
                // A, Hardlink B, Move C: A remains compatible and C is flagged incompatible.
                var moveCompatible = true;

                var backupSets = BackupSetTO.FindAllBackupSets(
                    TargetDirectory, fileSystem, readSummary,
                    delegate(BackupSetTO e)
                    {
                        switch (backupMode)
                        {
                            case BackupDefinition.BackupMode.Hardlink:
                            case BackupDefinition.BackupMode.LinkScript:
                            case BackupDefinition.BackupMode.DataStore:
                                if ((e.BackupMode
                                     == BackupDefinition.BackupMode
                                         .Move)
                                    && !moveCompatible)
                                    e.IsCompatible = false;
                                break;
                            // In Mirror mode every set made in another mode is flagged
                            // incompatible; in Move mode no set is flagged.
                            case BackupDefinition.BackupMode.Mirror:
                                if (e.BackupMode
                                    != BackupDefinition.BackupMode
                                        .Mirror)
                                    e.IsCompatible = false;
                                break;
                        }

                        if (e.BackupMode
                            == BackupDefinition.BackupMode.Move)
                            moveCompatible = false;

                        // The caller's action runs after IsCompatible has been decided for that
                        // set.
                        if (foundBackupSetAction != null)
                            foundBackupSetAction(e);
                    }, allowParallel);

                ExistingBackupSets = backupSets;
            }
        }

        /// <summary>
        /// Chooses the next set to delete. The loop keeps three oldest candidates by BackupDate:
        /// among sets marked for deletion, among those that are also not IsMarked, and among
        /// unprotected sets not marked for deletion.
        /// </summary>
        public BackupSetTO GetOldestBackupSetToDelete(
            bool preferUnmarked, bool allowOther,
            System.Collections.Generic.ISet<BackupSetTO> exclude)
        {
            BackupSetTO oldestToDeleteBackupSet = null;
            BackupSetTO oldestToDeleteUnmarkedBackupSet = null;
            BackupSetTO oldestUnprotectedBackupSet = null;
            // Records whether IsMarked sets were met; it decides whether preferUnmarked may fall
            // back to a marked deletion candidate.
            var containsMarkedBackupSets = false;

            foreach (var backupSetTO in ExistingBackupSets)
            {
                // A null exclude set excludes nothing.
                if ((exclude != null)
                    && exclude.Contains(backupSetTO))
                    continue;

                // A positive CompareTo means the stored candidate is newer, so it is replaced; on
                // equal dates the first one seen is kept.
                if (backupSetTO.IsMarkedForDeletion)
                {
                    if (oldestToDeleteBackupSet == null)
                    {
                        containsMarkedBackupSets |= backupSetTO.IsMarked;
                        oldestToDeleteBackupSet = backupSetTO;
                    }
                    else if (oldestToDeleteBackupSet.BackupDate
                        .CompareTo(backupSetTO.BackupDate) > 0)
                    {
                        containsMarkedBackupSets |=
                            oldestToDeleteBackupSet.IsMarked;
                        oldestToDeleteBackupSet = backupSetTO;
                    }
                    else if (backupSetTO.IsMarked)
                        containsMarkedBackupSets = true;

                    if (!backupSetTO.IsMarked)
                    {
                        if (oldestToDeleteUnmarkedBackupSet == null)
                            oldestToDeleteUnmarkedBackupSet = backupSetTO;
                        else if (oldestToDeleteUnmarkedBackupSet.BackupDate
                            .CompareTo(backupSetTO.BackupDate) > 0)
                        {
                            oldestToDeleteUnmarkedBackupSet =
                                backupSetTO;
                        }
                    }
                }
                else
                {
                    if (backupSetTO.IsMarked)
                        containsMarkedBackupSets = true;
                    if (!backupSetTO.IsProtected)
                    {
                        if (oldestUnprotectedBackupSet == null)
                            oldestUnprotectedBackupSet = backupSetTO;
                        else if (oldestUnprotectedBackupSet.BackupDate
                            .CompareTo(backupSetTO.BackupDate) > 0)
                        {
                            oldestUnprotectedBackupSet = backupSetTO;
                        }
                    }
                }
            }

            // Example with preferUnmarked: if the marked X is older than the unmarked Y and both
            // are marked for deletion, Y is returned. If only X exists, X is returned only when
            // the flag above was raised. Without preferUnmarked, the oldest deletion candidate is
            // returned.
            var rv = preferUnmarked
                ? (oldestToDeleteUnmarkedBackupSet != null
                    ? oldestToDeleteUnmarkedBackupSet
                    : containsMarkedBackupSets
                        ? oldestToDeleteBackupSet
                        : null)
                : oldestToDeleteBackupSet;

            // With allowOther, and no deletion candidate chosen, the oldest unprotected set not
            // marked for deletion is returned instead; otherwise the result may be null.
            return allowOther && (rv == null)
                ? oldestUnprotectedBackupSet
                : rv;
        }

        /// <summary>
        /// The first set in array order whose backup has finished, or null if there is none.
        /// </summary>
        public BackupSetTO LastBackupSet
        {
            get
            {
                return
                    ExistingBackupSets.FirstOrDefault(
                        e => e.IsBackupFinished);
            }
        }

        /// <summary>
        /// The first set in array order whose backup is complete, or null if there is none.
        /// </summary>
        public BackupSetTO LastCompleteBackupSet
        {
            get
            {
                return
                    ExistingBackupSets.FirstOrDefault(
                        e => e.IsBackupComplete);
            }
        }

        /// <summary>
        /// Marks sets as used by rule, starting at index 0. Sets that are already marked are never
        /// unmarked here.
        /// </summary>
        public void MarkNewestBackupSetsAsUsed(int usedCount,
            BackupDefinition.BackupMode backupMode)
        {
            var backupSets = ExistingBackupSets;
            var markedCount = 0;

            switch (backupMode)
            {
                // Marks the first usedCount sets that are complete and compatible. Example:
                // usedCount 2 over [incomplete, complete, complete, complete] marks indexes 1 and
                // 2; a usedCount of 0 marks nothing.
                case BackupDefinition.BackupMode.Hardlink:
                case BackupDefinition.BackupMode.LinkScript:
                    for (var i = 0;
                        (i < backupSets.Length) && (markedCount < usedCount);
                        ++i)
                    {
                        if (backupSets[i].IsBackupComplete
                            && backupSets[i].IsCompatible)
                        {
                            ExistingBackupSets[i].Marked
                                =
                                MarkMode.MarkedByRule;
                            ++markedCount;
                        }
                    }

                    break;
                // In DataStore mode usedCount is ignored and every complete, compatible set is
                // marked.
                case BackupDefinition.BackupMode.DataStore:
                    for (var i = 0; i < backupSets.Length; ++i)
                    {
                        if (backupSets[i].IsBackupComplete
                            && backupSets[i].IsCompatible)
                        {
                            ExistingBackupSets[i].Marked
                                =
                                MarkMode.MarkedByRule;
                            ++markedCount;
                        }
                    }

                    break;
                // Marks every set from index 0 up to and including the first complete one, without
                // checking compatibility. Example: [incomplete, complete, complete] marks indexes
                // 0 and 1.
                case BackupDefinition.BackupMode.Move:
                case BackupDefinition.BackupMode.Mirror:
                    var completeMarked = 0;
                    for (var i = 0;
                        (i < backupSets.Length)
                        && (completeMarked < 1);
                        ++i)
                    {
                        ExistingBackupSets[i].Marked = MarkMode
                            .MarkedByRule;
                        ++markedCount;
                        if (backupSets[i].IsBackupComplete)
                            ++completeMarked;
                    }

                    break;
            }
        }

        /// <summary>
        /// Flags compatible sets whose status is Failed for deletion by rule. Incompatible sets are
        /// left alone, and in Mirror mode no set is flagged.
        /// </summary>
        public void MarkBrokenBackupSetsForDeletion(BackupDefinition.BackupMode backupMode)
        {
            var backupSets = ExistingBackupSets;
            for (var i = 0; i < backupSets.Length; ++i)
            {
                if (backupSets[i].IsCompatible)
                {
                    switch (backupSets[i].BackupStatus)
                    {
                        case BackupStatus.Failed:
                            if (backupMode != BackupDefinition.BackupMode
                                .Mirror)
                                ExistingBackupSets[i]
                                        .MarkedForDeletion =
                                    MarkMode.MarkedByRule;
                            break;
                    }
                }
            }
        }
    #endregion
    }
}
