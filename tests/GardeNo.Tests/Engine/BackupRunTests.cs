/*
 * Runs whole backups and restores on real folders under a unique temp root, with the three source
 * files the constructor writes. Definition builds a job of two sources, Docs and Photos, with a
 * single target folder. Backup turns that job into a run definition, names the new set and runs
 * FullBackupWorker, and Restore reads a written set back and runs FullRestoreWorker on it. Files
 * are compared by content, and hard links are detected by comparing inodes through Mono.Unix, so
 * those checks need a Unix file system. The DataStore tests share these helpers through the
 * partial class.
 */
using System;
using System.IO;
using System.Linq;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.HardlinkBackup.Engine.IO.Alpha;
using GardeNo.HardlinkBackup.Engine.Options;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;
using GardeNo.HardlinkBackup.Engine.Workers;
using GardeNo.HardlinkBackup.Engine.Workers.Backup;
using GardeNo.HardlinkBackup.Engine.Workers.Full;
using GardeNo.Utilities;
using Mono.Unix;
using Xunit;

namespace GardeNo.Tests.Engine
{
    /// <summary>
    /// Backup runs of Workers.Full.FullBackupWorker (and restores through FullRestoreWorker), created,
    /// configured and run as Service/Server/BackupSession and RestoreSession do, on folders in the temp
    /// directory. Each run names its new set through the naming rule "{name}".
    /// </summary>
    public partial class BackupRunTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each fact, so each test starts with fresh sources and an
        /// empty target, and Dispose removes them all.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "backuprun-" + Guid.NewGuid().ToString("N"));

        static BackupRunTests()
        {
            // The static constructor runs once, before the first instance, and installs the file
            // system access that FileSystem.Instance goes through in every worker here.
            FileSystem.InstallFileSystemAccess(AlphaFileSystemAccess.Factory);
        }

        public BackupRunTests()
        {
            // Two files under docs, one of them in a subfolder, and one under photos; the copy and
            // link counts in the tests are counted against these three.
            Write("docs/a.txt", "alpha");
            Write("docs/sub/b.txt", "beta");
            Write("photos/c.jpg", "gamma");
        }

        public void Dispose()
        {
            if (Directory.Exists(root))
                Directory.Delete(root, true);
        }

        private string In(string name) => Path.Combine(root, name);

