/*
 * Filters the entries of a file iteration by four wildcard lists: directories to include and
 * exclude, and files to include and exclude. Each list is kept as an ObservableCollection of
 * Wildcard objects and is also exposed as a sorted string array. Serialization reads and writes
 * that array form, and Equals compares it. When an iterator asks GetFilteredName about an entry,
 * directories go to FilterDirectory, which rebuilds each pattern against BaseName, and files go to
 * FilterFile, which matches the stored wildcards against the bare file name. In both, a non-empty
 * include list must match at least once, and any exclude match rejects the entry.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using GardeNo.IO.FileInfo;
using System.Runtime.Serialization;
using GardeNo.HardlinkBackup.Engine.IO;
using System.Xml.Serialization;
using GardeNo.Transfer;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;

namespace GardeNo.HardlinkBackup.Engine.TO.BackupDefinition
{
	/// <summary>
	/// The KnownType entries declare the string arrays and wildcard collections the data-contract
	/// serializer may meet in the property values.
	/// </summary>
	[KnownType(typeof(string[]))]
	[KnownType(typeof(ObservableCollection<Wildcard>))]
	[Serializable]
	[XmlRoot(ElementName = "filter")]
	[DataContract]
	public class FileFilterTO : AbstractDeepTO, FileIterator.IFileFilter, IEquatable<FileFilterTO>
	{
		/// <summary>
		/// Each wildcard property is registered with a factory lambda, and each call of it yields a
		/// new empty collection.
		/// </summary>
		public static readonly PropertyDefinition DIRECTORY_INCLUDE_WILDCARDS_PROPERTY =
			PropertyDefinition.Register<ObservableCollection<Wildcard>, FileFilterTO>("DirectoryIncludeWildcards", () => new ObservableCollection<Wildcard>());

		public static readonly PropertyDefinition DIRECTORY_EXCLUDE_WILDCARDS_PROPERTY =
			PropertyDefinition.Register<ObservableCollection<Wildcard>, FileFilterTO>("DirectoryExcludeWildcards", () => new ObservableCollection<Wildcard>());

		public static readonly PropertyDefinition FILE_INCLUDE_WILDCARDS_PROPERTY =
			PropertyDefinition.Register<ObservableCollection<Wildcard>, FileFilterTO>("FileIncludeWildcards", () => new ObservableCollection<Wildcard>());

		public static readonly PropertyDefinition FILE_EXCLUDE_WILDCARDS_PROPERTY =
			PropertyDefinition.Register<ObservableCollection<Wildcard>, FileFilterTO>("FileExcludeWildcards", () => new ObservableCollection<Wildcard>());

		/// <summary>
		/// There is no setter, so callers edit the list in place; XmlIgnore leaves serialization to
		/// DirectoryIncludePatterns.
		/// </summary>
		[XmlIgnore]
		public IList<Wildcard> DirectoryIncludeWildcards
		{
			get => GetPropertyValue<ObservableCollection<Wildcard>>(DIRECTORY_INCLUDE_WILDCARDS_PROPERTY);
		}

		[DataMember]
		[XmlArray(ElementName = "directoriesIncluded")]
		[XmlArrayItem(ElementName = "pattern", Type = typeof(string))]
		public string[] DirectoryIncludePatterns
		{
			// Builds a fresh sorted copy on every read, so edits to the returned array do not
			// reach the list, and the same patterns added in a different order give the same
			// array.
			get
			{
				string[] items = DirectoryIncludeWildcards.Select(e => e.ToString()).ToArray();
				Array.Sort(items);
				return items;
			}

			set
			{
				// The setter replaces the whole list: it clears it, compiles each string as a
				// case-insensitive Wildcard, then raises a change under the pattern property's
				// name, while the collection raises its own events for the clear and each add.
				DirectoryIncludeWildcards.Clear();
				foreach (var item in value)
				{
					DirectoryIncludeWildcards.Add(new Wildcard(item, System.Text.RegularExpressions.RegexOptions.IgnoreCase));
				}
				FirePropertyChanged("DirectoryIncludePatterns");
			}
		}

		[XmlIgnore]
		public IList<Wildcard> DirectoryExcludeWildcards
		{
			get => GetPropertyValue<ObservableCollection<Wildcard>>(DIRECTORY_EXCLUDE_WILDCARDS_PROPERTY);
		}

		[DataMember]
		[XmlArray(ElementName = "directoriesExcluded")]
		[XmlArrayItem(ElementName = "pattern", Type = typeof(string))]
		public string[] DirectoryExcludePatterns
		{
			get
			{
				string[] items = DirectoryExcludeWildcards.Select(e => e.ToString()).ToArray();
				Array.Sort(items);
				return items;
			}
			
			set
			{
				DirectoryExcludeWildcards.Clear();
				foreach (var item in value)
				{
					DirectoryExcludeWildcards.Add(new Wildcard(item, System.Text.RegularExpressions.RegexOptions.IgnoreCase));
				}
				FirePropertyChanged("DirectoryExcludePatterns");
			}
		}

		[XmlIgnore]
		public IList<Wildcard> FileIncludeWildcards
		{
			get => GetPropertyValue<ObservableCollection<Wildcard>>(FILE_INCLUDE_WILDCARDS_PROPERTY);
		}

		[XmlArray(ElementName = "filesIncluded")]
		[DataMember]
		[XmlArrayItem(ElementName = "pattern", Type = typeof(string))]
		public string[] FileIncludePatterns
		{
			get
			{
				string[] items = FileIncludeWildcards.Select(e => e.ToString()).ToArray();
				Array.Sort(items);
				return items;
			}

			set
			{
				FileIncludeWildcards.Clear();
				foreach (var item in value)
				{
					FileIncludeWildcards.Add(new Wildcard(item, System.Text.RegularExpressions.RegexOptions.IgnoreCase));
				}
				FirePropertyChanged("FileIncludePatterns");
			}
		}

		[XmlIgnore]
		public IList<Wildcard> FileExcludeWildcards
		{
			get => GetPropertyValue<ObservableCollection<Wildcard>>(FILE_EXCLUDE_WILDCARDS_PROPERTY);
		}

		[XmlArray(ElementName = "filesExcluded")]
		[XmlArrayItem(ElementName = "pattern", Type = typeof(string))]
		[DataMember]
		public string[] FileExcludePatterns
		{
			get
			{
				string[] items = FileExcludeWildcards.Select(e => e.ToString()).ToArray();
				Array.Sort(items);
				return items;
			}
			
			set
			{
				FileExcludeWildcards.Clear();
				foreach (var item in value)
				{
					FileExcludeWildcards.Add(new Wildcard(item, System.Text.RegularExpressions.RegexOptions.IgnoreCase));
				}
				FirePropertyChanged("FileExcludePatterns");
			}
		}

		#region Additional filter properties

		/// <summary>
		/// Used only to prefix directory patterns in PrepareDirectoryPattern; XmlIgnore keeps it
		/// out of XML, and Equals does not compare it.
		/// </summary>
		[DataMember]
		[XmlIgnore]
		public string BaseName { get; set; }

		#endregion Additional filter properties

		/// <summary>
		/// Anchors a stored directory pattern at BaseName and makes it end in DIRECTORY_MARK. A
		/// pattern that already starts with BaseName plus a separator is kept, one starting with
		/// DIRECTORY_MARK is appended to BaseName directly, and any other is joined with
		/// CombinePaths. For example, BaseName "data" and pattern "tmp" give CombinePaths("data",
		/// "tmp") followed by DIRECTORY_SEPARATOR and DIRECTORY_MARK.
		/// </summary>
		private string PrepareDirectoryPattern(string pattern)
		{
			string result;

			if (string.IsNullOrEmpty(BaseName))
			{
				result = pattern;
			}
			else if (pattern.StartsWith(BaseName + PathUtilities.DIRECTORY_SEPARATOR))
			{
				result = pattern;
			}
			else if (pattern.StartsWith(PathUtilities.DIRECTORY_MARK))
			{
				result = BaseName + pattern;
			}
			else
			{
				result = PathUtilities.CombinePaths(BaseName, pattern);
			}

			// The mark is appended at most once: after a trailing separator it goes on directly,
			// otherwise a separator is inserted first.
			if (!result.EndsWith(PathUtilities.DIRECTORY_MARK))
			{
				if (result.EndsWith(PathUtilities.DIRECTORY_SEPARATOR))
				{
					result = result + PathUtilities.DIRECTORY_MARK;
				}
				else
				{
					result = result + PathUtilities.DIRECTORY_SEPARATOR + PathUtilities.DIRECTORY_MARK;
				}
			}

			return result;
		}

		/// <summary>
		/// Determins if the directory shall be part of the retrieved files list
		/// </summary>
		public bool FilterDirectory(string root, string directory)
		{
			// Lower-casing the suffixed path lines it up with the case-insensitive wildcards.
			directory = PathUtilities.GetSuffixedPathName(directory).ToLowerInvariant();

			// The directory is also tested with a leading separator, letting patterns that begin
			// with one match as well.
			string directorySlashed = PathUtilities.DIRECTORY_SEPARATOR + directory;

			// The stored Wildcard objects are not used here, because each pattern must first pass
			// through PrepareDirectoryPattern; the sorted array is rebuilt on each read of the
			// property.
			if (DirectoryIncludePatterns.Length > 0)
			{
				bool foundMatch = false;

				foreach (string p in DirectoryIncludePatterns)
				{
					Wildcard pattern = new Wildcard(PrepareDirectoryPattern(p), System.Text.RegularExpressions.RegexOptions.IgnoreCase);

					// The loop does not stop at the first hit; a hit in either form keeps the
					// directory in the running.
					if (pattern.IsMatch(directory) || pattern.IsMatch(directorySlashed))
					{
						foundMatch = true;
					}
				}

				if (!foundMatch)
				{
					return false;
				}
			}

			// Exclusion wins over inclusion: a directory that matches both lists is rejected, and
			// an empty exclude list rejects nothing.
			foreach (string p in DirectoryExcludePatterns)
			{
				Wildcard pattern = new Wildcard(PrepareDirectoryPattern(p), System.Text.RegularExpressions.RegexOptions.IgnoreCase);

				if (pattern.IsMatch(directory) || pattern.IsMatch(directorySlashed))
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Determins if the file shall be part of the retrieved files list
		/// </summary>
		public bool FilterFile(string root, string directory, string file)
		{
			// Unlike FilterDirectory, this matches the stored Wildcard objects directly against
			// the file name alone, with no BaseName prefix; an empty include list admits every
			// file.
			if (FileIncludeWildcards.Count > 0)
			{
				bool foundMatch = false;
				
				foreach (Wildcard pattern in FileIncludeWildcards)
				{
					if (pattern.IsMatch(file))
					{
						foundMatch = true;
					}
				}

				if (!foundMatch)
				{
					return false;
				}
			}
			
			// Any exclude hit rejects the file even when an include pattern matched.
			foreach (Wildcard pattern in FileExcludeWildcards)
			{
				if (pattern.IsMatch(file))
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Two filters are equal when all four sorted pattern arrays match, so pattern order does
		/// not matter; a null other is never equal.
		/// </summary>
		public bool Equals(FileFilterTO other)
		{
			if (other == null)
			{
				return false;
			}

			if (!DirectoryIncludePatterns.ArrayEquals(other.DirectoryIncludePatterns, false))
			{
				return false;
			}

			if (!DirectoryExcludePatterns.ArrayEquals(other.DirectoryExcludePatterns, false))
			{
				return false;
			}

			if (!FileIncludePatterns.ArrayEquals(other.FileIncludePatterns, false))
			{
				return false;
			}

			if (!FileExcludePatterns.ArrayEquals(other.FileExcludePatterns, false))
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Any object that is not a FileFilterTO, including null, compares unequal.
		/// </summary>
		public override bool Equals(object obj)
		{
			return (obj is FileFilterTO && Equals((FileFilterTO)obj));
		}

		/// <summary>
		/// Joins each sorted pattern array and assembles the type name followed by a Directories
		/// group and a Files group, each listing includes and then excludes.
		/// </summary>
		public override string ToString()
		{
			string dirIncludePatterns = DirectoryIncludePatterns.ToString(", ", ", [", null);
			string dirExcludePatterns = DirectoryExcludePatterns.ToString(", ", ", [", null);
			string fileIncludePatterns = FileIncludePatterns.ToString(", ", ", [", null);
			string fileExcludePatterns = FileExcludePatterns.ToString(", ", ", [", null);

			return String.Format(
			    "{0}[Directories:{1}][Files:{2}]",
			    GetType().Name,
			    ", [" + dirIncludePatterns + "], exclude [" + dirExcludePatterns + "]",
			    ", [" + fileIncludePatterns + "], exclude [" + fileExcludePatterns + "]"
			);
		}

		/// <inheritdoc/>
		public bool IsApplying(string root, string name, bool isDirectory)
		{
			// The filter takes part for every entry, whatever its root, name or kind.
			return true;
		}

		/// <inheritdoc/>
		public string GetFilteredName(string root, string name, bool isDirectory)
		{
			// Returns name unchanged to keep an entry and null to drop it; a directory is judged
			// on its whole name.
			if (isDirectory)
			{
				if (!FilterDirectory(root, name))
				{
					return null;
				}

				return name;
			}

			// A file is split into parent path and file name, and only the file name reaches the
			// wildcards.
			string dir = PathUtilities.GetParentPath(name, false);
			string file = PathUtilities.GetFileName(name, true);

			if (!FilterFile(root, dir, file))
			{
				return null;
			}

			return name;
		}
		
		/// <inheritdoc/>
		public IFileInfo GetFilteredFileInfo(string root, string name, IFileInfo fileInfo, FileSystem fileSystem)
		{
			return null;
		}
	}
}
