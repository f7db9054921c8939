/*
 * Walks a file index entry by entry through the base reader, filtering entries by optional
 * directory and file predicates and optional existence checks, and limiting output to the subtree
 * named by BaseName. MoveNext pulls entries through ReadNextElement, which calls the reader's Read
 * and, when that throws, first retries from a local copy and then only unwinds the directory
 * stack. mCurrentShown holds one entry read ahead: an entry that lands outside BaseName makes
 * MoveNext return false but is kept, so a later call, for example after BaseName changes, reports
 * it without reading again. NextElement updates the counters and LastCompletedDirectory for each
 * reported entry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using GardeNo.HardlinkBackup.Engine.FileIterator;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.Progress;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.Engine.Workers
{
	public class FileIndexIterator : FileIndexReader, IEnumerator<string>, IComparable<FileIterator.FileIterator>, IFileIterator
	{
		/// <summary>
		/// Entry-level name of the current element; for a directory it is the directory's own name,
		/// for a file the file name without its path.
		/// </summary>
		private string mCurrentName;
		private IFileChangeInfo mCurrentChange;
		/// <summary>
		/// True when the current directory element opens a directory, false when it is the event
		/// that leaves one.
		/// </summary>
		private bool mEnteringDirectory;
		private string mLastCompletedDirectory;
		private long mDirCount, mFileCount;
		private Predicate<string> mDirAcceptor, mFileAcceptor;
		/// <summary>
		/// Set once a read has failed; from then on ReadNextElement no longer parses and only pops
		/// the directory stack.
		/// </summary>
		private Exception mEnteringDirectoryError;
		private bool mCheckExistance;
		/// <summary>
		/// True when the entry already read was not reported because it lay outside BaseName, so
		/// the next MoveNext reports it instead of reading on.
		/// </summary>
		private bool mCurrentShown;
		
		private bool mCurrentFileUpToDate = true;
		/// <summary>
		/// Receives Read's isEmpty flag, which is true for a self-closing element such as an empty
		/// directory.
		/// </summary>
		private bool mEnteringUpToDate;
		private string mBaseName;

		public FileIndexIterator(string rootDirectory, FileSystem fileSystem, bool useLocalCopy = false)
			:this(FILE_INDEX_FILENAME, rootDirectory, fileSystem, useLocalCopy)
		{

		}
		
		public FileIndexIterator(string fileName, string rootDirectory, FileSystem fileSystem, bool useLocalCopy = false)
			:base(fileName, rootDirectory, fileSystem, useLocalCopy)
		{
		}

		
		[SuppressMessage("ReSharper", "RedundantAssignment")]		
		[SuppressMessage("ReSharper", "MergeConditionalExpression")]		
		
		public bool MoveNext()
		{
			// The current entry is already inside the wanted subtree, so a held-back entry can be
			// reported or the next one read.
			if (CurrentDirIsBase)
			{
				if (mCurrentShown)
				{
					NextElement();
					mCurrentShown = false;
					return true;
				}

				var result = ReadNextElement();
				if (!result)
					return false;

				if (CurrentDirIsBase)
				{
					NextElement();
					return true;
				}

				mCurrentShown = true;
				return false;
			}
			
			// Outside the subtree, skip forward until the leading path segments compare at or past
			// BaseName; any entry that compares lower cannot belong to it.
			if (BaseName != null)
			{
				int depth = PathUtilities.GetPathSegments(BaseName).Length;
				string name = GetBaseDirectoryName(depth);
				while (name == null || FileNameComparer.CompareDirectoryNames(name, true, BaseName, true) < 0)
				{
					var result = ReadNextElement();
					if (!result)
						return false;

					name = GetBaseDirectoryName(depth);
				}
			}

			if (CurrentDirIsBase)
			{
				NextElement();
				mCurrentShown = false;
				return true;
			}

			mCurrentShown = true;
			return false;
		}

		/// <summary>
		/// Compares the first N directory names on the stack, N being BaseName's segment count,
		/// with BaseName. Example: BaseName with segments a and b and a stack of root, a, b, c
		/// yields a and b joined, which matches. A null BaseName accepts everything.
		/// </summary>
		private bool CurrentDirIsBase
		{
			get
			{
				if (BaseName == null)
					return true;
				int depth = PathUtilities.GetPathSegments(BaseName).Length;
				var name = GetBaseDirectoryName(depth);
				return name != null && name.Equals(BaseName);
			}
		}

		private bool ReadNextElement()
		{
			try
			{
				if (mEnteringDirectoryError != null)
				{
					mEnteringDirectory = false;
					mEnteringUpToDate = false;
					
					do
					{
						mCurrentChange = DirectoryUpWithoutRead(out mCurrentName);
					} while (mCurrentName != null && !IsEntryAccepted());
					return mCurrentName != null;
				}
				// An empty directory element has no end element and is never pushed, so its leave
				// event is produced here by reporting the same entry again with mEnteringDirectory
				// cleared.
				if (IsDirectory && mEnteringDirectory && mEnteringUpToDate)
				{
					mEnteringDirectory = false;
					mLastCompletedDirectory = CurrentDirectory;
					return true;
				}
				// Reads until an accepted entry or the end of the index, where Read returns a null
				// name.
				do
				{
					mCurrentChange = Read(out mCurrentName, out mEnteringDirectory, out mEnteringUpToDate);
				} while (mCurrentName != null && !IsEntryAccepted());
				
				return mCurrentName != null;
			}
			catch (Exception ex)
			{
				// The first failure reopens the index from a local copy, replays to the same entry
				// count through the UseLocalCopy setter and retries once; a second failure, or a
				// failure while already on the copy, falls back to unwinding.
				if (!UseLocalCopy)
				{
					try
					{
						UseLocalCopy = true;
						return ReadNextElement();
					}
					catch (Exception exx)
					{
						Logging.Logger.Exception(ex, "Error reading the fileindex,try to recover");
						Logging.Logger.Exception(exx, "Error Reading the local copy of the fileindex,try to recover");
						return RecoverFromEnteringError(ex);
					}
				}
				Logging.Logger.Exception(ex, "Error reading the fileindex,try to recover");
				return RecoverFromEnteringError(ex);
			}
		}

		/// <summary>
		/// Records the error, then reports the directories still on the stack as leave events. When
		/// the current entry was itself a leave event, one extra entry is popped first. The walk
		/// ends when the nameless root entry is popped.
		/// </summary>
		private bool RecoverFromEnteringError(Exception e)
		{
			ArgumentChecker.CheckNotNull(e, "e");

			mEnteringDirectoryError = e;
			if (IsDirectory && (!mEnteringDirectory))
			{
				mCurrentChange = DirectoryUpWithoutRead(out mCurrentName);
				if (mCurrentName == null)
					return false;
			}
			mEnteringDirectory = false;
			mEnteringUpToDate = false;
			do
			{
				mCurrentChange = DirectoryUpWithoutRead(out mCurrentName);
			} while (mCurrentName != null && !IsEntryAccepted());
			return mCurrentName != null;
		}


		/// <summary>
		/// Entering a directory counts it; leaving one marks it as the last completed directory;
		/// every other type counts as a file.
		/// </summary>
		private void NextElement()
		{
			if (mCurrentChange == null)
				return;
			switch (mCurrentChange.FileType)
			{
				case FileType.Directory:
				case FileType.DirectoryJunction:
				case FileType.DirectorySymbolicLink:
					if (mEnteringDirectory)
					{
						mDirCount++;
					}
					else
					{
						mLastCompletedDirectory = CurrentDirectory;
					}
					break;
				default:
					mFileCount++;
					break;
			}
		}

		/// <summary>
		/// The directory acceptor receives the entry's relative directory path, its own path for a
		/// directory or the containing one for a file; files then also go through the file acceptor
		/// with their relative path. With CheckExistence set, the directory and file must also
		/// exist on disk.
		/// </summary>
		private bool IsEntryAccepted()
		{
			bool accepted = false;
			if (mDirAcceptor != null)
				accepted = mDirAcceptor(ResolveCurrentDirectoryName());
			else
				accepted = true;
			if (accepted && mCheckExistance)
				accepted = FileSystem.DirectoryExists(CurrentDirectory);
			if (accepted && !IsDirectory)
			{
				if (mFileAcceptor != null)
					accepted = mFileAcceptor(PathUtilities.CombinePaths(ResolveCurrentDirectoryName(), mCurrentName));
				if (accepted && mCheckExistance)
					accepted = FileSystem.FileExists(CurrentFile);
			}
			return accepted;
		}

		/// <summary>
		/// Hides the base Reset so the counters and the error state are cleared along with
		/// reopening the index.
		/// </summary>
		public new void Reset()
		{
			base.Reset();
			mFileCount = mDirCount = 0;
			mEnteringDirectoryError = null;
		}

		public string Current
		{
			get { return CurrentName; }
		}

		object IEnumerator.Current
		{
			get { return Current; }
		}

		/// <summary>
		/// Restricts reported entries to this relative subtree; null means the whole index.
		/// </summary>
		public string BaseName
		{
			get { return mBaseName; }
			set
			{
				mBaseName = value;
				mCurrentFileUpToDate = true;
			}
		}
		
		public override string CurrentDirectoryName
		{
			get
			{
				//The directory we want to acess is the one we jump into /leave
				if (mCurrentChange == null || !CurrentDirIsBase)
					return null;
				return ResolveCurrentDirectoryName();
			}
		}

		/// <summary>
		/// For a non-empty plain directory being entered, Read has already pushed it, so the stack
		/// path ends with it. Otherwise its name is appended. Example: leaving a, which Read has
		/// already popped, gives the empty path combined with a, that is a.
		/// </summary>
		private string ResolveCurrentDirectoryName()
		{
			switch (mCurrentChange.FileType)
			{
				case FileType.Directory:
				case FileType.DirectoryJunction:
				case FileType.DirectorySymbolicLink:
					if (mEnteringDirectory && !mEnteringUpToDate)
						return base.CurrentDirectoryName;
					return PathUtilities.CombinePaths(base.CurrentDirectoryName, mCurrentName);
				default:
					return base.CurrentDirectoryName;
			}
		}

		public override string CurrentDirectory
		{
			get
			{
				return PathUtilities.CombinePaths(RootDirectory, CurrentDirectoryName);
			}
		}

		public string CurrentFile
		{
			get
			{
				if (mCurrentChange == null || !CurrentDirIsBase)
					return null;
				switch (mCurrentChange.FileType)
				{
					case FileType.Directory:
					case FileType.DirectoryJunction:
					case FileType.DirectorySymbolicLink:
						return null;
					default:
						return PathUtilities.CombinePaths(CurrentDirectory, mCurrentName);
				}
			}
		}

		/// <summary>
		/// Directories report their own relative path and files their path relative to the root;
		/// both are null outside the BaseName subtree.
		/// </summary>
		public string CurrentName
		{
			get
			{
				if (mCurrentChange == null || !CurrentDirIsBase)
					return null;
				switch (mCurrentChange.FileType)
				{
					case FileType.Directory:
					case FileType.DirectoryJunction:
					case FileType.DirectorySymbolicLink:
						return CurrentDirectoryName;
					default:
						return PathUtilities.CombinePaths(base.CurrentDirectoryName, mCurrentName);
				}
			}
		}

		public IFileChangeInfo CurrentFileChangeInfo
		{
			get
			{
				return CurrentDirIsBase ? mCurrentChange : null;
			}
		}

		/// <summary>
		/// Counts the subdirectory elements read so far inside the directory on top of the stack,
		/// not a total known in advance.
		/// </summary>
		public int CurrentSubDirectoryCount
		{
			get
			{
				return CurrentDirectoryEntry.SubDirCount;
			}
		}

		public string LastCompletedDirectory
		{
			get { return mLastCompletedDirectory; }
		}

		public long FileCount
		{
			get { return mFileCount; }
		}

		public long DirectoryCount
		{
			get { return mDirCount; }
		}

		public long ErrorDirectoryCount
		{
			// At most 1, since one recorded error stops all further parsing.
			get { return mEnteringDirectoryError != null ? 1 : 0; }
		}

		public Predicate<string> DirectoryAcceptor
		{
			get { return mDirAcceptor; }
			set { mDirAcceptor = value; }
		}

		public Predicate<string> FileAcceptor
		{
			get { return mFileAcceptor; }
			set { mFileAcceptor = value; }
		}
		
		public bool IsEnteringDirectory
		{
			get { return IsDirectory && mEnteringDirectory; }
		}

		public bool IsDirectory
		{
			get
			{
				if (mCurrentChange == null)
					return false;
				switch (mCurrentChange.FileType)
				{
					case FileType.Directory:
					case FileType.DirectoryJunction:
					case FileType.DirectorySymbolicLink:
						return true;
				}
				return false;
			}
		}

		public bool HasScanError
		{
			get { return false; }
		}

		public Exception ScanError
		{
			get { return null; }
		}

		/// <summary>
		/// Moves on until the leave event of the directory that is current now; returns false if
		/// MoveNext stops first, which also happens when the walk leaves the BaseName subtree.
		/// </summary>
		public bool SkipCurrentDirectory()
		{
			string dir = CurrentDirectory;
			if (dir == null)
				return false;
			do
			{
				if (!MoveNext())
					return false;
			} while (IsEnteringDirectory || !IsDirectory || !CurrentDirectory.Equals(dir));
			return true;
		}

		/// <summary>
		/// Orders iterators by their last completed directory; a null other sorts before this one.
		/// </summary>
		public int CompareTo(FileIterator.FileIterator other)
		{
			if (other == null)
				return 1;
			return FileNameComparer.CompareDirectoryNames(mLastCompletedDirectory, false, other.LastCompletedDirectory, false);
		}

		public bool CheckExistence
		{
			get { return mCheckExistance; }
			set { mCheckExistance = value; }
		}
	}
}
