/*
 * Base for deciding which backup operation each file variant needs and which file info serves as
 * its source. Subclasses supply target paths and the per-variant action. This class evaluates
 * compare states over a variant index window and decides on links by choosing copy, crop, unroll
 * or splice results from the backup settings. It also builds an inner-files filter. Link decisions
 * and target lookups read the FileVariantStore, so SetFileVariantStore must be called before those
 * methods are used.
 */
using System;
using System.Linq;
using GardeNo.HardlinkBackup.Engine.FileShreds;
using GardeNo.HardlinkBackup.Engine.FileVariant;
using GardeNo.HardlinkBackup.Engine.Workers.Backup;
using GardeNo.IO.FileInfo;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.Engine.Workers.WorkItem
{
	public abstract class AbstractBackupWorkItemCalculator : IBackupWorkItemCalculator
	{
		// fields
		private FileVariantStore _fileVariantStore;

		private readonly FileBackupSettings _backupSettings;

		// constructors
		protected AbstractBackupWorkItemCalculator(FileBackupSettings backupSettings)
		{
			ArgumentChecker.CheckNotNull(backupSettings, nameof(backupSettings));
			this._backupSettings = backupSettings;
		}

		// abstract methods (or virtual)
		protected virtual int SourceVariantIndex => 0;

		// properties
		private int _variantStartIndex = 1;
		/// <summary>
		/// The lowest variant index used in comparisons. The range check rejects values below 1.
		/// </summary>
		public int VariantStartIndex
		{
			get => this._variantStartIndex;

			set
			{
				ArgumentChecker.CheckRange(value, 1, int.MaxValue, nameof(value));
				this._variantStartIndex = value;
			}
		}

		/// <summary>
		/// Defaults to -1 and is passed as is to GetCompareState and
		/// GetBestUnchangedFileVariantIndex. The setter does no range check.
		/// </summary>
		private int _variantIndexLength = -1;
		public abstract string GetTargetRootDirectoryForName(string fullName);

		public int VariantIndexLength
		{
			get => this._variantIndexLength;
			set => this._variantIndexLength = value;
		}

		public abstract string GetTargetPathForName(string name);

		// methods
		public virtual FileCompareState GetCompareState(IFileVariant fileVariant, int minCompatibility = 3)
		{ 
			ArgumentChecker.CheckNotNull(fileVariant, nameof(fileVariant));
			// The start index is clamped to at least 1 here as well as in the setter.
			return fileVariant.GetCompareState(this._variantStartIndex < 1 ? 1 : this._variantStartIndex, this._variantIndexLength, minCompatibility);
		}

		public abstract BackupOperation CalculateBackupAction(IFileVariant fileVariant);

		public abstract BackupWorkItem CreateBackupWorkItem(IFileVariant fileVariant);

		public abstract void RecalculateBackupWorkItem(BackupWorkItem backupWorkItem);

		/// <summary>
		/// Decides how an entry at SourceVariantIndex that may be a link is backed up. Plain
		/// entries, and hardlinks without target paths, are copied. For symlinks and hardlinks with
		/// targets, the store's inner names tell whether the link points inside the backed-up set
		/// (inner) or outside it (outer). The settings then pick Crop (no operation), Unroll (copy
		/// the content or create a directory) or Splice (recreate the link).
		/// </summary>
		public BackupOperation CalculateLinkOperation(IFileVariant fileVariant, out IFileInfo source, out bool innerLink)
		{
			// this information is not part of e.g. the backup_work_table, therefore we need to calculate that here
			ArgumentChecker.CheckNotNull(fileVariant, nameof(fileVariant));
			IFileInfo fileInfo = fileVariant[SourceVariantIndex];
			ArgumentChecker.CheckNotNull(fileInfo, SourceVariantIndex + nameof(fileVariant));
			bool directory;
			switch (fileInfo.FileType)
			{
				case FileType.HardLink:
					// A hardlink with at least one target path breaks out to the link handling
					// below. A hardlink with none is copied like a plain file.
					if (fileInfo.TargetPaths.Length >= 1)
					{
						break;
					}
					source = fileInfo;
					innerLink = false;
					return BackupOperation.FileCopy;
				default:
					source = fileInfo;
					innerLink = false;
					return BackupOperation.FileCopy;
				case FileType.SymLinkDirWin32:
				case FileType.SymLinkDirDotNet:
				case FileType.SymLinkFileDotNet:
					break;
			}
			directory = fileInfo.FileType.IsDirectory();
			string[] innerNames = GetInnerNamesFor(fileVariant, SourceVariantIndex);
			// Null means there are no target paths, so the entry is treated as a plain file copy
			// or a directory creation.
			if (innerNames == null)
			{
				innerLink = false;
				source = fileInfo;
				if (!directory)
				{
					return BackupOperation.FileCopy;
				}
				return BackupOperation.DirectoryCreate;
			}
			// A non-empty array marks an inner link. An empty array means the targets lie outside
			// the set.
			innerLink = innerNames.Length != 0;
			if (innerLink)
			{
				// An inner link gets a source at the backup target path of its first inner name.
				// An outer link gets a source at its first raw target path. Either way the source
				// has a plain File or Directory type.
				source = fileInfo.CopyTo(directory ? FileType.Directory : FileType.File, this.GetTargetPathForName(innerNames[0]));
			}
			else
			{
				source = fileInfo.CopyTo(directory ? FileType.Directory : FileType.File, fileInfo.TargetPaths[0]);
			}
			LinkTraversalBehaviour behaviour = innerLink ? BackupSettings.InnerLinkBehaviour : BackupSettings.OuterLinkBehaviour;
			switch (behaviour)
			{
				case LinkTraversalBehaviour.Crop:
					return BackupOperation.None;
				case LinkTraversalBehaviour.Unroll:
				default:
					if (directory)
					{
						source = fileInfo;
						return BackupOperation.DirectoryCreate;
					}
					if (innerLink)
					{
						// The name comparison orders the two entries. Inner name "a/x" against
						// full name "b/y" compares below 0, so the earlier entry's target becomes
						// the copy source. Otherwise this entry is copied from the link itself.
						int compareResult = FileIterator.FileNameComparer.CompareFileNames(innerNames[0], fileVariant.FullName);
						if (compareResult < 0)
						{
							// there was a BackupWorkItem already calculated previous described by this fileVariant
							source = this.GetTargetFileInfo(innerNames[0], source);
							return BackupOperation.FileInnerCopy;
						}
						source = fileInfo;
						return BackupOperation.FileCopy;
					}
					return BackupOperation.FileCopy;
				case LinkTraversalBehaviour.Splice:
					// The target path is only used to compare roots with the link's source.
					string targetPath = GetTargetPathForName(fileVariant.FullName);
					if (fileInfo.FileType == FileType.SymLinkDirDotNet)
					{
						if (innerLink)
						{
							return BackupOperation.DirectoryInnerJunction;
						}
						// Matching roots of source and target give an outer junction. Different
						// roots give an outer softlink.
						if (PathUtilities.GetRootPath(source.FilePath).Equals(PathUtilities.GetRootPath(targetPath)))
						{
							return BackupOperation.DirectoryOuterJunction;
						}
						return BackupOperation.DirectoryOuterSoftlink;
					}
					if (fileInfo.FileType == FileType.SymLinkDirWin32)
					{
						if (innerLink)
						{
							return BackupOperation.DirectoryInnerSoftlink;
						}
						return BackupOperation.DirectoryOuterSoftlink;
					}
					if (fileInfo.FileType == FileType.SymLinkFileDotNet)
					{
						if (innerLink)
						{
							return BackupOperation.FileInnerSoftlink;
						}
						return BackupOperation.FileOuterSoftlink;
					}
					if (fileInfo.FileType == FileType.HardLink)
					{
						if (innerLink)
						{
							int compareResult = FileIterator.FileNameComparer.CompareFileNames(innerNames[0], fileVariant.FullName);
							if (compareResult < 0)
							{
								// there was a BackupWorkItem already calculated previous described by this fileVariant
								source = this.GetTargetFileInfo(innerNames[0], source);
								return BackupOperation.FileInnerHardlink;
							}
							source = fileInfo;
							return BackupOperation.FileCopy;
						}
						else if (PathUtilities.GetRootPath(source.FilePath).Equals(PathUtilities.GetRootPath(targetPath)))
						{
							return BackupOperation.FileOuterHardlink;
						}
						return BackupOperation.FileCopy;
					}
					// Windows symlink or unknown link type
					throw new ArgumentException("FileType not supported: " + fileInfo.FileType);
			}
		}

		/// <summary>
		/// Returns null when the source has no target paths. Otherwise it returns the store's inner
		/// names for this entry's base entry, which may be an empty array.
		/// </summary>
		private string[] GetInnerNamesFor(IFileVariant fileVariant, int sourceVariantIndex)
		{
			bool directory = fileVariant[sourceVariantIndex].FileType.IsDirectory();
			string[] targetPaths = fileVariant[sourceVariantIndex].TargetPaths;

			if (targetPaths.Length == 0)
			{
				return null;
			}
			BaseEntry baseEntry = FileVariantStore.GetBaseEntry(fileVariant.FullName);
			return FileVariantStore.GetInnerNamesFor(baseEntry, targetPaths, directory, sourceVariantIndex);
		}

		public virtual IInnerFilesFilter CreateInnerFilesFilter(BaseEntry baseEntry)
		{
			ArgumentChecker.CheckNotNull(baseEntry, nameof(baseEntry));
			return new InnerFilesFilter(this, baseEntry);
		}

		/// <summary>
		/// Maps a link's source paths to the backup target paths of the inner names they resolve
		/// to, relative to a reference target path.
		/// </summary>
		protected class InnerFilesFilter : IInnerFilesFilter
		{
			private readonly AbstractBackupWorkItemCalculator _backupWorkItemCalculator;
			private readonly BaseEntry _baseEntry;
			private bool _mirror;

			public InnerFilesFilter(AbstractBackupWorkItemCalculator backupWorkItemCalculator, BaseEntry baseEntry, bool mirror = false)
			{
				ArgumentChecker.CheckNotNull(backupWorkItemCalculator, nameof(backupWorkItemCalculator));
				ArgumentChecker.CheckNotNull(baseEntry, nameof(baseEntry));
				this._backupWorkItemCalculator = backupWorkItemCalculator;
				this._baseEntry = baseEntry;
				this._mirror = mirror;
			}

			public string[] GetInnerTargetFilePaths(string referenceTargetPath, string[] sourcePaths, bool isDirectory = false)
			{
				string[] names = this._backupWorkItemCalculator._fileVariantStore.GetInnerNamesFor(_baseEntry, sourcePaths, isDirectory, _backupWorkItemCalculator.SourceVariantIndex);
				string[] paths;
				// Mirror mode keeps every path except those comparing equal to the reference.
				// Normal mode keeps only paths that sort at or before the reference, including the
				// reference itself.
				if (_mirror)
				{
					paths = names.Select(_backupWorkItemCalculator.GetTargetPathForName).Where(path => FileIterator.FileNameComparer.CompareFileNames(referenceTargetPath, isDirectory, true, path, isDirectory, true) != 0).ToArray();
				}
				else
				{
					paths = names.Select(_backupWorkItemCalculator.GetTargetPathForName).Where(path => FileIterator.FileNameComparer.CompareFileNames(referenceTargetPath, isDirectory, true, path, isDirectory, true) >= 0).ToArray();
				}
				return paths;
			}
		}

		/// <summary>
		/// Looks up the variant for originName and walks its backup work items from index 0. It
		/// stops at the first item whose TargetPath equals fileInfo's path and returns that item's
		/// Target. The walk also stops at the first null item. When the variant or a matching item
		/// is missing, fileInfo comes back unchanged.
		/// </summary>
		private IFileInfo GetTargetFileInfo(string originName, IFileInfo fileInfo)
		{
			IFileVariant fileVariant = this._fileVariantStore[originName];
			if (fileVariant != null)
			{
				BackupWorkItem backupWorkItem = BackupWorkItem.GetFromFileVariant(fileVariant, 0);
				int index = 1;
				while (backupWorkItem != null && !backupWorkItem.TargetPath.Equals(fileInfo.FilePath))
				{
					backupWorkItem = BackupWorkItem.GetFromFileVariant(fileVariant, index);
					index++;
				}
				if (backupWorkItem != null)
				{
					return backupWorkItem.Target;
				}
				return fileInfo;
			}
			return fileInfo;
		}

		/// <summary>
		/// The source starts as the original info, or null. NotExisting and Deleted give None.
		/// Unchanged and Reverted hardlink to the best unchanged variant, for example index 2 gives
		/// source fileVariant[2]. An index below 1 falls back to FileCopy, as does every other
		/// state.
		/// </summary>
		protected virtual BackupOperation CalculateBackupActionFromCompareState(BaseEntry baseEntry, IFileVariant fileVariant, out IFileInfo source, int minCompatibility = 3)
		{
			ArgumentChecker.CheckNotNull(baseEntry, nameof(baseEntry));
			ArgumentChecker.CheckNotNull(fileVariant, nameof(fileVariant));

			if (fileVariant.OriginalFileInfo != null)
			{
				source = fileVariant.OriginalFileInfo;
			}
			else
			{
				source = null;
			}
			FileCompareState compareState = GetCompareState(fileVariant, minCompatibility);
			switch (compareState)
			{
				case FileCompareState.NotExisting:
				case FileCompareState.Deleted:
					return BackupOperation.None;
				default:
					return BackupOperation.FileCopy;
				case FileCompareState.Unchanged:
				case FileCompareState.Reverted:
					int unchangedIdx = fileVariant.GetBestUnchangedFileVariantIndex(this.VariantStartIndex, this.VariantIndexLength, minCompatibility);
					if (unchangedIdx < 1)
					{
						return BackupOperation.FileCopy;
					}
					source = fileVariant[unchangedIdx];
					return BackupOperation.FileVariantHardlink;
			}
		}

		protected internal FileVariantStore FileVariantStore => _fileVariantStore;

		/// <summary>
		/// Accepts null and may replace the store at any time. Later link and inner-name lookups
		/// use whatever store was set last.
		/// </summary>
		internal void SetFileVariantStore(FileVariantStore store)
		{
			this._fileVariantStore = store;
		}

		protected FileBackupSettings BackupSettings => _backupSettings;
	}
}
