/*
 * Adds the DataStore-mode runs to BackupRunTests and reuses its helpers Backup, Definition, Write,
 * In, Inode and Restore, along with the three source files its constructor writes. The first test
 * backs up twice, checks that the store under target/DataStore holds one file per distinct version
 * with the sets hard-linked to it, and then restores the second set. The second test runs the
 * store maintenance worker twice over a hardlink set, with Reset between the runs.
 */
using System.IO;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;
using GardeNo.HardlinkBackup.Engine.Workers.DS;
using GardeNo.HardlinkBackup.Engine.Workers.Full;
using GardeNo.Worker;
using Xunit;
using Store = GardeNo.HardlinkBackup.Engine.DS.DataStore;

namespace GardeNo.Tests.Engine
{
    /// <summary>DataStore-mode runs, with the helpers of the other backup runs.</summary>
    public partial class BackupRunTests
    {
        [Fact]
        public void DataStoreModeStoresEachVersionOnceLinksTheSetsToItAndRestoresThem()
        {
            Backup(Definition(BackupMode.DataStore), "one");
            Write("docs/a.txt", "alpha, changed");
            Write("docs/new.txt", "new");

            FullBackupWorker worker = Backup(Definition(BackupMode.DataStore), "two");

            // The store holds a folder per source file path and one file per version; b.txt did
            // not change, so it has one version, and both sets share its inode.
            string[] storedB = Directory.GetFiles(In("target/DataStore/Docs/sub/b.txt"));
            Assert.Single(storedB);
            Assert.Equal(Inode(storedB[0]), Inode("target/one/Docs/sub/b.txt"));
            Assert.Equal(Inode(storedB[0]), Inode("target/two/Docs/sub/b.txt"));
            // a.txt changed between the runs, so it has two stored versions, and the two sets link
            // to different ones.
            Assert.Equal(2, Directory.GetFiles(In("target/DataStore/Docs/a.txt")).Length);
            Assert.NotEqual(Inode("target/one/Docs/a.txt"), Inode("target/two/Docs/a.txt"));
            BackupSetTO two = BackupSetTO.Read(In("target/two"), true, FileSystem.Instance);
            // Set two copied the changed a.txt and the new new.txt, and linked the unchanged b.txt
            // and c.jpg: 2 and 2.
            Assert.Equal(2UL, two.BackupSummary.OperationStatistics.GetCopiedFileCount());
            Assert.Equal(2UL, two.BackupSummary.OperationStatistics.GetLinkedFileCount());
            Assert.Equal(0, worker.OverallBackupSummary.FatalErrorCount);

            // The restore goes to fresh folders, so the byte comparison below checks what came out
            // of the store, not the sources left in place.
            Restore("target/two", RestoreMode.DeletedFiles | RestoreMode.ChangedFiles | RestoreMode.UnchangedFiles, "restored/docs", "restored/photos");

            foreach (string name in new[] { "docs/a.txt", "docs/new.txt", "docs/sub/b.txt", "photos/c.jpg" })
                Assert.Equal(File.ReadAllBytes(In(name)), File.ReadAllBytes(In("restored/" + name)));
        }

        [Fact]
        public void TheStoreMaintenanceRunsAgainAfterLinkingAHardlinkSet()
        {
            // The default mode is Hardlink; the maintenance worker is then pointed at the target
            // folder's store with that one set as the existing sets.
            Backup(Definition(), "one");
            var maintenance = new DataStoreMaintainanceWorker(new Store(In("target"), FileSystem.Instance), FileSystem.Instance)
            {
                ExistingBackupSets = new IBackupSet[] { BackupSetTO.Read(In("target/one"), true, FileSystem.Instance) }
            };

            maintenance.Run(false);
            Assert.Equal(WorkerState.FinishedSuccessful, maintenance.WorkerState);
            // Reset returns the worker to a state in which Run can start again; the second run
            // must also finish successfully.
            maintenance.Reset();
            maintenance.Run(false);

            Assert.Equal(WorkerState.FinishedSuccessful, maintenance.WorkerState);
        }
    }
}
