/*
 * Runs real backups through the shared service fixture and flips the delete and protect flags of
 * the resulting sets. Each changed set is written back through the service. A last run then does
 * the clean-up, and the test checks which set folders are left and what managing mode each has.
 */
using System.IO;
using System.Linq;
using System.Threading;
using GardeNo.HardlinkBackup.Engine.Options;
using GardeNo.HardlinkBackup.Engine.Service;
using GardeNo.HardlinkBackup.Engine.Service.Client;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;
using GardeNo.Tests.Service;
using Xunit;

namespace GardeNo.Tests.UI006
{
    /// <summary>What BackupSetControl's delete and protect toggles do to a set, written through the service and met by the next run's clean-up.</summary>
    [Collection("service")]
    public class BackupSetToggleTests
    {
        /// <summary>
        /// The source folder holds one file. Each run writes one backup set folder into target.
        /// </summary>
        private readonly string source, target;

        public BackupSetToggleTests(ServiceFixture service)
        {
            source = Path.Combine(service.Root, "toggles", "src");
            target = Path.Combine(service.Root, "toggles", "target");
            Directory.CreateDirectory(source);
            File.WriteAllText(Path.Combine(source, "a.txt"), "alpha");
        }

        /// <summary>
        /// Backs up source into a set folder named by BackupName, because the naming rule is
        /// "{name}". It then blocks until the session reports Terminated, and fails after 60
        /// seconds.
        /// </summary>
        private void Run(string name)
        {
            var definition = new BackupDefinitionTO { BackupMode = BackupMode.Hardlink, TargetDirectories = new[] { target } };
            definition.SourceDirectories.Add(new SourceDirectoryTO(source, "Docs"));
            definition.BackupOptions.BackupSetNamingRule = "{name}";
            // The clean-up rules keep one last backup and remove older ones, so the final run
            // applies the clean-up to the sets made earlier.
            definition.CleanUpRules.LastBackupCount = 1;
            definition.CleanUpRules.RemoveOlderBackups = true;
            var run = new BackupRunDefinitionTO(definition);
            run.BackupTargets[0].TargetBackupSetTO.BackupName = name;
            using var session = new BackupSessionClient(ClientServiceAccessor.CreateSessionService) { DispatchAction = null };
            var ended = new ManualResetEventSlim();
            session.SessionStateChanged += (s, state) => { if (state == SessionState.Terminated) ended.Set(); };
            session.ExecuteBackup(run, new BackupSettingsTO());
            Assert.True(ended.Wait(60000));
        }

        /// <summary>Clicks a toggle as the tile does: the flag sets the managing mode, a changed mode is written.</summary>
        private void Toggle(string name, bool delete, bool isChecked)
        {
            BackupSetTO set = BackupSetTO.Read(Path.Combine(target, name));
            BackupSetManagingMode before = set.ManagingMode;
            if (delete) set.IsMarkedForDeletion = isChecked; else set.IsProtected = isChecked;
            // Changing either flag must change the managing mode; otherwise WriteBackupSet would
            // be writing an unchanged set.
            Assert.NotEqual(before, set.ManagingMode);
            Assert.True(ClientServiceAccessor.HardlinkBackupService.WriteBackupSet(set));
        }

        [Fact]
        public void ProtectedSetOutlivesTheCleanUpAndDeletedSetGoes()
        {
            // p is protected; d is marked for deletion; k is marked and then unmarked again.
            Run("p");
            Toggle("p", false, true);
            Run("d");
            Run("k");
            Toggle("d", true, true);
            Toggle("k", true, true);
            Toggle("k", true, false);

            Run("n");

            // After run n, d is gone while k, n and p remain.
            Assert.Equal(new[] { "k", "n", "p" }, Directory.GetDirectories(target).Select(Path.GetFileName).OrderBy(e => e).ToArray());
            // Protecting a set leaves it in Manual mode, and unmarking k has returned it to Auto.
            Assert.Equal(BackupSetManagingMode.Manual, BackupSetTO.Read(Path.Combine(target, "p")).ManagingMode);
            Assert.Equal(BackupSetManagingMode.Auto, BackupSetTO.Read(Path.Combine(target, "k")).ManagingMode);
        }
    }
}
