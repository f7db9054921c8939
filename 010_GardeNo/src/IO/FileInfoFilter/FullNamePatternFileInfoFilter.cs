/*
 * Matches the full path of files or directories against a regular expression, which is either
 * given directly or built from a wildcard by WildcardToRegex. The static factories and the string
 * parser turn the pattern into a full file or full directory name and choose the file-type set
 * that makes the filter target files or directories. Applies checks that set, and DoFilter puts
 * the candidate name into the same form before matching. A hit is passed on to the base filter and
 * its sub-filters. XML reading and writing are delegated to the base class, wrapped in this type's
 * element name.
 */
namespace GardeNo.IO.FileInfoFilter
{
    using System;
    using System.Text.RegularExpressions;
    using System.Xml;
    using System.Xml.Schema;
    using System.Xml.Serialization;

    using GardeNo.IO.FileInfo;
    using FileInfo = GardeNo.IO.FileInfo;
    using GardeNo.Utilities;
    using GardeNo.Utilities.Serialization;

    /// <summary>Filter to filter fullnames with a pattern.</summary>
    [XmlRoot(
        ElementName = "fullnamefilter",
        Namespace = "http://www.filtertools.example/fileinfofilter/V1")]
    public class FullNamePatternFileInfoFilter
        : AbstractPatternFileInfoFilter,
          IXmlSerializable
    {
        /// <summary>
        /// Registers this type in the known-type table that group filters consult when
        /// deserializing child elements; as a static constructor it runs once, before the class is
        /// first used.
        /// </summary>
        static FullNamePatternFileInfoFilter()
        {
            AddXmlKnowType<FullNamePatternFileInfoFilter>(ct.dhy(15061115));
        }

        /// <summary>
        /// The parameterless constructor is needed by XmlSerializer; the empty regex and the file
        /// type hold only until ReadXml runs.
        /// </summary>
        private FullNamePatternFileInfoFilter()
            : base(null, FileType.File, string.Empty, PatternType.Regex)
        {
        }

        private FullNamePatternFileInfoFilter(string name, FileType fileOrDirectory, string regExPattern, PatternType patternType)
            : base(name, fileOrDirectory, regExPattern, patternType)
        {
        }

        /// <summary>Creates a new FileInfoFilter with a directory wildcard.</summary>
        /// <param name="wildcardPattern">Wildcard pattern (e.g. <code>c:\test\**DEBUG\</code> to find all folders containing the word DEBUG under c:\test.</param>
        /// <returns>The new directory filter.</returns>
        public static FullNamePatternFileInfoFilter CreateDirectoryWildcardFilter(string wildcardPattern)
        {
            // The wildcard becomes a full directory name before conversion, so the regex matches
            // the directory form that DoFilter builds for directory patterns; including junctions
            // and symbolic links lets those directory kinds match as well.
            return new FullNamePatternFileInfoFilter(null, FileType.Directory | FileType.DirectoryJunction | FileType.DirectorySymbolicLink, WildcardToRegex(FileInfo.FullName.AsFullDirectoryName(wildcardPattern, true)), PatternType.Wildcard);
        }

        /// <summary>Creates a new FileInfoFilter with a file wildcard.</summary>
        /// <param name="wildcardPattern">Wildcard pattern (e.g. <code>c:\test\*.txt</code>.</param>
        /// <returns>The new file filter.</returns>
        public static FullNamePatternFileInfoFilter CreateFileWildcardFilter(string wildcardPattern)
        {
            return new FullNamePatternFileInfoFilter(null, FileType.File | FileType.FileHardlink | FileType.FileSymbolicLink, WildcardToRegex(FileInfo.FullName.AsFullFileName(wildcardPattern)), PatternType.Wildcard);
        }

        /// <summary>Creates a new FileInfoFilter with a directory regular expression pattern.</summary>
        /// <param name="regExPattern">Regular expression pattern.</param>
        /// <returns>The new directory filter.</returns>
        public static FullNamePatternFileInfoFilter CreateDirectoryRegExFilter(string regExPattern)
        {
            // A trailing marker string is cut off before the path is normalized and added back
            // afterwards, so AsFullDirectoryName only sees the path part.
            string regExEnding = regExPattern.EndsWith(ct.dhy(14656444)) ? ct.dhy(14656444) : string.Empty;
            regExPattern = FileInfo.FullName.AsFullDirectoryName(regExPattern.Substring(0, regExPattern.Length - regExEnding.Length), true) + regExEnding;

            return new FullNamePatternFileInfoFilter(null, FileType.Directory | FileType.DirectoryJunction | FileType.DirectorySymbolicLink, regExPattern, PatternType.Regex);
        }

        /// <summary>Creates a new FileInfoFilter with a file regular expression pattern.</summary>
        /// <param name="regExPattern">Regular expression pattern.</param>
        /// <returns>The new file filter.</returns>
        public static FullNamePatternFileInfoFilter CreateFileRegExFilter(string regExPattern)
        {
            // Same split as the directory variant: only the part before the trailing marker goes
            // through AsFullFileName.
            string regExEnding = regExPattern.EndsWith(ct.dhy(14656444)) ? ct.dhy(14656444) : string.Empty;
            regExPattern = FileInfo.FullName.AsFullFileName(regExPattern.Substring(0, regExPattern.Length - regExEnding.Length)) + regExEnding;

            return new FullNamePatternFileInfoFilter(null, FileType.File | FileType.FileHardlink | FileType.FileSymbolicLink, regExPattern, PatternType.Regex);
        }

        internal new static FullNamePatternFileInfoFilter Parse(string filterString, bool asPart, ICreateFileInfoFilter context) => CreateFilterInternal(filterString, asPart, context.Parse);

        internal static FullNamePatternFileInfoFilter CreateFilterInternal(string text, bool prepareString, AbstractFileInfoFilter.FilterParseMethod parseMethod)
        {
            ArgumentChecker.CheckNotNull(text, ct.dhy(15059659));
            ArgumentChecker.CheckNotNull(parseMethod, ct.dhy(15059641));

            var subfilters = AbstractGroupFileInfoFilter.PrepareParsing(text, prepareString, true, out string newname, out var position);

            // Text that is not a full name yields null, so no filter is built.
            if (subfilters == null || position == null || !FullName.IsFullName(position.Text))
            {
                return null;
            }

            // Text ending in the directory separator, with or without the trailing marker after
            // it, makes a directory filter; any other text makes a file filter.
            bool isdirectory = position.Text.EndsWith(PathUtilities.DIRECTORY_SEPARATOR) || position.Text.EndsWith(PathUtilities.DIRECTORY_SEPARATOR + ct.dhy(14656444));

            string regexPattern = WildcardToRegex(position.Text);
            // If WildcardToRegex returns the text unchanged, the text is treated as a regex; only
            // wildcard text is checked as a valid path name, and an invalid one yields null.
            bool isAlreadyRegex = regexPattern.Equals(position.Text);

            if (!isAlreadyRegex && !PathUtilities.IsValidPathName(position.Text, false))
            {
                return null;
            }

            PatternType patternType = isAlreadyRegex ? PatternType.Regex : PatternType.Wildcard;
            var fullNameFilter = new FullNamePatternFileInfoFilter(newname, isdirectory ? FileType.Directory | FileType.DirectoryJunction | FileType.DirectorySymbolicLink : FileType.File | FileType.FileHardlink | FileType.FileSymbolicLink, regexPattern, patternType);
            // Each part after the pattern is parsed as a sub-filter, and parts that parse to null
            // are dropped without error.
            foreach (var subfilterpart in subfilters)
            {
                var subfilter = parseMethod(subfilterpart, true);
                if (subfilter != null)
                {
                    fullNameFilter.Add(subfilter);
                }
            }

            return fullNameFilter;
        }

        /// <inheritdoc />
        public override bool Applies(IFileInfo fileInfo, string fullName = null)
        {
            // A non-empty full name is required because DoFilter matches on that name, not on the
            // path stored in fileInfo.
            return this.IsFileType(fileInfo.FileType) && !string.IsNullOrEmpty(fullName);
        }

        protected override IFileInfo DoFilter(IFileInfo fileInfo, string fullName, FileInfoFilterHitlist hitlist = null)
        {
            // The name is put into the same directory or file form that the factories use for the
            // pattern, so matching compares names of the same shape.
            fullName = this.IsDirectoryPattern ? FileInfo.FullName.AsFullDirectoryName(fullName, true) : FileInfo.FullName.AsFullFileName(fullName);

            // FullName filters only interested in whole items.
            if (this.Regex.IsMatch(fullName) && this.IsFileType(fileInfo.FileType))
            {
                return base.DoFilter(fileInfo, fullName, hitlist);
            }

            // On a miss the filter records itself as an exclusion in the hitlist, if one is given,
            // and returns null.
            if (hitlist != null)
            {
                hitlist.AddExclude(this);
            }

            return null;
        }

        XmlSchema IXmlSerializable.GetSchema()
        {
            return null;
        }

        void IXmlSerializable.ReadXml(XmlReader reader)
        {
            XmlReaderExtension.CheckOnStartElement(reader, ct.dhy(15061115));

            base.ReadXml(reader);

            XmlReaderExtension.ReadEndElement(reader, ct.dhy(15061115));
        }

        void IXmlSerializable.WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
        }
    }
}
