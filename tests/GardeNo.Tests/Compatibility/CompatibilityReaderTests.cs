/*
 * Checks that files written by versions 1 and 2 come back as the current transfer objects through
 * the ordinary Read methods, once the constructor has run Installer.InstallAll. Version 1
 * definitions and set folders are read straight from the samples beside this source file. Version
 * 2 sets are first copied into a temporary folder under the set info file name, with the sample's
 * placeholder namespace swapped for the reader's constant. Edited copies of the samples probe
 * version limits, element order and rejection of unknown input. The last test drives
 * CompatibilityDeserializer directly to check its fall-through from one reading method to the
 * next.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml;
using GardeNo.HardlinkBackup.Engine.Compatibility;
using GardeNo.HardlinkBackup.Engine.Compatibility.Version2.x;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;
using GardeNo.Transfer;
using GardeNo.Worker.Error;
using GardeNo.Worker.Statistics;
using Xunit;

namespace GardeNo.Tests.Compatibility
{
    /// <summary>Files of versions 1 and 2 read through the readers Installer.InstallAll registers (samples in Data/).</summary>
    public class CompatibilityReaderTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each fact, so every test gets its own folder; only some
        /// tests create it, hence the existence check in Dispose.
        /// </summary>
        private readonly string temp = Path.Combine(Path.GetTempPath(), "compat-" + Guid.NewGuid().ToString("N"));

        public CompatibilityReaderTests()
        {
            Installer.InstallAll();
        }

        public void Dispose()
        {
            if (Directory.Exists(temp))
                Directory.Delete(temp, true);
        }

        /// <summary>
        /// CallerFilePath is filled at compile time with this source file's path, so samples are
        /// found in the Data folder beside the test source, not in the build output;
        /// Data("V1/job.hbd") gives &lt;this file's folder&gt;/Data/V1/job.hbd.
        /// </summary>
        private static string Data(string path, [CallerFilePath] string source = null) =>
            Path.Combine(Path.GetDirectoryName(source), "Data", path);

        [Fact]
        public void Version1DefinitionMapsToTheNewFields()
        {
            // Each assert below pins one mapped field to the sample's content, so editing job.hbd
            // means editing these values too.
            BackupDefinitionTO definition = BackupDefinitionTO.Read(Data("V1/job.hbd"));

            Assert.Equal(@"D:\Backups", definition.TargetDirectory);
            Assert.Equal(BackupMode.Hardlink, definition.BackupMode);
            Assert.Equal(BackupFinishAction.Shutdown, definition.BackupOptions.FinishAction);
            SourceDirectoryTO data = definition.SourceDirectories[0];
            Assert.Equal(@"C:\Data", data.Path);
            Assert.Equal("Data", data.Name);
            Assert.Equal(new[] { "Projects" }, data.Filter.DirectoryIncludePatterns);
            Assert.Equal(new[] { "Temp" }, data.Filter.DirectoryExcludePatterns);
            Assert.Equal(new[] { "*.doc" }, data.Filter.FileIncludePatterns);
            Assert.Equal(new[] { "*.tmp" }, data.Filter.FileExcludePatterns);
            Assert.Equal(@"C:\Mail", definition.SourceDirectories[1].Path);
            Assert.Equal(3, definition.CleanUpRules.LastBackupCount);
            Assert.Equal(7, definition.CleanUpRules.DailyBackupCount);
            Assert.Equal(2, definition.CleanUpRules.DailyPerCount);
            Assert.Equal(6, definition.CleanUpRules.MonthlyBackupCount);
            Assert.True(definition.CleanUpRules.RemoveOlderBackups);
            Assert.Equal(NotificationCause.OnlyIfErrorsOccured, definition.Notifications.NotificationCause);
            Assert.Equal(new[] { "ann@example.org", "bob@example.org" }, definition.Notifications.NotificationEMailTo);
            Assert.Equal("Backup", definition.Notifications.NotificationEMailSubject);
        }

        [Fact]
        public void Version1SetIsReadFromItsDirectory()
        {
            // The folder name gives the date and the name "Weekly"; the time 15:09:26 is not in
            // the name, so it is read from elsewhere in the set.
            BackupSetTO set = BackupSetTO.Read(Data("V1/2009-03-14 Weekly"));
            Assert.Equal("Weekly", set.BackupName);
            Assert.Equal(new DateTime(2009, 3, 14, 15, 9, 26), set.BackupDate);
            Assert.Equal(BackupMode.LinkScript, set.BackupMode);
            Assert.Equal(BackupStatus.Completed, set.BackupStatus);
            // a leading "~" marks a broken set
            Assert.Equal(BackupStatus.Failed, BackupSetTO.Read(Data("V1/~2009-03-21 Weekly")).BackupStatus);
        }

        [Fact]
        public void Version2SetAndSummaryMapToTheNewFields()
        {
            Directory.CreateDirectory(temp);
            // The namespace is taken from the reader's constant rather than written into the
            // sample, so the test follows the reader if the constant changes.
            File.WriteAllText(Path.Combine(temp, BackupSetHbsTO.BACKUPSETINFO_FILENAME),
                File.ReadAllText(Data("V2/backupset.hbs")).Replace("urn:version2", BackupSetHbsTOCompatibilityReader.VERSION_2_NAMESPACE));

            BackupSetHbsTO set = BackupSetHbsTO.Read(temp);
            Assert.Equal("Daily", set.BackupName);
            // Comparing in UTC makes the assert independent of the machine's time zone.
            Assert.Equal(new DateTime(2012, 5, 6, 7, 8, 9, DateTimeKind.Utc), set.BackupDate.ToUniversalTime());
            Assert.Equal(BackupMode.Hardlink, set.BackupMode);
            Assert.Equal(BackupStatus.Completed, set.BackupStatus);
            Assert.Equal(BackupSetManagingMode.Auto, set.ManagingMode);
            Assert.Equal(TimeSpan.FromMinutes(30), set.BackupSummary.Duration);
            // The summary's operation statistics are keyed by operation name and measure; 42 is
            // the FileCopy count held in the sample.
            Assert.Equal(42UL, set.BackupSummary.OperationStatistics.Get("FileCopy", OperationStatisticsTO.OperationMeasure.Count));
            BackupErrorEntryTO warning = Assert.Single(set.BackupSummary.BackupErrors);
            Assert.Equal(ErrorSeverity.Warning, warning.Severity);
            Assert.Equal("file in use", warning.ExceptionSerialized);

            // without the summary the rest is read all the same
            Assert.Null(BackupSetHbsTO.Read(temp, false).BackupSummary);
            Assert.Equal("Daily", BackupSetTO.Read(temp).BackupName);
        }

        [Fact]
        public void Version1DefinitionBefore10WithZeroIntervalsIsRead()
        {
            Directory.CreateDirectory(temp);
            string definition = Path.Combine(temp, "old.hbd");
            // The sample is rewritten to version 0.9 with a daily count of 0, and the zero must
            // come through unchanged.
            File.WriteAllText(definition, File.ReadAllText(Data("V1/job.hbd")).Replace("version=\"1.2\"", "version=\"0.9\"").Replace("days=\"7\"", "days=\"0\""));
            Assert.Equal(0, BackupDefinitionTO.Read(definition).CleanUpRules.DailyBackupCount);
        }

        [Fact]
        public void Version2ElementAfterASummaryWithErrorsIsRead()
        {
            Directory.CreateDirectory(temp);
            // The name element is removed and reinserted after the summary, so the reader has to
            // carry on past a summary that holds an error entry.
            File.WriteAllText(Path.Combine(temp, BackupSetHbsTO.BACKUPSETINFO_FILENAME),
                File.ReadAllText(Data("V2/backupset.hbs")).Replace("urn:version2", BackupSetHbsTOCompatibilityReader.VERSION_2_NAMESPACE)
                    .Replace("<name>Daily</name>", "").Replace("</summary>", "</summary><name>Daily</name>"));
            BackupSetHbsTO set = BackupSetHbsTO.Read(temp);
            Assert.Single(set.BackupSummary.BackupErrors);
            Assert.Equal("Daily", set.BackupName);
        }

        [Fact]
        public void UnknownOrMalformedOldFilesAreNotRead()
        {
            Directory.CreateDirectory(temp);
            string definition = Path.Combine(temp, "old.hbd");
            // An unknown link mode makes the definition unreadable, and Read reports that with
            // null rather than an exception.
            File.WriteAllText(definition, File.ReadAllText(Data("V1/job.hbd")).Replace("linkmode=\"HardLink\"", "linkmode=\"Copy\""));
            Assert.Null(BackupDefinitionTO.Read(definition));

            // a backupset.hbs of another namespace is no version 2 set
            File.WriteAllText(Path.Combine(temp, BackupSetHbsTO.BACKUPSETINFO_FILENAME),
                File.ReadAllText(Data("V2/backupset.hbs")));
            // The sample keeps its placeholder namespace, so BackupSetHbsTO.Read fails with
            // "Invalid file format" in the inner exception, while BackupSetTO.Read on the same
            // folder returns null.
            Exception error = Assert.ThrowsAny<Exception>(() => BackupSetHbsTO.Read(temp));
            Assert.Contains("Invalid file format", error.InnerException.Message);
            Assert.Null(BackupSetTO.Read(temp));
        }

        [Fact]
        public void AnXmlMethodAfterOneThatThrowsIsTried()
        {
            // Methods are tried in the order they were added; the first throws XmlException and
            // the second returns true, so ReadXml returning true shows that a throwing method
            // hands on to the next.
            var deserializer = new CompatibilityDeserializer<BackupSummaryTO>();
            deserializer.AddXmlDeserializationMethod((reader, summary) => throw new XmlException("older format"));
            deserializer.AddXmlDeserializationMethod((reader, summary) => true);
            Assert.True(deserializer.ReadXml(XmlReader.Create(new StringReader("<summary/>")), new BackupSummaryTO()));
        }
    }
}
