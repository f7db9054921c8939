namespace GardeNo.IO.FileInfoFilter
{
    using System;
    using System.Xml;
    using System.Xml.Schema;
    using System.Xml.Serialization;

    using GardeNo.Utilities;
    using GardeNo.Utilities.Serialization;

    /// <summary>
    /// FileInfoFilter group filter to combine multiple filters. This filter tries to find a unified suitable filter and calculates a common generic name from it.
    /// </summary>
    /// <remarks>
    /// This filter replaces the former <see cref="IncludeExcludeFileInfoFilter" /> filter, because it didn't
    /// work nice with recursions. The filter is much simpler as the <see cref="IncludeExcludeFileInfoFilter" />, but 
    /// it works much better.
    /// </remarks>
    [XmlRoot(
        ElementName = "groupfilter",
        Namespace = "http://www.filtertools.example/fileinfofilter/V1")]
    public class GroupFileInfoFilter
        : AbstractGroupFileInfoFilter,
          IXmlSerializable
    {
        /// <summary>
        /// Registers the XML element name so that a group can be read back through IsXmlKnownType.
        /// </summary>
        static GroupFileInfoFilter()
        {
            AddXmlKnowType<GroupFileInfoFilter>(ct.dhy(15061005));
        }

        /// <summary>
        /// Used by XmlSerializer with an empty list, which Add accepts.
        /// </summary>
        private GroupFileInfoFilter()
            : this(null, new IFileInfoFilter[0])
        {
        }

        /// <summary>Creates a new group filter.</summary>
        /// <param name="fileInfoFilters">FileInfoFilters to add to the filter.</param>
        /// <remarks>Note, that if no <paramref name="fileInfoFilters" /> are set, it might cause an exception, cause there is not substitution
        /// for a sub-guard-filter, which will be empty in this case.</remarks>
        public GroupFileInfoFilter(params IFileInfoFilter[] fileInfoFilters)
            : this(null, fileInfoFilters)
        {
        }

        /// <summary>Creates a new group filter.</summary>
        /// <param name="name">Name of the filter.</param>
        /// <param name="fileInfoFilters">FileInfoFilters to add to the filter.</param>
        /// <remarks>Note, that if no <paramref name="fileInfoFilters" /> are set, it might cause an exception, cause there is not substitution
        /// for a sub-guard-filter, which will be empty in this case.</remarks>
        public GroupFileInfoFilter(string name, params IFileInfoFilter[] fileInfoFilters)
            : base(name)
        {
            if (fileInfoFilters != null)
            {
                this.Add(fileInfoFilters);
            }
        }

        internal static GroupFileInfoFilter Parse(string filterString, bool asPart, ICreateFileInfoFilter context) => CreateFilterInternal(filterString, asPart, context.Parse);

        internal static GroupFileInfoFilter CreateFilterInternal(string text, bool prepareString, AbstractFileInfoFilter.FilterParseMethod parseMethod)
        {
            ArgumentChecker.CheckNotNull(text, ct.dhy(15059659));
            ArgumentChecker.CheckNotNull(parseMethod, ct.dhy(15059641));

            // Prepare
            var positions = PrepareParsing(text, prepareString, false, out string name, out var guardparam);
            // At least two parts are needed. A guard parameter counts as one of them, so one extra
            // part is enough when a guard is present. For example, with a guard, one part gives 1
            // < 1, which is false, so parsing continues.
            if (positions == null || positions.Count < 2 - (guardparam == null ? 0 : 1))
            {
                return null;
            }

            if (guardparam != null)
            {
                // The guard is placed first so that it becomes the first sub-filter.
                positions.Insert(0, guardparam);
            }

            // Create actual filter:
            GroupFileInfoFilter groupInfo = new GroupFileInfoFilter(name);

            foreach (ParsePosition pos in positions)
            {
                var subFilter = parseMethod(pos, true);
                if (subFilter != null)
                {
                    groupInfo.Add(subFilter);
                }
            }

            return groupInfo;
        }

        public GroupFileInfoFilter Add(params IFileInfoFilter[] fileInfoFilters)
        {
            ArgumentChecker.CheckNotNull(fileInfoFilters, ct.dhy(15059622));

            // The lock makes a batch of adds atomic with respect to other Add and Remove calls on
            // this instance.
            lock (this)
            {
                foreach (var filter in fileInfoFilters)
                {
                    base.Add(filter, null);
                }
            }

            return this;
        }

        public GroupFileInfoFilter Remove(params IFileInfoFilter[] fileInfoFilters)
        {
            ArgumentChecker.CheckNotNull(fileInfoFilters, ct.dhy(15059622));

            lock (this)
            {
                foreach (var filter in fileInfoFilters)
                {
                    base.Remove(filter);
                }
            }

            return this;
        }

        public new bool Contains(IFileInfoFilter filter)
        {
            return base.Contains(filter);
        }

        /// <inheritdoc />
        public new GroupFileInfoFilter Clear()
        {
            base.Clear();

            return this;
        }

        XmlSchema IXmlSerializable.GetSchema()
        {
            return null;
        }

        void IXmlSerializable.ReadXml(XmlReader reader)
        {
            XmlReaderExtension.CheckOnStartElement(reader, ct.dhy(15061005));

            base.ReadXml(reader);

            XmlReaderExtension.ReadEndElement(reader, ct.dhy(15061005));
        }

        void IXmlSerializable.WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
        }
    }
}
