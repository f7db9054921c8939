/*
 * Holds an immutable snapshot of one file or directory for the backup engine: a long-form path,
 * attributes, size, timestamps, optional security descriptor, link target, reparse-point kind and
 * the warnings gathered while reading it. The public constructors take either an SDDL string,
 * which is turned into a FileSecurity or DirectorySecurity, or a security object directly; both
 * feed the main constructor, which packs the directory and link flags into one bit field. CopyTo
 * builds a new entry for another path from an existing one. CompareFileTimes treats timestamps
 * less than one second apart as equal.
 */
using GardeNo.HardlinkBackup.Engine.IO.Access;
using GardeNo.Utilities;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;

namespace GardeNo.HardlinkBackup.Engine.IO.Common
{
    [Serializable]
    public class FileSystemEntryInfo : IFileSystemEntryInfo, IEquatable<IFileSystemEntryInfo>
    {
        /// <summary>
        /// DateTime.MinValue marks a timestamp that is not known; the Has…Time properties test
        /// against it.
        /// </summary>
        public static readonly DateTime NO_FILETIME = DateTime.MinValue;

        /// <summary>
        /// Used nowhere in this class; SecurityDescription uses COPY_ACL_SECTIONS below, which also
        /// covers the owner.
        /// </summary>
        protected const AccessControlSections COPY_ACL_SECTIONS_WITHOUT_OWNER = AccessControlSections.Access
                                                                              | AccessControlSections.Group;
        protected const AccessControlSections COPY_ACL_SECTIONS = AccessControlSections.Access
                                                                | AccessControlSections.Owner
                                                                | AccessControlSections.Group;

        /// <summary>
        /// One shared empty array for every entry without warnings, so no array is allocated for
        /// each of them.
        /// </summary>
        private static readonly Exception[] NO_WARNINGS = new Exception[0];

        /// <summary>
        /// Bit flags combined into fileType; each Is… property tests one bit, so an entry may be,
        /// for example, a directory that is also a symlink (1 | 16 = 17).
        /// </summary>
        private const int FILE_TYPE_DIRECTORY = 1;
        private const int FILE_TYPE_REPARSE_POINT = 4;
        private const int FILE_TYPE_MOUNT_POINT = 8;
        private const int FILE_TYPE_SYMLINK = 16;
        public const double MAX_TIMEDIFFERENCE_MS = 1000;

        private readonly string longPath;

        private readonly int fileType;
        private readonly uint reparsePointTag;
        private readonly FileAttributes attributes;
        private readonly long size;
        private readonly string alternateFileName;
        private readonly string linkTarget;
        /// <summary>
        /// Security objects are not serialized, so after deserialization this field is null and
        /// HasFileSystemSecurity is false.
        /// </summary>
        [NonSerialized]
        private readonly FileSystemSecurity securityInfo;

        private readonly DateTime creationTime;
        private readonly DateTime accessTime;
        private readonly DateTime modificationTime;

        private readonly Exception[] warnings;


        /// <summary>
        /// Shortest form: no security, no link target, no timestamps and no link flags; the
        /// attributes come from the directory flag alone.
        /// </summary>
        public FileSystemEntryInfo(string path, bool directory, long fileSize = 0)
            : this(path, directory, null,
                   (directory ? FileAttributes.Directory : FileAttributes.Normal), fileSize,
                   null,
                   NO_FILETIME, NO_FILETIME, NO_FILETIME, null, false, false, false)
        {

        }

        /// <summary>
        /// A null or blank SDDL gives an entry with no security; the reparse-point tag is always 0
        /// on this path.
        /// </summary>
        public FileSystemEntryInfo(string path, bool directory,
                                   string alternateFileName, FileAttributes attributes, long size,
                                   string linkTarget,
                                   DateTime created, DateTime modified, DateTime accessed, string sddl,
                                   bool reparsePoint, bool mountPoint, bool symlink, params Exception[] warnings)
            : this(path, directory, alternateFileName, attributes, size, linkTarget, created, modified, accessed, ConvertSddlToFileSystemSecurity(directory, sddl), reparsePoint, mountPoint, symlink, 0, warnings)
        {}

