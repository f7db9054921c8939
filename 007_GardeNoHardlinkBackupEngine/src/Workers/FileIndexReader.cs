/*
 * Reads a file index XML file one entry per Read call and keeps a stack of directory entries that
 * mirrors the nesting of directory elements, so the current relative path can be built from it.
 * Initialize opens the index, or a temporary copy of it when UseLocalCopy is set, validates it
 * against a DTD served from local resources, takes the creation date and version from the root
 * element and pushes a nameless root entry. mCurrentEntryCount counts Read calls so Seek can
 * replay to the same position after reopening. Close releases the reader and deletes a temporary
 * copy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using GardeNo.HardlinkBackup.Engine.FileIterator;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.Progress;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.Engine.Workers
{
	public class FileIndexReader : FileIndexBase
	{
		/// <summary>
		/// Index file name relative to the root directory.
		/// </summary>
		private readonly string mFileName;
		/// <summary>
		/// Path actually opened: the index under the root, or the temporary copy.
		/// </summary>
		private string mTemporaryFileName;
		private bool mUseLocalCopy;

		private XmlReader mReader;
		private FileStream mFile;
		/// <summary>
		/// Incremented by every Read call, including the one that hits the end of the document.
		/// </summary>
		private ulong mCurrentEntryCount;
		private readonly string mRootDirectory;
		private DateTime mCreationDate = DateTime.MinValue;
		/// <summary>
		/// Index 0 is always the nameless root entry pushed by Initialize; the later entries are
		/// the open directory elements, outermost first.
		/// </summary>
		private readonly List<DirectoryEntry> mDirectoryStack = new List<DirectoryEntry>();
		private Version mVersion;
		private readonly FileSystem mFileSystem;

		public FileIndexReader(string rootDirectory, FileSystem fileSystem)
			:this(FILE_INDEX_FILENAME, rootDirectory, fileSystem)
		{

		}
		
		/// <summary>
		/// A null file system falls back to FileSystem.Instance. Initialize runs here, so a missing
		/// or invalid index makes the constructor throw.
		/// </summary>
		public FileIndexReader(string fileName, string rootDirectory, FileSystem fileSystem, bool useLocalCopy = false)
		{
			ArgumentChecker.CheckNotNull(fileName, "fileName");
			ArgumentChecker.CheckNotNull(rootDirectory, "rootDirectory");
			if (fileSystem == null)
			{
				mFileSystem = FileSystem.Instance;
			}
			else
			{
				mFileSystem = fileSystem;
			}
			mFileName = fileName;
			mRootDirectory = rootDirectory;
			mUseLocalCopy = useLocalCopy;
			Initialize();
		}

		/// <summary>
		/// True only when the index file exists, opens and is compatible with the running
		/// assembly's version; any exception while opening gives false after an attempt to close.
		/// </summary>
		public static bool HasFileIndex(string rootDirectory, FileSystem fileSystem)
		{
			if (fileSystem == null)
				fileSystem = FileSystem.Instance;
			if (fileSystem.FileExists(PathUtilities.CombinePaths(rootDirectory, FileIndexBase.FILE_INDEX_FILENAME)))
			{
				FileIndexReader reader = null;
				bool ret;
				try
				{
					reader = new FileIndexReader(rootDirectory, fileSystem);
					ret = reader.IsCompatibleWith(AssemblyHelper.AssemblyVersion);
					reader.Close();
				}
				catch 
				{
					if (reader != null)
						try
						{
							reader.Close();
						}
						catch 
					{
					}
					ret = false;
				}
				return ret;
			}
			return false;
		}

		protected FileSystem FileSystem
		{
			get { return mFileSystem; }
		}

		public string RootDirectory
		{
			get { return mRootDirectory; }
		}

		public DateTime CreationDate
		{
			get
			{
				return mCreationDate;
			}
		}

		/// <summary>
		/// Joins the names on the stack, skipping the root's null name. Example: a stack of root, a
		/// and b gives a and b joined by the separator; root alone gives an empty string.
		/// </summary>
		public virtual string CurrentDirectoryName
		{
			get
			{
				var sb = new StringBuilder();
				foreach (var directoryEntry in mDirectoryStack)
				{
					if (directoryEntry.Name != null)
					{
						if (sb.Length > 0)
						{
							sb.Append(PathUtilities.DIRECTORY_SEPARATOR);
							sb.Append(directoryEntry.Name);
						}
						else
						{
							sb.Append(directoryEntry.Name);
						}
					}
				}
				return sb.ToString();
			}
		}

		public bool UseLocalCopy
		{
			get
			{
				return mUseLocalCopy;
			}
			// Switching closes the current source, reopens from the other one and replays Read up
			// to the saved count, which rebuilds the directory stack that Close cleared.
			set
			{
				if (mUseLocalCopy == value)
					return;
				ulong saved = mCurrentEntryCount;

				Close();
				mUseLocalCopy = value;
				Initialize();
				Seek(saved);
			}
		}

		public virtual string CurrentDirectory
		{
			get { return PathUtilities.CombinePaths(mRootDirectory, CurrentDirectoryName); }
		}

		/// <summary>
		/// Joins the first depth directory names after the root, dropping the trailing separator.
		/// Example: depth 1 with a stack of root, a and b gives a. With fewer entries than depth
		/// the path is shorter, and with only the root it is empty.
		/// </summary>
		public string GetBaseDirectoryName(int depth)
		{
			if (mDirectoryStack.Count < 1)
				return string.Empty;
			
			var sb = new StringBuilder();
			for (int i = 1; i < depth + 1 && i < mDirectoryStack.Count; i++)
			{
				sb.Append(mDirectoryStack[i].Name);
				sb.Append(PathUtilities.DIRECTORY_SEPARATOR);
			}
			if (sb.Length < 1)
				return string.Empty;
			return sb.ToString(0, sb.Length - 1);
		}

		protected DirectoryEntry CurrentDirectoryEntry
		{
			get
			{
				if (mDirectoryStack.Count > 0)
					return mDirectoryStack[mDirectoryStack.Count - 1];
				return null;
			}
		}

		public void Dispose()
		{
			Close();
		}

		/// <summary>
		/// Only acts while open, so repeated calls are harmless.
		/// </summary>
		public void Close()
		{
			if (mReader != null)
			{
				mReader.Close();
				mFile.Close();
				mReader = null;
				mFile = null;
				mDirectoryStack.Clear();
				// The temporary copy is deleted only when the path opened differs from the plain
				// index file name.
				if (mUseLocalCopy && mTemporaryFileName != null && !mTemporaryFileName.Equals(mFileName))
				{
					FileSystem.DeleteFile(mTemporaryFileName);
				}
			}
		}

		public virtual void Reset()
		{
			Close();
			Initialize();
		}

		/// <summary>
		/// Only moves forward, by replaying Read; any non-null start value lets the loop run.
		/// Returns true only when exactly pos entries have been read, and false if the document
		/// ends first.
		/// </summary>
		public bool Seek(ulong pos)
		{
			if (mCurrentEntryCount > pos)
				return false;
			string name = "Foo";
			while (mCurrentEntryCount < pos && name != null)
			{
				bool dummy1, dummy2;
				Read(out name, out dummy1, out dummy2);
			}
			return mCurrentEntryCount == pos;
		}

		private void Initialize()
		{
			var readerSettings = new XmlReaderSettings();
			// DTD validation reports problems to ValidationEventHandler, which turns each one into
			// an exception.
			readerSettings.DtdProcessing = DtdProcessing.Parse;
			readerSettings.ValidationType = ValidationType.DTD;
			readerSettings.ValidationEventHandler += ValidationEventHandler;
			var resolver = new LocalRessourceXmlResolver("Resources");
			resolver.SetResourceAlias("http://fileindex.dtd/fileindex.dtd", "fileindex.dtd");
			readerSettings.XmlResolver = resolver;
			mTemporaryFileName = PathUtilities.CombinePaths(mRootDirectory, mFileName);
			if (UseLocalCopy)
			{
				// The copy gets a fresh temporary file name and is then read in place of the index
				// under the root.
				mTemporaryFileName = Path.GetTempFileName();
				byte[] dummy;
				mFileSystem.CopyFile(PathUtilities.CombinePaths(mRootDirectory, mFileName), mTemporaryFileName, false, out dummy, null);
			}
			mFile = mFileSystem.Open(mTemporaryFileName, FileMode.Open, FileAccess.Read, FileShare.Read);
			try
			{
			mReader = XmlReader.Create(mFile, readerSettings);
			mVersion = null; //assume old pre 2.1.217 version number was missing
			if (mReader.ReadToFollowing("fileindex"))
			{
				string s = mReader.GetAttribute("creationDate");
				if (!string.IsNullOrEmpty(s))
				{
					try
					{
						// An unparseable date leaves the creation date at DateTime.MinValue.
						mCreationDate = DateTime.ParseExact(s, "yyyy.MM.dd hh:mm:ss tt z", CultureInfo.CurrentCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
					}
					catch (FormatException)
					{
						mCreationDate = DateTime.MinValue;
					}
				}
				if (mReader.GetAttribute("version") != null)
				{
					//this has been created after 2.1.217 and parsing should be finished here					
					try
					{
						// Reads up to three dot-separated numbers as major, minor and revision;
						// build stays 0. Example: 2.1.217 becomes major 2, minor 1, build 0,
						// revision 217. Any parse error leaves the version null.
						string sv = mReader.GetAttribute("version");
						int firstDot = sv.IndexOf('.');
						int major = 0, minor = 0, revision = 0;
						major = firstDot > 0 ? int.Parse(sv.Substring(0, firstDot)) : int.Parse(sv);
						if (firstDot > 0)
						{
							int secondDot = sv.IndexOf('.', firstDot + 1);
							minor = secondDot > 0
								? int.Parse(sv.Substring(firstDot + 1, secondDot - firstDot - 1))
								: int.Parse(sv.Substring(firstDot + 1));
							if (secondDot > 0)
							{
								int thirdDot = sv.IndexOf('.', secondDot + 1);
								revision = thirdDot > 0
									? int.Parse(sv.Substring(secondDot + 1, thirdDot - secondDot - 1))
									: int.Parse(sv.Substring(secondDot + 1));
							}
						}

						mVersion = new Version(major, minor, 0, revision);
					}
					catch
					{
					}
				}
			}
			}
			catch
			{
				// Initialization failed, so the stream is released and a temporary copy removed
				// before rethrowing.
				if (mReader != null)
					mReader.Close();
				mFile.Close();
				mReader = null;
				mFile = null;
				if (mUseLocalCopy && mTemporaryFileName != null && !mTemporaryFileName.Equals(mFileName))
				{
					FileSystem.DeleteFile(mTemporaryFileName);
				}
				throw;
			}
			// Without a version attribute the index is treated as 0.0.0.0.
			if (mVersion == null)
			{
				mVersion = new Version(0, 0, 0, 0);
			}
			//Creation Date and FileChangeInto are wrong here,but not used
			mDirectoryStack.Add(new DirectoryEntry(new FileChangeInfo(FileType.Directory, DateTime.MinValue, 0)));
			//Initialize CurrentEntryCount

			mCurrentEntryCount = 0;
		}

		/// <summary>
		/// Majors must match, indexes at 2.0 with a revision below 3 are rejected, and otherwise
		/// the application's minor must be at least the index's. Example: an index at 2.1 with an
		/// application at 2.3 passes; with an application at 2.0 it fails.
		/// </summary>
		public bool IsCompatibleWith(Version applicationVersion)
		{
			ArgumentChecker.CheckNotNull(applicationVersion, "applicationVersion");

			if (mVersion.Major != applicationVersion.Major)
				return false;

			if (mVersion.Major == 2 && mVersion.Minor == 0 && mVersion.Revision < 3)
				return false;
				
			return applicationVersion.Minor >= mVersion.Minor;
		}

		/// <summary>
		/// Pops the top stack entry without touching the XML, returning its name and change info;
		/// returns null once the stack is empty.
		/// </summary>
		protected IFileChangeInfo DirectoryUpWithoutRead(out string name)
		{
			var diro = CurrentDirectoryEntry;
			if (diro != null)
			{
				mDirectoryStack.RemoveAt(mDirectoryStack.Count - 1);
				name = diro.Name;
				return diro.FileChangeInfo;
			}
			name = null;
			return null;
		}

		/// <summary>
		/// A leave event pops the top entry and returns it. A start element is mapped to a file
		/// type by its name, raising the parent's subdirectory or file count, and any other element
		/// name throws. Only a plain directory element with content is pushed, so junction and
		/// symbolic link directories and empty directories never appear on the stack.
		/// </summary>
		public IFileChangeInfo Read(out string name, out bool isEnteringDirectory, out bool isEmpty)
		{
			bool isLeavingDirectory;
			if (FindNextXmlElement(mReader, out isLeavingDirectory))
			{
				if (isLeavingDirectory)
				{
					isEnteringDirectory = false;
					isEmpty = false;

					var diro = CurrentDirectoryEntry;
					mDirectoryStack.RemoveAt(mDirectoryStack.Count - 1);
					name = diro.Name;
					mCurrentEntryCount++;
					return diro.FileChangeInfo;
				}

				FileType changeType;
				switch (mReader.Name)
				{
					case "directory":
						changeType = FileType.Directory;
						name = mReader.GetAttribute("name");
						CurrentDirectoryEntry.SubDirCount++;
						isEnteringDirectory = true;
						break;
					case "directoryJunction":
						changeType = FileType.DirectoryJunction;
						name = mReader.GetAttribute("name");
						CurrentDirectoryEntry.SubDirCount++;
						isEnteringDirectory = true; //yupp, we entering	a directory here
						break;
					case "directorySymbolicLink":
						changeType = FileType.DirectorySymbolicLink;
						name = mReader.GetAttribute("name");
						CurrentDirectoryEntry.SubDirCount++;
						isEnteringDirectory = true; //yupp, we entering a directory here
						break;
					case "file":
						changeType = FileType.File;
						name = mReader.GetAttribute("name");
						CurrentDirectoryEntry.FilesCount++;
						isEnteringDirectory = false;
						break;
					case "fileHardlink":
						changeType = FileType.FileHardlink;
						name = mReader.GetAttribute("name");
						CurrentDirectoryEntry.FilesCount++;
						isEnteringDirectory = false;
						break;
					case "fileSymbolicLink":
						changeType = FileType.FileSymbolicLink;
						name = mReader.GetAttribute("name");
						CurrentDirectoryEntry.FilesCount++;
						isEnteringDirectory = false;
						break;
					default:
						throw new ArgumentException(string.Format("Illegal Element"), mReader.Name);
				}

				long length = 0;
				if (mReader.GetAttribute("length") != null)
				{
					length = long.Parse(mReader.GetAttribute("length"));
				}

				DateTime lastModified = DateTime.MinValue;
				if (mReader.GetAttribute("lastModified") != null)
				{
					lastModified = DateTime.ParseExact(mReader.GetAttribute("lastModified"), "yyyy.MM.dd hh:mm:ss tt z", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
				}

				byte[] checksum = null;
				if (mReader.GetAttribute("checksum") != null)
				{
					checksum = FileChangeInfo.StringToBytes(mReader.GetAttribute("checksum"));
				}

				var targetFiles = new List<string>();
				if (mReader.GetAttribute("targetFile") != null)
				{
					targetFiles.Add(TreatHardlinkType(mReader.GetAttribute("targetFile")));
				}

				// The nested reader shares the outer reader's position, so each targetFile child's
				// attribute is read through mReader.
				if (!mReader.IsEmptyElement && changeType != FileType.Directory)
				{
					var r = mReader.ReadSubtree();
					while (r.ReadToFollowing("targetFile"))
					{
						targetFiles.Add(TreatHardlinkType(mReader.GetAttribute("target")));
					}
				}

				IFileChangeInfo f;
				if (targetFiles.Count > 0)
				{
					f = new ExtendedFileChangeInfo(changeType, lastModified, length, targetFiles.ToArray());
				}
				else
				{
					f = new FileChangeInfo(changeType, lastModified, length);
				}
				if (checksum != null)
				{
					f.Checksum = checksum;
				}
				if (changeType == FileType.Directory && !mReader.IsEmptyElement)
				{
					mDirectoryStack.Add(new DirectoryEntry(name, f));
				}
				// Reports whether the element was self-closing, which tells the caller that no
				// matching end element will follow.
				isEmpty = mReader.IsEmptyElement;
				mCurrentEntryCount++;
				return f;
			}
			name = null;
			isEnteringDirectory = false;
			isEmpty = false;
			mCurrentEntryCount++;
			return null;
		}
	
		/// <summary>
		/// A path starting with a dot is taken relative to the root and normalized, one starting
		/// with two slashes is joined to the root with those slashes removed, and anything else is
		/// returned unchanged.
		/// </summary>
		private string TreatHardlinkType(string s)
		{
			if (s.StartsWith("."))
			{
				return PathUtilities.NormalizePath(PathUtilities.CombinePaths(mRootDirectory, s));
			}
			if (s.StartsWith("//"))
			{
				return PathUtilities.CombinePaths(mRootDirectory, s.Substring(2));
			}
			return s;
		}

		private static void ValidationEventHandler(object sender, ValidationEventArgs e)
		{
			throw new Exception("Validation Error:\n" + e.Message);
		}

		/// <summary>
		/// Skips all nodes except start elements and the end elements of plain directory elements;
		/// the end elements of other element types are passed over. Returns false at the end of the
		/// document.
		/// </summary>
		private static bool FindNextXmlElement(XmlReader reader, out bool isLeavingDirectory)
		{
			isLeavingDirectory = false;
			while (reader.Read())
			{
				if (reader.IsStartElement())
				{
					return true;
				}
				if (reader.NodeType == XmlNodeType.EndElement && reader.Name.Equals("directory"))
				{
					isLeavingDirectory = true;
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// A directory on the stack, with its name, its change info and counts of the child
		/// directories and files read inside it so far; the root entry has a null name.
		/// </summary>
		protected class DirectoryEntry
		{
			private string mName;
			private IFileChangeInfo mFileChangeInfo;
			private int mSubDirCount, mFilesCount;

			internal DirectoryEntry(IFileChangeInfo fileChange)
			{
				ArgumentChecker.CheckNotNull(fileChange, "fileChange");
				SetName(null);
				SetFileChangeInfo(fileChange);
			}

			public DirectoryEntry(string name, IFileChangeInfo fileChange)
			{
				ArgumentChecker.CheckNotNull(fileChange, "fileChange");
				SetName(name);
				SetFileChangeInfo(fileChange);
			}

			public string Name
			{
				get { return mName; }
			}

			private void SetName(string value)
			{
				mName = value;
			}

			public IFileChangeInfo FileChangeInfo
			{
				get { return mFileChangeInfo; }
			}

			private void SetFileChangeInfo(IFileChangeInfo value)
			{
				mFileChangeInfo = value;
			}

			public int SubDirCount
			{
				get { return mSubDirCount; }
				set { mSubDirCount = value; }
			}

			public int FilesCount
			{
				get { return mFilesCount; }
				set { mFilesCount = value; }
			}
		}
	}
}
