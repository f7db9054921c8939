/*
 * Maps registered root folders to names. It uses the nearest registered ancestor of a path to
 * build the full name that filtering works with. RegisterRoot fills the table, GetRootName walks
 * up from a path to find a root, and DoFilter computes the full name whenever the caller passes
 * none.
 */
using System.Collections.Generic;
using GardeNo.Utilities;
using GardeNo.IO.FileInfo;

namespace GardeNo.IO.FileInfoFilter
{
public class AbstractRootNameGroupFileInfoFilter : AbstractGroupFileInfoFilter
{
	private readonly Dictionary<string, string> roots=new
		Dictionary<string,string>();

	protected AbstractRootNameGroupFileInfoFilter(string name) : base(name)
	{
	}

	/// <summary>
	/// Paths are cleaned before storing, so one folder written in different ways shares one key;
	/// registering it again replaces the name, and a null name is allowed.
	/// </summary>
	public void RegisterRoot(string path,string name=null)
	{
		ArgumentChecker.CheckNotNull(path,"path");
		path=PathUtilities.GetCleanPathName(path);
		if (roots.ContainsKey(path))
		{
			roots[path]=name;
			return;
		}
		roots.Add(path,name);
	}

	public void ClearRoots()
	{
		roots.Clear();
	}

	/// <summary>
	/// Climbs parent by parent until a registered path is found; when none is, it returns null and
	/// sets a null name.
	/// </summary>
	private string GetRootName(string path,out string rootName)
	{
		ArgumentChecker.CheckNotNull(path,"path");
		path=PathUtilities.GetCleanPathName(path);
		while (!string.IsNullOrEmpty(path))
		{
			if (roots.TryGetValue(path,out rootName)) return path;
			path=PathUtilities.GetParentPath(path,false);
		}
		rootName=null;
		return null;
	}

	public string GetFullName(string targetPath,bool isDirectory,bool isEntering=true)
	{
		string rootName;
		return FullName.GetFullName(GetRootName(targetPath,out rootName),rootName,
			targetPath,isDirectory,isEntering);
	}

	protected override IFileInfo DoFilter(IFileInfo fileInfo,string fullName,
		FileInfoFilterHitlist hitlist=null)
	{
		ArgumentChecker.CheckNotNull(fileInfo,"fileInfo");
		if (string.IsNullOrEmpty(fullName))
		{
			fullName=GetFullName(fileInfo.FilePath,fileInfo.FileType.IsDirectory());
		}
		return base.DoFilter(fileInfo,fullName,hitlist);
	}
}
}
