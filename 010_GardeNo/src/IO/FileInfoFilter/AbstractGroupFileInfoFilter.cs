/*
 * Base class for group filters that hold an ordered list of child filters, with a parallel array
 * of per-child metadata. Add, Remove and Clear reassign both fields under lock(this). Readers such
 * as DoFilter, FindFilters, GetSubFilters and the string builders take the current array reference
 * under the lock and iterate it outside. DoFilter chains the children in order, feeding each the
 * previous result, and the first null excludes the entry. GetFilterString renders the name, an
 * optional local part and the children joined by ';'. The XML methods nest the children in a
 * subfilters element, and PrepareParsing splits a filter string into a name, local text and child
 * parts for subclasses to parse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using GardeNo.IO.FileInfo;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;

namespace GardeNo.IO.FileInfoFilter
{
	public abstract class AbstractGroupFileInfoFilter : AbstractFileInfoFilter
	{
		/// <summary>
		/// filters and metadata are parallel: metadata[i] belongs to filters[i], so every change
		/// must update both at the same index.
		/// </summary>
		private IFileInfoFilter[] filters = new IFileInfoFilter[0];
		private Object[] metadata = new Object[0];

		protected AbstractGroupFileInfoFilter(string name) : base(name)
		{
		}

		/// <summary>
		/// A filter already present, as found by FindIndexOf, is removed and appended again. It
		/// moves to the end, and its metadata is replaced by the new value, null included.
		/// </summary>
		protected void Add(IFileInfoFilter filter, Object metadata = null)
		{
			filter.CheckNotNull(StringStatics.STRING_FILTER);
			lock (this)
			{
				int index = this.filters.FindIndexOf(filter);
				if (index >= 0)
				{
					this.filters = this.filters.RemoveAt(index);
					this.metadata = this.metadata.RemoveAt(index);
				}
				this.filters = this.filters.Add(filter);
				this.metadata = this.metadata.Add(metadata);
			}
		}

		protected bool Contains(IFileInfoFilter filter)
		{
			filter.CheckNotNull(StringStatics.STRING_FILTER);
			lock (this)
			{
				return this.filters.FindIndexOf(filter) >= 0;
			}
		}

		/// <summary>
		/// Returns null both when the filter is not in the group and when its stored metadata is
		/// null.
		/// </summary>
		protected Object GetFilterMetadata(IFileInfoFilter filter)
		{
			lock (this)
			{
				int index = this.filters.FindIndexOf(filter);
				if (index >= 0)
				{
					return this.metadata[index];
				}
				else
				{
					return null;
				}
			}
		}

		protected bool SetFilterMetadata(IFileInfoFilter filter, Object metadata)
		{
			lock (this)
			{
				int index = this.filters.FindIndexOf(filter);
				if (index >= 0)
				{
					// Writes into the current metadata array in place instead of reassigning it.
					// The result is false when the filter is not in the group.
					this.metadata[index] = metadata;
					return true;
				}
				else
				{
					return false;
				}
			}
		}

		protected bool Remove(IFileInfoFilter filter)
		{
			filter.CheckNotNull(StringStatics.STRING_FILTER);
			lock (this)
			{
				int index = this.filters.FindIndexOf(filter);
				if (index >= 0)
				{
					this.filters = this.filters.RemoveAt(index);
					this.metadata = this.metadata.RemoveAt(index);
					return true;
				}
				else
				{
					return false;
				}
			}
		}

		protected void Clear()
		{
			lock (this)
			{
				this.filters = new IFileInfoFilter[0];
				this.metadata = new Object[0];
			}
		}

		protected IFileInfoFilter GetFilter(int index)
		{
			lock (this)
			{
				index.CheckRange(0, this.filters.Length, StringStatics.STRING_INDEX);
				return this.filters[index];
			}
		}

		protected Object GetFilterMetadata(int index)
		{
			lock (this)
			{
				index.CheckRange(0, this.metadata.Length, StringStatics.STRING_INDEX);
				return this.metadata[index];
			}
		}

		protected int FilterCount
		{
			get
			{
				lock (this)
				{
					return this.filters.Length;
				}
			}
		}

		/// <summary>
		/// Example with children A then B: A's result is passed to B. If B returns null, the group
		/// adds an exclude for itself after whatever the children recorded, and returns null. An
		/// empty group returns the input unchanged and records an include.
		/// </summary>
		protected override IFileInfo DoFilter(IFileInfo fileInfo, string fullName, FileInfoFilterHitlist hitlist = null)
		{
			IFileInfo result = fileInfo;
			if (result == null)
			{
				if (hitlist != null)
				{
					hitlist.AddExclude(this);
				}
				return null;
			}
			IFileInfoFilter[] myFilters;

			lock (this)
			{
				myFilters = this.filters;
			}
			foreach (IFileInfoFilter filter in myFilters)
			{
				result = filter.Filter(result, fullName, hitlist);
				if (result == null)
				{
					if (hitlist != null)
					{
						hitlist.AddExclude(this);
					}
					return null;
				}
			}
			if (hitlist != null)
			{
				hitlist.AddInclude(this);
			}
			return result;
		}

		/// <summary>
		/// Walks depth-first and yields a group before its children. When traverseOnlyFiltered is
		/// true, the children of a group that fails the predicate are not visited at all.
		/// </summary>
		public override IEnumerable<IFileInfoFilter> FindFilters(Predicate<IFileInfoFilter> filterFilter = null, bool traverseOnlyFiltered = false)
		{
			bool yield = filterFilter == null || filterFilter(this);
			if (yield)
			{
				yield return this;
			}
			if (yield || !traverseOnlyFiltered)
			{
				IFileInfoFilter[] myFilters;

				lock (this)
				{
					myFilters = this.filters;
				}
				foreach (IFileInfoFilter filter in myFilters)
				{
					foreach (IFileInfoFilter result in filter.FindFilters(filterFilter, traverseOnlyFiltered))
					{
						yield return result;
					}
				}
			}
		}

		/// <summary>
		/// Hands back the current array reference itself under the IEnumerable type.
		/// </summary>
		public IEnumerable<IFileInfoFilter> GetSubFilters()
		{
			IFileInfoFilter[] myFilters;
			lock (this)
			{
				myFilters = this.filters;
			}
			return myFilters;
		}

		/// <summary>
		/// Example: a group named g whose children render as a and b, with no local part, gives the
		/// open marker followed by g:a;b}. With asPart true, only a;b is produced.
		/// </summary>
		public override string GetFilterString(bool asPart = false)
		{
			StringBuilder str = new StringBuilder();
			if (!asPart)
			{
				str.Append(StringStatics.STRING_FILTER_CURLY_BRACE_OPEN);
				if (!string.IsNullOrEmpty(this.Name))
				{
					str.Append(this.Name);
					str.Append(':');
				}
			}
			// A subclass returns true when it wrote a local condition. The children then follow
			// the local divider and are closed with ')'.
			bool hasLocalCondition = this.AppendFilterStringPart(str);
			this.AppendSubFilterString(str, hasLocalCondition);
			if (!asPart)
			{
				str.Append('}');
			}
			return str.ToString();
		}

		protected virtual bool AppendFilterStringPart(StringBuilder str) => false;

		protected virtual int AppendSubFilterString(StringBuilder str, bool hasLocalCondition)
		{
			IFileInfoFilter[] myFilters;
			lock (this)
			{
				myFilters = this.filters;
			}
			if (myFilters.Length > 0)
			{
				if (hasLocalCondition)
				{
					str.Append(StringStatics.STRING_FILTER_LOCAL_DIVIDER);
				}
				foreach (IFileInfoFilter filter in myFilters)
				{
					str.Append(filter.GetFilterString(true));
					str.Append(';');
				}
				// Drops the ';' left after the last child.
				--str.Length;
				if (hasLocalCondition)
				{
					str.Append(')');
				}
			}
			return myFilters.Length;
		}

		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}
			if (object.ReferenceEquals(this, obj))
			{
				return true;
			}
			AbstractGroupFileInfoFilter abstractGroupFileInfoFilter = obj as AbstractGroupFileInfoFilter;
			// Beyond the name, the children and metadata arrays must also match under ArrayEquals.
			return (abstractGroupFileInfoFilter != null && base.Equals(abstractGroupFileInfoFilter) && this.filters.ArrayEquals(abstractGroupFileInfoFilter.filters, false) && this.metadata.ArrayEquals(abstractGroupFileInfoFilter.metadata, false));
		}

		protected override void ReadXml(XmlReader reader)
		{
			base.ReadXml(reader);
			// An empty element keeps the current children. Only a non-empty element clears them
			// before reading.
			if (!reader.IsEmptyElement)
			{
				reader.ReadStartElement();
				this.Clear();
				ReadChildFiltersXml(reader);
			}
		}

		protected virtual void ReadChildFiltersXml(XmlReader reader)
		{
			if (reader.IsStartElement() && reader.Name.Equals(StringStatics.XML_ELEMENT_SUBFILTERS))
			{
				reader.ReadStartElement();
				while (reader.IsStartElement())
				{
					Type type;
					// Element names not registered through AddXmlKnowType are skipped, so those
					// children are not added. Each deserialized child is added with null metadata.
					if (AbstractFileInfoFilter.xmlKnownTypes.TryGetValue(reader.Name, out type))
					{
						XmlSerializer serializer = new XmlSerializer(type);
						this.Add((IFileInfoFilter) serializer.Deserialize(reader));
					}
					else
					{
						reader.Skip();
					}
				}
				reader.ReadEndElement();
			}
		}

		protected override void WriteXml(XmlWriter writer)
		{
			base.WriteXml(writer);
			// No subfilters element is written for an empty group, which matches
			// ReadChildFiltersXml acting only when that element is present. Metadata is not
			// written.
			if (this.filters.Length > 0)
			{
				List<IFileInfoFilter> xmlChilds = this.filters.ToList<IFileInfoFilter>();
				WriteChildFiltersXml(writer, xmlChilds);
			}
		}

		protected virtual void WriteChildFiltersXml(XmlWriter writer, IList<IFileInfoFilter> childs)
		{
			writer.WriteStartElement(StringStatics.XML_ELEMENT_SUBFILTERS);
			foreach (IFileInfoFilter child in childs)
			{
				// Children that do not implement IXmlSerializable are left out of the output.
				if (child is IXmlSerializable)
				{
					XmlSerializer serializer = new XmlSerializer(child.GetType());
					serializer.Serialize(writer, child);
				}
			}
			writer.WriteEndElement();
		}

		/// <summary>
		/// Returns null, with a null name and null local text, unless asPart is set or the text is
		/// a marked filter string. For a marked string, the first two characters and the last one
		/// are cut off. Escaped dividers and braces are swapped for placeholders so the searches
		/// cannot match them, and each part gets them back.
		/// </summary>
		protected static IList<ParsePosition> PrepareParsing(string filterString, bool asPart, bool readLocalFilterString, out string filterName, out ParsePosition localFilterString)
		{
			bool isFilterString = AbstractFileInfoFilter.IsFilterString(filterString);
			if (isFilterString)
			{
				filterString = filterString.Trim();
				filterString = filterString.Substring(2, filterString.Length - 3);
			}
			IList<ParsePosition> childFilterStrings;
			if (asPart || isFilterString)
			{
				filterString = filterString.Replace(StringStatics.STRING_FILTER_ESCAPED_DOUBLE_DIVIDER, StringStatics.STRING_DOUBLE_DIVIDER_PLACEHOLDER).Replace(StringStatics.STRING_FILTER_ESCAPED_CURLY_BRACE_OPEN, StringStatics.STRING_CURLY_BRACE_OPEN_PLACEHOLDER);
				int groupSeperator = filterString.FindOutsideBraces(index: 0, searchString: StringStatics.STRING_FILTER_GROUP_NAME_SEPERATOR, bracesIn: StringStatics.FILTER_STRING_SINGLE_UNESCAPED_OFFSET, bracesOut: StringStatics.FILTER_STRING_SINGLE_ESCAPED_OFFSET, esc: StringStatics.STRING_FILTER_ESCAPED_DOUBLE_DIVIDER);
				int localFilterDivider = filterString.FindOutsideBraces(index: 0, searchString: StringStatics.STRING_FILTER_SUB_DIVIDER, bracesIn: StringStatics.FILTER_STRING_SINGLE_UNESCAPED_OFFSET, bracesOut: StringStatics.FILTER_STRING_SINGLE_ESCAPED_OFFSET, esc: StringStatics.STRING_FILTER_ESCAPED_DOUBLE_DIVIDER);
				int subDivider;
				int lastSubDividerOffset = filterString.Length;
				// A name separator counts only when it comes before the first sub divider (or there is
				// none); otherwise the text has no name.
				if (groupSeperator < 0 || (localFilterDivider >= 0 && groupSeperator > localFilterDivider))
				{
					filterName = null;
					groupSeperator = 0;
				}
				else
				{
					// Example: with the name separator at index 3, the name is the trimmed first
					// three characters and the parts start at index 4.
					filterName = filterString.Substring(0, groupSeperator).Trim();
					++groupSeperator;
				}
				localFilterString = null;
				localFilterDivider = groupSeperator;
				if (readLocalFilterString)
				{
					localFilterDivider = filterString.FindOutsideBraces(index: groupSeperator, searchString: StringStatics.STRING_FILTER_LOCAL_DIVIDER, bracesIn: StringStatics.FILTER_STRING_LOCAL_DIVIDER_OFFSET, bracesOut: StringStatics.FILTER_STRING_CURLY_BRACE_CLOSE_OFFSET, esc: StringStatics.STRING_FILTER_ESCAPED_DOUBLE_DIVIDER);
					// A local divider at index 0 is ignored, as is one not found.
					if (localFilterDivider > 0)
					{
						// The local part is accepted only when no OR divider follows the local
						// divider, or when the next one lies beyond the next sub divider.
						int localSub = filterString.FindOutsideBraces(index: localFilterDivider + 2, searchString: StringStatics.STRING_FILTER_OR_DIVIDER, bracesIn: StringStatics.FILTER_STRING_LOCAL_DIVIDER_OFFSET, bracesOut: StringStatics.FILTER_STRING_CURLY_BRACE_CLOSE_OFFSET, esc: StringStatics.STRING_FILTER_ESCAPED_DOUBLE_DIVIDER);
						subDivider = filterString.FindOutsideBraces(index: localFilterDivider, searchString: StringStatics.STRING_FILTER_SUB_DIVIDER, bracesIn: StringStatics.FILTER_STRING_SINGLE_UNESCAPED_OFFSET, bracesOut: StringStatics.FILTER_STRING_SINGLE_ESCAPED_OFFSET, esc: StringStatics.STRING_FILTER_ESCAPED_DOUBLE_DIVIDER);
						if (subDivider < 0 || localSub < 0 || localSub > subDivider)
						{
							localFilterString = new ParsePosition(filterString.Substring(groupSeperator, localFilterDivider - groupSeperator), groupSeperator);
							// A trailing OR divider is kept out of the last part.
							lastSubDividerOffset = filterString.EndsWith(StringStatics.STRING_FILTER_OR_DIVIDER) ? lastSubDividerOffset - 1 : lastSubDividerOffset;
							// Parts resume two characters after the local divider.
							groupSeperator = localFilterDivider + 2;
						}
					}
				}
				childFilterStrings = new List<ParsePosition>();
				// Parts are split from the start of the part list (after the name or the local divider).
				subDivider = groupSeperator;
				while (subDivider >= 0)
				{
					subDivider = filterString.FindOutsideBraces(index: subDivider, searchString: StringStatics.STRING_FILTER_SUB_DIVIDER, bracesIn: StringStatics.FILTER_STRING_SINGLE_UNESCAPED_OFFSET, bracesOut: StringStatics.FILTER_STRING_SINGLE_ESCAPED_OFFSET, esc: StringStatics.STRING_FILTER_ESCAPED_DOUBLE_DIVIDER);
					// A divider sitting exactly at the current start would give an empty part. The
					// search steps one character past it instead.
					if (subDivider > groupSeperator)
					{
						childFilterStrings.Add(new ParsePosition(filterString.Substring(groupSeperator, subDivider - groupSeperator).Replace(StringStatics.STRING_CURLY_BRACE_OPEN_PLACEHOLDER, StringStatics.STRING_FILTER_SUB_DIVIDER).Replace(StringStatics.STRING_DOUBLE_DIVIDER_PLACEHOLDER, StringStatics.STRING_FILTER_ESCAPED_DOUBLE_DIVIDER), groupSeperator));
						// Each ParsePosition keeps the offset of its part within the filter string
						// after the braces were stripped.
						groupSeperator = subDivider + 1;
						subDivider = groupSeperator;
					}
					else if (subDivider >= 0)
					{
						subDivider = groupSeperator + 1;
					}
				}
				// The text after the last divider becomes the final part, as long as it is not
				// empty.
				if (groupSeperator < lastSubDividerOffset)
				{
					childFilterStrings.Add(new ParsePosition(filterString.Substring(groupSeperator, lastSubDividerOffset - groupSeperator).Replace(StringStatics.STRING_CURLY_BRACE_OPEN_PLACEHOLDER, StringStatics.STRING_FILTER_SUB_DIVIDER).Replace(StringStatics.STRING_DOUBLE_DIVIDER_PLACEHOLDER, StringStatics.STRING_FILTER_ESCAPED_DOUBLE_DIVIDER), groupSeperator));
				}
				// When local text is wanted and exactly one part was found without an explicit
				// local divider, that part becomes the local filter and no children remain.
				if (childFilterStrings.Count == 1 && localFilterString == null && readLocalFilterString)
				{
					localFilterString = childFilterStrings[0];
					childFilterStrings.Clear();
				}
			}
			else
			{
				localFilterString = null;
				filterName = null;
				childFilterStrings = null;
			}
			return childFilterStrings;
		}

	}
}
