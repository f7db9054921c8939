/*
 * Passes files whose modification date lies on one side of a limit, then hands them to the group's
 * own filters. The limit is either a fixed calendar date or an age in whole days counted back from
 * today. An age of TimeSpan.MinValue marks fixed-date mode. Parse reads the compact '<' or '>'
 * form, AppendFilterStringPart writes it back, and the XML methods store the same state as date or
 * day-count attributes.
 */
using System;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Collections.Generic;
using System.Globalization;
using GardeNo.Utilities;
using GardeNo.Utilities.Serialization;
using GardeNo.IO.FileInfo;

namespace GardeNo.IO.FileInfoFilter
{
[XmlRoot(ElementName="fileagefilter",
	Namespace="http://www.ixtefen.net/fileinfofilter/V1")]
public class FileAgeFileInfoFilter : GroupFileInfoFilter, IXmlSerializable
{
	private bool before;
	private DateTime refDate;
	private TimeSpan age;

	static FileAgeFileInfoFilter()
	{
		AddXmlKnowType<FileAgeFileInfoFilter>("fileagefilter");
	}

	private FileAgeFileInfoFilter() : this(null,false,DateTime.MinValue,
		TimeSpan.Zero)
	{
	}

	/// <summary>
	/// Only the date part of refDate is kept. A real date forces age to the MinValue marker.
	/// Otherwise the age becomes whole days with the sign dropped, so -3.5 days becomes 3 days.
	/// </summary>
	private FileAgeFileInfoFilter(string name,bool before,DateTime refDate,
		TimeSpan age) : base(name)
	{
		this.before=before;
		this.refDate=refDate.Date;
		this.age=(refDate==DateTime.MinValue ? TimeSpan.FromDays(
			Math.Abs(age.Days)) : TimeSpan.MinValue);
	}

	protected override string CalculateGenericName()
	{
		StringBuilder str=new StringBuilder();
		// In age mode the sign is flipped for display: an older-than filter of 30 days, where
		// before is true, shows as >30D.
		bool refDateSet=age.Equals(TimeSpan.MinValue);
		bool beforeB=refDateSet ? before : !before;
		if (beforeB) str.Append('<');
		else str.Append('>');
		str.Append(refDateSet ? refDate.ToString("yyyy-MM-dd") :
			string.Format("{0}D",age.Days));
		return str.ToString();
	}

	public static FileAgeFileInfoFilter CreateOlder(DateTime refDate)
	{
		return new FileAgeFileInfoFilter(null,true,refDate,TimeSpan.MinValue);
	}

	public static FileAgeFileInfoFilter CreateOlder(TimeSpan age)
	{
		return new FileAgeFileInfoFilter(null,true,DateTime.MinValue,age);
	}

	public static FileAgeFileInfoFilter CreateYounger(DateTime refDate)
	{
		return new FileAgeFileInfoFilter(null,false,refDate,TimeSpan.MinValue);
	}

	public static FileAgeFileInfoFilter CreateYounger(TimeSpan age)
	{
		return new FileAgeFileInfoFilter(null,false,DateTime.MinValue,age);
	}

	public bool Before
	{
		get { return before; }
	}

	public DateTime RefDate
	{
		get { return refDate; }
	}

	public TimeSpan Age
	{
		get { return age; }
	}

	public bool IsAgeSet
	{
		get { return !age.Equals(TimeSpan.MinValue); }
	}

	/// <summary>
	/// Accepts text that starts with '&lt;' (before) or '&gt;' (after). A trailing D means a day
	/// count. Otherwise a date is tried first, and if that fails the same text is read as whole
	/// days, so &gt;0030D and &gt;30 both give 30 days. Returns null when neither reads, and skips
	/// any nested part the factory cannot parse.
	/// </summary>
	internal static FileAgeFileInfoFilter Parse(string filterString,
		bool asPart,ICreateFileInfoFilter createGroupFileInfoFilter)
	{
		ArgumentChecker.CheckNotNull(filterString,"filterString");
		ArgumentChecker.CheckNotNull(createGroupFileInfoFilter,
			"createGroupFileInfoFilter");
		ParsePosition text;
		IList<ParsePosition> patternStrings=PrepareParsing(filterString,asPart,
			true,out string name,out text);
		if (patternStrings==null||text==null||
			(!text.Text.StartsWith("<")&&!text.Text.StartsWith(">"))) return null;
		bool before=text.Text.StartsWith("<");
		bool daysSuffix=text.Text.EndsWith("D",StringComparison.OrdinalIgnoreCase);
		DateTime refDate=DateTime.MinValue;
		TimeSpan age=TimeSpan.MinValue;
		string refDateValue;
		if (daysSuffix)
		{
			refDateValue=text.Text.Substring(1,text.Text.Length-2).Trim();
		}
		else
		{
			refDateValue=text.Text.Substring(1).Trim();
			try
			{
				refDate=DateTime.Parse(refDateValue);
			}
			catch {}
		}
		if (refDate.Equals(DateTime.MinValue))
		{
			try
			{
				age=TimeSpan.FromDays(int.Parse(refDateValue,
					NumberStyles.AllowThousands|NumberStyles.AllowDecimalPoint));
			}
			catch {}
		}
		if (refDate.Equals(DateTime.MinValue)&&age.Equals(TimeSpan.MinValue))
		{
			return null;
		}
		FileAgeFileInfoFilter result=new FileAgeFileInfoFilter(name,before,refDate,
			age);
		foreach (ParsePosition patternStr in patternStrings)
		{
			IFileInfoFilter patternFileInfoFilter=createGroupFileInfoFilter.Parse(
				patternStr,true);
			if (patternFileInfoFilter!=null)
			{
				result.Add(patternFileInfoFilter);
			}
		}
		return result;
	}

