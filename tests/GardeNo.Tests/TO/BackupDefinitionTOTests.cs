/*
 * Writes backup definition files (.hbd), reads them back and finds them in a folder tree. It also
 * parses the text ToString produces and checks that a missing or malformed file reads as null.
 * CreateDefinition builds one definition with two sources, filters and clean-up rules, which all
 * the round trips use. Content is compared through ToString, and each test works in its own
 * temporary root.
 */
using System;
using System.IO;
using System.Linq;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;
using Xunit;

namespace GardeNo.Tests.TO
{
    /// <summary>Backup definitions (.hbd) written and read through the engine's transfer objects.</summary>
    public class BackupDefinitionTOTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for every test, so each test gets its own root.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "hbd-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Some tests never create the root, so it is deleted only when it exists.
            if (Directory.Exists(root))
                Directory.Delete(root, true);
        }

        internal static BackupDefinitionTO CreateDefinition()
        {
            var definition = new BackupDefinitionTO { Description = "Documents and photos", BackupMode = BackupMode.Mirror };
            definition.TargetDirectories = new[] { @"D:\Backups", @"E:\Backups" };
            var documents = new SourceDirectoryTO(@"C:\Users\Ann\Documents", "Documents");
            // The exclude patterns are given out of alphabetical order. The read-back check
            // expects "Cache*" before "Temp".
            documents.Filter.DirectoryExcludePatterns = new[] { "Temp", "Cache*" };
            documents.Filter.FileExcludePatterns = new[] { "*.tmp" };
            var photos = new SourceDirectoryTO(@"C:\Photos", "Photos");
            photos.Filter.DirectoryIncludePatterns = new[] { "20*" };
            photos.Filter.FileIncludePatterns = new[] { "*.jpg", "*.raw" };
            definition.SourceDirectories.Add(documents);
            definition.SourceDirectories.Add(photos);
            definition.CleanUpRules.LastBackupCount = 5;
            definition.CleanUpRules.DailyBackupCount = 7;
            definition.CleanUpRules.DailyPerCount = 2;
            definition.CleanUpRules.MonthlyBackupCount = 12;
            definition.CleanUpRules.RemoveOlderBackups = true;
            return definition;
        }

        [Fact]
        public void WrittenDefinitionIsReadBackAndFound()
        {
            // Neither jobs nor daily exists yet, so Write must create the folders for the file.
            string file = Path.Combine(root, "jobs", "daily", "daily.hbd");
            BackupDefinitionTO written = CreateDefinition();
            written.Write(file);

            BackupDefinitionTO read = BackupDefinitionTO.Read(file);
            // Read sets FileName to the path the definition was read from.
            Assert.Equal(file, read.FileName);
            // ToString stands for the whole content, so equal strings mean the round trip kept
            // everything.
            Assert.Equal(written.ToString(), read.ToString());
            Assert.Equal(new[] { "Documents", "Photos" }, read.SourceDirectories.Select(s => s.Name));
            Assert.Equal(new[] { "*.jpg", "*.raw" }, read.SourceDirectories[1].Filter.FileIncludePatterns);
            Assert.Equal(new[] { "Cache*", "Temp" }, read.SourceDirectories[0].Filter.DirectoryExcludePatterns);
            Assert.Equal(2, read.CleanUpRules.DailyPerCount);
            Assert.True(read.CleanUpRules.RemoveOlderBackups);
            Assert.Equal(BackupMode.Mirror, read.BackupMode);

            // The file lies two folders below the root and is still found, and exactly once.
            BackupDefinitionTO found = Assert.Single(BackupDefinitionTO.FindAllBackupDefinitions(root, null, false));
            Assert.Equal(file, found.FileName);
            Assert.Equal(written.ToString(), found.ToString());
        }

        [Fact]
        public void ParseReadsWhatToStringWrites()
        {
            BackupDefinitionTO definition = CreateDefinition();
            // Parsing the text ToString writes must give a definition with the same text again.
            Assert.Equal(definition.ToString(), BackupDefinitionTO.Parse(definition.ToString()).ToString());
        }

        [Fact]
        public void MissingOrMalformedFileReadsAsNull()
        {
            Directory.CreateDirectory(root);
            // A missing file gives null, not an exception.
            Assert.Null(BackupDefinitionTO.Read(Path.Combine(root, "missing.hbd")));

            string broken = Path.Combine(root, "broken.hbd");
            // An XML fragment with unclosed elements makes Read return null as well.
            File.WriteAllText(broken, "<backup><source>");
            Assert.Null(BackupDefinitionTO.Read(broken));
            Assert.Null(BackupDefinitionTO.Parse("<backup"));
            // only readable definitions are found
            Assert.Empty(BackupDefinitionTO.FindAllBackupDefinitions(root, null, false));
        }
    }
}
