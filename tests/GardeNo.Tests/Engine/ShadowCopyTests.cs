/*
 * Builds a one-source backup definition under the fixture's root and starts it through
 * BackupSessionClient. A ManualResetEventSlim blocks the test until the session reports
 * Terminated, for at most a minute. Only then are the copied file and the summary's errors
 * inspected, because both are produced while the session runs.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Alphaleonis.Win32.Vss;
using GardeNo.HardlinkBackup.Engine.Options;
using GardeNo.HardlinkBackup.Engine.Service;
using GardeNo.HardlinkBackup.Engine.Service.Client;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;
using GardeNo.HardlinkBackup.Engine.Workers;
using GardeNo.Tests.Service;
using Xunit;

namespace GardeNo.Tests.Engine
{
    /// <summary>
    /// A backup with shadow copies on, run in a service session as the main program runs it: VssBackup finds no
    /// shadow copy service here, so the run reads the live files and the summary the client gets carries the warning.
    /// </summary>
    [Collection("service")]
    public class ShadowCopyTests
    {
        /// <summary>
        /// Shared fixture of the "service" collection; xUnit runs tests in one collection one after
        /// another, and this test works under its Root folder.
        /// </summary>
        private readonly ServiceFixture service;

        public ShadowCopyTests(ServiceFixture service) { this.service = service; }

        [Fact]
        public void BackupWithoutShadowCopyServiceRunsAndItsSummaryCarriesTheWarning()
        {
            string source = Path.Combine(service.Root, "vss-src"), target = Path.Combine(service.Root, "vss-target");
            Directory.CreateDirectory(source);
            File.WriteAllText(Path.Combine(source, "a.txt"), "alpha");
            var definition = new BackupDefinitionTO { BackupMode = BackupMode.Hardlink, FileName = Path.Combine(service.Root, "vss.hbd"), TargetDirectories = new[] { target } };
            definition.SourceDirectories.Add(new SourceDirectoryTO(source, "Docs"));
            // With the rule "{name}" the set folder is named after the backup, which is why the
            // copy is looked up under "one".
            definition.BackupOptions.BackupSetNamingRule = "{name}";
            definition.BackupOptions.UseVolumneShadowCopies = true;
            var run = new BackupRunDefinitionTO(definition);
            run.BackupTargets[0].TargetBackupSetTO.BackupName = "one";

            using var backup = new BackupSessionClient(ClientServiceAccessor.CreateSessionService) { DispatchAction = null };
            var ended = new ManualResetEventSlim();
            // Subscribed before ExecuteBackup, so a Terminated state reached quickly cannot be
            // missed.
            backup.SessionStateChanged += (s, state) => { if (state == SessionState.Terminated) ended.Set(); };
            backup.ExecuteBackup(run, new BackupSettingsTO());
            Assert.True(ended.Wait(60000));

            Assert.Equal("alpha", File.ReadAllText(Path.Combine(target, "one", "Docs", "a.txt")));
            // Single fails if the shadow copy warning is missing or appears more than once.
            var warning = backup.OverallBackupSummary.BackupErrors.Select(e => e.Exception).OfType<BackupException>().Single(e => e.Location == "Vss-Backup not supported");
            Assert.IsType<UnsupportedOperatingSystemException>(warning.InnerException);
        }
    }
}
