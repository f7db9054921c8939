using System;
using System.Linq;
using GardeNo.HardlinkBackup.Engine.FileIterator;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.Engine.FileVariant
{
	/// <summary>
	/// One scanned source root. Its name is the first segment of every file variant name below it;
	/// root path 0 is the source directory, root path i (i &gt; 0) the same source inside the i-th
	/// compared backup set. A shadow copy may replace a root path; OriginalPath keeps the source.
	/// </summary>
	public class BaseEntry : Taggable, IComparable<BaseEntry>
	{
		/// <summary>Name prefix of directories the engine keeps for itself; the scan excludes them.</summary>
		public const string BASEENTRIES_DIRECTORY_NAME = "$baseentries";

		private readonly string name;
		private readonly string[] originalRootPaths;
		private readonly string[] rootPaths;

		public BaseEntry(string name, params string[] rootPaths)
		{
			ArgumentChecker.CheckNotNull(name, nameof(name));
			ArgumentChecker.CheckNotNull(rootPaths, nameof(rootPaths));
			this.name = name;
			this.originalRootPaths = rootPaths.ToArray();
			this.rootPaths = rootPaths.ToArray();
		}

		public string Name => name;

		public int VariantCount => rootPaths.Length;

		/// <summary>The root paths in use (a replaced root path included).</summary>
		public string[] RootPaths => rootPaths.ToArray();

		/// <summary>The source directory as given, never the replacement.</summary>
		public string OriginalPath => originalRootPaths[0];

		public string GetRootPath(int variantIndex) => rootPaths[variantIndex];

		/// <summary>Reads of root path variantIndex go to replacePath from now on (e.g. a shadow copy).</summary>
		public void SetReplaceRootPath(int variantIndex, string replacePath)
		{
			ArgumentChecker.CheckNotNull(replacePath, nameof(replacePath));
			rootPaths[variantIndex] = replacePath;
		}

		/// <summary>The path of a variant name below root path variantIndex, or null for a name of another base entry.</summary>
		public string GetPathForName(int variantIndex, string fullName)
		{
			return GetPathForName(rootPaths[variantIndex], fullName);
		}

		/// <summary>The path of a variant name in the source directory.</summary>
		public string GetOriginalPathForName(string fullName)
		{
			return GetPathForName(0, fullName);
		}

		/// <summary>Maps a path below a replaced root path 0 back onto the source directory; other paths stay.</summary>
		public string GetOriginalNonReplacedPath(string path)
		{
			string relative = GetRelative(rootPaths[0], path);
			return relative == null ? path : Combine(originalRootPaths[0], relative);
		}

		/// <summary>The variant name of a path below root path variantIndex, or null when the path lies outside.</summary>
		public string GetNameForPath(int variantIndex, string path)
		{
			string relative = GetRelative(rootPaths[variantIndex], path);
			return relative == null ? null : Combine(name, relative);
		}

		/// <summary>The variant name of a path below any root path, or null when the path lies outside all.</summary>
		public string GetNameForPath(string path)
		{
			for (int i = 0; i < rootPaths.Length; i++)
			{
				string result = GetNameForPath(i, path);
				if (result != null)
				{
					return result;
				}
			}
			return null;
		}

		public int CompareTo(BaseEntry other)
		{
			return other == null ? 1 : FileNameComparer.CompareDirectoryNames(name, true, other.name, true);
		}

		public override string ToString()
		{
			return name + " -> " + string.Join("; ", rootPaths);
		}

		private string GetPathForName(string rootPath, string fullName)
		{
			ArgumentChecker.CheckNotNull(fullName, nameof(fullName));
			string relative = GetRelative(name, fullName);
			return relative == null ? null : Combine(rootPath, relative);
		}

		/// <summary>"" for the parent itself, the rest for a child, null for anything else.</summary>
		private static string GetRelative(string parent, string path)
		{
			if (path == null || string.IsNullOrEmpty(parent))
			{
				return path;
			}
			if (!PathUtilities.IsParentOrEqual(parent, path))
			{
				return null;
			}
			string suffixed = PathUtilities.GetSuffixedPathName(parent);
			return path.Length <= suffixed.Length ? string.Empty : path.Substring(suffixed.Length);
		}

		private static string Combine(string parent, string relative)
		{
			return relative.Length == 0 ? parent : string.IsNullOrEmpty(parent) ? relative : PathUtilities.CombinePaths(parent, relative);
		}
	}
}
