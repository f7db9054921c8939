/*
 * BackupWorkItemContainer keeps one BackupWorkItem per file variant for a single backup target
 * index and stays in step with a FileVariantStore. It subscribes to the store's added and removed
 * events, and at construction it replays every variant already in the store through the same added
 * handler. Items come from an IBackupWorkItemCalculator and are stored in the variant's Tag slot
 * for this target index. BackupWorkItemEnumerator walks the store's cursor and, after each
 * variant's own item, yields the pushed-back items the container holds for that item's target
 * path.
 */
using System;
using System.Collections.Generic;
using GardeNo.HardlinkBackup.Engine.FileVariant;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.Utilities;
using GardeNo.Worker.WorkItem;
using GardeNo.Win32;

namespace GardeNo.HardlinkBackup.Engine.Workers.WorkItem
{
    public class BackupWorkItemContainer : AbstractWorkItemContainer<BackupWorkItem>
    {
        private string sourcePath;

        private readonly int backupTargetIndex;
        private readonly FileSystem fileSystem;
        private readonly FileVariantStore fileVariantStore;
        private readonly IBackupWorkItemCalculator backupWorkItemCalculator;
        private readonly IBackupTarget backupTarget;

        public BackupWorkItemContainer(IBackupTarget backupTarget, int backupTargetIndex, FileVariantStore fileVariantStore, IBackupWorkItemCalculator backupWorkItemCalculator, FileSystem fileSystem)
        {
            ArgumentChecker.CheckNotNull(backupTarget, "backupTarget");
            ArgumentChecker.CheckRange(backupTargetIndex, 0, 255, "backupTargetIndex");
            ArgumentChecker.CheckNotNull(fileVariantStore, "fileVariantStore");
            ArgumentChecker.CheckNotNull(fileSystem, "fileSystem");
            ArgumentChecker.CheckNotNull(backupWorkItemCalculator, "backupWorkItemCalculator");

            this.backupTarget = backupTarget;
            this.backupTargetIndex = backupTargetIndex;
            this.fileVariantStore = fileVariantStore;
            this.fileSystem = fileSystem;
            this.backupWorkItemCalculator = backupWorkItemCalculator;

            // The handlers are registered before the replay below, so variants added later are
            // handled the same way as existing ones.
            this.fileVariantStore.FileVariantAdded += new FileVariantStore.FileVariantEventMethod(fileVariantStore_FileVariantAdded);
            this.fileVariantStore.FileVariantRemoved += new FileVariantStore.FileVariantEventMethod(fileVariantStore_FileVariantRemoved);
            InstallBackupTaskCalculator();
        }

        /// <summary>
        /// A calculator derived from AbstractBackupWorkItemCalculator receives the store before any
        /// CreateBackupWorkItem call in the replay.
        /// </summary>
        public void InstallBackupTaskCalculator()
        {
            AbstractBackupWorkItemCalculator abstractBackupWorkItemCalculator = this.backupWorkItemCalculator as AbstractBackupWorkItemCalculator;
            if (abstractBackupWorkItemCalculator != null)
            {
                abstractBackupWorkItemCalculator.SetFileVariantStore(this.fileVariantStore);
            }

            IFileVariantCursor fileVariantCursor = this.FileVariantStore.CreateCursor();
            // The loop checks Valid after each MoveNext instead of using MoveNext's return value.
            fileVariantCursor.MoveNext();
            while (fileVariantCursor.Valid)
            {
                this.fileVariantStore_FileVariantAdded(fileVariantCursor.CurrentFileVariant, fileVariantCursor.CurrentIndexType, fileVariantCursor.CurrentIndex);
                fileVariantCursor.MoveNext();
            }
        }

        #region Properties
        public IBackupTarget BackupTarget
        {
            get { return backupTarget; }
        }

        public int BackupTargetIndex
        {
            get { return backupTargetIndex; }
        }

        public FileSystem FileSystem
        {
            get { return fileSystem; }
        }

        public FileVariantStore FileVariantStore
        {
            get { return fileVariantStore; }
        }

        public Impersonator Impersonator
        {
            get { return fileSystem.Impersonator; }
        }

        public IBackupWorkItemCalculator BackupWorkItemCalculator
        {
            get 
            {
                ArgumentChecker.CheckTrueState(backupWorkItemCalculator != null, "BackupTaskCalculator");
                return backupWorkItemCalculator; 
            }
        }
        #endregion

