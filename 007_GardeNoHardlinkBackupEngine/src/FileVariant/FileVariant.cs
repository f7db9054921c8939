/*
 * Holds one file's entries across several trees and works out from them whether the file is new,
 * unchanged, changed, reverted or deleted. Slot 0 holds the source entry and later slots hold the
 * trees it is compared with. The name and parent path are normalised and interned at construction,
 * and FullName joins them. The range queries share one rule: they start at slot 1 or later, and a
 * negative or overlong length is cut back to the end of the array.
 */
using System;
using System.Linq;
using GardeNo.IO.FileInfo;
using GardeNo.Utilities;
using System.Text;
using GardeNo.Utilities.Extensions;

namespace GardeNo.HardlinkBackup.Engine.FileVariant {
	[Serializable]
	public class FileVariant : IFileVariant {
		/// <summary>
		/// Shared empty result of GetUnchangedFileVariantIndices when nothing matches, so callers
		/// may receive the same instance.
		/// </summary>
		private static readonly int[] NO_INDICES = new int[0];

		protected const int ORIGINAL_INDEX = 0;

		private readonly string fileName;
		private readonly string parentName;
		/// <summary>
		/// Kept as passed, without copying; null entries mark trees where the file is absent.
		/// </summary>
		private readonly IFileInfo[] fileInfos;

		private Object tagObject;

		public FileVariant(string name, string parentName, IFileInfo[] fileInfos) {
			ArgumentChecker.CheckNotNull(name, "name");
			// Aggregate yields true only when every entry is null, and also for an empty array, so
			// at least one non-null entry is required. A null array throws inside Aggregate.
			ArgumentChecker.CheckTrue(!fileInfos.Aggregate(true, (e, x) => e && x == null), "fileInfos");
			this.fileName = string.Intern(PathUtilities.GetFileName(name, true));
			this.parentName = (parentName == null) ? null : string.Intern(PathUtilities.GetCleanPathName(parentName));
			this.fileInfos = fileInfos;
		}

		public string Name {
			get { return fileName; }
		}

		public string ParentName {
			get { return parentName; }
		}

		public string FullName {
			get {
				if (parentName != null) {
					return PathUtilities.CombinePaths(parentName, fileName);
				}
				return fileName;
			}
		}

		public virtual bool IsDirectory {
			get { return false; }
		}

		public virtual bool IsFile {
			get { return true; }
		}

		public virtual string LinkTargetPath {
			get { return null; }
		}

		public int VariantCount {
			get {
				return fileInfos.Length;
			}
		}

		/// <summary>
		/// Returns a copy of the comparison slots. With 4 entries, start 1 and length -1 give
		/// length 3 and slots 1 to 3, while start 4 gives an empty array.
		/// </summary>
		public IFileInfo[] GetFileInfos(int startVariantIndex, int length) {
			ArgumentChecker.CheckRange(startVariantIndex, 1, int.MaxValue, "startVariantIndex");
			if (VariantCount <= startVariantIndex) {
				return new IFileInfo[0];
			}
			if (length < 0 || startVariantIndex + length > this.fileInfos.Length) {
				length = this.fileInfos.Length - startVariantIndex;
			}
			IFileInfo[] result = new IFileInfo[length];
			Array.Copy(this.fileInfos, startVariantIndex, result, 0, length);
			return result;
		}

		public FileCompareState CompareState {
			get {
				if (VariantCount >= 2) {
					return GetCompareState();
				}
				return FileCompareState.New;
			}
		}

		/// <summary>
		/// The slots are walked in order, and the first compatible variant equal to the original
		/// decides: Unchanged if no compatible differing variant came before it, else Reverted. For
		/// slots [orig, v1 differs, v2 equal], v1 sets Changed and v2 returns Reverted. Variants
		/// whose compatibility exceeds minCompatibility are ignored, so the result stays New if
		/// none count.
		/// </summary>
		public FileCompareState GetCompareState(int startVariantIndex = 1, int length = -1, int minCompatibility = 3) {
			ArgumentChecker.CheckRange(startVariantIndex, 1, int.MaxValue, "startVariantIndex");
			if (VariantCount <= startVariantIndex) {
				return FileCompareState.New;
			}
			if (length < 0 || startVariantIndex + length > this.fileInfos.Length) {
				length = this.fileInfos.Length - startVariantIndex;
			}
			FileCompareState result;
			IFileInfo original = this.OriginalFileInfo;
			// An absent original starts as NotExisting and becomes Deleted at the first non-null
			// variant, before any type check.
			if (original == null) {
				result = FileCompareState.NotExisting;
			} else {
				result = FileCompareState.New;
			}
			for (int i = startVariantIndex; i < startVariantIndex + length; ++i) {
				IFileInfo fileInfo = this.fileInfos[i];
				if (fileInfo != null) {
					if (original == null) {
						return FileCompareState.Deleted;
					}
					if (original.FileType.GetCompatibility(fileInfo.FileType) <= minCompatibility) {
						if (original.CompareTo(fileInfo) == 0) {
							if (result == FileCompareState.New) {
								return FileCompareState.Unchanged;
							}
							return FileCompareState.Reverted;
						}
						result = FileCompareState.Changed;
					}
				}
			}
			return result;
		}

