/*
 * Holds a name pattern and a set of file kinds, and provides what pattern-based filters share. The
 * pattern is kept as regex text and compiled once. Wildcard patterns are converted to and from
 * that regex form for display, filter strings and XML. The FileType flags say which entry kinds
 * the pattern is meant for. ReadXml and WriteXml store the pattern under either a wildcard or a
 * regex attribute, plus the kinds as text.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;

namespace GardeNo.IO.FileInfoFilter
{
public abstract class AbstractPatternFileInfoFilter : GroupFileInfoFilter
{
	[Flags, Serializable]
	protected enum FileType
	{
		File=1,
		FileHardlink=2,
		FileSymbolicLink=4,
		Directory=16,
		DirectoryJunction=32,
		DirectorySymbolicLink=64
	}

	[Serializable]
	protected enum PatternType
	{
		Wildcard,
		Regex
	}

	protected const FileType FILES=FileType.File|FileType.FileHardlink|
		FileType.FileSymbolicLink;
	protected const FileType DIRS=FileType.Directory|FileType.DirectoryJunction|
		FileType.DirectorySymbolicLink;

	private string pattern;
	private Regex regex;
	private PatternType patternType;
	private FileType fileTypes;

	/// <summary>
	/// The pattern must already be regex text, because it is compiled as it stands; patternType
	/// only records how it is shown and stored.
	/// </summary>
	protected AbstractPatternFileInfoFilter(string name,FileType fileTypes,
		string pattern,PatternType patternType) : base(name)
	{
		ArgumentChecker.CheckNotNull(pattern,"pattern");
		this.fileTypes=fileTypes;
		this.pattern=pattern;
		this.patternType=patternType;
		regex=new Regex(pattern);
	}

	/// <summary>
	/// Parallel arrays: FILE_TYPE_STRINGS[i] names FILE_TYPES[i], so both must keep the same order
	/// for the text conversion methods below.
	/// </summary>
	private static readonly FileType[] FILE_TYPES=new FileType[] {
		FileType.File,FileType.FileHardlink,FileType.FileSymbolicLink,
		FileType.Directory,FileType.DirectoryJunction,
		FileType.DirectorySymbolicLink
	};
	private static readonly string[] FILE_TYPE_STRINGS=new string[] {
		"file","filehardlink","filesymboliclink","directory","dirjunction",
		"dirsymboliclink"
	};

	protected override string CalculateGenericName()
	{
		StringBuilder str=new StringBuilder();
		if (patternType==PatternType.Wildcard)
		{
			// The wildcard form is shown with each '*' written as \*.
			str.Append(RegexToWildCard(pattern).Replace("*","\\*"));
		}
		else
		{
			str.Append(pattern);
		}
		return str.ToString();
	}

	/// <summary>
	/// True only when every bit of testFileType is set, so passing FILES requires all three file
	/// kinds, not just one.
	/// </summary>
	protected bool IsFileType(FileType testFileType)
	{
		return (fileTypes&testFileType)==testFileType;
	}

	/// <summary>
	/// ShreddedFile and any kind not listed are checked as a plain File.
	/// </summary>
	protected bool IsFileType(FileInfo.FileType testFileType)
	{
		switch(testFileType)
		{
		case FileInfo.FileType.Directory:
			return IsFileType(FileType.Directory);
		case FileInfo.FileType.File:
			return IsFileType(FileType.File);
		case FileInfo.FileType.FileHardlink:
			return IsFileType(FileType.FileHardlink);
		case FileInfo.FileType.FileSymbolicLink:
			return IsFileType(FileType.FileSymbolicLink);
		case FileInfo.FileType.DirectoryJunction:
			return IsFileType(FileType.DirectoryJunction);
		case FileInfo.FileType.DirectorySymbolicLink:
			return IsFileType(FileType.DirectorySymbolicLink);
		case FileInfo.FileType.ShreddedFile:
		default:
			return IsFileType(FileType.File);
		}
	}

	public string Pattern
	{
		get { return pattern; }
	}

	public Regex Regex
	{
		get { return regex; }
	}

	public bool IsWildcard
	{
		get { return patternType==PatternType.Wildcard; }
	}

	public bool IsDirectoryPattern
	{
		get
		{
			return IsFileType(FileType.Directory)||
				IsFileType(FileType.DirectoryJunction)||
				IsFileType(FileType.DirectorySymbolicLink);
		}
	}

	public bool IsFilePattern
	{
		get
		{
			return IsFileType(FileType.File)||IsFileType(FileType.FileHardlink)||
				IsFileType(FileType.FileSymbolicLink);
		}
	}

	/// <summary>
	/// Complete groups get the short names 'file' or 'directory'; other mixes are listed one by
	/// one, so File|FileHardlink gives file|filehardlink and no kinds at all give an empty string.
	/// </summary>
	private string GetFileTypesString()
	{
		if (fileTypes==FILES) return "file";
		if (fileTypes==DIRS) return "directory";
		StringBuilder str=new StringBuilder();
		for (int i=0;i<FILE_TYPES.Length;i++)
		{
			if (IsFileType(FILE_TYPES[i]))
			{
				str.Append(FILE_TYPE_STRINGS[i]);
				str.Append('|');
			}
		}
		if (str.Length>=1) str.Length=str.Length-1;
		return str.ToString();
	}

	/// <summary>
	/// A bare 'file' or 'directory' in any case means the whole group, but inside a '|' list 'file'
	/// means only the plain File kind. Tokens are trimmed and lower-cased first, so ' File |
	/// DirJunction ' yields File|DirectoryJunction.
	/// </summary>
	private void SetFileTypesFromString(string str)
	{
		if (string.Equals(str,"file",StringComparison.InvariantCultureIgnoreCase))
		{
			fileTypes=FILES;
			return;
		}
		if (string.Equals(str,"directory",
			StringComparison.InvariantCultureIgnoreCase))
		{
			fileTypes=DIRS;
			return;
		}
		string[] strings=str.Split('|');
		FileType fileType=0;
		foreach (string subStr in strings)
		{
			string test=subStr.Trim().ToLowerInvariant();
			int typeIndex=
				ArrayExtension.FindIndexOf(FILE_TYPE_STRINGS,test,0);
			fileType|=FILE_TYPES[typeIndex];
		}
		fileTypes=fileType;
	}

	public string WildcardPattern
	{
		get
		{
			if (!IsWildcard) return Pattern;
			return RegexToWildCard(Pattern);
		}
	}

	/// <summary>
	/// Escapes everything, turns the escaped * and ? into .* and ., and anchors both ends: *.txt
	/// becomes ^.*\.txt$.
	/// </summary>
	public static string WildcardToRegex(string pattern)
	{
		ArgumentChecker.CheckNotNull(pattern,"pattern");
		return "^"+Regex.Escape(pattern).Replace("\\*",".*").Replace("\\?",".")+
			"$";
	}

	/// <summary>
	/// Only text anchored at both ends is converted. Escaped characters match first, so \. stays
	/// literal. Then .* becomes *, a lone . becomes ?, and Unescape strips the escapes: ^.*\.txt$
	/// gives *.txt.
	/// </summary>
	public static string RegexToWildCard(string pattern)
	{
		ArgumentChecker.CheckNotNull(pattern,"pattern");
		if (pattern.StartsWith("^")&&pattern.EndsWith("$"))
		{
			return Regex.Unescape(Regex.Replace(pattern.Substring(1,pattern.Length-2),
				@"\\.|\.\*|\.",m => m.Value==".*" ? "*" : m.Value=="." ? "?" : m.Value));
		}
		return pattern;
	}

	/// <summary>
	/// WildcardPattern returns regex-type patterns unchanged, so those are written as raw regex
	/// text, also with '*' escaped.
	/// </summary>
	protected override bool AppendFilterStringPart(StringBuilder str)
	{
		str.Append(WildcardPattern.Replace("*","\\*"));
		return true;
	}

	/// <summary>
	/// Equality covers the base state, pattern text and pattern type, but not the file kinds;
	/// GetHashCode mixes the same three values.
	/// </summary>
	protected bool Equals(AbstractPatternFileInfoFilter other)
	{
		return base.Equals(other)&&
			string.Equals(pattern,other.pattern)&&
			patternType==other.patternType;
	}

	public override bool Equals(object obj)
	{
		if (obj==null) return false;
		if (ReferenceEquals(this,obj)) return true;
		AbstractPatternFileInfoFilter other=obj as AbstractPatternFileInfoFilter;
		return other!=null&&Equals(other);
	}

	public override int GetHashCode()
	{
		unchecked
		{
			int result=base.GetHashCode();
			result=(result*397)^pattern.GetHashCode();
			result=(result*397)^(int)patternType;
			return result;
		}
	}

	/// <summary>
	/// A non-empty 'name' attribute is a wildcard and is turned into regex text; otherwise
	/// 'pattern' holds regex text. Without a 'fileTypes' attribute the current kinds stay. The
	/// regex is rebuilt so that it matches the newly read pattern.
	/// </summary>
	protected override void ReadXml(XmlReader reader)
	{
		string wildcardPattern=reader.GetAttribute("name");
		bool wildcardPatternIsRegex=string.IsNullOrEmpty(wildcardPattern);
		if (!wildcardPatternIsRegex) pattern=WildcardToRegex(wildcardPattern);
		else
		{
			wildcardPattern=reader.GetAttribute("pattern");
			if (!string.IsNullOrEmpty(wildcardPattern)) pattern=wildcardPattern;
		}
		ArgumentChecker.CheckNotNull(wildcardPattern,"pattern");
		patternType=wildcardPatternIsRegex ? PatternType.Regex : PatternType.Wildcard;
		string fileTypes=reader.GetAttribute("fileTypes");
		if (!string.IsNullOrEmpty(fileTypes)) SetFileTypesFromString(fileTypes);
		regex=new Regex(pattern);
		base.ReadXml(reader);
	}

	/// <summary>
	/// Mirrors ReadXml and picks the attribute by pattern type.
	/// </summary>
	protected override void WriteXml(XmlWriter writer)
	{
		if (IsWildcard)
		{
			writer.WriteAttributeString("name",WildcardPattern);
		}
		else
		{
			writer.WriteAttributeString("pattern",pattern);
		}
		writer.WriteAttributeString("fileTypes",GetFileTypesString());
		base.WriteXml(writer);
	}
}
}