        private void fileVariantStore_FileVariantAdded(IFileVariant fileVariant, FileVariantStore.IndexType indexType, ulong index)
        {
            // Only FileIndex notifications or an index type of 0 create items; every other index
            // type is ignored.
            if (indexType == FileVariantStore.IndexType.FileIndex || indexType == 0)
            {
                BackupWorkItem backupTask = backupWorkItemCalculator.CreateBackupWorkItem(fileVariant);
                // The item is stored on the variant before it is added to the container, so
                // lookups through GetFromFileVariant already find it.
                backupTask.SetToFileVariant(this.BackupTargetIndex);

                this.AddWorkItem(backupTask);
            }
        }

        private void fileVariantStore_FileVariantRemoved(IFileVariant fileVariant, FileVariantStore.IndexType indexType, ulong index)
        {
            if (indexType == FileVariantStore.IndexType.FileIndex || indexType == 0)
            {
                // The lookup uses the same target-index slot that the added handler wrote.
                BackupWorkItem backupTask = BackupWorkItem.GetFromFileVariant(fileVariant, this.BackupTargetIndex);
                this.RemoveWorkItem(backupTask);
            }
        }

        public override IWorkItemEnumerator<BackupWorkItem> CreateEnumerator()
        {
            return new BackupWorkItemEnumerator(this);
        }
    }

    public class BackupWorkItemEnumerator : IWorkItemEnumerator<BackupWorkItem>
    {
        private readonly BackupWorkItemContainer container;
        private readonly IFileVariantCursor fileVariantCursor;

        /// <summary>
        /// A null array means nothing is pending. An index of -1 means Current is the cursor
        /// variant's own item; 0 or more points into the pushed-back array.
        /// </summary>
        private BackupWorkItem[] pushedBackItems;
        private int pushedBackIndex = -1;

        public BackupWorkItemEnumerator(BackupWorkItemContainer container)
        {
            ArgumentChecker.CheckNotNull(container, "container");

            this.container = container;
            this.fileVariantCursor = container.FileVariantStore.CreateCursor();
        }

        public bool IsEnteringDirectory
        {
            get { return fileVariantCursor.IsEnteringDirectory; }
        }

        #region IEnumerator<BackupTask> Member
        public void Dispose()
        {
            fileVariantCursor.Dispose();
        }

        /// <summary>
        /// For example, a variant A with two pushed-back items yields A's item, then pushed[0],
        /// then pushed[1], and then the next variant's item.
        /// </summary>
        public bool MoveNext()
        {
            if (pushedBackItems != null)
            {
                pushedBackIndex++;

                // Once the pushed-back items are used up, the state is cleared and control falls
                // through to advance the cursor.
                if (pushedBackIndex >= pushedBackItems.Length)
                {
                    pushedBackItems = null;
                    pushedBackIndex = -1;
                }
                else
                {
                    return true;
                }
            }

            if (fileVariantCursor.MoveNext())
            {
                BackupWorkItem backupTask = BackupWorkItem.GetFromFileVariant(fileVariantCursor.Current, container.BackupTargetIndex);
                // The pushed-back items are fetched right after the cursor moves, keyed by the new
                // item's target path. With the index at -1, the variant's own item comes first.
                pushedBackItems = container.GetPushBackWorkItemsFor(backupTask.TargetPath);
                pushedBackIndex = -1;
                
                return true;
            }

            return false;
        }

        public void Reset()
        {
            // Clears any pending pushed-back items along with resetting the cursor, so iteration
            // starts again at the first variant.
            pushedBackItems = null;
            pushedBackIndex = -1;

            fileVariantCursor.Reset();
        }

        public BackupWorkItem Current
        {
            get
            {
                if (pushedBackItems != null && pushedBackIndex >= 0)
                {
                    return pushedBackItems[pushedBackIndex];
                }

                BackupWorkItem backupTask = BackupWorkItem.GetFromFileVariant(fileVariantCursor.Current, container.BackupTargetIndex);
                // Every variant the cursor yields must carry an item in this container's target
                // slot, otherwise the check fails.
                ArgumentChecker.CheckTrueState(backupTask != null, "backupTask");
                
                return backupTask;
            }
        }

        object System.Collections.IEnumerator.Current // IEnumerator.Current
        {
            get { return this.Current; }
        }
        #endregion

        public ulong CurrentIndex
        {
            get
            {
                // The cursor's UInt64.MaxValue is reported as 0.
                if (fileVariantCursor.CurrentIndex != UInt64.MaxValue)
                {
                    return fileVariantCursor.CurrentIndex;
                }

                return 0;
            }
        }

        public bool CurrentIsPushedBack
        {
            get { return (pushedBackItems != null && pushedBackIndex >= 0); }
        }

        public int PushedBackIndex
        {
            // Returns -1 whenever the current item is the variant's own item rather than a
            // pushed-back one.
            get
            {
                if (pushedBackItems == null || pushedBackIndex < 0)
                {
                    return -1;
                }
                return pushedBackIndex;
            }
        }
    }
}
