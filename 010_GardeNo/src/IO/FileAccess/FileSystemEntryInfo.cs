/*
 * Holds an immutable snapshot of one file system entry: its long path, attributes, size, three
 * timestamps, link target, optional access control data and the warnings gathered while reading
 * it. The public constructors take explicit values and parse an SDDL string into a
 * DirectorySecurity or FileSecurity when one is given. CopyTo reuses every value of an existing
 * entry under a new path through the private constructor. Directory, reparse point, mount point
 * and symlink states are packed as bits into one integer that the Is... properties test. Equality
 * compares attributes, security and timestamps, and CompareFileTimes gives a separate comparison
 * that tolerates small clock differences.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using GardeNo.Utilities;


namespace GardeNo.IO.FileAccess
{
	/// <summary>
	///   contains basic information about a file system entry like a file or a directory
	/// </summary>
	/// <example>
	///   <code>
	///     IFileSystemEntryInfo fileInfo = new FileSystemEntryInfo(path, false);
	///     if (fileInfo.IsRegularDirectory)
	///     {
	///     Console.WriteLine("{0} is a directory", fileInfo.LongFullPath);
	///     }
	///     else
	///     {
	///     Console.WriteLine("{0} is a file or virtual directory", fileInfo.LongFullPath);
	///     }
	///   </code>
	/// </example>
	[Serializable]
	public class FileSystemEntryInfo : IFileSystemEntryInfo
	{
		/// <summary>
		///   Specifies the default time if no valid system time is given.
		/// </summary>
		public static readonly DateTime NO_FILETIME = DateTime.MinValue;

		/// <summary>
		/// Shared empty array used whenever an entry has no warnings, so such entries need no array
		/// of their own.
		/// </summary>
		private static readonly Exception[] NO_WARNINGS = new Exception[0];

		// private constructor with some optimized parameters to reduce overhead
		private FileSystemEntryInfo(string path, IFileSystemEntryInfo source, bool copyWarnings,
			IEnumerable<Exception> warnings = null)
		{
			// Takes every value from source except the path, which becomes the long form of the
			// given path; both arguments must be non-null.
			ArgumentChecker.CheckNotNull(path, nameof(path));
			ArgumentChecker.CheckNotNull(source, nameof(source));

			longPath = PathUtilities.GetLongPath(path);

			attributes = source.Attributes;
			size = source.FileSize;
			creationTime = source.CreationTime;
			modificationTime = source.ModificationTime;
			accessTime = source.AccessTime;
			linkTarget = source.LinkTarget;
			securityInfo = source.FileSystemSecurity;

			// The type bits are rebuilt from the source's flags because the source is only known
			// through its interface; for example a source that is a directory and a reparse point
			// gives 1 | 4 = 5.
			int fileTypeTemp = 0;
			if (source.IsDirectory)
			{
				fileTypeTemp = (byte) (fileTypeTemp | FILE_TYPE_DIRECTORY);
			}

			if (source.IsReparsePoint)
			{
				fileTypeTemp |= FILE_TYPE_REPARSE_POINT;
			}

			if (source.IsMountPoint)
			{
				fileTypeTemp |= FILE_TYPE_MOUNT_POINT;
			}

			if (source.IsSymbolicLink)
			{
				fileTypeTemp |= FILE_TYPE_SYMLINK;
			}

			fileType = fileTypeTemp;

			// With copyWarnings the source warnings come first, followed by any extra ones;
			// without it only the extra ones are kept, and when there are none at all the shared
			// empty array is used.
			if (warnings == null)
			{
				this.warnings = copyWarnings ? source.Warnings.ToArray() : NO_WARNINGS;
			}
			else
			{
				this.warnings = copyWarnings ? source.Warnings.Concat(warnings).ToArray() : warnings.ToArray();
			}
		}

		/// <summary>
		/// Security sections read or written as SDDL: one set leaves out the owner, the other holds
		/// access, owner and group.
		/// </summary>
		protected const AccessControlSections COPY_ACL_SECTIONS_WITHOUT_OWNER =
			AccessControlSections.Access | AccessControlSections.Group;

		protected const AccessControlSections COPY_ACL_SECTIONS =
			AccessControlSections.Access | AccessControlSections.Owner | AccessControlSections.Group;

		/// <summary>
		/// Each type flag is a separate bit, so several can be held at once in fileType; a
		/// directory that is also a mount point stores 1 | 8 = 9.
		/// </summary>
		private const int FILE_TYPE_DIRECTORY = 1;
		private const int FILE_TYPE_REPARSE_POINT = 4;
		private const int FILE_TYPE_MOUNT_POINT = 8;
		private const int FILE_TYPE_SYMLINK = 16;

		/// <summary>
		///   If two file timestamps differ less than the given value they are considered equal.
		/// </summary>
		public const double MAX_TIMEDIFFERENCE_MS = 1000;

		/// <summary>
		/// Stored in long path form; FilePath and FileName are derived from it on each call.
		/// </summary>
		private readonly string longPath;
		private readonly int fileType;
		private readonly FileAttributes attributes;
		private readonly long size;
		private readonly string alternateFileName;
		private readonly string linkTarget;

		/// <summary>
		/// Not serialized, so after deserialization the entry holds no security data and
		/// HasFileSystemSecurity is false.
		/// </summary>
		[NonSerialized]
		private readonly FileSystemSecurity securityInfo;

		private readonly DateTime creationTime;
		private readonly DateTime accessTime;
		private readonly DateTime modificationTime;
		/// <summary>
		/// Never null: every constructor falls back to the shared empty array.
		/// </summary>
		private readonly Exception[] warnings;

		/// <summary>
		/// Minimal entry where only path, kind and size are known: Directory or Normal attributes,
		/// no security, no link flags, and all timestamps set to NO_FILETIME so the Has...Time
		/// properties report false.
		/// </summary>
		public FileSystemEntryInfo(string path, bool directory, long fileSize = 0)
			: this(path, directory, null,
				directory ? FileAttributes.Directory : FileAttributes.Normal, fileSize, null, NO_FILETIME, NO_FILETIME,
				NO_FILETIME, (FileSystemSecurity) null, false, false, false)
		{}

		/// <summary>
		/// Takes security as an SDDL string and parses it before delegating to the constructor that
		/// takes a FileSystemSecurity.
		/// </summary>
		public FileSystemEntryInfo(string path, bool directory, string alternateFileName, FileAttributes attributes,
			long size, string linkTarget, DateTime created,
			DateTime modified, DateTime accessed, string sddl, bool reparsePoint, bool mountPoint, bool symlink,
			params Exception[] warnings)
			: this(path, directory, alternateFileName, attributes, size, linkTarget, created, modified, accessed,
				ConvertSddlToFileSystemSecurity(directory, sddl), reparsePoint, mountPoint, symlink, warnings)
		{ }

		/// <summary>
		/// A blank or whitespace SDDL yields null; otherwise the directory flag picks
		/// DirectorySecurity or FileSecurity, and a malformed string makes the SDDL parse throw, so
		/// the constructor throws too.
		/// </summary>
		private static FileSystemSecurity ConvertSddlToFileSystemSecurity(bool directory, string sddl)
		{
			FileSystemSecurity fileSys;

			if (string.IsNullOrWhiteSpace(sddl))
			{
				fileSys = null;
			}
			else
			{
				if (directory)
				{
					fileSys = new DirectorySecurity();
				}
				else
				{
					fileSys = new FileSecurity();
				}

				fileSys.SetSecurityDescriptorSddlForm(sddl);
			}

			return fileSys;
		}

		public FileSystemEntryInfo(string path, bool directory, string alternateFileName, FileAttributes attributes,
			long size, string linkTarget, DateTime created,
			DateTime modified, DateTime accessed, FileSystemSecurity security, bool reparsePoint, bool mountPoint,
			bool symlink, params Exception[] warnings)
		{
			// Only path is checked; every other argument may be null or default.
			ArgumentChecker.CheckNotNull(path, nameof(path));

			longPath = PathUtilities.GetLongPath(path);

			int fileTypeTemp = 0;
			if (directory)
			{
				fileTypeTemp = (byte) (fileTypeTemp | FILE_TYPE_DIRECTORY);
			}

			this.alternateFileName = alternateFileName;
			this.attributes = attributes;
			// Negative sizes are clamped, so -5 is stored as 0.
			this.size = Math.Max(0, size);
			creationTime = created;
			modificationTime = modified;
			accessTime = accessed;
			this.linkTarget = linkTarget;
			securityInfo = security;

			if (reparsePoint)
			{
				fileTypeTemp |= FILE_TYPE_REPARSE_POINT;
			}

			if (mountPoint)
			{
				fileTypeTemp |= FILE_TYPE_MOUNT_POINT;
			}

			if (symlink)
			{
				fileTypeTemp |= FILE_TYPE_SYMLINK;
			}

			fileType = fileTypeTemp;

			// The given array is kept as it is, so later changes the caller makes to it show
			// through Warnings; an explicit null becomes the shared empty array.
			this.warnings = warnings == null ? NO_WARNINGS : warnings;
		}


		/// <summary>
		/// Builds a new entry at path with this entry's values; warnings are carried over only when
		/// includeWarnings is set, and additionalWarnings are appended after them.
		/// </summary>
		public IFileSystemEntryInfo CopyTo(string path, bool includeWarnings = false,
			IEnumerable<Exception> additionalWarnings = null)
		{
			// need private constructor with some optimized parameters to prevent multiple copying of collections
			return new FileSystemEntryInfo(path, this, includeWarnings, additionalWarnings);
		}

		/// <summary>
		///   returns the short full path of the file system entry
		/// </summary>
		public string FilePath
		{
			// Converted from the stored long path on every call, not cached.
			get { return PathUtilities.GetShortPath(longPath); }
		}

		/// <summary>
		///   returns the long full path of the file system entry
		/// </summary>
		public string LongFullPath
		{
			get { return longPath; }
		}

		/// <summary>
		///   returns the file name of the file system entry
		/// </summary>
		public string FileName
		{
			get { return PathUtilities.GetFileName(longPath, true); }
		}

		public long FileSize
		{
			get { return size; }
		}

		public string AlternateFileName
		{
			get { return alternateFileName; }
		}

		public string LinkTarget
		{
			get { return linkTarget; }
		}

		public FileAttributes Attributes
		{
			get { return attributes; }
		}

		public DateTime CreationTime
		{
			get { return creationTime; }
		}

		public DateTime ModificationTime
		{
			get { return modificationTime; }
		}

		public DateTime AccessTime
		{
			get { return accessTime; }
		}

		/// <summary>
		///   returns true, if the entry is a directory
		/// </summary>
		public bool IsDirectory
		{
			get { return ((fileType & FILE_TYPE_DIRECTORY) == FILE_TYPE_DIRECTORY); }
		}

		/// <summary>
		///   returns true if the file system entry is a file
		/// </summary>
		public bool IsFile
		{
			// Any entry without the directory bit counts as a file, including one created only
			// with link flags.
			get { return ((fileType & FILE_TYPE_DIRECTORY) != FILE_TYPE_DIRECTORY); }
		}

		/// <summary>
		///   returns true if the given directory has inherited permissions
		/// </summary>
		public bool HasInheritedPermissions
		{
			// Counts only inherited rules, with explicit ones excluded, and is false when no
			// security data is held.
			get
			{
				return securityInfo != null &&
				       securityInfo.GetAccessRules(false, true, typeof (SecurityIdentifier)).Count > 0;
			}
		}

		public FileSystemSecurity FileSystemSecurity
		{
			get { return securityInfo; }
		}

		public DirectorySecurity DirectorySecurity
		{
			get { return securityInfo as DirectorySecurity; }
		}

		public FileSecurity FileSecurity
		{
			get { return securityInfo as FileSecurity; }
		}

		public string SecurityDescription
		{
			// Returns access, owner and group as SDDL, or null when no security is held or the
			// conversion throws.
			get
			{
				if (securityInfo == null)
				{
					return null;
				}

				try
				{
					return securityInfo.GetSecurityDescriptorSddlForm(COPY_ACL_SECTIONS);
				}
				catch
				{
					// may happen if the object has no real owner
					return null;
				}
			}
		}

		/// <summary>
		/// Writes this entry's access, owner and group sections into the given object and returns
		/// that same object; with no readable descriptor the target is returned unchanged.
		/// </summary>
		public FileSystemSecurity ApplySecurityDescriptorTo(FileSystemSecurity fileSystemSecurity)
		{
			ArgumentChecker.CheckNotNull(fileSystemSecurity, nameof(fileSystemSecurity));

			string sddl = SecurityDescription;
			if (sddl != null)
			{
				fileSystemSecurity.SetSecurityDescriptorSddlForm(sddl, COPY_ACL_SECTIONS);
			}

			return fileSystemSecurity;
		}

		/// <summary>
		///   returns true, if the entry is a normal directory (not a junction, symlink or mount point)
		/// </summary>
		public bool IsRegularDirectory
		{
			// For example a fileType of 1 is regular, while 1 | 4 = 5, a directory that is a
			// reparse point, is not.
			get { return IsDirectory && !IsMountPoint && !IsReparsePoint && !IsSymbolicLink; }
		}

		public bool IsReparsePoint
		{
			get { return ((fileType & FILE_TYPE_REPARSE_POINT) == FILE_TYPE_REPARSE_POINT); }
		}

		public bool IsMountPoint
		{
			get { return ((fileType & FILE_TYPE_MOUNT_POINT) == FILE_TYPE_MOUNT_POINT); }
		}

		public bool IsSymbolicLink
		{
			get { return ((fileType & FILE_TYPE_SYMLINK) == FILE_TYPE_SYMLINK); }
		}

		public IEnumerable<Exception> Warnings
		{
			get { return warnings; }
		}

		public bool HasFileSystemSecurity
		{
			get { return securityInfo != null; }
		}

		/// <summary>
		/// NO_FILETIME is the marker for an unknown time, so a real DateTime.MinValue also reads as
		/// missing.
		/// </summary>
		public bool HasCreationTime
		{
			get { return !creationTime.Equals(NO_FILETIME); }
		}

		public bool HasModificationTime
		{
			get { return !modificationTime.Equals(NO_FILETIME); }
		}

		public bool HasAccessTime
		{
			get { return !accessTime.Equals(NO_FILETIME); }
		}

		/// <summary>
		///   compares two files info object if their attributes, permissions and time stamps are equal
		/// </summary>
		/// <param name="other">
		///   The other.
		/// </param>
		/// <returns>
		///   returns true if all attributes are equal or false if at least one property differs
		/// </returns>
		public bool Equals(IFileSystemEntryInfo other)
		{
			// Compares attributes, security and the three timestamps exactly; path, size and type
			// flags are not compared, and no time tolerance is applied, unlike in
			// CompareFileTimes.
			if (other == null)
			{
				return false;
			}

			if (ReferenceEquals(this, other))
			{
				return true;
			}

			return Attributes == other.Attributes &&
			       Equals(FileSystemSecurity, other.FileSystemSecurity) &&
			       CreationTime.Equals(other.CreationTime) &&
			       ModificationTime.Equals(other.ModificationTime) &&
			       AccessTime.Equals(other.AccessTime);
		}

		/// <summary>
		///   compares the file information object with another object instance
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}

			if (ReferenceEquals(this, obj))
			{
				return true;
			}

			// Requires the same runtime type, so a subclass instance never equals a
			// FileSystemEntryInfo holding the same values.
			if (obj.GetType() != GetType())
			{
				return false;
			}

			return Equals((IFileSystemEntryInfo) obj);
		}

		/// <summary>
		///   returns a hashcode for the current file system entry object
		/// </summary>
		public override int GetHashCode()
		{
			// Combines the fields by multiplying by 397 and applying XOR; in the default unchecked
			// context the overflow wraps around.
			int result = (int) attributes;
			result = (result*397) ^ (securityInfo?.GetHashCode() ?? 0);
			result = (result*397) ^ creationTime.GetHashCode();
			result = (result*397) ^ modificationTime.GetHashCode();
			result = (result*397) ^ accessTime.GetHashCode();

			return result;
		}

		/// <summary>
		///   returns a string representation of this object
		/// </summary>
		/// <returns>
		///   returns a string representation of this object
		/// </returns>
		public override string ToString()
		{
			return string.Format("Type={0}\n" +
			                     "Attributes={1}\n" +
			                     "Permissions={2}\n" +
			                     "Times=({3}/{4}/{5})",
				IsDirectory ? "Directory" : "File", Attributes, SecurityDescription, CreationTime,
				ModificationTime, AccessTime, Warnings);
		}

		/// <summary>
		/// Compares to points in time if they are equal with a given allowance.
		/// </summary>
		/// <param name="fileTime1">
		///   The file time1.
		/// </param>
		/// <param name="fileTime2">
		///   The file time2. 
		/// </param>
		/// <returns>
		/// 0 if both file times are equal.
		/// 1 if fileTime1 is great than fileTime2.
		/// -1 if fileTime1 is smaller than fileTime2.
		/// </returns>
		public static int CompareFileTimes(DateTime fileTime1, DateTime fileTime2)
		{
			// Differences under MAX_TIMEDIFFERENCE_MS count as equal: 999 ms apart gives 0, while
			// 1000 ms or 1500 ms apart gives 1 or -1, depending on which time is later.
			TimeSpan diff = fileTime1.Subtract(fileTime2);

			if (Math.Abs(diff.TotalMilliseconds) < MAX_TIMEDIFFERENCE_MS)
			{
				return 0;
			}

			// The sign of the tick difference decides: a later fileTime1 gives 1, an earlier one
			// gives -1.
			return diff.Ticks >= 0 ? 1 : -1;
		}
	}
}
