/*
 * Abstract base for entries produced while iterating files, deriving path, directory and kind from
 * the file info, name, iterated type and scan error that subclasses supply. Each derived property
 * reads those abstract members afresh on every call and handles null; with no file info, the entry
 * counts as a directory whose path and directory are null.
 */
using GardeNo.IO.FileInfo;
using GardeNo.Utilities;
using System;

namespace GardeNo.HardlinkBackup.Engine.FileIterator
{
	internal abstract class FileIteratorItem : IIteratedFileEntry
	{
		public abstract IFileInfo FileInfo {
			get;
		}

		public virtual string Path {
			get {
				if(FileInfo != null)
					return FileInfo.FilePath;
				return null;
			}
		}

		public abstract string Name {
			get;
		}

		public virtual bool IsEntering {
			get { return(IteratedFileType == IteratedFileType.EnteringDirectory); }
		}

		public abstract IteratedFileType IteratedFileType {
			get;
		}

		public virtual bool IsDirectory {
			get {
				IFileInfo fi = FileInfo;
				// A missing file info makes the entry a directory, so IsDirectory is true while
				// IsFile is false.
				return(fi == null || fi.FileType.IsDirectory());
			}
		}

		public virtual bool IsFile {
			get {
				IFileInfo fi = FileInfo;                                
				return(fi != null && fi.FileType.IsFile());
			}
		}

		public virtual string Directory {
			get {
				IFileInfo fi = FileInfo;
				if(fi == null)
					return null;
				if(fi.FileType.IsDirectory())
					return fi.FilePath;
				// Directories report their own path; files report the parent of their path.
				return PathUtilities.GetParentPath(fi.FilePath, false);
			}
		}

		public virtual string DirectoryName {
			get {
				string s = Name;
				if(s == null)
					return null;
				if(IsDirectory)
					return s;
				// Name follows the same rule: a directory keeps its name, a file gets the parent
				// part of its name.
				return PathUtilities.GetParentPath(s, false);
			}
		}

		public abstract int DirectoryDepth {
			get;
		}

		public virtual bool HasScanError {
			get { return(ScanError != null); }
		}
	    public abstract Exception ScanError { get; }

        public override string ToString()  {
            // A scan error takes precedence over the path, and directories get a trailing
            // separator so they print distinctly from files.
            if (HasScanError)
                return(ScanError.ToString());
            if(IsDirectory)
                return(Path + PathUtilities.DIRECTORY_SEPARATOR);
			return(Path);
		}
	}
}
