/*
 * A filter whose result never depends on the file. The TRUE instance passes every entry through
 * and the FALSE instance rejects it, and neither touches the hitlist. The private constructor
 * limits the class to these two shared instances.
 */
using System;
using System.Text;
using GardeNo.IO.FileInfo;

namespace GardeNo.IO.FileInfoFilter
{
public class ConstantFileInfoFilter : AbstractFileInfoFilter
{
	private readonly bool constantValue;

	private ConstantFileInfoFilter(string name,bool constantValue) : base(name)
	{
		this.constantValue=constantValue;
	}

	public static readonly ConstantFileInfoFilter TRUE_FILTER=
		new ConstantFileInfoFilter("TRUE",true);
	public static readonly ConstantFileInfoFilter FALSE_FILTER=
		new ConstantFileInfoFilter("FALSE",false);

	protected override IFileInfo DoFilter(IFileInfo fileInfo,string fullName,
		FileInfoFilterHitlist hitlist=null)
	{
		return constantValue ? fileInfo : null;
	}

	/// <summary>
	/// The full form wraps the value as {F=name:True}; as a part, only True or False is written.
	/// </summary>
	public override string GetFilterString(bool asPart=false)
	{
		StringBuilder sb=new StringBuilder();
		if (!asPart)
		{
			sb.Append("{F=");
			if (!string.IsNullOrEmpty(Name))
			{
				sb.Append(Name);
				sb.Append(':');
			}
		}
		sb.Append(constantValue);
		if (!asPart) sb.Append('}');
		return sb.ToString();
	}

	public override bool Equals(object obj)
	{
		if (obj==null) return false;
		if (ReferenceEquals(this,obj)) return true;
		// Requires exactly the same runtime type, as well as the same value.
		if (obj.GetType()!=GetType()) return false;
		return base.Equals(obj)&&constantValue==((ConstantFileInfoFilter)obj).
			constantValue;
	}

	public override int GetHashCode()
	{
		unchecked
		{
			int hashCode=base.GetHashCode();
			hashCode=(hashCode*397)^constantValue.GetHashCode();
			return hashCode;
		}
	}
}
}
