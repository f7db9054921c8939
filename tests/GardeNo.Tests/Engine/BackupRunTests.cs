using System;
using System.IO;
using System.Linq;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.HardlinkBackup.Engine.Options;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;
using GardeNo.HardlinkBackup.Engine.Workers;
using GardeNo.HardlinkBackup.Engine.Workers.Full;
using GardeNo.Utilities;
using Mono.Unix;
using Xunit;

namespace GardeNo.Tests.Engine
{
    /// <summary>
    /// Backup runs of Workers.Full.FullBackupWorker (and a restore through FullRestoreWorker), created,
    /// configured and run as Service/Server/BackupSession and RestoreSession do, on folders in the temp
    /// directory. Each run names its new set through the naming rule "{name}".
    /// </summary>
    public class BackupRunTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "backuprun-" + Guid.NewGuid().ToString("N"));

        public BackupRunTests()
        {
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

        private static ulong Inode(string path) => (ulong)new UnixFileInfo(path).Inode;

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
            runDefinition.BackupTargets[0].TargetBackupSetTO.BackupName = setName;
            var worker = new FullBackupWorker(FileSystem.Instance);
            worker.Configure(new ServiceLocator(), runDefinition, new BackupSettingsTO());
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
            Assert.Equal(BackupStatus.Completed, written.BackupStatus);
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

            Assert.Equal(Inode(In("target/one/Docs/sub/b.txt")), Inode(In("target/two/Docs/sub/b.txt")));
            Assert.NotEqual(Inode(In("target/one/Docs/a.txt")), Inode(In("target/two/Docs/a.txt")));
            Assert.Equal("alpha, changed", File.ReadAllText(In("target/two/Docs/a.txt")));
            Assert.Equal("alpha", File.ReadAllText(In("target/one/Docs/a.txt")));
            Assert.Equal("new", File.ReadAllText(In("target/two/Docs/new.txt")));
            Assert.False(File.Exists(In("target/two/Photos/c.jpg")));
            Assert.True(File.Exists(In("target/one/Photos/c.jpg")));
            BackupSetTO two = BackupSetTO.Read(In("target/two"), true, FileSystem.Instance);
            Assert.Equal(2UL, two.BackupSummary.OperationStatistics.GetCopiedFileCount());
            Assert.Equal(1UL, two.BackupSummary.OperationStatistics.GetLinkedFileCount());
        }

        [Fact]
        public void CleanUpRuleKeepingTheLastTwoSetsDeletesTheOldest()
        {
            BackupDefinitionTO definition = Definition();
            definition.CleanUpRules.LastBackupCount = 2;
            definition.CleanUpRules.RemoveOlderBackups = true;

            Backup(definition, "one");
            Backup(definition, "two");
            Backup(definition, "three");

            Assert.False(Directory.Exists(In("target/one")));
            Assert.True(Directory.Exists(In("target/two")));
            Assert.True(File.Exists(In("target/three/Docs/a.txt")));
        }

        [Fact]
        public void RestoreOfASetBringsBackItsFiles()
        {
            Backup(Definition(), "one");
            BackupDefinitionTO restoreInto = Definition(BackupMode.Hardlink, "restored/docs", "restored/photos");
            var restoreDefinition = new BackupRestoreDefinitionTO(restoreInto, BackupSetTO.Read(In("target/one"), true, FileSystem.Instance))
            {
                RestoreMode = RestoreMode.DeletedFiles | RestoreMode.ChangedFiles | RestoreMode.UnchangedFiles
            };
            var worker = new FullRestoreWorker(FileSystem.Instance);
            worker.Configure(new ServiceLocator(), restoreDefinition, new BackupSettingsTO(), false);
            worker.Run(false);

            Assert.Equal("alpha", File.ReadAllText(In("restored/docs/a.txt")));
            Assert.Equal("beta", File.ReadAllText(In("restored/docs/sub/b.txt")));
            Assert.Equal("gamma", File.ReadAllText(In("restored/photos/c.jpg")));
        }

        [Fact]
        public void MissingSourceFailsTheRunBeforeASetIsCreated()
        {
            FullBackupWorker worker = Backup(Definition(BackupMode.Hardlink, "docs", "missing"), "one");

            Assert.False(Directory.Exists(In("target/one")));
            var error = (BackupException)worker.OverallBackupSummary.BackupErrors.Select(e => e.Exception).Single(e => e is BackupException);
            Assert.Equal(In("missing"), error.Location);
        }
    }
}
