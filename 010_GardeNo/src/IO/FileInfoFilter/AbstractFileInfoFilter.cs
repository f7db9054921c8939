/*
 * Base class for file-info filters. Filter normalizes the optional full name as a directory or
 * file name, asks Applies, and only then hands off to the subclass's DoFilter; a null result means
 * the entry is excluded. An optional name is stored with reserved characters stripped. It is set
 * by the constructor or ReadXml, written by WriteXml, and alone decides equality and hash code
 * here. A static map from XML root element names to filter types is filled through AddXmlKnowType
 * and looked up when child filters are read from XML.
 */
using System;
using System.Collections.Generic;
using GardeNo.IO.FileInfo;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;
using System.Xml;
using System.Xml.Serialization;

namespace GardeNo.IO.FileInfoFilter
{
	public abstract class AbstractFileInfoFilter : IFileInfoFilter
	{
		private string name;

		/// <summary>XML namespace of the filter elements.</summary>
		protected const string XML_NAME_SPACE = "http://www.filtertools.example/fileinfofilter/V1";

		/// <summary>Parses a part of a filter string (see <see cref="ICreateFileInfoFilter.Parse" />).</summary>
		public delegate IFileInfoFilter FilterParseMethod(ParsePosition text, bool asPart);

		protected abstract IFileInfo DoFilter(IFileInfo fileInfo, string fullName, FileInfoFilterHitlist hitlist = null);

		/// <summary>
		/// With no stored name this falls back to CalculateGenericName, which yields null unless a
		/// subclass overrides it.
		/// </summary>
		public string Name => this.name ?? this.CalculateGenericName();

		public abstract string GetFilterString(bool asPart = false);

		protected AbstractFileInfoFilter(string name)
		{
			if (string.IsNullOrEmpty(name))
			{
				this.name = null;
			}
			else
			{
				this.name = name.FilterOut(StringStatics.STRING_RESERVED_CHARACTER);
			}
		}

		protected virtual string CalculateGenericName() => null;

		public virtual bool Applies(IFileInfo fileInfo, string fullName = null) => true;

		/// <summary>
		/// Null input gives null. When Applies is false the input passes through unchanged, so a
		/// filter that does not apply never excludes anything.
		/// </summary>
		public IFileInfo Filter(IFileInfo fileInfo, string fullName = null, FileInfoFilterHitlist hitlist = null)
		{
			if (fileInfo == null)
			{
				return null;
			}
			if (fullName != null)
			{
				fullName = fileInfo.FileType.IsDirectory() ? fullName.AsFullDirectoryName(true) : fullName.AsFullFileName();
			}
			if (this.Applies(fileInfo, fullName))
			{
				return this.DoFilter(fileInfo, fullName, hitlist);
			}
			return fileInfo;
		}

		/// <summary>
		/// Runs without a hitlist; an entry is included when Filter returns non-null.
		/// </summary>
		public bool IsIncluded(IFileInfo fileInfo, string fullName = null) => this.Filter(fileInfo, fullName) != null;

		public virtual IEnumerable<IFileInfoFilter> FindFilters(Predicate<IFileInfoFilter> filterFilter = null, bool traverseOnlyFiltered = false)
		{
			if (filterFilter == null || filterFilter(this))
			{
				yield return this;
			}
		}

		/// <summary>
		/// Shared by every subclass. AddXmlKnowType uses Dictionary.Add, so registering the same
		/// root name twice throws.
		/// </summary>
		protected static readonly IDictionary<string, Type> xmlKnownTypes = new Dictionary<string, Type>();
		protected virtual void ReadXml(XmlReader reader)
		{
			string attribute = reader.GetAttribute(StringStatics.XML_ATTRIBUTE_NAME);
			if (!string.IsNullOrEmpty(attribute))
			{
				this.name = attribute.FilterOut(StringStatics.STRING_RESERVED_CHARACTER);
			}
			else
			{
				this.name = null;
			}
		}

		protected virtual void WriteXml(XmlWriter writer)
		{
			if (!string.IsNullOrEmpty(this.name))
			{
				writer.WriteAttributeString(StringStatics.XML_ATTRIBUTE_NAME, this.name);
			}
		}

		protected static void AddXmlKnowType<T>(string xmlRoot) where T : IFileInfoFilter
		{
			xmlRoot.CheckNotNull(StringStatics.STRING_XML_ROOT);
			AbstractFileInfoFilter.xmlKnownTypes.Add(xmlRoot, typeof(T));
		}
		public static bool IsXmlKnownType(string xmlRoot, out Type type) => AbstractFileInfoFilter.xmlKnownTypes.TryGetValue(xmlRoot, out type);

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
			AbstractFileInfoFilter abstractFileInfoFilter = obj as AbstractFileInfoFilter;
			// Only the names are compared, and two unnamed filters have equal (null) names;
			// subclasses add their own checks on top.
			return (abstractFileInfoFilter != null && string.Equals(this.name, abstractFileInfoFilter.name));
		}

		public override int GetHashCode() => this.name?.GetHashCode() ?? 0;

		public override string ToString() => this.GetFilterString();

		/// <summary>
		/// True only when the trimmed text starts with the open marker and ends with the close
		/// marker; null or empty text gives false.
		/// </summary>
		public static bool IsFilterString(string filterString)
		{
			if (string.IsNullOrEmpty(filterString))
			{
				return false;
			}
			filterString = filterString.Trim();
			return (filterString.StartsWith(StringStatics.STRING_FILTER_CURLY_BRACE_OPEN) && filterString.EndsWith(StringStatics.STRING_FILTER_CURLY_BRACE_CLOSE));
		}
	}
}
