/*
 * Writes a backup-set file with BackupSetHbsTO.Write, reads it back with BackupSetHbsTO.Read, and
 * also reads the same directory through BackupSetTO. Each test builds one set with CreateSet under
 * its own temp folder and writes it. Some tests then edit the XML text on disk before reading it
 * back. The checks cover the summary's times, statistics and error list, the definition stored
 * after the summary, a culture whose time separator is a dot, unknown or empty error elements, and
 * a missing or malformed file. Dispose removes the folder, and xUnit makes a new instance for
 * every test, so no two tests share files.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Xml;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;
using GardeNo.Worker.Error;
using GardeNo.Worker.Statistics;
using Xunit;

namespace GardeNo.Tests.TO
{
    /// <summary>backupset.hbs written and read through BackupSetHbsTO, BackupSetTO and BackupSummaryTO.</summary>
    public class BackupSetHbsTOTests : IDisposable
    {
        /// <summary>
        /// A new GUID for each instance gives each test its own folder. Nothing creates this folder
        /// here, so the tests rely on Write creating the missing directories.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "hbs-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // The folder may be absent if a test failed before anything was written.
            if (Directory.Exists(root))
                Directory.Delete(root, true);
        }

        /// <summary>
        /// The summary gets one FileCopy count of 12 and two errors, a warning and then an error,
        /// so the readers can check counts per severity and the order of entries. The summary times
        /// are local, while BackupDate is UTC.
        /// </summary>
        private static BackupSetHbsTO CreateSet(string directory)
        {
            var summary = new BackupSummaryTO
            {
                StartTime = new DateTime(2024, 3, 1, 20, 0, 0, DateTimeKind.Local),
                EndTime = new DateTime(2024, 3, 1, 20, 45, 30, DateTimeKind.Local)
            };
            summary.OperationStatistics.Add("FileCopy", OperationStatisticsTO.OperationMeasure.Count, 12);
            // Entry times are stored in UTC. The two message texts differ so that the second one
            // can be picked out after reading.
            summary.BackupErrors.Add(new BackupErrorEntryTO { Severity = ErrorSeverity.Warning, TimeOccurred = summary.StartTime.ToUniversalTime(), ExceptionSerialized = "locked file" });
            summary.BackupErrors.Add(new BackupErrorEntryTO { Severity = ErrorSeverity.Error, TimeOccurred = summary.EndTime.ToUniversalTime(), ExceptionSerialized = "access denied" });
            // The definition comes from the definition tests' helper.
            // AnEmptyErrorsElementIsPassedOver relies on its description.
            return new BackupSetHbsTO
            {
                Id = Guid.NewGuid(),
                BackupName = "Weekly",
                BackupDate = new DateTime(2024, 3, 1, 19, 0, 0, DateTimeKind.Utc),
                BackupMode = BackupMode.Hardlink,
                BackupStatus = BackupStatus.Completed,
                ManagingMode = BackupSetManagingMode.Manual,
                BackupSetDirectory = directory,
                LogFile = "backup.log",
                BackupSummary = summary,
                BackupDefinition = BackupDefinitionTOTests.CreateDefinition()
            };
        }

        [Fact]
        public void WrittenSetIsReadBackWithSummaryAndDefinition()
        {
            string directory = Path.Combine(root, "2024-03-01 Weekly");
            BackupSetHbsTO written = CreateSet(directory);
            // With no directory or file yet, Write must report creation by returning true.
            Assert.True(written.Write(directory));
            Assert.False(written.Write(directory)); // overwritten, not created

            BackupSetHbsTO read = BackupSetHbsTO.Read(directory);
            Assert.Equal(written.Id, read.Id);
            Assert.Equal(written.BackupName, read.BackupName);
            // The written date is UTC, and the read value goes through ToUniversalTime, so the
            // check holds whichever kind Read returns.
            Assert.Equal(written.BackupDate, read.BackupDate.ToUniversalTime());
            Assert.Equal(written.BackupMode, read.BackupMode);
            Assert.Equal(written.BackupStatus, read.BackupStatus);
            Assert.Equal(written.ManagingMode, read.ManagingMode);
            Assert.Equal(directory, read.BackupSetDirectory);
            Assert.Equal("backup.log", read.LogFile);
            Assert.Equal(written.BackupSummary.StartTime, read.BackupSummary.StartTime);
            Assert.Equal(written.BackupSummary.EndTime, read.BackupSummary.EndTime);
            // The count comes back as an unsigned long, hence 12UL.
            Assert.Equal(12UL, read.BackupSummary.OperationStatistics.Get("FileCopy", OperationStatisticsTO.OperationMeasure.Count));
            // Each severity appears once, from the two entries CreateSet adds.
            Assert.Equal(1, read.BackupSummary.WarningCount);
            Assert.Equal(1, read.BackupSummary.ErrorCount);
            // Index 1 shows the entries keep their written order, with the error after the
            // warning.
            Assert.Equal("access denied", read.BackupSummary.BackupErrorsAsArray[1].ExceptionSerialized);
            // the definition follows the summary in the file
            Assert.Equal(written.BackupDefinition.ToString(), read.BackupDefinition.ToString());

            // BackupSetTO reads the same file. Its LogFile comes back joined to the set directory
            // rather than as the bare name.
            BackupSetTO set = BackupSetTO.Read(directory);
            Assert.Equal("Weekly", set.BackupName);
            Assert.Equal(Path.Combine(directory, "backup.log"), set.LogFile);
            Assert.True(set.IsProtected); // managing mode Manual
            Assert.False(set.IsUnavailable);
            // The search under root finds exactly the one set folder written here.
            Assert.Single(BackupSetTO.FindAllBackupSets(root, null, false, null, false));
        }

        [Fact]
        public void ErrorsAddedAfterTheArrayWasReadAreWritten()
        {
            string directory = Path.Combine(root, "set");
            BackupSetHbsTO written = CreateSet(directory);
            // The array view is taken before the later error is merged, so the test shows that
            // Write uses the current list and not that earlier array.
            Assert.Equal(2, written.BackupSummary.BackupErrorsAsArray.Length);
            var later = new BackupSummaryTO();
            later.BackupErrors.Add(new BackupErrorEntryTO { Severity = ErrorSeverity.Fatal, TimeOccurred = DateTime.UtcNow, ExceptionSerialized = "disk full" });
            // This merges the later summary's errors into the set's summary. Its one Fatal entry
            // is what the read must find.
            written.BackupSummary.Add(later);
            written.Write(directory);

            Assert.Equal(1, BackupSetHbsTO.Read(directory).BackupSummary.FatalErrorCount);
        }

        [Fact]
        public void SetWrittenUnderADotTimeSeparatorKeepsItsDates()
        {
            // regional settings with "." between hours, minutes and seconds (as in Finnish)
            CultureInfo saved = Thread.CurrentThread.CurrentCulture;
            // The invariant culture is read-only, so it is cloned before only its time separator
            // is changed.
            CultureInfo culture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            culture.DateTimeFormat.TimeSeparator = ".";
            string directory = Path.Combine(root, "set");
            BackupSetHbsTO written = CreateSet(directory);
            // The culture is switched only around Write, so Read runs under the saved culture.
            // Times written with dots would then be misread or rejected.
            Thread.CurrentThread.CurrentCulture = culture;
            try
            {
                written.Write(directory);
            }
            finally
            {
                // Restored in finally so that other tests running on this thread keep their
                // culture, even if Write throws.
                Thread.CurrentThread.CurrentCulture = saved;
            }

            BackupSetHbsTO read = BackupSetHbsTO.Read(directory);
            Assert.Equal(written.BackupDate, read.BackupDate.ToUniversalTime());
            Assert.Equal(written.BackupSummary.StartTime, read.BackupSummary.StartTime);
            Assert.Equal(written.BackupSummary.EndTime, read.BackupSummary.EndTime);
        }

        [Fact]
        public void AnErrorEntryOfAnUnknownNameIsPassedOver()
        {
            string directory = Path.Combine(root, "set");
            CreateSet(directory).Write(directory);
            string file = Path.Combine(directory, BackupSetHbsTO.BACKUPSETINFO_FILENAME);
            // Puts an element the reader does not know inside the error list, just before the
            // warning entry.
            File.WriteAllText(file, File.ReadAllText(file).Replace("<warning ", "<note>x</note><warning "));

            BackupSetHbsTO read = null;
            // Read runs on a background thread with a ten-second Join, so a reader stuck on the
            // unknown element fails the test instead of hanging the run.
            var reading = new Thread(() => read = BackupSetHbsTO.Read(directory)) { IsBackground = true };
            reading.Start();
            Assert.True(reading.Join(10000));
            // Both known entries are still counted once each.
            Assert.Equal(1, read.BackupSummary.WarningCount);
            Assert.Equal(1, read.BackupSummary.ErrorCount);
        }

        [Fact]
        public void AnEmptyErrorsElementIsPassedOver()
        {
            string directory = Path.Combine(root, "set");
            CreateSet(directory).Write(directory);
            string file = Path.Combine(directory, BackupSetHbsTO.BACKUPSETINFO_FILENAME);
            string text = File.ReadAllText(file);
            // Cuts from the start of the opening errors tag to the end of the closing one and puts
            // a self-closing element in its place, keeping everything before and after.
            int end = text.IndexOf("</errors>") + "</errors>".Length;
            File.WriteAllText(file, text.Substring(0, text.IndexOf("<errors>")) + "<errors />" + text.Substring(end));

            BackupSetHbsTO read = BackupSetHbsTO.Read(directory);
            Assert.Empty(read.BackupSummary.BackupErrors);
            // The definition, which follows the summary, must still be read after the empty
            // element.
            Assert.Equal("Documents and photos", read.BackupDefinition.Description);
        }

        [Fact]
        public void MissingOrMalformedSetFile()
        {
            string directory = Path.Combine(root, "set");
            Directory.CreateDirectory(directory);
            // A folder without the file gives null from both readers rather than an exception.
            Assert.Null(BackupSetHbsTO.Read(directory));
            Assert.Null(BackupSetTO.Read(directory));

            File.WriteAllText(Path.Combine(directory, BackupSetHbsTO.BACKUPSETINFO_FILENAME),
                "<backupset xmlns=\"" + BackupSetHbsTO.DefaultNamespace + "\"><name>x</backupset>");
            // ThrowsAny also accepts subclasses of XmlException.
            Assert.ThrowsAny<XmlException>(() => BackupSetHbsTO.Read(directory));
            // BackupSetTO falls back to the older readers, which find nothing either
            Assert.Null(BackupSetTO.Read(directory));
        }
    }
}
