/*
 * Checks the parts of the main program that run without WPF. These cover parsing of its command
 * line into modes, files, names and messages, and naming the backup set of a run. They also cover
 * the ordering of home page entries by next run and the last backup date of an entry whose run has
 * just started. Entries are built without their constructor and filled through private fields.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using GardeNo.HardlinkBackup.Engine.Service;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.UI.DialogCore;
using Xunit;

namespace GardeNo.Tests.UI006
{
    /// <summary>The WPF-free rules of the main program: its command line, the run preparation and the home page order.</summary>
    public class MainProgramRulesTests : IDisposable
    {
        /// <summary>
        /// GetTempFileName creates the file, so checks that a start-up file exists pass. Dispose
        /// deletes it again.
        /// </summary>
        private readonly string file = Path.GetTempFileName();

        public void Dispose()
        {
            File.Delete(file);
        }

        [Fact]
        public void SilentRunTakesFilesAndBackupName()
        {
            var args = new HardlinkBackupCmdLineArguments($"-silent \"{file}\" -name Weekly");

            Assert.True(args.Valid);
            Assert.True(args.SilentMode);
            // -silent turns on silent mode only; none of the other modes is set.
            Assert.False(args.ExecuteMode || args.SummaryMode || args.PropertyMode || args.RegisterMode || args.StartService);
            Assert.Equal(new[] { file }, args.StartUpFiles);
            Assert.Equal("Weekly", args.BackupName);
        }

        [Fact]
        public void PropertyRegisterAndServiceModesNeedNoFiles()
        {
            var property = new HardlinkBackupCmdLineArguments("-property Language=de RunData=a=b");
            Assert.True(property.Valid);
            // Each property is split at its first equals sign, so "RunData=a=b" gives the key
            // RunData and the value a=b.
            Assert.Equal(new[] { "Language:de", "RunData:a=b" }, property.PropertiesToSet.Select(p => p.Key + ":" + p.Value));

            var register = new HardlinkBackupCmdLineArguments("-register KEY-123");
            // -register takes the next argument as the key and needs no file.
            Assert.True(register.Valid && register.RegisterMode);
            Assert.Equal("KEY-123", register.RegistrationKey);

            Assert.True(new HardlinkBackupCmdLineArguments("-startservice").StartService);
        }

        [Fact]
        public void WrongOptionsMissingFilesAndFileCountsAreReported()
        {
            var wrong = new HardlinkBackupCmdLineArguments($"-bogus \"{file}.missing\"");
            // Both faults are reported, in the order they appear: first the unknown option, then
            // the missing file.
            Assert.Equal(new[] { "CommandLineIllegalOption", "CommandLineFileNotExisting" }, wrong.ValidationMessageIds);

            // -execute with no file, and two files with no option, are both rejected for their
            // file count.
            Assert.Equal(new[] { "CommandLineIllegalFileCount" }, new HardlinkBackupCmdLineArguments("-execute").ValidationMessageIds);
            Assert.Equal(new[] { "CommandLineIllegalFileCount" }, new HardlinkBackupCmdLineArguments($"\"{file}\" \"{file}\"").ValidationMessageIds);

            // a summary is shown for backup set folders, not files
            Assert.Equal(new[] { "CommandLineBackupsetNotExisting" }, new HardlinkBackupCmdLineArguments($"-summary \"{file}\"").ValidationMessageIds);
            // The temp folder exists as a directory, so a summary for it is valid.
            Assert.True(new HardlinkBackupCmdLineArguments($"-summary \"{Path.GetTempPath()}\"").Valid);
        }

        [Fact]
        public void RunDefinitionGetsOneNamedBackupSetPerTarget()
        {
            string target = Path.Combine(Path.GetTempPath(), "ui006-target");
            var run = new BackupRunDefinitionTO();
            run.BackupDefinition.TargetDirectory = target;

            // With no naming rule of its own, the definition gets one target whose set folder is
            // named with the fallback passed in.
            BackupDefinitionFeature.PrepareBackupRunDefinition(run, new BackupSetDirectoryNameHelper(), "fallback");
            Assert.Single(run.BackupTargets);
            Assert.Equal(Path.Combine(target, "fallback"), run.BackupTargets[0].TargetBackupSetTO.TargetDirectory);

            // the definition's own rule wins over the program's default
            run.BackupDefinition.BackupOptions.BackupSetNamingRule = "own";
            BackupDefinitionFeature.PrepareBackupRunDefinition(run, new BackupSetDirectoryNameHelper(), "fallback");
            Assert.Equal(Path.Combine(target, "own"), run.BackupTargets[0].TargetBackupSetTO.TargetDirectory);
        }

        [Fact]
        public void ScheduledListRunsSoonestFirstAndUnscheduledLast()
        {
            var comparer = new NextExecutionComparer();
            BackupDefinitionModel soon = Model("b.hbd", DateTime.Now.AddHours(1));
            BackupDefinitionModel later = Model("a.hbd", DateTime.Now.AddDays(1));
            BackupDefinitionModel unscheduled = Model("c.hbd", default(DateTime));
            // Has the same time as soon, but its file name sorts before b.hbd.
            BackupDefinitionModel sameTime = Model("a.hbd", soon.NextExecutionTime);

            // Traced: the entry in one hour comes first, the one in a day second, and
            // default(DateTime) means unscheduled and comes last.
            var sorted = new[] { unscheduled, later, soon }.OrderBy(m => m, comparer).ToArray();
            Assert.Equal(new[] { soon, later, unscheduled }, sorted);
            Assert.True(comparer.Compare(sameTime, soon) < 0, "same time: by file name");
        }

        [Fact]
        public void RunningEntryBeforeItsFirstProgressHasNoLastBackupDate()
        {
            BackupDefinitionModel model = Model("a.hbd", default(DateTime));
            var session = new SessionInfoTO { SessionState = SessionState.Executing };
            // Puts an Executing session into the private field, as if a run had started but sent
            // no progress yet.
            typeof(BackupDefinitionModel).GetField("sessionInfo", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(model, session);

            Assert.Equal(DateTime.MinValue, model.LastBackupDateTime);
        }

        /// <summary>A home page entry without reading its file (its constructor loads the definition and needs WPF).</summary>
        private static BackupDefinitionModel Model(string fileName, DateTime nextExecution)
        {
            // GetUninitializedObject skips the constructor. Only the two fields set below are
            // filled, so the names here must match the private fields.
            var model = (BackupDefinitionModel)FormatterServices.GetUninitializedObject(typeof(BackupDefinitionModel));
            var run = new BackupRunDefinitionTO();
            run.BackupDefinition.FileName = fileName;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            typeof(BackupDefinitionModel).GetField("backupRunDefinition", flags).SetValue(model, run);
            typeof(BackupDefinitionModel).GetField("nextExecutionTime", flags).SetValue(model, nextExecution);
            return model;
        }
    }
}