        public FileSystemEntryInfo(string path, bool directory,
                                   string alternateFileName, FileAttributes attributes, long size,
                                   string linkTarget,
                                   DateTime created, DateTime modified, DateTime accessed, FileSystemSecurity security,
                                   bool reparsePoint, bool mountPoint, bool symlink, uint reparsepointtag, params Exception[] warnings)
        {
            // A null path is rejected before any field is set; a null security, link target or
            // alternate name is allowed.
            ArgumentChecker.CheckNotNull(path, nameof(path));

            // Only the long form is stored; FilePath and FileName are derived from it on each
            // call.
            this.longPath = PathUtilities.GetLongPath(path);

            int filetype = 0;
            if (directory)
                filetype |= FILE_TYPE_DIRECTORY;

            this.alternateFileName = alternateFileName;
            this.attributes = attributes;
            // A negative size is clamped, so -1 is stored as 0.
            this.size = Math.Max(0, size);
            this.creationTime = created;
            this.modificationTime = modified;
            this.accessTime = accessed;
            this.linkTarget = linkTarget;
            this.securityInfo = security;

            if (reparsePoint) filetype |= FILE_TYPE_REPARSE_POINT;
            if (mountPoint) filetype |= FILE_TYPE_MOUNT_POINT;
            if (symlink) filetype |= FILE_TYPE_SYMLINK;

            this.reparsePointTag = reparsepointtag;
            this.fileType = filetype;

            // A null warnings array, passed explicitly as params, is replaced by the shared empty
            // array, so Warnings is never null.
            this.warnings = warnings == null ? NO_WARNINGS : warnings;
        }

        /// <summary>
        /// Takes every field shown below from source but stores the new path. The warnings follow
        /// four cases: with no extra list, it copies source's warnings or takes none; with an extra
        /// list, it appends that list to source's warnings or uses the list alone.
        /// </summary>
        private FileSystemEntryInfo(string path, IFileSystemEntryInfo source, bool copyWarnings, IEnumerable<Exception> warnings=null)
        {
            ArgumentChecker.CheckNotNull(path, nameof(path));
            ArgumentChecker.CheckNotNull(source, nameof(source));

            this.longPath = PathUtilities.GetLongPath(path);

            this.attributes = source.Attributes;
            this.size = source.FileSize;
            this.creationTime = source.CreationTime;
            this.modificationTime = source.ModificationTime;
            this.accessTime = source.AccessTime;

            this.linkTarget = source.LinkTarget;
            this.securityInfo = source.FileSystemSecurity;
            this.reparsePointTag = source.ReparsePointTag;

            int filetype = 0;
            if (source.IsDirectory) filetype |= FILE_TYPE_DIRECTORY;
            if (source.IsReparsePoint) filetype |= FILE_TYPE_REPARSE_POINT;
            if (source.IsMountPoint) filetype |= FILE_TYPE_MOUNT_POINT;
            if (source.IsSymbolicLink) filetype |= FILE_TYPE_SYMLINK;

            this.fileType = filetype;

            if (warnings == null)
            {
                // ToArray gives the copy its own array, so it does not share the source's array.
                this.warnings = copyWarnings ? source.Warnings.ToArray() : NO_WARNINGS;
            }
            else
            {
                this.warnings = copyWarnings ? source.Warnings.Concat(warnings).ToArray() : warnings.ToArray();
            }
        }

        public IFileSystemEntryInfo CopyTo(string path, bool includeWarnings = false, IEnumerable<Exception> additionalWarnings = null)
        {
            return new FileSystemEntryInfo(path, this, includeWarnings, additionalWarnings);
        }

        private static FileSystemSecurity ConvertSddlToFileSystemSecurity(bool directory, string sddl)
        {
            FileSystemSecurity resultSecurity;
            // Both null and whitespace mean "no security"; any other text must be valid SDDL, or
            // SetSecurityDescriptorSddlForm throws out of the constructor.
            if (string.IsNullOrWhiteSpace(sddl))
                resultSecurity = null;
            else
            {
                // The concrete type follows the directory flag, so the DirectorySecurity and
                // FileSecurity properties return non-null for exactly one kind of entry.
                if (directory)
                    resultSecurity = new DirectorySecurity();
                else
                    resultSecurity = new FileSecurity();
                resultSecurity.SetSecurityDescriptorSddlForm(sddl);
            } // else

            return resultSecurity;
        }


        public string FilePath { get { return PathUtilities.GetShortPath(this.longPath); } }
        public string LongFullPath { get { return this.longPath; } }

        public string FileName { get { return PathUtilities.GetFileName(this.longPath, true); } }
        public long FileSize { get { return this.size; } }

        public string AlternateFileName { get { return this.alternateFileName; } }
        public string LinkTarget { get { return this.linkTarget; } }

        public FileAttributes Attributes { get { return this.attributes; } }

        public DateTime CreationTime { get { return this.creationTime; } }
        public DateTime ModificationTime { get { return this.modificationTime; } }
        public DateTime AccessTime { get { return this.accessTime; } }

        public bool IsDirectory { get { return ((this.fileType & FILE_TYPE_DIRECTORY) == FILE_TYPE_DIRECTORY); } }
        /// <summary>
        /// Everything without the directory bit counts as a file, including file symlinks and other
        /// reparse points.
        /// </summary>
        public bool IsFile { get { return ((this.fileType & FILE_TYPE_DIRECTORY) != FILE_TYPE_DIRECTORY); } }