		public IFileInfo this[int index] {
			get {
				ArgumentChecker.CheckRange(index, 0, fileInfos.Length, "index");
				return fileInfos[index];
			}
		}

		public IFileInfo OriginalFileInfo {
			get { return this.fileInfos[0]; }
		}

		public IFileInfo FirstFileInfo {
			get { return this.fileInfos.FirstOrDefault(e => (e != null)); }
		}

		/// <summary>
		/// Unlike GetBestUnchangedFileVariantIndex, no type-compatibility filter applies; every
		/// non-null slot equal to the original is collected in ascending order.
		/// </summary>
		public int[] GetUnchangedFileVariantIndices(int startVariantIndex, int length) {
			ArgumentChecker.CheckRange(startVariantIndex, 1, VariantCount + 1, "startVariantIndex");
			if (length < 0 || startVariantIndex + length > this.fileInfos.Length) {
				length = this.fileInfos.Length - startVariantIndex;
			}
			IFileInfo original = this.OriginalFileInfo;
			int[] result = NO_INDICES;
			if (original != null) {
				for (int i = startVariantIndex; i < startVariantIndex + length; ++i) {
					IFileInfo fileInfo = this.fileInfos[i];
					if (fileInfo != null && original.CompareTo(fileInfo) == 0) {
						result = result.Add(i, -1);
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Takes the first compatible slot equal to the original. When the original has no
		/// checksum, it moves to a later equal slot that has one. If slot 1 matches without a
		/// checksum and slot 2 matches with one, the result is 2. Returns -1 when the original is
		/// absent or nothing matches.
		/// </summary>
		public int GetBestUnchangedFileVariantIndex(int startVariantIndex, int length, int minCompatibility = 3) {
			ArgumentChecker.CheckRange(startVariantIndex, 1, VariantCount + 1, "startVariantIndex");
			if (length < 0 || startVariantIndex + length > this.fileInfos.Length) {
				length = this.fileInfos.Length - startVariantIndex;
			}
			IFileInfo original = this.OriginalFileInfo;
			if (original != null) {
				int bestIndex = -1;
				for (int i = startVariantIndex; i < startVariantIndex + length; ++i) {
					IFileInfo fileInfo = this.fileInfos[i];
					if (fileInfo != null && original.FileType.GetCompatibility(fileInfo.FileType) <= minCompatibility && original.CompareTo(fileInfo) == 0) {
						if (bestIndex < 0) {
							bestIndex = i;
						} else if (original.Checksum == null && fileInfo.Checksum != null && this.fileInfos[bestIndex].Checksum == null) {
							bestIndex = i;
						}
					}
				}
				return bestIndex;
			}
			return -1;
		}

		/// <summary>
		/// Matches by reference, so an equal but distinct IFileInfo gives -1.
		/// </summary>
		public int FindIndex(IFileInfo fileInfo) {
			for (int i = 0; i < this.fileInfos.Length; ++i) {
				if (this.fileInfos[i] == fileInfo) {
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// A plain file counts as one direct file with no subdirectories or statistics.
		/// </summary>
		public virtual ulong TotalSubDirsFilesCount {
			get { return 0; }
		}

		public virtual ulong TotalSubDirsCount {
			get { return 0; }
		}

		public virtual ulong DirectFilesCount {
			get { return 1; }
		}

		public virtual ulong DirectSubDirsCount {
			get { return 0; }
		}

		public virtual IFileStatistics FileStatistics {
			get { return null; }
		}

		public Object Tag {
			get { return this.tagObject; }
			set { this.tagObject = value; }
		}

		/// <summary>
		/// Yields FullName[File,State]{...}, leaving absent slots empty between commas, and
		/// evaluates CompareState on every call.
		/// </summary>
		public override string ToString() {
			StringBuilder result = new StringBuilder();
			result.Append(this.FullName);
			result.Append('[');
			if (IsDirectory) {
				result.Append("Dir");
			} else {
				result.Append("File");
			}
			result.Append(',');
			result.Append(this.CompareState);
			result.Append("]{");
			for (int i = 0; i < fileInfos.Length; ++i) {
				if (i > 0) {
					result.Append(',');
				}
				if (fileInfos[i] != null) {
					result.Append(fileInfos[i]);
				}
			}
			result.Append("}");
			return result.ToString();
		}
	}
}
