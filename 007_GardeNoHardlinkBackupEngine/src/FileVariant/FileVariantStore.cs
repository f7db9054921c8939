/*
 * Keeps a flat, index-addressed sequence of file variants from a directory walk, where each
 * directory appears twice, as an enter entry and later a finish entry, with its subdirectory
 * subtrees and then its direct files in between. Push and Pop add and remove at the end, using a
 * stack of open directories to check parentage and to tell enter entries from finish entries. Trim
 * drops entries from the front, so a global index is the cache position plus a moving start index.
 * Name lookups find the registered root, walk the subtree arithmetic down to the directory or its
 * parent, then binary-search the direct files.
 */
namespace GardeNo.HardlinkBackup.Engine.FileVariant
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using GardeNo.Utilities;
    using GardeNo.HardlinkBackup.Engine.FileIterator;

    /// <summary>
    /// Cache state is guarded by locking this instance and base entries by locking their
    /// dictionary; paths that take both, such as Push and GetBEntryIndexForName, lock this first.
    /// </summary>
    public class FileVariantStore
	{
		/// <summary>
		/// Lookup results that are not real indices; the ulong indexer returns null for both.
		/// UNKNOWN_INDEX means not found, OUT_OF_CACHE_INDEX means the answer would lie before the
		/// cache start or below zero.
		/// </summary>
		public const ulong UNKNOWN_INDEX = ulong.MaxValue;
		public const ulong OUT_OF_CACHE_INDEX = ulong.MaxValue - 1;

		/// <summary>
		/// GetBaseEntry tries no more than this many leading path segments of a name as base entry
		/// names.
		/// </summary>
		public const int MAXIMUM_BASEENTRY_PATH_DEPTH = 10;

		/// <summary>
		/// Global index of the first entry still held in _fileVariantCache; only Trim changes it,
		/// and only upward.
		/// </summary>
		private ulong _startIndex;

		private readonly Dictionary<string, BaseEntry> _baseEntriesOfNames = new Dictionary<string, BaseEntry>();
		private readonly Dictionary<string, ulong[]> _rootDirsOfStartIndex = new Dictionary<string, ulong[]>(); //fullName -> baseEntryIndex, [baseEntryCompleteIndex]
		/// <summary>
		/// Filled by Trim: each trimmed enter entry is appended and each trimmed finish entry
		/// removes the last node, so it holds directories opened before the cache start and not
		/// closed there.
		/// </summary>
		private readonly LinkedList<IFileVariant> _dirInProgressIterator = new LinkedList<IFileVariant>();
		/// <summary>
		/// Stack of directories whose enter entry has been pushed but not their finish entry; the
		/// last node is the innermost open directory, against which Push checks the parent of each
		/// new entry.
		/// </summary>
		private readonly LinkedList<IFileVariant> _dirInWorkIterator = new LinkedList<IFileVariant>();
		/// <summary>
		/// Entries from _startIndex on, in push order; position p has global index _startIndex + p.
		/// </summary>
		private readonly List<IFileVariant> _fileVariantCache = new List<IFileVariant>();

		/// <summary>
		/// Set by Push to the index of the most recent finish entry.
		/// </summary>
		private ulong _lastFinishedIndex = UNKNOWN_INDEX;

		public delegate void FileVariantEventMethod(IFileVariant fileVariant, IndexType indexType, ulong index);
		public delegate void FileVariantStoreTrimmedMethod(ulong trimToIndex);

		/// <summary>
		/// Raised after the lock is released, with the entry's role and its global index.
		/// </summary>
		public event FileVariantEventMethod FileVariantAdded;
		public event FileVariantEventMethod FileVariantRemoved;
		public event FileVariantStoreTrimmedMethod FileVariantStoreTrimmed;

		public FileVariantStore()
		{
		}

		/// <summary>
		/// Dictionary.Add throws when a base entry with the same name already exists, so each name
		/// can be registered only once.
		/// </summary>
		public BaseEntry CreateBaseEntry(string baseName, params string[] rootPaths)
		{
			ArgumentChecker.CheckNotNull(baseName, "baseName");
			ArgumentChecker.CheckNotNull(rootPaths, "rootPaths");

			var baseEntry = new BaseEntry(baseName, rootPaths);
			lock (_baseEntriesOfNames)
			{
				_baseEntriesOfNames.Add(baseEntry.Name, baseEntry);
			}

			return baseEntry;
		}

		/// <summary>
		/// Probes the name's leading segments from shortest to longest and returns the first
		/// registered one; with entries for a one-segment and a two-segment prefix, a three-segment
		/// name resolves to the one-segment entry. The entry named by the empty string is the
		/// fallback when nothing matches within the depth limit.
		/// </summary>
		public BaseEntry GetBaseEntry(string name)
		{
			ArgumentChecker.CheckNotNull(name, "name");

			var nameSegments = PathUtilities.GetPathSegments(name);
			lock (_baseEntriesOfNames)
			{
				for (var i = 0; i < Math.Min(MAXIMUM_BASEENTRY_PATH_DEPTH, nameSegments.Length); i++)
				{
					var tryPath = PathUtilities.GetPath(nameSegments, 0, i + 1);
					if (_baseEntriesOfNames.ContainsKey(tryPath))
					{
						return _baseEntriesOfNames[tryPath];
					}
				}
				BaseEntry rootFallback;
				if (_baseEntriesOfNames.TryGetValue(string.Empty, out rootFallback))
				{
					return rootFallback;
				}
				return null;
			}
		}

		/// <summary>
		/// Copies under the lock and sorts outside it with BaseEntry's own ordering, so callers get
		/// a snapshot.
		/// </summary>
		public BaseEntry[] BaseEntries
		{
			get
			{
				BaseEntry[] result;
				lock (_baseEntriesOfNames)
				{
					result = new BaseEntry[_baseEntriesOfNames.Count];
					_baseEntriesOfNames.Values.CopyTo(result, 0);
				}
				Array.Sort(result);
				return result;
			}
		}

		/// <summary>
		/// Resolves each name and keeps each base entry once, in order of first appearance; names
		/// without a base entry are skipped.
		/// </summary>
		private BaseEntry[] GetBaseEntries(string[] names)
		{
			var result = new List<BaseEntry>(names.Length);
			var foundNames = new HashSet<string>();
			foreach (var name in names)
			{
				var foundEntry = GetBaseEntry(name);
				if (foundEntry != null && !foundNames.Contains(foundEntry.Name))
				{
					result.Add(foundEntry);
					foundNames.Add(foundEntry.Name);
				}
			}
			return result.ToArray();
		}

		/// <summary>
		/// A non-negative variantIndex asks each entry for a name in that variant only, a negative
		/// one uses the variant-independent lookup; the first entry in dictionary enumeration that
		/// yields a name is returned, otherwise null.
		/// </summary>
		public BaseEntry FindBaseEntryForPath(int variantIndex, string path)
        {
			ArgumentChecker.CheckNotNull(path, "path");

			lock (_baseEntriesOfNames)
			{
				foreach (var baseEntry in _baseEntriesOfNames.Values)
				{
					if (variantIndex >= 0 && baseEntry.GetNameForPath(variantIndex, path) != null) 
					{
						return baseEntry;
					}
					if (variantIndex < 0 && baseEntry.GetNameForPath(path) != null)
					{
						return baseEntry;
					}
				}
			}
			return null;
        }

		public bool IsEmpty
		{
			get
			{
				return _fileVariantCache.Count == 0 && _dirInWorkIterator.Count == 0 && _dirInProgressIterator.Count == 0;
			}
		}

		public IFileVariantCursor CreateCursor()
		{
			return new FileVariantCursor(this);
		}


		#region [ ACCESS API ]
		/// <summary>
		/// Maps a global index to its cache position; sentinels, trimmed indices and indices at or
		/// past Count give null rather than throwing.
		/// </summary>
		public IFileVariant this[ulong fileIndex]
		{
			get
			{
				if (fileIndex == UNKNOWN_INDEX || fileIndex == OUT_OF_CACHE_INDEX){
					return null;
				}
				lock (this)
				{
					if (fileIndex < _startIndex) { return null; }
					var cacheIndex = fileIndex - _startIndex;
					if (cacheIndex >= (ulong)_fileVariantCache.Count) { return null; }
					return _fileVariantCache[(int)cacheIndex];
				}
			}
		}

		/// <summary>
		/// A directory resolves to its enter index, so a directory whose enter entry was already
		/// trimmed gives null here.
		/// </summary>
		public IFileVariant this[string name]
		{
			get
			{
				lock(this)
				{
					var entryIndex = GetIndexForName(name);
					if (entryIndex != UNKNOWN_INDEX && entryIndex != OUT_OF_CACHE_INDEX)
					{
						return this[entryIndex];
					}
					return null;
				}
			}
		}

		/// <summary>
		/// Returns the cached enter entries of registered roots; roots whose enter entry was
		/// trimmed are left out.
		/// </summary>
		public IFileVariant[] GetRoots()
		{
			lock (this)
			{
				var result = new List<IFileVariant>(_rootDirsOfStartIndex.Count);
				foreach (var entry in _rootDirsOfStartIndex.Values)
				{
					var root = this[entry[0]];
					if (root != null) { result.Add(root); }
				}
				return result.ToArray();
			}
		}

		/// <summary>
		/// Returns the enter index of every registered root, including ones already trimmed from
		/// the cache.
		/// </summary>
		public ulong[] GetRootIndices()
		{
			lock (this)
			{
				var result = new List<ulong>(_rootDirsOfStartIndex.Count);
				foreach (var entry in _rootDirsOfStartIndex.Values)
				{
					result.Add(entry[0]);
				}
				return result.ToArray();
			}
		}

		/// <summary>
		/// Lists only the child directories of name, not its files, because GetChildIndices follows
		/// directory links.
		/// </summary>
		public IFileVariant[] GetChilds(string name)
		{
			lock (this)
			{
				var childIndices = GetChildIndices(GetIndexForName(name));
				var result = new IFileVariant[childIndices.Length];
				for (var t = 0; t < childIndices.Length; t++)
				{
					result[t] = this[childIndices[t]];
				}
				return result;
			}
		}

		public ulong[] GetChildIndices(string name)
		{
			lock (this)
			{
				return GetChildIndices(GetIndexForName(name));
			}
		}

		/// <summary>
		/// Starts from the root that contains name, from its enter entry when still cached,
		/// otherwise from its finish entry walking backward. GetIndexForNameHelper lands on the
		/// directory itself or on the deepest directory that is the parent of name; in the second
		/// case name is searched among that directory's direct files. A directory reached through
		/// its finish entry is reported by its enter index.
		/// </summary>
		public ulong GetIndexForName(string name)
		{
			ArgumentChecker.CheckNotNull(name, "name");
			lock (this)
			{
				var bEntryIndex = GetBEntryIndexForName(name);
				if (bEntryIndex == null)
				{
					return UNKNOWN_INDEX;
				}
				var fileVariantIndex = bEntryIndex[0];
				var fileVariant = this[fileVariantIndex];
				// When the root's enter entry was trimmed the finish index is used, which is
				// UNKNOWN_INDEX while the root is still open, so such lookups fail.
				var isDirectoryEnterPreferred = fileVariant != null;
				if (!isDirectoryEnterPreferred) { fileVariantIndex = bEntryIndex[1]; }

				fileVariantIndex = GetIndexForNameHelper(name, fileVariantIndex, isDirectoryEnterPreferred);
				if (fileVariantIndex == UNKNOWN_INDEX || fileVariantIndex == OUT_OF_CACHE_INDEX)
				{
					return fileVariantIndex;
				}
				// A mismatch means the helper returned the parent, so name must be one of its
				// direct files.
				if (this[fileVariantIndex].FullName.Equals(name))
				{
					if (isDirectoryEnterPreferred) {
						return fileVariantIndex;
					}
					return GetDirectoryEntryIndex(fileVariantIndex);
				}
				return GetIndexForNameHelperNotFound(fileVariantIndex, PathUtilities.GetLastPathSegment(name), isDirectoryEnterPreferred);
			}
		}

		/// <summary>
		/// Binary-searches the direct files of the directory at fileVariantIndex for
		/// lastPathSegment, so those files must lie in FileNameComparer order. From an enter entry
		/// the range start skips the subtree: enter 10, one subdirectory holding 2 files, 3 direct
		/// files gives 10 + 1*2 + 2 + 1 = 15, files 15 to 17, finish 18.
		/// </summary>
		private ulong GetIndexForNameHelperNotFound(ulong fileVariantIndex, string lastPathSegment, bool isDirectoryEnterPreferred)
		{
			IFileVariant fileVariant;
			int currStart;
			int currEnd;
			lock (this)
			{
				fileVariant = this[fileVariantIndex];
				if (fileVariant == null || !fileVariant.IsDirectory || fileVariant.DirectFilesCount < 1)
				{
					return UNKNOWN_INDEX;
				}

				//guess direct file position
				ulong expectedStart;
				if (isDirectoryEnterPreferred) {
					expectedStart = fileVariantIndex + fileVariant.TotalSubDirsCount * 2 + fileVariant.TotalSubDirsFilesCount + 1;
				}
				else {
					// From the finish entry the direct files are the DirectFilesCount entries just
					// before it. Example: finish at 18 with 3 files gives 18 - 3 = 15, and the
					// range ends at 15 + 3 - 1 = 17.
					expectedStart = fileVariantIndex - fileVariant.DirectFilesCount;
				}
				int currMid;
				var expectedEnd = expectedStart + fileVariant.DirectFilesCount - 1;

				// The whole file range lies before the cache start, so it cannot be
				// searched.
				if (expectedEnd < _startIndex) {
					return OUT_OF_CACHE_INDEX;
				}
				// A range starting past the cached end has not been pushed yet.
				if (expectedStart > _startIndex + (ulong)_fileVariantCache.Count) {
					return UNKNOWN_INDEX;
				}
				// Ends outside the cache give -1 and are clamped to the first or last cached
				// position, so a partly cached range is searched in its cached part.
				currStart = GetCachePositionForIndex(expectedStart);
				currEnd = GetCachePositionForIndex(expectedEnd);
				if (currStart < 0) { currStart = 0; }
				if (currEnd < 0) { currEnd = _fileVariantCache.Count - 1; }
				while (currStart <= currEnd)
				{
					currMid = currStart + (currEnd - currStart) / 2;
					var comparison = FileNameComparer.CompareFileNames(_fileVariantCache[currMid].Name, lastPathSegment);
					if (comparison == 0)
					{
						return GetIndexForCachePosition(currMid);
					}
					else if (comparison < 0) {
						currStart = currMid + 1;
					}
					else {
						currEnd = currMid - 1;
					}
				}
				return UNKNOWN_INDEX;
			}
		}

		/// <summary>
		/// Returns current + 1 when the entry at current is a directory's enter entry and a child
		/// directory follows it, else UNKNOWN_INDEX. With DirectSubDirsCount zero, that next entry
		/// is accepted only if it is a directory whose parent is this directory.
		/// </summary>
		private ulong GetPrevSibling(ulong current)
		{
			IFileVariant fileVariant;
			lock (this)
			{
				fileVariant = this[current];
				if (fileVariant == null || !fileVariant.IsDirectory)
				{
					return UNKNOWN_INDEX;
				}
				if (fileVariant.DirectSubDirsCount > 0)
				{
					return current + 1;
				}
				var firstSubdir = this[current + 1];
				return firstSubdir != null && firstSubdir.IsDirectory && fileVariant.FullName.Equals(firstSubdir.ParentName) ? current + 1 : UNKNOWN_INDEX;
			}
		}

		/// <summary>
		/// Works backward from a finish entry: the last child directory's finish entry sits just
		/// before the direct files, so a finish at 18 with 3 files gives 18 - 3 - 1 = 14. Without
		/// counted subdirectories the entry there is accepted only if it is a directory other than
		/// this one's own enter entry.
		/// </summary>
		private ulong GetPrevSiblingForEnter(ulong current)
		{
			IFileVariant fileVariant;
			lock (this)
			{
				fileVariant = this[current];
				if (fileVariant == null || !fileVariant.IsDirectory)
				{
					return UNKNOWN_INDEX;
				}
				if (fileVariant.DirectSubDirsCount > 0)
				{
					return current - fileVariant.DirectFilesCount - 1;
				}
				var lastChildIndex = current - fileVariant.DirectFilesCount - 1;
				var firstSubdir = this[lastChildIndex];
				return firstSubdir == null || !firstSubdir.IsDirectory || fileVariant.FullName.Equals(firstSubdir.FullName) ? UNKNOWN_INDEX : lastChildIndex;
			}
		}

		/// <summary>
		/// From an enter entry skips the whole subtree and the finish entry; enter 10 with one
		/// subdirectory holding 2 files and 3 direct files gives 10 + 2 + 3 + 2 + 2 = 19. The entry
		/// there counts only if it is a directory with the same parent name.
		/// </summary>
		private ulong GetNextSibling(ulong current)
		{
			IFileVariant fileVariant;
			lock (this)
			{
				fileVariant = this[current];
				if (fileVariant == null || !fileVariant.IsDirectory)
				{
					return UNKNOWN_INDEX;
				}
				var parentName = fileVariant.ParentName;
				var nextSiblingIndex = current + fileVariant.TotalSubDirsCount * 2 + fileVariant.DirectFilesCount + fileVariant.TotalSubDirsFilesCount + 2;
				fileVariant = this[nextSiblingIndex];
				if (fileVariant == null || !fileVariant.IsDirectory || !Object.Equals(fileVariant.ParentName, parentName))
				{
					return UNKNOWN_INDEX;
				}
				return nextSiblingIndex;
			}
		}

		/// <summary>
		/// Backward counterpart of GetNextSibling for finish entries: a finish at 18 minus the same
		/// span of 9 reaches 9, the finish entry of the preceding sibling. A span larger than
		/// current would wrap the unsigned subtraction, so OUT_OF_CACHE_INDEX is returned instead.
		/// </summary>
		private ulong GetNextSiblingForEnter(ulong current)
		{
			IFileVariant fileVariant;
			lock (this)
			{
				fileVariant = this[current];
				if (fileVariant == null || !fileVariant.IsDirectory)
				{
					return UNKNOWN_INDEX;
				}
				var parentName = fileVariant.ParentName;
				var siblingSpan = fileVariant.TotalSubDirsCount * 2 + fileVariant.DirectFilesCount + fileVariant.TotalSubDirsFilesCount + 2;
				if (siblingSpan > current)
				{
					return OUT_OF_CACHE_INDEX;
				}
				var previousSiblingIndex = current - siblingSpan;
				fileVariant = this[previousSiblingIndex];
				if (fileVariant == null || !fileVariant.IsDirectory || !Object.Equals(fileVariant.ParentName, parentName))
				{
					return UNKNOWN_INDEX;
				}
				return previousSiblingIndex;
			}
		}

		/// <summary>
		/// An ancestor of name is descended into through its first child directory, or its last one
		/// when walking backward; any other directory is passed for its sibling. The walk stops
		/// when name itself is found or no child or sibling remains; then the last directory
		/// descended into is returned only if it is the direct parent of name.
		/// </summary>
		private ulong GetIndexForNameHelper(string name, ulong fileVariantIndex, bool isDirectoryEnterPreferred)
		{
			var cache = this[fileVariantIndex];
			var indexToTest = fileVariantIndex;
			if (isDirectoryEnterPreferred)
			{
				while (cache != null && cache.IsDirectory)
				{
					if (cache.FullName.Equals(name))
					{
						return fileVariantIndex;
					}
					if (PathUtilities.GetSuffixedPathName(name).StartsWith(PathUtilities.GetSuffixedPathName(cache.FullName)))
					{
						// Remembers the deepest ancestor entered so far, the parent to fall back
						// on when siblings run out.
						indexToTest = fileVariantIndex;
						var siblingIndex = GetPrevSibling(fileVariantIndex);
						if (siblingIndex == UNKNOWN_INDEX)
						{
							// Without child directories name can only be a direct file of this
							// directory.
							if (!PathUtilities.GetParentPath(name).Equals(cache.FullName))
							{
								return UNKNOWN_INDEX;
							}
							return fileVariantIndex;
						}
						fileVariantIndex = siblingIndex;
						cache = this[fileVariantIndex];
					}
					else
					{
						var directoryStart = GetNextSibling(fileVariantIndex);
						if (directoryStart == UNKNOWN_INDEX)
						{
							cache = this[indexToTest];
							if (!PathUtilities.GetParentPath(name).Equals(cache.FullName))
							{
								return UNKNOWN_INDEX;
							}
							return indexToTest;
						}
						fileVariantIndex = directoryStart;
						cache = this[fileVariantIndex];
					}
				}
			}
			else
			{
				while (cache != null && cache.IsDirectory)
				{
					if (cache.FullName.Equals(name))
					{
						return fileVariantIndex;
					}
					if (PathUtilities.GetSuffixedPathName(name).StartsWith(PathUtilities.GetSuffixedPathName(cache.FullName)))
					{
						indexToTest = fileVariantIndex;
						var siblingIndex = GetPrevSiblingForEnter(fileVariantIndex);
						if (siblingIndex == UNKNOWN_INDEX)
						{
							if (!PathUtilities.GetParentPath(name).Equals(cache.FullName))
							{
								return UNKNOWN_INDEX;
							}
							return fileVariantIndex;
						}
						fileVariantIndex = siblingIndex;
						cache = this[fileVariantIndex];
					}
					else
					{
						var directoryStart = GetNextSiblingForEnter(fileVariantIndex);
						// Walking backward can run below index zero; that is passed on instead of
						// being reported as not found.
						if (directoryStart == OUT_OF_CACHE_INDEX)
						{
							return OUT_OF_CACHE_INDEX;
						}
						if (directoryStart == UNKNOWN_INDEX)
						{
							cache = this[indexToTest];
							if (!PathUtilities.GetParentPath(name).Equals(cache.FullName))
							{
								return UNKNOWN_INDEX;
							}
							return indexToTest;
						}
						fileVariantIndex = directoryStart;
						cache = this[fileVariantIndex];
					}
				}
			}
			return UNKNOWN_INDEX;
		}


		/// <summary>
		/// A file entry is always FileIndex. A directory that is the innermost open directory or
		/// one of its ancestors has no finish entry yet, so it is an enter entry; otherwise an
		/// enter entry is recognised by finding the same directory at its computed finish index,
		/// and anything else counts as a finish entry.
		/// </summary>
		public IndexType GetIndexType(ulong index)
		{
			IFileVariant cache;
			lock (this)
			{
				cache = this[index];
				if (cache == null)
				{
					return IndexType.NotExisting;
				}
				if (!cache.IsDirectory)
				{
					return IndexType.FileIndex;
				}
				else
				{
					var lastDirInWork = LastDirInWork;
					if (lastDirInWork != null && PathUtilities.GetSuffixedPathName(lastDirInWork.FullName).StartsWith(PathUtilities.GetSuffixedPathName(cache.FullName)))
					{
						return IndexType.DirectoryEnterIndex;
					}
					var finishIndex = index + cache.TotalSubDirsCount * 2 + cache.DirectFilesCount + cache.TotalSubDirsFilesCount + 1;
					var finishedCache = this[finishIndex];
					if (finishedCache != null && finishedCache.IsDirectory && Object.Equals(finishedCache.FullName, cache.FullName))
					{
						return IndexType.DirectoryEnterIndex;
					}
					return IndexType.DirectoryFinishIndex;
				}
			}
		}

		public bool IsDirectoryEntryIndex(ulong directoryIndex)
		{
			return GetIndexType(directoryIndex) == IndexType.DirectoryEnterIndex;
		}

		/// <summary>
		/// A file index first walks back to the nearest directory entry, which is the parent's
		/// enter entry or the finish entry of a preceding subdirectory. For a finish entry the
		/// enter index is computed by subtracting the subtree, for example 18 - (2 + 3 + 2 + 1) =
		/// 10, and may lie before the cache start.
		/// </summary>
		public ulong GetDirectoryEntryIndex(ulong directoryIndex)
		{
			IFileVariant cache;
			lock (this)
			{
				cache = this[directoryIndex];
				if (cache == null)
				{
					return UNKNOWN_INDEX;
				}
				if (!cache.IsDirectory)
				{
					while (cache != null && !cache.IsDirectory)
					{
						directoryIndex--;
						cache = this[directoryIndex];
					}
					if (cache == null)
					{
						return UNKNOWN_INDEX;
					}
				}
				var lastDirInWork = LastDirInWork;
				if (lastDirInWork != null && PathUtilities.GetSuffixedPathName(lastDirInWork.FullName).StartsWith(PathUtilities.GetSuffixedPathName(cache.FullName)))
				{
					return directoryIndex;
				}
				var finishIndex = directoryIndex + cache.TotalSubDirsCount * 2 + cache.DirectFilesCount + cache.TotalSubDirsFilesCount + 1;
				var finishedCache = this[finishIndex];
				if (finishedCache != null && finishedCache.IsDirectory && Object.Equals(finishedCache.FullName, cache.FullName))
				{
					return directoryIndex;
				}
				return directoryIndex - cache.TotalSubDirsCount * 2 - cache.DirectFilesCount - cache.TotalSubDirsFilesCount - 1;
			}
		}

		/// <summary>
		/// A file index walks forward to the next directory entry. An enter entry gets its finish
		/// index by adding the subtree, 10 + 2 + 3 + 2 + 1 = 18, even while that finish entry has
		/// not been pushed yet.
		/// </summary>
		public ulong GetDirectoryFinishIndex(ulong directoryIndex)
		{
			lock (this)
			{
				var cache = this[directoryIndex];
				if (cache == null)
				{
					return UNKNOWN_INDEX;
				}
				if (!cache.IsDirectory)
				{
					while (cache != null && !cache.IsDirectory)
					{
						directoryIndex++;
						cache = this[directoryIndex];
					}
					if (cache == null)
					{
						return UNKNOWN_INDEX;
					}
				}
				if (GetIndexType(directoryIndex) == IndexType.DirectoryFinishIndex) {
					return directoryIndex;
				}
				return directoryIndex + cache.TotalSubDirsCount * 2 + cache.DirectFilesCount + cache.TotalSubDirsFilesCount + 1;
			}
		}

		#endregion

		#region [ PRIVATE ]
		/// <summary>
		/// Collects enter indices of child directories by taking the first child and following
		/// sibling links until one fails; sentinels give an empty array, and index must be an enter
		/// entry for the links to hold.
		/// </summary>
		private ulong[] GetChildIndices(ulong index)
		{
			lock (this)
			{
				if (index == UNKNOWN_INDEX || index == OUT_OF_CACHE_INDEX)
				{
					return new ulong[0];
				}
				ulong childIndex;
				var resultList = new List<ulong>();
				for (childIndex = GetPrevSibling(index); childIndex != UNKNOWN_INDEX; childIndex = GetNextSibling(childIndex))
				{
					resultList.Add(childIndex);
				}
				return resultList.ToArray();
			}
		}


		/// <summary>
		/// Returns the enter and finish index pair of the registered root that is the shortest
		/// leading part of name; a root registered under the empty name serves every name whose
		/// base entry is the one named by the empty string. Null when no base entry or root
		/// matches.
		/// </summary>
		private ulong[] GetBEntryIndexForName(string name)
		{
			ArgumentChecker.CheckNotNull(name, "name");
			string suffixed;
			lock (this)
			{
				var baseEntry = GetBaseEntry(name);
				if (baseEntry == null)
				{
					return null;
				}
				var segments = PathUtilities.GetPathSegments(name);
				suffixed = string.Empty;
				if (baseEntry.Name.Equals(string.Empty) && _rootDirsOfStartIndex.ContainsKey(suffixed))
				{
					return _rootDirsOfStartIndex[suffixed];
				}
				foreach (var segment in segments)
				{
					suffixed = PathUtilities.CombinePaths(suffixed, segment);
					if (_rootDirsOfStartIndex.ContainsKey(suffixed))
					{
						return _rootDirsOfStartIndex[suffixed];
					}
				}
				return null;
			}
		}

		private ulong GetIndexForCachePosition(int pos)
		{
			return (ulong)pos + _startIndex;
		}

		/// <summary>
		/// -1 marks indices before the cache start or past its end.
		/// </summary>
		private int GetCachePositionForIndex(ulong index)
		{
			if (index < _startIndex) { return -1; }
			index -= _startIndex;
			if (index >= (ulong)_fileVariantCache.Count) { return -1; }
			return (int)index;
		}
		#endregion

		#region [ CACHE MANAGEMENT ]
		/// <summary>
		/// The index the next pushed entry receives; Trim leaves it unchanged and Pop lowers it by
		/// one.
		/// </summary>
		public ulong Count
		{
			get
			{
				lock (this)
				{
					return GetIndexForCachePosition(_fileVariantCache.Count);
				}
			}
		}

		public ulong CacheStartIndex
		{
			get
			{
				return GetIndexForCachePosition(0);
			}
		}

		public ulong CacheSize
		{
			get
			{
				lock (this)
				{
					return (ulong)_fileVariantCache.Count;
				}
			}
		}

		/// <summary>
		/// Drops entries below newStartIndex but keeps the last entry when there is one. Removed
		/// directory entries are replayed onto _dirInProgressIterator before the cache shrinks,
		/// since GetIndexType needs them still cached. Listeners receive the last removed index.
		/// </summary>
		public void Trim(ulong newStartIndex)
		{
			lock (this)
			{
				// With entries 5 to 9 cached, Count is 10 and a request for 12 becomes 9.
				if (newStartIndex >= Count && Count > 0) { newStartIndex = Count - 1; }
				if (newStartIndex <= _startIndex)
				{
					return;
				}
				for (var t = _startIndex; t < newStartIndex; t++)
				{
					var fileVariant = this[t];
					if (fileVariant.IsDirectory)
					{
						if (GetIndexType(t) == IndexType.DirectoryEnterIndex)
						{
							_dirInProgressIterator.AddLast(fileVariant);
						}
						else if (_dirInProgressIterator.Count > 0)
						{
							_dirInProgressIterator.RemoveLast();
						}
					}
				}
				_fileVariantCache.RemoveRange(0, GetCachePositionForIndex(newStartIndex));
				_startIndex = newStartIndex;
			}

			var evt = FileVariantStoreTrimmed;
			if (evt != null) { evt(newStartIndex - 1); }
		}
		#endregion

		#region [ CACHE MANIPULATION ]
		public IFileVariant LastFileVariant
		{
			get
			{
				lock (this)
				{
					return _fileVariantCache.Count > 0 ? _fileVariantCache[_fileVariantCache.Count - 1] : null;
				}
			}
		}

		/// <summary>
		/// Index of the most recent finish entry, or UNKNOWN_INDEX before any directory was
		/// finished; Pop does not reset it.
		/// </summary>
		public ulong LastCompletedDirectoryIndex
		{
			get { return _lastFinishedIndex; }
		}

		internal IFileVariant LastDirInWork
		{
			get
			{
				lock (this)
				{
					return _dirInWorkIterator.Count > 0 ? _dirInWorkIterator.Last.Value : null;
				}
			}
		}

		// The creator's names for the in-work stack operations below.
		public IFileVariant CurrentDirectory => LastDirInWork;
		/// <summary>
		/// AddFileVariant adds a file or enters a directory, FinishDirectory pushes the innermost
		/// open directory a second time as its finish entry, and RemoveCurrentDirectory discards
		/// that directory together with everything pushed after it.
		/// </summary>
		public ulong AddFileVariant(IFileVariant fileVariant) => Push(fileVariant);
		public ulong FinishDirectory() => PushLastDirInWork();
		public ulong RemoveCurrentDirectory() => RemoveAllInvalidAndTrip();

		/// <summary>
		/// Pops entries from the end until the last directory in work has itself been popped or
		/// the cache is empty. Popping its enter entry takes it off the in-work stack. The return
		/// value is the new last index, or wraps when the cache has become empty.
		/// </summary>
		internal ulong RemoveAllInvalidAndTrip()
		{
			// Popping a completed subdirectory's finish entry reopens it and popping its enter
			// entry closes it again, so the loop ends exactly at the enter entry of dir.
			var dir = LastDirInWork;
			if (dir == null) { return UNKNOWN_INDEX; }
			IFileVariant invalid;
			do
			{
				invalid = Pop();
			} while (invalid != dir && invalid != null);
			return GetIndexForCachePosition(_fileVariantCache.Count - 1);
		}

		/// <summary>
		/// Undoes the last Push. A directory on top of the in-work stack has no finish entry, so
		/// the popped entry is its enter entry and it leaves the stack, also dropping the root
		/// registration when this was the recorded enter index; any other directory is a finish
		/// entry, and popping it reopens that directory.
		/// </summary>
		internal IFileVariant Pop()
		{
			IFileVariant current;
			ulong cacheIndex;
			var isDirectoryEnter = false;
			lock (this)
			{
				if (_fileVariantCache.Count <= 0) { return null; }
				var cachePos = _fileVariantCache.Count - 1;
				cacheIndex = GetIndexForCachePosition(cachePos);
				current = _fileVariantCache[cachePos];

				//removing is trivial
				_fileVariantCache.RemoveAt(cachePos);

				if (current.IsDirectory)
				{
					if (_dirInWorkIterator.Count > 0 && _dirInWorkIterator.Last.Value == current)
					{
						_dirInWorkIterator.RemoveLast();
						isDirectoryEnter = true;
						ulong[] rootIndices;
						if (_rootDirsOfStartIndex.TryGetValue(current.FullName, out rootIndices) && rootIndices[0] == cacheIndex)
						{
							_rootDirsOfStartIndex.Remove(current.FullName);
						}
					}
					else
					{
						_dirInWorkIterator.AddLast(current);
					}
				}
			}

			// Listeners see the store already without the entry.
			var evt = FileVariantRemoved;
			if (evt != null) { evt(current, current.IsDirectory ? (isDirectoryEnter ? IndexType.DirectoryEnterIndex : IndexType.DirectoryFinishIndex) : IndexType.FileIndex, cacheIndex); }

			return current;
		}

		internal ulong PushLastDirInWork()
		{
			var lastDirInWork = LastDirInWork;
			ArgumentChecker.CheckNotNull(lastDirInWork, "lastDirInWork");
			return Push(lastDirInWork);
		}

		/// <summary>
		/// Every entry needs a base entry with the same variant count. With no open directory the
		/// entry must be a directory and becomes a new root; pushing the innermost open directory
		/// itself writes its finish entry; anything else must be a direct child of the innermost
		/// open directory.
		/// </summary>
		internal ulong Push(IFileVariant fileVariant)
		{
			string suffixed;
			ulong currentIndex;
			bool isDirectoryEnter;
			lock (this)
			{
				ArgumentChecker.CheckNotNull(fileVariant, "fileVariant");
				ArgumentChecker.CheckNotNull(fileVariant.FullName, "fileVariant.Name");
				var baseEntry = GetBaseEntry(fileVariant.FullName);
				ArgumentChecker.CheckTrue(baseEntry != null, "No BaseEntry for '" + fileVariant.FullName + "' specified");
				ArgumentChecker.CheckTrue(baseEntry.VariantCount == fileVariant.VariantCount, String.Format("Mismatch of VariantCounts. Store: {0}, BaseEntry: {1}", fileVariant.VariantCount, baseEntry.VariantCount));
				if (LastDirInWork == null)
				{
					ArgumentChecker.CheckTrue(fileVariant.IsDirectory, "First push must been a directory");
					//the root check is false for the root of file system
					if (fileVariant.ParentName != null)
					{
						// Walks up the parent names to reject a root nested inside an already
						// registered root.
						for (suffixed = fileVariant.ParentName; !String.IsNullOrEmpty(suffixed); suffixed = PathUtilities.GetParentPath(suffixed))
						{
							if (_rootDirsOfStartIndex.ContainsKey(suffixed))
							{
								ArgumentChecker.Fail("FileVariant '{0}' has another one '{1}' as parent", fileVariant.FullName, suffixed);
								return UNKNOWN_INDEX;
							}
						}
					}
					_dirInWorkIterator.AddLast(fileVariant);
					_fileVariantCache.Add(fileVariant);
					var indices = new ulong[2];
					indices[0] = GetIndexForCachePosition(_fileVariantCache.Count - 1);
					indices[1] = UNKNOWN_INDEX;
					// Dictionary.Add throws while a root with this full name is still registered;
					// registrations go away only when Pop removes the root's enter entry.
					_rootDirsOfStartIndex.Add(fileVariant.FullName, indices);
					currentIndex = indices[0];
					isDirectoryEnter = true;
				}
				else if (LastDirInWork == fileVariant)
				{
					//complete a directory
					_lastFinishedIndex = Count;
					_dirInWorkIterator.RemoveLast();
					// After RemoveLast this is the parent, which is told about the finished child;
					// a finished root has no parent here.
					if (LastDirInWork is DirectoryFileVariant)
					{
						((DirectoryFileVariant)LastDirInWork).BeforeNewChild(fileVariant);
					}
					_fileVariantCache.Add(fileVariant);
					var finishIndex = GetIndexForCachePosition(_fileVariantCache.Count - 1);
					if (_rootDirsOfStartIndex.ContainsKey(fileVariant.FullName))
					{
						_rootDirsOfStartIndex[fileVariant.FullName][1] = finishIndex;
					}
					currentIndex = finishIndex;
					isDirectoryEnter = false;
				}
				else
				{
					ArgumentChecker.CheckTrue(fileVariant.ParentName != null, "Directory is null", fileVariant);
					//workarround, bugs when leaving a directory in final state if we trip manually inside a directory and insert new paths
					if (fileVariant.FullName.Equals(LastDirInWork.FullName))
					{
						// A different object with the name of the innermost open directory is not
						// stored; the index of the last entry is returned instead.
						return GetIndexForCachePosition(_fileVariantCache.Count - 1);
					}
					ArgumentChecker.CheckTrue(fileVariant.ParentName.Equals(LastDirInWork.FullName), "cannot include file-variant. Directory-parent not right", fileVariant, LastDirInWork);
					// Only files notify the parent here; a child directory notifies it when it is
					// finished.
					if (LastDirInWork is DirectoryFileVariant && fileVariant.IsFile)
					{
						((DirectoryFileVariant)LastDirInWork).BeforeNewChild(fileVariant);
					}
					isDirectoryEnter = false;
					if (fileVariant.IsDirectory)
					{
						_dirInWorkIterator.AddLast(fileVariant);
						isDirectoryEnter = true;
					}
					_fileVariantCache.Add(fileVariant);
					currentIndex = GetIndexForCachePosition( _fileVariantCache.Count - 1);
				}
			}

			var evt = FileVariantAdded;
			if (evt != null) { evt(fileVariant, fileVariant.IsDirectory ? (isDirectoryEnter ? IndexType.DirectoryEnterIndex : IndexType.DirectoryFinishIndex) : IndexType.FileIndex, currentIndex); }

			return currentIndex;
		}

		/// <summary>
		/// Returns the first non-blank path, in the given order, that any base entry covers.
		/// </summary>
		public bool IsAtLeastOneContained(int variantIndex, IEnumerable<string> paths, out string containedPath)
		{
			if (paths == null) { containedPath = null; return false; }
			containedPath = paths.FirstOrDefault(path => !String.IsNullOrWhiteSpace(path) && FindBaseEntryForPath(variantIndex, path) != null);
			return containedPath != null;
		}

		/// <summary>
		/// Translates each covered path into its name within its base entry and sorts with
		/// FileNameComparer's directory-enter or file ordering; blank and uncovered paths are
		/// skipped.
		/// </summary>
		public string[] GetContainedPathNames(int variantIndex, IEnumerable<string> paths, bool isDirectoryPaths = false)
		{
			if (paths == null) { return new string[] {}; }
			var innerFoundNames = new List<string>();
			foreach (var target in paths)
			{
				if (String.IsNullOrWhiteSpace(target)) { continue; }
				var baseEntry = FindBaseEntryForPath(variantIndex, target);
				if (baseEntry != null)
				{
					innerFoundNames.Add(baseEntry.GetNameForPath(variantIndex, target));
				}
			}
			innerFoundNames.Sort(isDirectoryPaths ? FileNameComparer.EnterDirInstance : (IComparer<string>)FileNameComparer.FileInstance);
			return innerFoundNames.ToArray();
		}

		/// <summary>
		/// Names are gathered across all base entries, then filtered with the IFileFilter stored as
		/// tag 0 of baseEntry; a name starting with the base entry's suffixed name is passed
		/// relative to it, and a null filtered name drops it. Without a filter every name is
		/// returned.
		/// </summary>
		public string[] GetInnerNamesFor(BaseEntry baseEntry, string[] targets, bool isDirectoryPaths, int variantIndex)
		{
			ArgumentChecker.CheckNotNull(baseEntry, "baseEntry");

			var innerFoundNames = GetContainedPathNames(variantIndex, targets, isDirectoryPaths);

			//apply filter
			var filter = baseEntry.GetTag<IFileFilter>(0);
			if (filter == null) { return innerFoundNames; }
			var baseName = PathUtilities.GetSuffixedPathName(baseEntry.Name);
			return innerFoundNames.Where(e =>
			{
				if (e.StartsWith(baseName)) { e = e.Substring(baseName.Length); }
				return filter.GetFilteredName(baseEntry.Name, e, isDirectoryPaths) != null;
			}).ToArray();
		}

		#endregion

		/// <summary>
		/// Role of an index: a directory's enter or finish entry, a file entry, or no cached entry.
		/// </summary>
		public enum IndexType
		{
			DirectoryEnterIndex = 0,
			DirectoryFinishIndex = 1,
			FileIndex = 2,
			NotExisting = 3,
		}
	}
}
