/*
 * Positions over the variants of a FileVariantStore by numeric index and exposes the variant
 * there, its base entry, its index type and its per-tree paths. UInt64.MaxValue marks an invalid
 * position: any index where the store returns null falls back to it. The constructor starts there,
 * so the first MoveNext lands on index 0. GoTo updates the variant and the index together under a
 * lock on the cursor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GardeNo.Utilities;
using System.Text;

namespace GardeNo.HardlinkBackup.Engine.FileVariant {
	public class FileVariantCursor : IFileVariantCursor {
		private readonly FileVariantStore fileVariantStore;
		/// <summary>
		/// UInt64.MaxValue while no variant is selected.
		/// </summary>
		private ulong currentIndex;
		private IFileVariant current;

		internal FileVariantCursor(FileVariantStore fileVariantStore) {
			ArgumentChecker.CheckNotNull(fileVariantStore, "fileVariantStore");
			this.fileVariantStore = fileVariantStore;
			Reset();
		}

		public ulong CurrentIndex {
			get {
				lock (this) {
					return currentIndex;
				}
			}
		}

		public IFileVariant CurrentFileVariant {
			get { return current; }
		}

		public BaseEntry CurrentFileVariantBaseEntry {
			get {
				if (current != null) {
					return fileVariantStore.GetBaseEntry(current.FullName);
				}
				return null;
			}
		}

		public FileVariantStore.IndexType CurrentIndexType {
			get {
				if (current != null) {
					return fileVariantStore.GetIndexType(currentIndex);
				} else {
					return FileVariantStore.IndexType.NotExisting;
				}
			}
		}

		public String FullName {
			get {
				if (current != null) {
					return current.FullName;
				} else {
					return null;
				}
			}
		}

		public string GetCurrentPath(int variantIndex) {
			var baseEntry = CurrentFileVariantBaseEntry;
			if (baseEntry != null) {
				// variantIndex chooses which tree's path the base entry builds for this variant's
				// name.
				return baseEntry.GetPathForName(variantIndex, current.FullName);
			}
			return null;
		}

		public bool IsEnteringDirectory {
			get { return (current != null && fileVariantStore.IsDirectoryEntryIndex(currentIndex)); }
		}

		public bool Valid {
			get { return (current != null); }
		}

		public bool GoTo(ulong index) {
			lock (this) {
				current = fileVariantStore[index];
				if (current == null) {
					currentIndex = UInt64.MaxValue;
				} else {
					currentIndex = index;
				}
			}
			return Valid;
		}

		/// <summary>
		/// Stepping back from index 0 makes the cursor invalid instead of wrapping.
		/// </summary>
		public bool MovePrevious() {
			if (currentIndex == 0) {
				return GoTo(UInt64.MaxValue);
			}
			return GoTo(currentIndex - 1);
		}

		public override String ToString() {
			StringBuilder result = new StringBuilder("FileVariantCursor: ");
			if (this.CurrentFileVariant == null) {
				result.Append("N/A");
			} else {
				result.Append(this.CurrentFileVariant);
			}
			return result.ToString();
		}

		/// <summary>
		/// The cursor holds nothing to release.
		/// </summary>
		public void Dispose() {
		}

		public bool MoveNext() {
			if (currentIndex == UInt64.MaxValue) {
				return GoTo(0);
			}
			return GoTo(currentIndex + 1);
		}

		/// <summary>
		/// From the invalid position, any diff goes to index 0.
		/// </summary>
		public bool MoveNext(int diff) {
			if (currentIndex == UInt64.MaxValue) {
				return GoTo(0);
			}
			if (diff < 0) {
				return GoTo(currentIndex - (ulong)Math.Abs(diff));
			}
			return GoTo(currentIndex + (ulong)diff);
		}

		public void Reset() {
			GoTo(UInt64.MaxValue);
		}

		public IFileVariant Current {
			get { return this.CurrentFileVariant; }
		}

		Object System.Collections.IEnumerator.Current {
			get { return Current; }
		}
	}
}
