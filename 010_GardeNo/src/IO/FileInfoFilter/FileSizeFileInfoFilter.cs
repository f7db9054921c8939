namespace GardeNo.IO.FileInfoFilter
{
    using System;
    using System.Text;
    using System.Xml;
    using System.Xml.Schema;
    using System.Xml.Serialization;

    using GardeNo.IO.FileInfo;
    using GardeNo.Utilities;
    using GardeNo.Utilities.Serialization;

    /// <summary>Filter for checking the size of a file.</summary>
    [XmlRoot(
        ElementName = "filesizefilter",
        Namespace = "http://www.filtertools.example/fileinfofilter/V1")]
    public class FileSizeFileInfoFilter
        : GroupFileInfoFilter,
          IXmlSerializable
    {
        /// <summary>
        /// The sign of this value carries the direction: a negative value means "at most
        /// Math.Abs(size)", zero or positive means "at least size". For example, -1024 keeps files
        /// up to 1024 bytes, and 1024 keeps files of 1024 bytes or more.
        /// </summary>
        private long size;

        /// <summary>
        /// Registers the XML element name so that group filters can resolve child elements of this
        /// type when reading XML.
        /// </summary>
        static FileSizeFileInfoFilter()
        {
            AbstractFileInfoFilter.AddXmlKnowType<FileSizeFileInfoFilter>(ct.dhy(15061098));
        }

        /// <summary>
        /// Used by XmlSerializer. A size of 0 means "at least 0 bytes" until ReadXml sets the real
        /// value.
        /// </summary>
        private FileSizeFileInfoFilter()
            : this(null, 0)
        {
        }

        private FileSizeFileInfoFilter(string name, long size)
            : base(name)
        {
            this.size = size;
        }

        /// <summary>
        /// Creates a generic name based on the internal state.
        /// May be overriden to change the behaviour of the standard generic name
        /// generation in <see cref="GetGenericName" />.
        /// </summary>
        /// <returns>The count part generic name.</returns>
        protected override string CalculateGenericName()
        {
            var sb = new StringBuilder();
            // Only a negative size stands for "smaller". Zero is written with '>' because
            // FilterFilesBigger covers size >= 0.
            if (size < 0)
            {
                sb.Append('<');
            }
            else
            {
                sb.Append('>');
            }

            // Math.Abs(long.MinValue) would throw an OverflowException. The factory methods keep
            // size in the range -long.MaxValue to long.MaxValue, so that value never reaches this
            // line from them.
            ByteUnit byteUnit = ByteUnitConverter.GetNonFractionalByteUnit((ulong)Math.Abs(size));
            sb.Append(ByteUnitConverter.ConvertByteToByteUnitString(Math.Abs(size), byteUnit, ct.dhy(14357556), true));

            return sb.ToString();
        }

        /// <summary>
        /// Creates a filter that accepts only files smaller than the given value.
        /// </summary>
        /// <param name="size">Minimal size. Has to be an positive value.</param>
        /// <returns>The new filter.</returns>
        public static FileSizeFileInfoFilter CreateSizeSmallerThan(long size)
        {
            // The lower bound is 1, not 0, because -0 equals 0 and would turn this into a "bigger
            // than 0" filter.
            ArgumentChecker.CheckRange(size, 1, long.MaxValue, ct.dhy(15061052));

            return new FileSizeFileInfoFilter(null, -size);
        }

        /// <summary>
        /// Creates a filter that accepts only files bigger than the given value.
        /// </summary>
        /// <param name="size">Maximal size. Has to be an non-negative value.</param>
        /// <returns>The new filter.</returns>
        public static FileSizeFileInfoFilter CreateSizeBiggerThan(long size)
        {
            // Zero is allowed here, and a filter with size 0 accepts every file whose length is
            // known.
            ArgumentChecker.CheckRange(size, 0, long.MaxValue, ct.dhy(15061052));

            return new FileSizeFileInfoFilter(null, size);
        }

        internal new static FileSizeFileInfoFilter Parse(string filterString, bool asPart, ICreateFileInfoFilter context) => CreateFilterInternal(filterString, asPart, context.Parse);

        internal static FileSizeFileInfoFilter CreateFilterInternal(string text, bool prepareString, AbstractFileInfoFilter.FilterParseMethod parseMethod)
        {
            ArgumentChecker.CheckNotNull(text, ct.dhy(15059659));
            ArgumentChecker.CheckNotNull(parseMethod, ct.dhy(15059641));

            var subfilters = PrepareParsing(text, prepareString, true, out string newname, out var position);

            // The local condition has to begin with one of the two size prefixes. Any other text
            // returns null, so the caller can try another filter type on the same text.
            if (subfilters == null || position == null || !(position.Text.StartsWith(ct.dhy(15060965)) || position.Text.StartsWith(ct.dhy(15060949))))
            {
                return null;
            }

            FileSizeFileInfoFilter sizeFilter;
            try
            {
                // Substring(1) below drops exactly one character, so each prefix is expected to be
                // a single character.
                bool lessThan = position.Text.StartsWith(ct.dhy(15060965));
                ByteUnit unit;
                // Any parse or conversion failure throws, and the catch below turns it into a null
                // result. The cast to long can also overflow for values above long.MaxValue.
                long size = (long)ByteUnitConverter.ConvertByteUnitToByte(ByteUnitConverter.Parse(position.Text.Substring(1), out unit, null), unit);
                if (lessThan && size == 0)
                {
                    return null;
                }

                sizeFilter = new FileSizeFileInfoFilter(newname, lessThan ? -size : size);
                foreach (var subfilterpart in subfilters)
                {
                    var subfilter = parseMethod(subfilterpart, true);
                    if (subfilter != null)
                    {
                        sizeFilter.Add(subfilter);
                    }
                }
            }
            catch
            {
                sizeFilter = null;
            }

            return sizeFilter;
        }

        /// <summary>Gets a value indicating whether the sizes of files are filtered to be <= the size of this filter.</summary>
        public bool FilterFilesSmaller
        {
            get { return this.size < 0; }
        }

        /// <summary>Gets a value indicating whether the sizes of files are filtered to be >= the size of this filter.</summary>
        public bool FilterFilesBigger
        {
            get { return this.size >= 0; }
        }

        /// <summary>Gets the size that the files are filtered to be bigger or smaller as.</summary>
        public long Size
        {
            get { return Math.Abs(this.size); }
        }

        /// <inheritdoc />
        public override bool Applies(IFileInfo fileInfo, string fullName = null)
        {
            // Only file entries whose Length is filled can be compared. Directories and entries
            // without a loaded length are never handled by this filter.
            return fileInfo.FileType.IsFile() && fileInfo.IsFillLevelAtLeast(FileInfoFillLevel.Length);
        }

        protected override IFileInfo DoFilter(IFileInfo fileInfo, string fullName, FileInfoFilterHitlist hitlist)
        {
            if (FilterFilesSmaller)
            {
                // Both bounds are inclusive, so a file of exactly Size bytes passes in either
                // direction.
                if (fileInfo.Length <= this.Size)
                {
                    return base.DoFilter(fileInfo, fullName, hitlist);
                }

                if (hitlist != null)
                {
                    hitlist.AddExclude(this);
                }
            }
            else
            {
                if (fileInfo.Length >= this.Size)
                {
                    return base.DoFilter(fileInfo, fullName, hitlist);
                }

                if (hitlist != null)
                {
                    hitlist.AddExclude(this);
                }
            }

            return null;
        }

        /// <summary>
        /// Adds the own string part to a filter string.
        /// </summary>
        /// <param name="str">The filter string to extend.</param>
        /// <returns><code>true</code>, if the private filter string part was added. Otherwise <code>false</code>.</returns>
        protected override bool AppendFilterStringPart(StringBuilder str)
        {
            // This writes the same prefix and unit format that CreateFilterInternal parses, so the
            // text form round-trips.
            str.Append(this.FilterFilesSmaller ? ct.dhy(15060965) : ct.dhy(15060949));
            ByteUnit unit = ByteUnitConverter.GetNonFractionalByteUnit((ulong)this.Size);
            str.Append(ByteUnitConverter.ConvertByteToByteUnitString(this.Size, unit, ct.dhy(14357556), true));

            return true;
        }

        /// <summary>Adds the size condition to the group's equality, so a group can hold several size filters.</summary>
        public override bool Equals(object obj)
        {
            var other = obj as FileSizeFileInfoFilter;
            return other != null && base.Equals(obj) && this.size == other.size;
        }

        XmlSchema IXmlSerializable.GetSchema()
        {
            return null;
        }

        void IXmlSerializable.ReadXml(XmlReader reader)
        {
            XmlReaderExtension.CheckOnStartElement(reader, ct.dhy(15061098));

            // Attribute smaller than
            long smalerThan = XmlReaderExtension.GetAttributeAsLong(reader, ct.dhy(15061222), -1);
            // The "smaller" attribute is checked first. A value of 0 or a missing attribute
            // (default -1) falls through to the "bigger" attribute. If neither attribute is valid,
            // size keeps the 0 set by the parameterless constructor.
            if (smalerThan > 0)
            {
                this.size = -smalerThan;
            }
            else
            {
                long biggerThan = XmlReaderExtension.GetAttributeAsLong(reader, ct.dhy(15061184), -1);
                if (biggerThan >= 0)
                {
                    this.size = biggerThan;
                }
            }

            base.ReadXml(reader);

            XmlReaderExtension.ReadEndElement(reader, ct.dhy(15061098));
        }

        void IXmlSerializable.WriteXml(XmlWriter writer)
        {
            if (this.FilterFilesSmaller)
            {
                // Size is the absolute value, so the direction is carried only by which attribute
                // name is written.
                XmlReaderExtension.SetAttributeAsLong(writer, ct.dhy(15061222), this.Size);
            }
            else
            {
                XmlReaderExtension.SetAttributeAsLong(writer, ct.dhy(15061184), this.Size);
            }

            base.WriteXml(writer);
        }
    }
}
