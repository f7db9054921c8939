/*
 * Parses filter strings through FileInfoFilterFactory, checks the resulting filter types and which
 * file infos they include, and checks that ToString writes a string that parses back to itself.
 * Further tests cover an invalid string, which yields null and reports its text as the error, and
 * FileInfoFilterManager refusing a filter type it cannot write. File infos are built in memory
 * with a chosen age, so age filters need no real files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.IO.FileInfo;
using GardeNo.IO.FileInfoFilter;
using Xunit;

namespace GardeNo.Tests.IO
{
    /// <summary>Filter strings as the programs use them: parsed by the factory, then applied to file infos.</summary>
    public class FileInfoFilterTests
    {
        /// <summary>
        /// The modification time lies the given number of days before now; no file is created here.
        /// </summary>
        private static IFileInfo File(string name, int daysOld) =>
            FileInfoFactory.CreateFileInfo(FileType.File, Path.Combine(Path.GetTempPath(), name), DateTime.Now.AddDays(-daysOld), 10L);

        private static IFileInfoFilter Parse(string filterString)
        {
            // Asserting no errors here makes a test fail at the filter string that did not parse.
            IFileInfoFilter filter = FileInfoFilterFactory.Parse(filterString, false, out var errors);
            Assert.Empty(errors);
            return filter;
        }

        [Fact]
        public void ParsedFiltersMatchFileInfos()
        {
            IFileInfoFilter names = Parse("{=*.txt}");
            Assert.IsType<FileNameFileInfoFilter>(names);
            Assert.True(names.IsIncluded(File("a.txt", 1)));
            Assert.False(names.IsIncluded(File("a.doc", 1)));

            // A group keeps only what every part keeps: .txt files older than 30 days.
            IFileInfoFilter group = Parse("{=*.txt;<0030D}");
            Assert.IsType<GroupFileInfoFilter>(group);
            Assert.True(group.IsIncluded(File("old.txt", 100)));
            // new.txt fails only the age part and old.doc only the name part, so either part alone
            // can exclude a file.
            Assert.False(group.IsIncluded(File("new.txt", 1)));
            Assert.False(group.IsIncluded(File("old.doc", 100)));

            // Sub-filters of a pattern must pass as well.
            IFileInfoFilter pattern = Parse("{=Docs:readme.txt=(<0030D)}");
            // The text before ':' is the filter's name; readme.txt is then the pattern, and
            // "(<0030D)" is its sub-filter.
            Assert.Equal("Docs", pattern.Name);
            Assert.True(pattern.IsIncluded(File("readme.txt", 100)));
            Assert.False(pattern.IsIncluded(File("readme.txt", 1)));
        }

        [Theory]
        [InlineData("{=readme.txt;<0030D}", "{=readme.txt;<0030D}")]
        [InlineData("{=Old files:<0030D}", "{=Old files:<0030D}")]
        [InlineData("{=Docs:readme.txt=(<0030D;>2020-01-31)}", "{=Docs:readme.txt=(<0030D;>2020-01-31)}")]
        // An unnamed filter writes its generic name.
        [InlineData("{=<0030D}", "{=>30D:<0030D}")]
        public void FilterStringsRoundTrip(string filterString, string written)
        {
            Assert.Equal(written, Parse(filterString).ToString());
            // Parsing the written form again must give the same string, so the written form is
            // stable after one round.
            Assert.Equal(written, Parse(written).ToString());
        }

        [Fact]
        public void InvalidFilterStringIsReported()
        {
            // With a path separator in the name wildcard, Parse returns null and reports a single
            // error carrying the full input.
            Assert.Null(FileInfoFilterFactory.Parse("{=docs/readme.txt}", false, out var errors));
            Assert.Equal("{=docs/readme.txt}", errors.Single().Text);
            // The same wildcard given directly to CreateFileWildcardFilter raises
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => FileNameFileInfoFilter.CreateFileWildcardFilter("docs/readme.txt"));
        }

        /// <summary>A filter class without an XmlRoot name, which the filter manager cannot write.</summary>
        public class UnnamedFilter : IFileInfoFilter, IXmlSerializable
        {
            public string Name => "unnamed";
            public bool Applies(IFileInfo fileInfo, string fullName = null) => true;
            public IFileInfo Filter(IFileInfo fileInfo, string fullName = null, FileInfoFilterHitlist hitlist = null) => fileInfo;
            public bool IsIncluded(IFileInfo fileInfo, string fullName = null) => true;
            public string GetFilterString(bool asPart = false) => "{=unnamed}";
            public IEnumerable<IFileInfoFilter> FindFilters(Predicate<IFileInfoFilter> filterFilter = null, bool traverseOnlyFiltered = false) => new IFileInfoFilter[0];
            public XmlSchema GetSchema() => null;
            public void ReadXml(XmlReader reader) { }
            public void WriteXml(XmlWriter writer) { }
        }

        [Fact]
        public void StoringAFilterThatCannotBeWrittenFails()
        {
            // A new random folder name for the manager's storage on the real file system.
            var manager = new FileInfoFilterManager(Path.Combine(Path.GetTempPath(), "filters-" + Guid.NewGuid()), FileSystem.Instance);
            // StoreFileFilter must throw ArgumentException for a filter type without a root name.
            Assert.Throws<ArgumentException>(() => manager.StoreFileFilter("mine", new UnnamedFilter()));
        }
    }
}
