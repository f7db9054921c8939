namespace GardeNo.IO.FileInfoFilter
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Xml;
    using System.Xml.Schema;
    using System.Xml.Serialization;

    using GardeNo.IO.FileInfo;
    using FileInfo = GardeNo.IO.FileInfo;
    using GardeNo.Utilities;
    using GardeNo.Utilities.Serialization;

    /// <summary>Group filter, consisting of filters to include and filters to exclude. Warning! This filter doesn't work well with recursions. Use the <see cref="GroupFileInfoFilter" /> filter instead.</summary>
    [XmlRoot(
        ElementName = "iefilter",
        Namespace = "http://www.filtertools.example/fileinfofilter/V1")]
    public class IncludeExcludeFileInfoFilter
        : AbstractRootNameGroupFileInfoFilter,
          IXmlSerializable
    {
        /// <summary>
        /// Registers the XML element name used for type lookup when reading group children.
        /// </summary>
        static IncludeExcludeFileInfoFilter()
        {
            AddXmlKnowType<IncludeExcludeFileInfoFilter>(ct.dhy(15060540));
        }

        /// <summary>Creates a new IncludeExcludeFilter.</summary>
        public IncludeExcludeFileInfoFilter()
            : this(null)
        {
        }

        /// <summary>Creates a new IncludeExcludeFilter.</summary>
        /// <param name="name">Name of the filter.</param>
        public IncludeExcludeFileInfoFilter(string name)
            : base(name)
        {
        }

        /// <summary>Add a filter to the include or exclude filters list.</summary>
        /// <param name="filter">The filter to add.</param>
        /// <param name="include"><code>true</code> if the filter should be added to the include filter list. Else to the exclude list.</param>
        /// <returns>The filter itsself (to allow fluent coding).</returns>
        public IncludeExcludeFileInfoFilter Add(IFileInfoFilter filter, bool include)
        {
            // Null is rejected here, while GroupFileInfoFilter.Add passes each element of its
            // array through unchecked.
            ArgumentChecker.CheckNotNull(filter, ct.dhy(15058946));

            base.Add(filter, include);

            return this;
        }

        public bool Contains(IFileInfoFilter filter)
        {
            return base.Contains(filter);
        }

        internal static IncludeExcludeFileInfoFilter Parse(string filterString, bool asPart, ICreateFileInfoFilter context) => CreateFilterInternal(filterString, asPart, context.Parse);

        internal static IncludeExcludeFileInfoFilter CreateFilterInternal(string text, bool prepareString, AbstractFileInfoFilter.FilterParseMethod parseMethod)
        {
            ArgumentChecker.CheckNotNull(text, ct.dhy(15059659));
            ArgumentChecker.CheckNotNull(parseMethod, ct.dhy(15059641));

            var parts = PrepareParsing(text, prepareString, false, out string newname, out var guardparam);
            // Unlike GroupFileInfoFilter, a single part or only a guard is enough here. The check
            // for the +/- markers comes later.
            if (parts == null || (parts.Count <= 0 && guardparam == null))
            {
                return null;
            }

            if (guardparam != null)
            {
                parts.Insert(0, guardparam);
            }

            var incExcFilter = new IncludeExcludeFileInfoFilter(newname);
            var list = new List<ParsePosition>();

            // Resolve Include/Exclude
            int iexCnt = 0;
            foreach (var part in parts)
            {
                // A part with a leading include marker becomes an include sub-filter, and
                // CreateOffsetPosition(1) strips the marker before parsing.
                if (part.Text.StartsWith(ct.dhy(15060516)))
                {
                    iexCnt++;
                    ParsePosition pos = part.CreateOffsetPosition(1);
                    IFileInfoFilter fileInfoFilter = parseMethod(pos, true);
                    if (fileInfoFilter != null)
                    {
                        incExcFilter.AddInclude(fileInfoFilter);
                    }
                }
                else if (part.Text.StartsWith(ct.dhy(15060558)))
                {
                    iexCnt++;
                    ParsePosition pos = part.CreateOffsetPosition(1);
                    IFileInfoFilter fileInfoFilter = parseMethod(pos, true);
                    if (fileInfoFilter != null)
                    {
                        incExcFilter.AddExclude(fileInfoFilter);
                    }
                }
                else
                {
                    list.Add(part);
                }
            }

            // Without any +/- part, the text is not an include/exclude filter, so null lets the
            // caller try another type. Sub-filters already parsed are discarded.
            if (iexCnt <= 0)
            {
                return null;
            }

            // seems to be an include/exclude filter. Now process other positions.
            foreach (var part in list)
            {
                // Parts without a marker are parsed with false and the result is ignored. Only the
                // parse call itself has any effect here.
                parseMethod(part, false);
            }

            return incExcFilter;
        }

        /// <summary>Add an include filter. Files and folders will only be accepted if they pass any include filter.</summary>
        /// <param name="filter">Filter to add.</param>
        /// <returns>Returns the filter itself (for fluent coding).</returns>
        public IncludeExcludeFileInfoFilter AddInclude(IFileInfoFilter filter)
        {
            return this.Add(filter, true);
        }

        /// <summary>Add an exclude filter. Files and folders will be refused, if they pass any exclude filter.</summary>
        /// <param name="filter">Filter to add.</param>
        /// <returns>Returns the filter itself (for fluent coding).</returns>
        public IncludeExcludeFileInfoFilter AddExclude(IFileInfoFilter filter)
        {
            return this.Add(filter, false);
        }

        /// <summary>Remove's a filter from the filter list.</summary>
        /// <param name="filter">Filter to remove.</param>
        /// <returns>Returns <code>true</code> if filter was found and removed. <code>false</code> if the filter was not in the filter list.</returns>
        public bool Remove(IFileInfoFilter filter)
        {
            return base.Remove(filter);
        }

        /// <summary>
        /// There are two passes. If any applicable include filter exists, at least one must accept
        /// the entry. After that, any applicable exclude filter that accepts the entry rejects it.
        /// allFilters suppresses recording the include hits, which is used for the parent-directory
        /// pass of a file.
        /// </summary>
        private IFileInfo DoInternalFilter(string fullName, IFileInfo fileInfo, FileInfoFilterHitlist hitlist, bool allFilters)
        {
            ArgumentChecker.CheckNotNull(fullName, ct.dhy(15059652));

            // Sub-filter hits are collected separately, so they can be merged into the caller's
            // hitlist as either includes or excludes depending on the outcome.
            FileInfoFilterHitlist fh = hitlist == null ? null : new FileInfoFilterHitlist();

            IFileInfo finfo = fileInfo;
            int i;
            int applied;
            bool applies = false;
            applied = 0;
            for (i = 0; i < this.FilterCount; i++)
            {
                var subf = this.GetFilter(i);
                // Include filters may replace finfo, and later filters see the replaced entry.
                if ((bool)this.GetFilterMetadata(i) && subf.Applies(finfo, fullName))
                {
                    applied++;
                    var npinfo = subf.Filter(finfo, fullName, fh);
                    if (npinfo != null)
                    {
                        finfo = npinfo;
                        applies = true;
                    }
                }
            }

            // If no include filter applies at all, the entry is accepted by default.
            if (applied > 0 && !applies)
            {
                if (hitlist != null)
                {
                    hitlist.Add(fh, false, true);
                    hitlist.AddExclude(this);
                }

                return null;
            }

            if (hitlist != null)
            {
                if (!allFilters)
                {
                    hitlist.Add(fh, true, false);
                }

                // fh is reused for the exclude pass, so it is cleared to keep the include hits out
                // of it.
                fh.Clear();
            }

            int j;
            for (j = 0; j < this.FilterCount; j++)
            {
                var subf = this.GetFilter(j);
                if (!(bool)this.GetFilterMetadata(j) && subf.Applies(finfo, fullName) && subf.Filter(finfo, fullName, fh) != null)
                {
                    if (hitlist != null)
                    {
                        // An exclude sub-filter that matches causes a rejection, so its hits are
                        // inverted before they are recorded as excludes.
                        fh.Invert();
                        hitlist.Add(fh, false, true);

                        hitlist.AddExclude(this);
                    }

                    return null;
                }
            }

            if (hitlist != null && !allFilters)
            {
                hitlist.AddInclude(this);
            }

            return finfo;
        }

        /// <summary>Gets a list of all included sub-filters.</summary>
        /// <returns>A list of all included sub-filters.</returns>
        public IEnumerable<IFileInfoFilter> GetIncludedSubFilters()
        {
            return this.GetSubFilters().Where(
                filter =>
                    {
                        return (bool)this.GetFilterMetadata(filter);
                    });
        }

        /// <summary>Gets a list of all excluded sub-filters.</summary>
        /// <returns>A list of all excluded sub-filters.</returns>
        public IEnumerable<IFileInfoFilter> GetExcludedSubFilters()
        {
            return this.GetSubFilters().Where(
                filter =>
                    {
                        return !(bool)this.GetFilterMetadata(filter);
                    });
        }

        protected override IFileInfo DoFilter(IFileInfo fileInfo, string fullName, FileInfoFilterHitlist hitlist = null)
        {
            ArgumentChecker.CheckNotNull(fileInfo, ct.dhy(15060871));

            if (string.IsNullOrEmpty(fullName))
            {
                // A missing name is built from the file path, so the parent-directory derivation
                // below always has a name to work from.
                fullName = this.GetFullName(fileInfo.FilePath, fileInfo.FileType.IsDirectory(), true);
            }

            string parentName = fileInfo.FileType.IsDirectory() || string.IsNullOrEmpty(fullName) ? fullName : PathUtilities.GetParentPath(fullName);
            parentName = FileInfo.FullName.AsFullDirectoryName(parentName, true);

            IFileInfo parentInfo;
            // For a file, a synthetic directory entry is built for its parent, so
            // directory-pattern sub-filters can judge the containing folder.
            parentInfo = fileInfo.FileType.IsDirectory() ? fileInfo : FileInfoFactory.CreateFileInfo(FileType.Directory, fileInfo.DirectoryPath, DateTime.MinValue, 0L, null);

            // The parent directory must pass first. For a file, that pass uses allFilters=true and
            // does not record an include hit.
            parentInfo = this.DoInternalFilter(parentName, parentInfo, hitlist, fileInfo.FileType.IsFile());
            if (parentInfo == null)
            {
                return null;
            }

            if (fileInfo.FileType.IsDirectory())
            {
                return parentInfo;
            }

            // Now filter the file with all sub filters.
            fullName = FileInfo.FullName.AsFullFileName(fullName);
            return this.DoInternalFilter(fullName, fileInfo, hitlist, false);
        }

        protected override int AppendSubFilterString(StringBuilder str, bool hasLocalCondition)
        {
            return this.AppendFilterParts(str, hasLocalCondition, true, true, true);
        }

        public string GetFilterStringPart(bool addIncludes, bool addExcludes, bool addsign)
        {
            var sb = new StringBuilder();
            this.AppendFilterParts(sb, false, addIncludes, addExcludes, addsign);
            return sb.ToString();
        }

        /// <summary>Gets the filter part of the sum of the sub filters for output.</summary>
        /// <param name="sb">Stringbuilder to append the output.</param>
        /// <param name="hasLocalCondition">Flag if there exist local conditions.</param>
        /// <param name="addIncludes">Flag if included filter should be added.</param>
        /// <param name="addExcludes">Flag if the excluded filter should be added.</param>
        /// <param name="addsign">Flag if the include (+) and exclude (-) signs should be added for further processing.</param>
        /// <returns>The number of sub filters.</returns>
        private int AppendFilterParts(StringBuilder sb, bool hasLocalCondition, bool addIncludes, bool addExcludes, bool addsign)
        {
            var count = this.FilterCount;
            if (count > 0)
            {
                if (hasLocalCondition)
                {
                    sb.Append(ct.dhy(14656573));
                }

                int cnt = 0;
                if (addIncludes)
                {
                    for (var i = 0; i < count; i++)
                    {
                        var subf = this.GetFilter(i);
                        if ((bool)this.GetFilterMetadata(i))
                        {
                            cnt++;
                            if (addsign)
                            {
                                sb.Append('+');
                            }

                            sb.Append(subf.GetFilterString(true));
                            sb.Append(';');
                        }
                    }
                }

                if (addExcludes)
                {
                    for (var i = 0; i < count; i++)
                    {
                        var subf = this.GetFilter(i);
                        if (!(bool)this.GetFilterMetadata(i))
                        {
                            cnt++;
                            if (addsign)
                            {
                                sb.Append('-');
                            }

                            sb.Append(subf.GetFilterString(true));
                            sb.Append(';');
                        }
                    }
                }

                // Removes the trailing ';' after the last part. When no part was written (cnt 0),
                // nothing is removed.
                sb.Length = sb.Length - (cnt > 0 ? 1 : 0);
                if (hasLocalCondition)
                {
                    sb.Append(')');
                }
            }

            // Returns the total sub-filter count even when addIncludes or addExcludes caused some
            // of them to be skipped.
            return count;
        }

        XmlSchema IXmlSerializable.GetSchema()
        {
            return null;
        }

        void IXmlSerializable.ReadXml(XmlReader reader)
        {
            XmlReaderExtension.CheckOnStartElement(reader, ct.dhy(14917894));

            base.ReadXml(reader);

            XmlReaderExtension.ReadEndElement(reader, ct.dhy(14917894));
        }

        void IXmlSerializable.WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
        }

        protected override void ReadChildFiltersXml(XmlReader reader)
        {
            // reader.IsStartElement returns true at the element itself _and_ _all_ child elements. None-Recursive-Read, should be ok.
            if (reader.IsStartElement() && reader.Name.Equals(ct.dhy(14918040)))
            {
                reader.ReadStartElement();

                // Each child is consumed either by Deserialize or by Skip, so the loop always
                // advances until the end tag.
                while (reader.IsStartElement())
                {
                    if (IsXmlKnownType(reader.Name, out var type))
                    {
                        var deserializer = new XmlSerializer(type);
                        this.AddInclude((IFileInfoFilter)deserializer.Deserialize(reader));
                    }
                    else
                    {
                        // Skip unknown element:
                        reader.Skip();
                    }
                }

                reader.ReadEndElement();
            }

            // reader.IsStartElement returns true at the element itself _and_ _all_ child elements. None-Recursive-Read, should be ok.
            if (reader.IsStartElement() && reader.Name.Equals(ct.dhy(14918022)))
            {
                reader.ReadStartElement();

                while (reader.IsStartElement())
                {
                    if (IsXmlKnownType(reader.Name, out var type))
                    {
                        var deserializer = new XmlSerializer(type);
                        this.AddExclude((IFileInfoFilter)deserializer.Deserialize(reader));
                    }
                    else
                    {
                        // Skip unknown element:
                        reader.Skip();
                    }
                }

                reader.ReadEndElement();
            }
        }

        protected override void WriteChildFiltersXml(XmlWriter writer, IList<IFileInfoFilter> childs)
        {
            var incChilds = childs.Where(t => (bool)this.GetFilterMetadata(t)).ToList();

            if (incChilds.Any())
            {
                writer.WriteStartElement(ct.dhy(14918040));

                foreach (IFileInfoFilter child in incChilds)
                {
                    // Children that are not IXmlSerializable are dropped from the XML, so they are
                    // not restored on read.
                    if (child is IXmlSerializable)
                    {
                        var serializer = new XmlSerializer(child.GetType());
                        serializer.Serialize(writer, child);
                    }
                }

                writer.WriteEndElement();
            }

            var excChilds = childs.Where(t => !(bool)this.GetFilterMetadata(t)).ToList();

            if (excChilds.Any())
            {
                writer.WriteStartElement(ct.dhy(14918022));

                foreach (IFileInfoFilter child in excChilds)
                {
                    if (child is IXmlSerializable)
                    {
                        var serializer = new XmlSerializer(child.GetType());
                        serializer.Serialize(writer, child);
                    }
                }

                writer.WriteEndElement();
            }
        }
    }
}
