/*
 * Walks several file trees in step and merges them into one sorted sequence of names, with
 * iterator 0 as the source and the rest as compare trees. Each wrapped iterator carries a state:
 * Void before its first move, Current when its entry is the merged current one, Advanced while it
 * holds a pending entry, and AtEnd once exhausted. MoveNext and SkipCurrentDirectory move only the
 * iterators whose entry was used and push compare trees past scan errors. CalcCurrent then picks
 * the smallest pending name and marks every iterator on it as Current. The per-tree IFileInfo
 * array is built lazily from those marks and cleared on every move.
 */
using System;
using System.Collections.Generic;
using GardeNo.IO.FileInfo;
using GardeNo.IO.FileInfoFilter;
using GardeNo.HardlinkBackup.Engine.FileIterator;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.Engine.FileVariant {
	public class FileVariantIterator : System.Collections.Generic.IEnumerator<string> {

		private readonly FileVariantIteratorItem[] fileIterators;
		/// <summary>
		/// Cache for CurrentFileInfos; null means it is not yet built for this position.
		/// </summary>
		private IFileInfo[] fileInfos;
		private IFileInfoFilter fileInfoFilter;

		public FileVariantIterator(params IFileIterator[] fileIterators) {
			ArgumentChecker.CheckNotNull(fileIterators, "fileIterators");
			this.fileIterators = new FileVariantIteratorItem[fileIterators.Length];
			for (int i = 0; i < fileIterators.Length; ++i) {
				ArgumentChecker.CheckNotNull(fileIterators[i], "fileIterators[" + i + "]");
				this.fileIterators[i] = new FileVariantIteratorItem(i, fileIterators[i]);
			}
		}

		public void Dispose() {
			foreach (FileVariantIteratorItem iterator in fileIterators) {
				iterator.Dispose();
			}
		}

		/// <summary>
		/// Null is stored as TRUE_FILTER but passed to the iterators as null. The getter hides
		/// TRUE_FILTER, so setting null reads back as null.
		/// </summary>
		public IFileInfoFilter FileInfoFilter {
			get {
				if (fileInfoFilter != ConstantFileInfoFilter.TRUE_FILTER) {
					return fileInfoFilter;
				}
				return null;
			}
			set {
				this.fileInfoFilter = value ?? ConstantFileInfoFilter.TRUE_FILTER;
				foreach (FileVariantIteratorItem iterator in fileIterators) {
					iterator.FileIterator.FileInfoFilter = value;
				}
			}
		}

		public IFileIterator SourceFileIterator {
			get { return fileIterators[0].FileIterator; }
		}

		/// <summary>
		/// Every iterator returns to Void, so the next MoveNext advances all of them.
		/// </summary>
		public void Reset() {
			foreach (FileVariantIteratorItem iterator in fileIterators) {
				iterator.FileIterator.Reset();
				iterator.State = FileVariantIteratorItem.VOID;
			}
		}

		/// <summary>
		/// Taken from the iterator GetCurrent picks. It is null before the first move and once
		/// every iterator is Void or AtEnd.
		/// </summary>
		public String Current {
			get {
				IFileIterator it = this.GetCurrent();
				if (it != null) {
					return it.Current.Name;
				}
				return null;
			}
		}

		Object System.Collections.IEnumerator.Current {
			get { return Current; }
		}

		public String CurrentDirectory {
			get {
				IFileIterator it = this.GetCurrent();
				if (it != null) {
					return it.Current.DirectoryName;
				}
				return null;
			}
		}

		public int CurrentDirectoryDepth {
			get {
				IFileIterator it = this.GetCurrent();
				if (it != null) {
					return it.Current.DirectoryDepth;
				}
				return 0;
			}
		}

		public String CurrentOriginalDirectoryPath {
			get {
				if (IsOrginalExisting) {
					return fileIterators[0].FileIterator.Current.Directory;
				}
				return null;
			}
		}

		public IFileInfo CurrentOriginalFileInfo {
			get {
				IFileInfo[] currentFileInfos = this.CurrentFileInfos;
				if (currentFileInfos != null) {
					return currentFileInfos[0];
				}
				return null;
			}
		}

		/// <summary>
		/// When the source is not on the current name but its current directory equals the merged
		/// current directory, its count for that directory still applies; otherwise the result is
		/// 0.
		/// </summary>
		public int CurrentOriginalSubDirectoryCount {
			get {
				IFileIterator itOrg = this.SourceFileIterator;
				if (IsOrginalExisting) {
					return itOrg.CurrentSubDirectoryCount;
				} else if (itOrg.Current.Directory != null && Object.Equals(itOrg.Current.Directory, this.CurrentDirectory)) {
					return itOrg.CurrentSubDirectoryCount;
				}
				return 0;
			}
		}

		public int CurrentOriginalDirectoryFileCount {
			get {
				IFileIterator itOrg = this.SourceFileIterator;
				if (IsOrginalExisting) {
					return itOrg.CurrentDirectoryFileCount;
				} else if (itOrg.Current.Directory != null && Object.Equals(itOrg.Current.Directory, this.CurrentDirectory)) {
					return itOrg.CurrentDirectoryFileCount;
				}
				return 0;
			}
		}

		public int VariantCount {
			get { return fileIterators.Length; }
		}

		public bool IsEnteringDirectory {
			get {
				IFileIterator it = this.GetCurrent();
				return (it != null && it.Current.IsEntering);
			}
		}

		public bool IsDirectory {
			get {
				IFileIterator it = this.GetCurrent();
				return (it != null && it.Current.IsDirectory);
			}
		}

		public bool IsOrginalExisting {
			get { return (fileIterators[0].State == FileVariantIteratorItem.CURRENT); }
		}

		public bool HasScanError {
			get {
				IFileIterator it = this.GetCurrent();
				return (it != null && it.Current.HasScanError);
			}
		}

		public Exception ScanError {
			get {
				IFileIterator it = this.GetCurrent();
				if (it != null) {
					return it.Current.ScanError;
				}
				return null;
			}
		}

		/// <summary>
		/// Slot i holds iterator i's entry only while that iterator is Current; trees without the
		/// name get null.
		/// </summary>
		public IFileInfo[] CurrentFileInfos {
			get {
				if (fileInfos == null) {
					IFileIterator it = this.GetCurrent();
					if (it == null || it.Current.Name == null) {
						return null;
					}
					IFileInfo[] newFileInfos = new IFileInfo[fileIterators.Length];
					for (int i = 0; i < fileIterators.Length; ++i) {
						if (VariantIndexIsUsed(i)) {
							newFileInfos[i] = fileIterators[i].FileIterator.Current.FileInfo;
						} else {
							newFileInfos[i] = null;
						}
					}
					// At depth 0 or 1, a source entry of a directory-like type other than
					// Directory is rebuilt as a plain Directory. It keeps the same path,
					// attributes, length and stream names, so the top level is recorded as an
					// ordinary directory.
					if (CurrentDirectoryDepth <= 1 && newFileInfos[0] != null && newFileInfos[0].FileType.IsDirectory() && newFileInfos[0].FileType != FileType.Directory) {
						newFileInfos[0] = FileInfoFactory.CreateFileInfo(
							 FileType.Directory,
							 newFileInfos[0].FilePath,
							 newFileInfos[0].Attributes,
							 newFileInfos[0].Length,
							 newFileInfos[0].AlternativeDataStreamNames,
							 new string[0]);
					}
					fileInfos = newFileInfos;
				}
				return fileInfos;
			}
		}

		/// <summary>
		/// Skips the directory in the iterators positioned on it and in any iterator on a scan
		/// error. Advanced iterators keep their pending entries.
		/// </summary>
		public bool SkipCurrentDirectory() {
			fileInfos = null;
			for (int i = 0; i < fileIterators.Length; ++i) {
				var fileIterator = fileIterators[i];
				if (fileIterator.State == FileVariantIteratorItem.CURRENT || ((fileIterator.State != FileVariantIteratorItem.AT_END) && fileIterator.FileIterator.Current.HasScanError)) {
					if (fileIterator.FileIterator.SkipCurrentDirectory()) {
						fileIterator.State = FileVariantIteratorItem.ADVANCED;
					} else {
						fileIterator.State = FileVariantIteratorItem.AT_END;
					}
				}
			}
			AdvanceWithScanErrors(1);
			return CalcCurrent();
		}

		public bool MoveNext() {
			fileInfos = null;
			for (int i = 0; i < fileIterators.Length; ++i) {
				var fileIterator = fileIterators[i];
				if (fileIterator.State != FileVariantIteratorItem.AT_END) {
					// Only iterators whose entry was used (Void or Current) or that sit on a scan
					// error move. Advanced ones keep their pending entry for a later round.
					if (fileIterator.State == FileVariantIteratorItem.VOID || fileIterator.State == FileVariantIteratorItem.CURRENT || fileIterator.FileIterator.Current.HasScanError) {
						if (fileIterator.FileIterator.MoveNext()) {
							fileIterator.State = FileVariantIteratorItem.ADVANCED;
						} else {
							fileIterator.State = FileVariantIteratorItem.AT_END;
						}
					}
				}
			}
			AdvanceWithScanErrors(1);
			return CalcCurrent();
		}

		/// <summary>
		/// Moves compare trees off scan-error entries and repeats while a move lands on another
		/// error. Afterwards only the source, which startIndex 1 leaves alone, can still be on a
		/// scan error.
		/// </summary>
		private void AdvanceWithScanErrors(int startIndex) {
			int advanceWithErrorCount = 1;
			while (advanceWithErrorCount > 0) {
				advanceWithErrorCount = 0;
				for (int i = startIndex; i < fileIterators.Length; ++i) {
					var fileIterator = fileIterators[i];
					if (fileIterator.State != FileVariantIteratorItem.AT_END && fileIterator.FileIterator.Current.HasScanError) {
						if (fileIterator.FileIterator.MoveNext()) {
							fileIterator.State = FileVariantIteratorItem.ADVANCED;
							if (fileIterator.FileIterator.Current.HasScanError) {
								++advanceWithErrorCount;
							}
						} else {
							fileIterator.State = FileVariantIteratorItem.AT_END;
						}
					}
				}
			}
		}

		private bool CalcCurrent() {
			fileInfos = null;
			FileVariantIteratorItem fileIterator;
			FileVariantIteratorItem fileIterator2;
			int i;
			int j;
			int h;
			String currentName = null;
			bool currentIsDirectory = true;
			bool currentIsEntering = false;
			int scanErrorFileStructures = 0;

			// A result above 0 means the candidate sorts before the best so far, so the smallest
			// name wins; the directory and entering flags are part of the ordering.
			for (i = 0; i < fileIterators.Length; ++i) {
				fileIterator = fileIterators[i];
				if (fileIterator.State != FileVariantIteratorItem.AT_END) {
					if (fileIterator.FileIterator.Current.HasScanError) {
						++scanErrorFileStructures;
					} else if (currentName == null || FileNameComparer.CompareFileNames(currentName, currentIsDirectory, currentIsEntering, fileIterator.FileIterator.Current.Name, fileIterator.FileIterator.Current.IsDirectory, fileIterator.FileIterator.Current.IsEntering) > 0) {
						currentName = fileIterator.FileIterator.Current.Name;
						currentIsDirectory = fileIterator.FileIterator.Current.IsDirectory;
						currentIsEntering = fileIterator.FileIterator.Current.IsEntering;
					}
				}
			}
			// A scan error ends this step with no iterator Current. GetCurrent then returns the
			// erroring iterator, so Current and ScanError report it, and the next MoveNext moves
			// it on.
			if (scanErrorFileStructures > 0) {
				for (h = 0; h < fileIterators.Length; ++h) {
					fileIterator2 = fileIterators[h];
					if (fileIterator2.State != FileVariantIteratorItem.VOID && fileIterator2.State != FileVariantIteratorItem.AT_END) {
						fileIterator2.State = FileVariantIteratorItem.ADVANCED;
					}
				}
				return true;
			}
			int found = 0;
			// Every active iterator on the chosen name becomes Current. With the source at "a" and
			// a compare tree at "b", and "a" sorting first, the source is Current and the other is
			// Advanced. The result is false only when every iterator is Void or AtEnd.
			for (j = 0; j < fileIterators.Length; ++j) {
				fileIterator2 = fileIterators[j];
				if (fileIterator2.State != FileVariantIteratorItem.VOID && fileIterator2.State != FileVariantIteratorItem.AT_END) {
					if (FileNameComparer.CompareFileNames(currentName, currentIsDirectory, currentIsEntering, fileIterator2.FileIterator.Current.Name, fileIterator2.FileIterator.Current.IsDirectory, fileIterator2.FileIterator.Current.IsEntering) == 0) {
						++found;
						fileIterator2.State = FileVariantIteratorItem.CURRENT;
					} else {
						fileIterator2.State = FileVariantIteratorItem.ADVANCED;
					}
				}
			}
			return (found > 0);
		}

		/// <summary>
		/// Scans from the source and returns the first iterator that is Current or stands on a scan
		/// error.
		/// </summary>
		private IFileIterator GetCurrent() {
			for (int i = 0; i < fileIterators.Length; ++i) {
				if (fileIterators[i].State == FileVariantIteratorItem.CURRENT) {
					return fileIterators[i].FileIterator;
				} else if (fileIterators[i].State != FileVariantIteratorItem.VOID && fileIterators[i].State != FileVariantIteratorItem.AT_END
					 && fileIterators[i].FileIterator.Current.HasScanError) {
					return fileIterators[i].FileIterator;
				}
			}
			return null;
		}

	  public bool VariantIndexIsUsed(int index) {
			ArgumentChecker.CheckRange(index, 0, fileIterators.Length, "index");
			return (fileIterators[index].State == FileVariantIteratorItem.CURRENT);
		}

		private enum FileVariantIteratorItemState {
			Void,
			Current,
			Advanced,
			AtEnd
		}

		/// <summary>
		/// Pairs a wrapped iterator with its slot index and merge state. Disposing marks it AtEnd,
		/// so later moves and CalcCurrent skip it.
		/// </summary>
		private sealed class FileVariantIteratorItem : IDisposable {
			public const FileVariantIteratorItemState VOID = FileVariantIteratorItemState.Void;
			public const FileVariantIteratorItemState CURRENT = FileVariantIteratorItemState.Current;
			public const FileVariantIteratorItemState ADVANCED = FileVariantIteratorItemState.Advanced;
			public const FileVariantIteratorItemState AT_END = FileVariantIteratorItemState.AtEnd;

			private readonly int index;
			private readonly IFileIterator fileIterator;
			private FileVariantIteratorItemState state;

			public FileVariantIteratorItem(int index, IFileIterator fileIterator) {
				ArgumentChecker.CheckNotNull(fileIterator, "fileIterator");
				this.index = index;
				this.fileIterator = fileIterator;
				this.state = VOID;
			}

			public void Dispose() {
				this.FileIterator.Dispose();
				this.State = AT_END;
			}

			public int Index {
				get { return index; }
			}

			public FileVariantIteratorItemState State {
				get { return state; }
				set { this.state = value; }
			}

			public IFileIterator FileIterator {
				get { return fileIterator; }
			}
		}
	}
}