        public bool HasInheritedPermissions
        {
            get
            {
                // Only inherited rules are counted (explicit ones are excluded) and they are read
                // as SecurityIdentifier; with no security it returns false.
                return (this.securityInfo != null) && (this.securityInfo.GetAccessRules(false, true, typeof(System.Security.Principal.SecurityIdentifier)).Count > 0);
            }
        }

        public FileSystemSecurity FileSystemSecurity { get { return this.securityInfo; } }
        public DirectorySecurity DirectorySecurity { get { return this.securityInfo as DirectorySecurity; } }
        public FileSecurity FileSecurity { get { return this.securityInfo as FileSecurity; } }

        public string SecurityDescription
        {

            get
            {
                string desc;

                if (this.securityInfo != null)
                {
                    try
                    {
                        // The SDDL covers access, owner and group; if producing it throws, the
                        // property gives null, just as it does when there is no security.
                        desc = this.securityInfo.GetSecurityDescriptorSddlForm(COPY_ACL_SECTIONS);
                    }
                    catch
                    {
                        desc = null;
                    }
                }
                else return null;

                return desc;
            }

        }

        /// <summary>
        /// True only for a plain directory, so a junction, mount point or directory symlink gives
        /// false.
        /// </summary>
        public bool IsRegularDirectory { get { return IsDirectory && !IsMountPoint && !IsReparsePoint && !IsSymbolicLink; } }

        public bool IsReparsePoint { get { return ((this.fileType & FILE_TYPE_REPARSE_POINT) == FILE_TYPE_REPARSE_POINT); } }

        public bool IsMountPoint { get { return ((this.fileType & FILE_TYPE_MOUNT_POINT) == FILE_TYPE_MOUNT_POINT); } }

        public bool IsSymbolicLink { get { return ((this.fileType & FILE_TYPE_SYMLINK) == FILE_TYPE_SYMLINK); } }

        public uint ReparsePointTag { get { return this.reparsePointTag; } }
        public IEnumerable<Exception> Warnings { get { return this.warnings; } }

        public bool HasFileSystemSecurity { get { return this.securityInfo != null; } }
        public bool HasCreationTime { get { return !this.creationTime.Equals(NO_FILETIME); } }
        public bool HasModificationTime { get { return !this.modificationTime.Equals(NO_FILETIME); } }
        public bool HasAccessTime { get { return !this.accessTime.Equals(NO_FILETIME); } }

        public bool Equals(IFileSystemEntryInfo other)
        {
            if (other == null) return false;
            if (ReferenceEquals(this, other)) return true;
            // Equality compares attributes, the security object, and the creation, modification
            // and access times exactly, with no one-second tolerance.
            return string.Equals(Attributes, other.Attributes)
                && object.Equals(FileSystemSecurity, other.FileSystemSecurity)
                && CreationTime.Equals(other.CreationTime)
                && ModificationTime.Equals(other.ModificationTime)
                && AccessTime.Equals(other.AccessTime);
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The runtime types must match before the interface comparison runs.
            if (obj.GetType() != GetType()) return false;
            return Equals((IFileSystemEntryInfo)obj);
        }

        public override int GetHashCode()
        {
            // The multiply-and-xor steps may overflow; unchecked lets the value wrap instead of
            // throwing.
            unchecked
            {
                int hashCode = (int)attributes;
                hashCode = (hashCode * 397) ^ (securityInfo?.GetHashCode() ?? 0);
                hashCode = (hashCode * 397) ^ creationTime.GetHashCode();
                hashCode = (hashCode * 397) ^ modificationTime.GetHashCode();
                hashCode = (hashCode * 397) ^ accessTime.GetHashCode();
                return hashCode;
            }
        }

        public override string ToString()
        {
            return
                string.Format("{0}: Attributes={1}, Security={2}, CreationTime={3}, ModificationTime={4}, AccessTime={5}, Warnings={6}",
                    IsDirectory ? "Directory" : "File", Attributes, SecurityDescription,
                    CreationTime, ModificationTime, AccessTime, Warnings);
        }

        public static int CompareFileTimes(DateTime fileTime1, DateTime fileTime2)
        {
            // A difference of less than 1000 ms in either direction returns 0. For example,
            // 10:00:00.400 against 10:00:00.000 gives 400 ms, so 0; 10:00:01.500 against
            // 10:00:00.000 gives 1500 ms, so 1; swapping them gives -1.
            var diff = fileTime1.Subtract(fileTime2);
            if (Math.Abs(diff.TotalMilliseconds) < MAX_TIMEDIFFERENCE_MS) return 0;
            // Here the difference is at least one second, so it is never zero; its sign alone
            // picks 1 or -1.
            if (diff.Ticks >= 0) return 1;
            else return -1;
        }
    }
}