	/// <summary>
	/// Only files whose modification time has been loaded are tested.
	/// </summary>
	public override bool Applies(IFileInfo fileInfo,string fullName=null)
	{
		return fileInfo.FileType.IsFile()&&fileInfo.IsFillLevelAtLeast(
			FileInfoFillLevel.ModificationTime);
	}

	/// <summary>
	/// Compares dates only, against today minus the age or against the fixed date. Both bounds are
	/// inclusive, so a file dated exactly on the limit passes both a before and an after filter. A
	/// miss is recorded as an exclusion by this filter.
	/// </summary>
	protected override IFileInfo DoFilter(IFileInfo fileInfo,string fullName,
		FileInfoFilterHitlist hitlist=null)
	{
		DateTime fileTime=fileInfo.Attributes.ModificationTime.Date;
		DateTime refDate2=IsAgeSet ? DateTime.Now.Subtract(age).Date : RefDate;
		int compareResult=fileTime.CompareTo(refDate2);
		if ((compareResult<=0&&Before)||(compareResult>=0&&!Before))
		{
			return base.DoFilter(fileInfo,fullName,hitlist);
		}
		if (hitlist!=null) hitlist.AddExclude(this);
		return null;
	}

	protected override bool AppendFilterStringPart(StringBuilder str)
	{
		str.Append(Before ? '<' : '>');
		if (IsAgeSet)
		{
			// A four-digit day count, so 30 days is written as 0030D, which Parse reads back.
			str.Append(Age.Days.ToString("0000"));
			str.Append('D');
		}
		else
		{
			str.Append(RefDate.ToString("yyyy-MM-dd"));
		}
		return true;
	}

	/// <summary>
	/// Adds the age condition to the group's equality, so a group can hold several age filters.
	/// </summary>
	public override bool Equals(object obj)
	{
		FileAgeFileInfoFilter other=obj as FileAgeFileInfoFilter;
		return other!=null&&base.Equals(obj)&&before==other.before&&refDate==other.refDate&&
			age==other.age;
	}

	#region IXmlSerializable Member

	XmlSchema IXmlSerializable.GetSchema()
	{
		return null; // reserved and should return null
	}

	/// <summary>
	/// Tries 'before' and then 'after' as a date. Without either, 'days' means before and 'ageDays'
	/// means after. If none of them is present, the current state is left unchanged.
	/// </summary>
	void IXmlSerializable.ReadXml(XmlReader reader)
	{
		reader.CheckOnStartElement("fileagefilter");
		bool before=true;
		DateTime refDate=reader.GetAttributeAsDate("before");
		if (refDate==DateTime.MinValue)
		{
			before=false;
			refDate=reader.GetAttributeAsDate("after");
		}
		if (refDate!=DateTime.MinValue)
		{
			this.before=before;
			this.refDate=refDate;
			this.age=TimeSpan.MinValue;
		}
		else
		{
			before=true;
			int age=reader.GetAttributeAsInt("days",-1);
			if (age<0)
			{
				before=false;
				age=reader.GetAttributeAsInt("ageDays",-1);
			}
			if (age>=0)
			{
				this.before=before;
				this.age=TimeSpan.FromDays(age);
			}
		}
		base.ReadXml(reader);
		reader.ReadEndElement("fileagefilter");
	}

	void IXmlSerializable.WriteXml(XmlWriter writer)
	{
		// Date mode is checked first; in age mode refDate is DateTime.MinValue, because the
		// constructor keeps the date part of the MinValue it was given.
		if (refDate!=DateTime.MinValue)
		{
			writer.SetAttributeAsDate(before ? "before" : "after",refDate);
		}
		else if (age!=TimeSpan.MinValue)
		{
			writer.SetAttributeAsInt(before ? "days" : "ageDays",age.Days,0);
		}
		base.WriteXml(writer);
	}

	#endregion
}
}
