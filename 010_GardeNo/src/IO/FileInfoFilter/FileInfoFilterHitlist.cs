/*
 * Collects which filters let an entry through and which turned it away during a filter run.
 * Filters append themselves, Add merges another hitlist, and Invert swaps the two lists so that
 * includes become excludes.
 */
using System.Collections.Generic;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;

namespace GardeNo.IO.FileInfoFilter
{
public class FileInfoFilterHitlist
{
	private List<IFileInfoFilter> includes=new List<IFileInfoFilter>();
	private List<IFileInfoFilter> excludes = new List<IFileInfoFilter>();

	public FileInfoFilterHitlist()
	{
	}

	#region Methods

	public void Clear()
	{
		includes.Clear();
		excludes.Clear();
	}

	public void Invert()
	{
		List<IFileInfoFilter> dummy=excludes;
		excludes=includes;
		includes=dummy;
	}

	public void Add(FileInfoFilterHitlist hitlist,bool addIncludes=true,
		bool addExcludes=true)
	{
		if (addIncludes) includes.AddRange(hitlist.Includes);
		if (addExcludes) excludes.AddRange(hitlist.Excludes);
	}

	public void AddInclude(IFileInfoFilter filter)
	{
		ArgumentChecker.CheckNotNull(filter,"filter");
		includes.Add(filter);
	}

	public void AddExclude(IFileInfoFilter filter)
	{
		ArgumentChecker.CheckNotNull(filter,"filter");
		excludes.Add(filter);
	}

	#endregion

	#region Properties

	/// <summary>
	/// Return the live lists, so later changes show through; duplicates are kept.
	/// </summary>
	public IEnumerable<IFileInfoFilter> Includes
	{
		get { return includes; }
	}

	public IEnumerable<IFileInfoFilter> Excludes
	{
		get { return excludes; }
	}

	#endregion

	#region Overrides

	/// <summary>
	/// Includes come first, followed by a comma only when there are any, then the excludes.
	/// </summary>
	public override string ToString()
	{
		return GetType().Name+"["+
			ArrayExtension.ToString<IFileInfoFilter>(includes,";","+:",null)+
			(includes.Count>0 ? "," : string.Empty)+
			ArrayExtension.ToString<IFileInfoFilter>(excludes,";","-:",null)+"]";
	}

	#endregion
}
}