        private void Write(string name, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(In(name)));
            File.WriteAllText(In(name), text);
        }

        /// <summary>
        /// Two paths with the same inode are hard links to one file; this is how the tests tell a
        /// linked file from a copied one.
        /// </summary>
        private long Inode(string name) => new UnixFileInfo(In(name)).Inode;

        /// <summary>
        /// Set folder names are sorted so the asserts do not depend on the order of the directory
        /// listing; with this ordering "three" comes before "two".
        /// </summary>
        private string[] Sets(string target) => Directory.GetDirectories(In(target)).Select(Path.GetFileName).OrderBy(e => e).ToArray();

        /// <summary>
        /// The docs and photos parameters let a test point a source at a missing folder or restore
        /// into other folders; the naming rule "{name}" makes each set's folder name equal the name
        /// given to Backup.
        /// </summary>
        private BackupDefinitionTO Definition(BackupMode mode = BackupMode.Hardlink, string docs = "docs", string photos = "photos")
        {
            var definition = new BackupDefinitionTO { BackupMode = mode };
            definition.TargetDirectories = new[] { In("target") };
            definition.SourceDirectories.Add(new SourceDirectoryTO(In(docs), "Docs"));
            definition.SourceDirectories.Add(new SourceDirectoryTO(In(photos), "Photos"));
            definition.BackupOptions.BackupSetNamingRule = "{name}";
            return definition;
        }

        private static FullBackupWorker Backup(BackupDefinitionTO definition, string setName)
        {
            var runDefinition = new BackupRunDefinitionTO(definition);
            // The name goes on the first target's set before Configure, and the naming rule turns
            // it into the folder name.
            runDefinition.BackupTargets[0].TargetBackupSetTO.BackupName = setName;
            var worker = new FullBackupWorker(FileSystem.Instance);
            worker.Configure(new ServiceLocator(), runDefinition, new BackupSettingsTO());
            // The tests read files and summaries right after this call, so the run is expected to
            // have finished when Run returns.
            worker.Run(false);
            return worker;
        }

        private FullRestoreWorker Restore(string set, RestoreMode mode, string docs = "docs", string photos = "photos")
        {
            // The restore definition is built from a Hardlink job with the given folders, which
            // receive the restored files, and from the set read together with its summary.
            var restoreDefinition = new BackupRestoreDefinitionTO(Definition(BackupMode.Hardlink, docs, photos), BackupSetTO.Read(In(set), true, FileSystem.Instance))
            {
                RestoreMode = mode
            };
            var worker = new FullRestoreWorker(FileSystem.Instance);
            worker.Configure(new ServiceLocator(), restoreDefinition, new BackupSettingsTO(), false);
            worker.Run(false);
            return worker;
        }

        [Fact]
        public void FirstHardlinkBackupCopiesEverySourceIntoANewSet()
        {
            FullBackupWorker worker = Backup(Definition(), "one");

            Assert.Equal("alpha", File.ReadAllText(In("target/one/Docs/a.txt")));
            Assert.Equal("beta", File.ReadAllText(In("target/one/Docs/sub/b.txt")));
            Assert.Equal("gamma", File.ReadAllText(In("target/one/Photos/c.jpg")));
            BackupSetTO written = BackupSetTO.Read(In("target/one"), true, FileSystem.Instance);
            Assert.True(written.IsBackupComplete);
            // Every one of the three source files is copied on the first run.
            Assert.Equal(3UL, written.BackupSummary.OperationStatistics.GetCopiedFileCount());
            Assert.Equal(In("target/one"), worker.LastBackupSetWritten.TargetDirectory);
        }

        [Fact]
        public void SecondRunLinksUnchangedFilesAndCopiesChangedAndNewOnes()
        {
            Backup(Definition(), "one");
            Write("docs/a.txt", "alpha, changed");
            Write("docs/new.txt", "new");
            File.Delete(In("photos/c.jpg"));

            Backup(Definition(), "two");

            // b.txt is unchanged and linked, so it has the same inode in both sets; a.txt changed
            // and was copied, so set one keeps the old text.
            Assert.Equal(Inode("target/one/Docs/sub/b.txt"), Inode("target/two/Docs/sub/b.txt"));
            Assert.NotEqual(Inode("target/one/Docs/a.txt"), Inode("target/two/Docs/a.txt"));
            Assert.Equal("alpha, changed", File.ReadAllText(In("target/two/Docs/a.txt")));
            Assert.Equal("alpha", File.ReadAllText(In("target/one/Docs/a.txt")));
            Assert.Equal("new", File.ReadAllText(In("target/two/Docs/new.txt")));
            // A file deleted from the source is missing from the new set but stays in the older
            // one.
            Assert.False(File.Exists(In("target/two/Photos/c.jpg")));
            Assert.True(File.Exists(In("target/one/Photos/c.jpg")));
            BackupSetTO two = BackupSetTO.Read(In("target/two"), true, FileSystem.Instance);
            // 2 copied (the changed a.txt and new.txt) and 1 linked (b.txt).
            Assert.Equal(2UL, two.BackupSummary.OperationStatistics.GetCopiedFileCount());
            Assert.Equal(1UL, two.BackupSummary.OperationStatistics.GetLinkedFileCount());
        }

        [Fact]
        public void AFileRewrittenWithTheSameSizeIsCopiedAgain()
        {
            Backup(Definition(), "one");
            Write("docs/a.txt", "ALPHA");
            // "alpha" and "ALPHA" are both 5 bytes long, so only the write time, moved a minute
            // ahead, shows the change; the file must be copied again and get a new inode.
            File.SetLastWriteTimeUtc(In("docs/a.txt"), DateTime.UtcNow.AddMinutes(1));

            Backup(Definition(), "two");

            Assert.Equal("ALPHA", File.ReadAllText(In("target/two/Docs/a.txt")));
            Assert.NotEqual(Inode("target/one/Docs/a.txt"), Inode("target/two/Docs/a.txt"));
        }

        [Fact]
        public void AnInnerCopyCountsTheKilobytesItCopiesAsWork()
        {
            // A 5000-byte file counts as 4 units of work: 5000 / 1024 = 4.88, and only whole
            // kilobytes are counted.
            var file = GardeNo.IO.FileInfo.FileInfoFactory.CreateFileInfo(GardeNo.IO.FileInfo.FileType.File, In("docs/a.txt"), DateTime.Now, 5000);
            var innerCopy = GardeNo.HardlinkBackup.Engine.Workers.Backup.BackupOperation.FileInnerCopy;

            Assert.Equal(4, innerCopy.GetTotalWork(file));
            // The work item's total for a variant holding that one file must agree with the
            // operation's own figure.
            Assert.Equal(4, GardeNo.HardlinkBackup.Engine.Workers.WorkItem.BackupWorkItem.CalculateTotalWork(innerCopy,
                new GardeNo.HardlinkBackup.Engine.FileVariant.FileVariant("a.txt", "Docs", new[] { file })));
        }

        [Fact]
        public void AnOuterDirectorySoftlinkCreatesATargetOnlyWithOuterLinks()
        {
            var outerSoftlink = GardeNo.HardlinkBackup.Engine.Workers.Backup.BackupOperation.DirectoryOuterSoftlink;

            // With the second flag clear no target file is created; setting it makes
            // TargetFileCreating return true.
            Assert.False(outerSoftlink.TargetFileCreating(true, false, false));
            Assert.True(outerSoftlink.TargetFileCreating(true, true, false));
        }

        [Fact]
        public void CleanUpRuleKeepingTheLastTwoSetsDeletesTheOldest()
        {
            BackupDefinitionTO definition = Definition();
            definition.CleanUpRules.LastBackupCount = 2;
            definition.CleanUpRules.RemoveOlderBackups = true;

            // Each of the first three runs keeps at most two existing sets plus the new one, so
            // none is deleted yet.
            foreach (string name in new[] { "k1", "k2", "k3" })
                Backup(definition, name);
            Assert.Equal(new[] { "k1", "k2", "k3" }, Sets("target"));

            // the last two existing sets are kept besides the new one
            Backup(definition, "k4");

            // The fourth run deletes k1 only, and k2's files, which are hard links shared with k1,
            // still read correctly.
            Assert.Equal(new[] { "k2", "k3", "k4" }, Sets("target"));
            Assert.Equal("alpha", File.ReadAllText(In("target/k2/Docs/a.txt")));
        }

        [Fact]
        public void ASetMarkedForDeletionIsDeletedAtTheNextRun()
        {
            Backup(Definition(), "one");
            Backup(Definition(), "two");
            BackupSetTO one = BackupSetTO.Read(In("target/one"), true, FileSystem.Instance);
            // Marking the set switches its managing mode to Delete, and Write stores that in the
            // set so the next run acts on it.
            one.MarkedForDeletion = MarkMode.Marked;
            Assert.Equal(BackupSetManagingMode.Delete, one.ManagingMode);
            one.Write(FileSystem.Instance, false);

            Backup(Definition(), "three");

            // The marked set "one" is gone, while the other sets and their linked files remain.
            Assert.Equal(new[] { "three", "two" }, Sets("target"));
            Assert.Equal("beta", File.ReadAllText(In("target/two/Docs/sub/b.txt")));
        }

        [Fact]
        public void MirrorModeKeepsOneCopyInTheTargetInStepWithTheSources()
        {
            // Mirror mode writes straight into target/Docs and target/Photos; there is no set
            // folder named "m".
            Backup(Definition(BackupMode.Mirror), "m");
            Write("docs/a.txt", "alpha, changed");
            Write("photos/e.jpg", "epsilon");
            File.Delete(In("docs/sub/b.txt"));

            Backup(Definition(BackupMode.Mirror), "m");

            Assert.Equal("alpha, changed", File.ReadAllText(In("target/Docs/a.txt")));
            Assert.Equal("epsilon", File.ReadAllText(In("target/Photos/e.jpg")));
            // The mirror follows deletions as well as changes and additions, while untouched files
            // stay.
            Assert.False(File.Exists(In("target/Docs/sub/b.txt")));
            Assert.Equal("gamma", File.ReadAllText(In("target/Photos/c.jpg")));
        }

        [Fact]
        public void MoveModeMovesUnchangedFilesIntoTheNewSet()
        {
            Backup(Definition(BackupMode.Move), "one");
            long unchanged = Inode("target/one/Docs/sub/b.txt");
            Write("docs/a.txt", "alpha, changed");

            Backup(Definition(BackupMode.Move), "two");

            // Move mode moves the unchanged b.txt into set two, keeping its inode and removing it
            // from set one; the changed a.txt stays in set one with its old text.
            Assert.Equal(unchanged, Inode("target/two/Docs/sub/b.txt"));
            Assert.False(File.Exists(In("target/one/Docs/sub/b.txt")));
            Assert.Equal("alpha", File.ReadAllText(In("target/one/Docs/a.txt")));
            Assert.Equal("alpha, changed", File.ReadAllText(In("target/two/Docs/a.txt")));
        }

        [Fact]
        public void RestoreOfASetBringsBackItsFilesIntoAFolder()
        {
            Backup(Definition(), "one");

            // The restore goes to folders under restored, so the sources are not overwritten.
            Restore("target/one", RestoreMode.DeletedFiles | RestoreMode.ChangedFiles | RestoreMode.UnchangedFiles, "restored/docs", "restored/photos");

            Assert.Equal("alpha", File.ReadAllText(In("restored/docs/a.txt")));
            Assert.Equal("beta", File.ReadAllText(In("restored/docs/sub/b.txt")));
            Assert.Equal("gamma", File.ReadAllText(In("restored/photos/c.jpg")));
        }

        [Fact]
        public void RestoreOfChangedFilesLeavesDeletedAndNewFilesAlone()
        {
            Backup(Definition(), "one");
            Write("docs/a.txt", "alpha, changed");
            Write("docs/new.txt", "new");
            File.Delete(In("photos/c.jpg"));

            // Restoring changed files only brings back the old a.txt, leaves the deleted c.jpg
            // missing and keeps new.txt, which the set never held.
            Restore("target/one", RestoreMode.ChangedFiles);

            Assert.Equal("alpha", File.ReadAllText(In("docs/a.txt")));
            Assert.False(File.Exists(In("photos/c.jpg")));
            Assert.True(File.Exists(In("docs/new.txt")));

            // A second restore with DeletedFiles only brings back c.jpg.
            Restore("target/one", RestoreMode.DeletedFiles);

            Assert.Equal("gamma", File.ReadAllText(In("photos/c.jpg")));
        }

        [Fact]
        public void MissingSourceFailsTheRunBeforeASetIsCreated()
        {
            // The photos source points at a folder that does not exist; the run stops before
            // creating the set folder and reports a BackupException located at that folder.
            FullBackupWorker worker = Backup(Definition(BackupMode.Hardlink, "docs", "missing"), "one");

            Assert.False(Directory.Exists(In("target/one")));
            var error = (BackupException)worker.OverallBackupSummary.BackupErrors.Select(e => e.Exception).Single(e => e is BackupException);
            Assert.Equal(In("missing"), error.Location);
        }

        [Fact]
        public void ATargetThatCannotBeCreatedFailsTheRun()
        {
            // A file named target blocks the target folder from being created, so the run ends
            // with a fatal error and leaves the file untouched.
            Write("target", "a file in the target's place");

            FullBackupWorker worker = Backup(Definition(), "one");

            Assert.True(worker.OverallBackupSummary.FatalErrorCount > 0);
            Assert.Equal("a file in the target's place", File.ReadAllText(In("target")));
        }
    }
}
