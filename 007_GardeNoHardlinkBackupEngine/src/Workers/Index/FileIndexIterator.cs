using System;
using System.Collections.Generic;
using GardeNo.HardlinkBackup.Engine.FileIterator;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.IO;
using GardeNo.IO.FileAccess;
using GardeNo.IO.FileInfo;
using GardeNo.IO.FileInfoFilter;
using GardeNo.Logging;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.Engine.Workers.Index
{
	/// <summary>
	/// Walks a backup set through its index file instead of its directories, in the order the
	/// index was written (the scan order). A directory is reported entering and finishing; empty
	/// ones and directory links get their finishing entry right after the entering one. Names are
	/// relative to the backup set, file infos carry the paths inside it.
	/// </summary>
	public class FileIndexIterator : CachedFileIndexReaderWriter, IFileIterator
	{
		private readonly Entry current = new Entry();
		private IFileInfo pendingFinish;
		private string pendingFinishName;
		private string lastCompletedDirectory;
		private IFileInfoFilter fileInfoFilter;
		private ILogger logger;

		public FileIndexIterator(IBackupSet backupSet, string cacheDirectory, IFileAccessBasic fileAccess, IFileAccessBasic cacheFileAccess, Crypter crypter)
			: base(backupSet, cacheDirectory, fileAccess, cacheFileAccess, crypter)
		{
		}

		/// <summary>Entries whose file or directory is gone from the backup set are left out.</summary>
		public bool CheckExistence { get; set; }

		public ILogger Logger
		{
			get { return logger ?? GardeNo.Logging.Logger.Instance; }
			set { logger = value; }
		}

		public string BaseName => null;

		public int CurrentSubDirectoryCount => CurrentDirectoryEntry == null ? 0 : CurrentDirectoryEntry.SubDirCount;

		public int CurrentDirectoryFileCount => CurrentDirectoryEntry == null ? 0 : CurrentDirectoryEntry.FilesCount;

		public string LastCompletedDirectory => lastCompletedDirectory;

		public IFileInfoFilter FileInfoFilter
		{
			get { return fileInfoFilter; }
			set { fileInfoFilter = value; }
		}

		/// <summary>Kept for the interface: an index holds no link targets to descend into.</summary>
		public Func<IIteratedFileEntry, string, bool, bool> SkipDirectory { get; set; }

		public IIteratedFileEntry Current => current;

		object System.Collections.IEnumerator.Current => current;

		public bool MoveNext()
		{
			while (ReadNext())
			{
				if (current.IsEntering && !IsAccepted())
				{
					// a filtered or vanished directory is left out with all it holds
					if (!SkipCurrentDirectory())
					{
						return false;
					}
					continue;
				}
				if (current.IteratedFileType == IteratedFileType.File && !IsAccepted())
				{
					continue;
				}
				return true;
			}
			return false;
		}

		public bool SkipCurrentDirectory()
		{
			if (!current.IsEntering)
			{
				return false;
			}
			string name = current.Name;
			while (ReadNext())
			{
				if (current.IteratedFileType == IteratedFileType.FinishingDirectory && current.Name == name)
				{
					return true;
				}
			}
			return false;
		}

		public void Reset()
		{
			pendingFinish = null;
			lastCompletedDirectory = null;
			current.Set(null, null, IteratedFileType.File);
			Reopen(null);
		}

		public int CompareTo(IFileIterator other)
		{
			if (other == null)
			{
				return 1;
			}
			return FileNameComparer.CompareDirectoryNames(lastCompletedDirectory, false, other.LastCompletedDirectory, false);
		}

		private bool ReadNext()
		{
			if (pendingFinish != null)
			{
				current.Set(pendingFinish, pendingFinishName, IteratedFileType.FinishingDirectory);
				pendingFinish = null;
				lastCompletedDirectory = current.Name;
				return true;
			}
			IFileInfo fileInfo;
			string name;
			bool isEntering, isEmpty, uncheck;
			try
			{
				fileInfo = Read(out name, out isEntering, out isEmpty, out uncheck);
			}
			catch (Exception ex)
			{
				// an unreadable index ends the walk; the set counts as holding no further entries
				Logger.Exception(ex, "Error reading the index file {0}.", IndexFile);
				return false;
			}
			if (fileInfo == null)
			{
				return false;
			}
			if (!fileInfo.FileType.IsDirectory())
			{
				current.Set(fileInfo, name, IteratedFileType.File);
			}
			else if (isEntering)
			{
				current.Set(fileInfo, name, IteratedFileType.EnteringDirectory);
				if (isEmpty)
				{
					pendingFinish = fileInfo;
					pendingFinishName = name;
				}
			}
			else
			{
				current.Set(fileInfo, name, IteratedFileType.FinishingDirectory);
				lastCompletedDirectory = name;
			}
			return true;
		}

		private bool IsAccepted()
		{
			if (fileInfoFilter != null && fileInfoFilter.Filter(current.FileInfo, current.Name, null) == null)
			{
				return false;
			}
			if (CheckExistence)
			{
				return current.IsDirectory ? FileAccess.DirectoryExists(current.Path) : FileAccess.FileExists(current.Path);
			}
			return true;
		}

		private sealed class Entry : FileIteratorItem
		{
			private IFileInfo fileInfo;
			private string name;
			private IteratedFileType type;

			public void Set(IFileInfo fileInfo, string name, IteratedFileType type)
			{
				this.fileInfo = fileInfo;
				this.name = name;
				this.type = type;
			}

			public override IFileInfo FileInfo => fileInfo;

			public override string Name => name;

			public override IteratedFileType IteratedFileType => type;

			public override int DirectoryDepth
			{
				get
				{
					int depth = string.IsNullOrEmpty(name) ? 0 : PathUtilities.GetPathSegments(name).Length;
					return IsDirectory ? depth : depth - 1;
				}
			}

			public override Exception ScanError => null;
		}
	}
}
