/*
 * Builds the Run entry text the way the backup worker does, using the engine's own resource
 * strings and two set folders. It then feeds the part after the quoted program path to the command
 * line parser, and expects summary mode with the same folders as start-up files.
 */
using System;
using System.IO;
using GardeNo.HardlinkBackup.Engine.Workers.Full;
using GardeNo.Utilities.Extensions;
using Xunit;

namespace GardeNo.Tests.UI006
{
    /// <summary>The Windows Run entry that starts the main program's summary after a backup (007 FullBackupWorker, ShowSummary).</summary>
    public class SummaryRunEntryTests : IDisposable
    {
        /// <summary>
        /// A new folder name per test instance. Dispose removes it with everything below it.
        /// </summary>
        private readonly string temp = Path.Combine(Path.GetTempPath(), "summary-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            Directory.Delete(temp, true);
        }

        [Fact]
        public void RunEntryParsesBackIntoTheSummaryDirectories()
        {
            string[] sets = { Path.Combine(temp, "target", "2026-12-18 15-00"), Path.Combine(temp, "target2", "set") };
            // The set folders must exist, because summary mode rejects folders it cannot find.
            foreach (string set in sets)
                Directory.CreateDirectory(set);
            // Reads the engine's internal resource class through reflection; passing true makes a
            // missing type throw instead of returning null.
            var resources = typeof(FullBackupWorker).Assembly.GetType("GardeNo.HardlinkBackup.Engine.Properties.Resources", true);
            Func<string, string> text = name => (string)resources.GetProperty(name).GetValue(null);
            string exe = "/opt/Hardlink Backup/HardlinkBackup.UI.exe";

            // as FullBackupWorker writes the value
            string entry = string.Format(text("BackupJob_Info_Registry_Start"), exe, sets.ToString(text("BackupJob_Info_BackupTargetsList_Item_Separator"), "\"{0}\"", null));

            // Windows hands the program its own path first; the arguments follow it
            Assert.StartsWith("\"" + exe + "\" ", entry);
            // Skips the program path, its two quotes and the space after it: the length of the
            // path plus three characters.
            var arguments = new HardlinkBackupCmdLineArguments(entry.Substring(exe.Length + 3));
            Assert.True(arguments.Valid, string.Join(", ", arguments.ValidationMessageIds));
            Assert.True(arguments.SummaryMode);
            Assert.Equal(sets, arguments.StartUpFiles);
        }
    }
}
