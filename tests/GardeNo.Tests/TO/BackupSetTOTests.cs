/*
 * Checks parts of BackupSetTO that are used outside the set file: each set's cache folder, the
 * week placeholder of the directory-name helper, equality and hashing of cloned sets, and cloning
 * of a list property in an AbstractDeepTO. Sets are built from a path and a null string, and no
 * set file is written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.Transfer;
using Xunit;

namespace GardeNo.Tests.TO
{
    /// <summary>A backup set's cache folder and its folder name.</summary>
    public class BackupSetTOTests
    {
        [Fact]
        public void ClearingOneSetsCacheKeepsTheOtherSetsCache()
        {
            string root = Path.Combine(Path.GetTempPath(), "cache-" + Guid.NewGuid().ToString("N"));
            // The cast selects the constructor overload that takes a string for the null argument.
            var first = new BackupSetTO(Path.Combine(root, "2024-03-01"), (string)null);
            var second = new BackupSetTO(Path.Combine(root, "2024-03-08"), (string)null);
            // The cache folders are created by the test, and the test expects the two sets'
            // CacheDirectory values to differ.
            Directory.CreateDirectory(first.CacheDirectory);
            Directory.CreateDirectory(second.CacheDirectory);
            try
            {
                // Clearing must remove only this set's folder.
                first.ClearCache();

                Assert.False(Directory.Exists(first.CacheDirectory));
                Assert.True(Directory.Exists(second.CacheDirectory));
            }
            finally
            {
                // Removes the parent of the second set's cache folder, taking whatever the test
                // created beneath it.
                string parent = Path.GetDirectoryName(second.CacheDirectory);
                if (Directory.Exists(parent))
                    Directory.Delete(parent, true);
            }
        }

        [Fact]
        public void WeekOfYearNamesDifferFromWeekToWeek()
        {
            // The invariant culture fixes the week rule, so names do not depend on the machine's
            // regional settings. The two dates below are seven days apart and give consecutive
            // week numbers.
            var helper = new BackupSetDirectoryNameHelper("{week_of_year}") { CultureInfo = CultureInfo.InvariantCulture };

            Assert.Equal("2024_10", helper.CalculateBackupDirectoryName(new BackupSetTO("a", (string)null) { BackupDate = new DateTime(2024, 3, 4) }));
            Assert.Equal("2024_11", helper.CalculateBackupDirectoryName(new BackupSetTO("b", (string)null) { BackupDate = new DateTime(2024, 3, 11) }));
        }

        [Fact]
        public void AnEqualSetIsFoundInASetOfSets()
        {
            // the backup-set deleter keeps its excluded sets in a HashSet (DeleteBackupTargetBackupSetsWorker)
            var set = new BackupSetTO("2024-03-01", (string)null);
            // Contains finds the clone only if BackupSetTO overrides both Equals and GetHashCode
            // consistently for equal sets.
            var excluded = new HashSet<BackupSetTO> { set };
            var copy = (BackupSetTO)set.Clone();

            Assert.Equal(set, copy);
            Assert.True(excluded.Contains(copy));
        }

        private class NamesTO : AbstractDeepTO
        {
            /// <summary>
            /// Registered without a default value, which is the case this test covers.
            /// </summary>
            public static readonly PropertyDefinition NAMES_PROPERTY = PropertyDefinition.Register<List<string>, NamesTO>("Names");
            public List<string> Names { get => GetPropertyValue<List<string>>(NAMES_PROPERTY); set => SetPropertyValue(NAMES_PROPERTY, value); }
        }

        [Fact]
        public void AListPropertyWithoutADefaultIsClonedIntoANewList()
        {
            var names = new NamesTO { Names = new List<string> { "a" } };
            var copy = (NamesTO)names.Clone();

            Assert.Equal(new[] { "a" }, copy.Names);
            // NotSame shows the clone holds its own list, so changes to one list do not reach the
            // other.
            Assert.NotSame(names.Names, copy.Names);
        }
    }
}
