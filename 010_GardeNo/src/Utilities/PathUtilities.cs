using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GardeNo.Utilities
{
	/// <summary>
	/// Path name helpers, usable as static calls or as string extensions. Both '\' and '/' count as
	/// separators, so Windows paths (drive, UNC and "\\?\" long forms) and Mono's paths on Linux are
	/// handled alike; a separator that is added follows the style the path already uses.
	/// A root ("C:\", "\\server\share\", "\\?\C:\", "/") keeps its trailing separator when cleaned.
	/// </summary>
	public static class PathUtilities
	{
		public static readonly char DIRECTORY_SEPARATOR_CHAR = Path.DirectorySeparatorChar;
		public static readonly string DIRECTORY_SEPARATOR = DIRECTORY_SEPARATOR_CHAR.ToString();
		public static readonly char[] HostSeparatorChars = { '\\', '/' };
		public const string THIS_DIR_STRING = ".", PARENT_DIR_STRING = "..";
		public const string DIRECTORY_CURRENT = THIS_DIR_STRING, DIRECTORY_PARENT = PARENT_DIR_STRING;
		/// <summary>Wildcard appended to directory patterns (after a separator) to match the directory and all below it.</summary>
		public const string DIRECTORY_MARK = "*";
		/// <summary>Step token for GetRelativePath that can never be a file name.</summary>
		public const string ROOT_MARKER = "<root>";

		const string LONG_PREFIX = @"\\?\", DEVICE_PREFIX = @"\\.\", LONG_UNC_PREFIX = @"\\?\UNC\", GLOBALROOT_PREFIX = @"\\?\GLOBALROOT\";
		static readonly char[] InvalidNameChars = "\"<>|:*?\\/".Concat(Enumerable.Range(0, 32).Select(i => (char)i)).ToArray();
		static readonly StringComparison Comparison = Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

		static bool IsSeparator(char c) => c == '\\' || c == '/';

		static bool IsDrive(string path) => path.Length > 1 && path[1] == ':' && char.IsLetter(path[0]);

		static string SeparatorOf(string path) => path.IndexOf('\\') >= 0 ? "\\" : path.IndexOf('/') >= 0 ? "/" : DIRECTORY_SEPARATOR;

		static string Rest(string path, string root) => path.Substring(Math.Min(root.Length, path.Length));

		/// <summary>The root of a path with its trailing separator, or "" for a relative path.</summary>
		public static string GetRootPath(this string path)
		{
			if (string.IsNullOrEmpty(path)) return string.Empty;
			int end, names;
			if (path.StartsWith(LONG_UNC_PREFIX, StringComparison.OrdinalIgnoreCase)) { end = LONG_UNC_PREFIX.Length; names = 2; }
			else if (IsGlobalRootPath(path)) { end = GLOBALROOT_PREFIX.Length; names = 2; }
			else if (path.StartsWith(LONG_PREFIX) || path.StartsWith(DEVICE_PREFIX)) { end = LONG_PREFIX.Length; names = 1; }
			else if (path.StartsWith(@"\\")) { end = 2; names = 2; }
			else if (IsDrive(path)) { end = 0; names = 1; }
			else return IsSeparator(path[0]) ? path.Substring(0, 1) : string.Empty;
			for (int i = 0; i < names; i++)
			{
				int separator = path.IndexOfAny(HostSeparatorChars, end);
				if (separator < 0) return GetSuffixedPathName(path);
				end = separator + 1;
			}
			return path.Substring(0, end);
		}

		/// <summary>The path without trailing separators (a root keeps its separator).</summary>
		public static string GetCleanPathName(this string path)
		{
			if (string.IsNullOrEmpty(path)) return path;
			string root = GetRootPath(path), clean = path.TrimEnd(HostSeparatorChars);
			return clean.Length < root.Length ? root : clean;
		}

		/// <summary>The path ending with a separator.</summary>
		public static string GetSuffixedPathName(this string path)
		{
			return string.IsNullOrEmpty(path) || IsSeparator(path[path.Length - 1]) ? path : path + SeparatorOf(path);
		}

		public static string CombinePaths(this string path, string name)
		{
			if (string.IsNullOrEmpty(path)) return name;
			if (string.IsNullOrEmpty(name)) return path;
			return path.TrimEnd(HostSeparatorChars) + SeparatorOf(path) + name.TrimStart(HostSeparatorChars);
		}

		/// <summary>Name and extension joined with a dot (unless the extension brings its own).</summary>
		public static string CombineFileName(this string name, string extension)
		{
			return string.IsNullOrEmpty(extension) ? name : name + (extension[0] == '.' ? string.Empty : ".") + extension;
		}

		/// <summary>The parent directory, "" for a root or a single name; suffixed or clean.</summary>
		public static string GetParentPath(this string path, bool suffixed = false)
		{
			if (path == null) return null;
			string clean = GetCleanPathName(path), root = GetRootPath(clean);
			if (clean.Length <= root.Length) return string.Empty;
			int separator = clean.LastIndexOfAny(HostSeparatorChars);
			string parent = separator < root.Length ? root : clean.Substring(0, separator);
			return suffixed ? GetSuffixedPathName(parent) : GetCleanPathName(parent);
		}

		/// <summary>The last name of the path, trailing separators ignored ("D:\" gives "D:").</summary>
		public static string GetLastPathSegment(this string path)
		{
			if (path == null) return null;
			string trimmed = path.TrimEnd(HostSeparatorChars);
			return trimmed.Substring(trimmed.LastIndexOfAny(HostSeparatorChars) + 1);
		}

		public static string GetFileName(this string path, bool includeExtension = true)
		{
			string name = GetLastPathSegment(path);
			int dot = name == null || includeExtension ? -1 : name.LastIndexOf('.');
			return dot > 0 ? name.Substring(0, dot) : name;
		}

		/// <summary>The extension of the file name ("" if none), with or without its dot.</summary>
		public static string GetFileExtension(this string path, bool withDot = false)
		{
			string name = GetLastPathSegment(path) ?? string.Empty;
			int dot = name.LastIndexOf('.');
			return dot < 0 ? string.Empty : name.Substring(withDot ? dot : dot + 1);
		}

		public static string[] GetPathSegments(this string path, int start = 0)
		{
			return (path ?? string.Empty).Split(HostSeparatorChars, StringSplitOptions.RemoveEmptyEntries).Skip(start).ToArray();
		}

		public static string GetPath(string[] segments, int start, int count)
		{
			return string.Join(DIRECTORY_SEPARATOR, segments, start, count);
		}

		/// <summary>
		/// The path relative to basePath: a relativeIndicator step for each level up, then the rest of
		/// path; thisDirIndicator (if given) leads a path at or below basePath. Paths on different
		/// roots are returned unchanged. Equal paths give "" (or thisDirIndicator).
		/// </summary>
		public static string GetRelativePath(this string basePath, string path, string thisDirIndicator = null, string relativeIndicator = PARENT_DIR_STRING)
		{
			string[] baseSegments = GetPathSegments(basePath), segments = GetPathSegments(path);
			int common = 0;
			while (common < baseSegments.Length && common < segments.Length && string.Equals(baseSegments[common], segments[common], Comparison)) common++;
			string baseRoot = GetRootPath(basePath), root = GetRootPath(path);
			if (common == 0 && baseRoot.Length > 0 && root.Length > 0 && !string.Equals(baseRoot, root, Comparison)) return path;
			var steps = Enumerable.Repeat(relativeIndicator, baseSegments.Length - common).Concat(segments.Skip(common));
			if (thisDirIndicator != null && common == baseSegments.Length) steps = new[] { thisDirIndicator }.Concat(steps);
			return string.Join(SeparatorOf(path), steps);
		}

		/// <summary>As above; with <paramref name="withThisDirPrefix"/> a path below basePath starts with ".\".</summary>
		public static string GetRelativePath(this string basePath, string path, bool withThisDirPrefix)
		{
			return GetRelativePath(basePath, path, withThisDirPrefix ? THIS_DIR_STRING : null);
		}

		/// <summary>Resolves "." and ".." steps.</summary>
		public static string NormalizePath(this string path)
		{
			if (path == null) return null;
			string root = GetRootPath(path);
			var result = new List<string>();
			foreach (string segment in GetPathSegments(Rest(path, root)))
			{
				if (segment == PARENT_DIR_STRING && result.Count > 0 && result[result.Count - 1] != PARENT_DIR_STRING) result.RemoveAt(result.Count - 1);
				else if (segment == PARENT_DIR_STRING ? root.Length == 0 : segment != THIS_DIR_STRING) result.Add(segment);
			}
			return root + string.Join(SeparatorOf(path), result);
		}

		/// <summary>True if <paramref name="path"/> is <paramref name="parent"/> or lies below it.</summary>
		public static bool IsParentOrEqual(this string parent, string path)
		{
			return GetSuffixedPathName(path).Replace('/', '\\').StartsWith(GetSuffixedPathName(parent).Replace('/', '\\'), Comparison);
		}

		public static bool IsAbsolute(this string path) => GetRootPath(path).Length > 0;

		public static bool IsUNCPath(this string path)
		{
			return path != null && (path.StartsWith(LONG_UNC_PREFIX, StringComparison.OrdinalIgnoreCase) || path.StartsWith(@"\\") && !path.StartsWith(LONG_PREFIX) && !path.StartsWith(DEVICE_PREFIX));
		}

		public static bool IsGlobalRootPath(this string path) => path != null && path.StartsWith(GLOBALROOT_PREFIX, StringComparison.OrdinalIgnoreCase);

		/// <summary>True for a relative path, which has no drive, UNC, long-path or root prefix.</summary>
		public static bool HasSimpleDirectoryPrefix(this string path) => GetRootPath(path).Length == 0;

		/// <summary>The prefix before the first name: a "\\?\" form or the leading separators.</summary>
		public static string GetPathPrefix(this string path)
		{
			if (path == null) return string.Empty;
			if (path.StartsWith(LONG_UNC_PREFIX, StringComparison.OrdinalIgnoreCase)) return path.Substring(0, LONG_UNC_PREFIX.Length);
			if (path.StartsWith(LONG_PREFIX) || path.StartsWith(DEVICE_PREFIX)) return path.Substring(0, LONG_PREFIX.Length);
			return path.Substring(0, path.Length - path.TrimStart(HostSeparatorChars).Length);
		}

		/// <summary>The Windows long form ("\\?\C:\..", "\\?\UNC\server\.."); other paths (e.g. Linux ones) are returned unchanged.</summary>
		public static string GetLongPath(this string path)
		{
			if (path == null || path.StartsWith(LONG_PREFIX) || path.StartsWith(DEVICE_PREFIX)) return path;
			if (IsUNCPath(path)) return LONG_UNC_PREFIX + path.Substring(2);
			return path.Length > 2 && IsDrive(path) && IsSeparator(path[2]) ? LONG_PREFIX + path : path;
		}

		/// <summary>The usual form of a "\\?\" drive or UNC path; other paths are returned unchanged.</summary>
		public static string GetShortPath(this string path)
		{
			if (path == null) return null;
			if (path.StartsWith(LONG_UNC_PREFIX, StringComparison.OrdinalIgnoreCase)) return @"\\" + path.Substring(LONG_UNC_PREFIX.Length);
			return path.StartsWith(LONG_PREFIX) && IsDrive(path.Substring(LONG_PREFIX.Length)) ? path.Substring(LONG_PREFIX.Length) : path;
		}

		/// <summary>
		/// For a path ("dir\file:stream[:$DATA]") the stream part with its leading ':' (null if none) and
		/// the file name without it; for a bare stream name (isPath false) the name without a leading ':'.
		/// </summary>
		public static string GetAlternativeDataStreamName(this string path, bool isPath, out string file)
		{
			int start = path.LastIndexOfAny(HostSeparatorChars) + 1;
			int colon = isPath ? path.IndexOf(':', start == 0 && IsDrive(path) ? 2 : start) : -1;
			file = colon < 0 ? path.Substring(start) : path.Substring(start, colon - start);
			return !isPath ? path.TrimStart(':') : colon < 0 ? null : path.Substring(colon);
		}

		public static string GetAlternativeDataStreamName(this string path, bool isPath = true) => GetAlternativeDataStreamName(path, isPath, out _);

		/// <summary>True for a path with a stream part, or (isPath false) for a name stored with its leading ':'.</summary>
		public static bool IsAlternativeDataStreamName(this string path, bool isPath = true)
		{
			return isPath ? GetAlternativeDataStreamName(path, true) != null : path.StartsWith(":");
		}

		public static string GetFilePathForAlternativeDataStream(this string filePath, string streamName)
		{
			return filePath + ":" + streamName.TrimStart(':');
		}

		/// <summary>The path of the stream under a renamed stream name ("_" + name).</summary>
		public static string GetRenameFilePathForAlternativeDataStream(this string filePath, string streamName)
		{
			return GetFilePathForAlternativeDataStream(filePath, "_" + streamName.TrimStart(':'));
		}

		/// <summary>A file name without separators or characters invalid on Windows; '*' and '?' only if allowed.</summary>
		public static bool IsValidFilename(this string name, bool allowWildcards)
		{
			return !string.IsNullOrEmpty(name) && !name.Any(c => InvalidNameChars.Contains(c) && !(allowWildcards && (c == '*' || c == '?')));
		}

		/// <summary>
		/// A path whose names are all valid file names; a bare drive name ("D:") only if allowDriveLetter,
		/// a root prefix only if allowRooted, and at most maxLength characters (if not negative).
		/// </summary>
		public static bool IsValidPathName(this string path, bool allowDriveLetter, bool allowWildcards = true, bool allowRooted = true, int maxLength = -1)
		{
			if (string.IsNullOrEmpty(path) || maxLength >= 0 && path.Length > maxLength) return false;
			if (path.Length == 2 && IsDrive(path)) return allowDriveLetter;
			string root = GetRootPath(path);
			return (root.Length == 0 || allowRooted) && GetPathSegments(Rest(path, root)).All(s => IsValidFilename(s, allowWildcards));
		}
	}
}
