/*
 * Stores one file's or directory's metadata — attributes, access control, three timestamps and
 * collected warnings — in a form that both data-contract and XML serialization can carry. The
 * security object itself is not serialized; it travels as an SDDL string through
 * SecurityDescription, whose setter rebuilds a DirectorySecurity or FileSecurity according to
 * IsDirectory. Equality compares attributes, security and exact timestamps, while CompareFileTimes
 * gives the one-second tolerant comparison used when checking written times. Warnings grow through
 * AddWarning and are reset by Clear or replaced through the setter.
 */
using System;
using System.IO;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Xml.Serialization;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;

namespace GardeNo.HardlinkBackup.Engine.IO
{
    /// <summary>
    /// Metadata about a file or directory
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    [XmlRoot(ElementName = "fileattributes")]
    public class FileAttributeData : IEquatable<IFileAttributeData>, IFileAttributeData
    {
        /// <summary>
        /// Maximum difference in a timestamp, to consider them equal.
        /// </summary>
        public const double MAX_TIMEDIFFERENCE_MS = 1000D; // 1 second

        private readonly static Exception[] NO_WARNINGS = new Exception[0];

        /// <summary>
        /// Copy all sections besides owner.
        /// As copying the owner requires SYNCHRONIZE and WRITE_OWNER permissions, which we may not always have, this is used when the ACL is written.
        /// </summary>
        protected const AccessControlSections COPY_ACL_SECTIONS_WITHOUT_OWNER = AccessControlSections.Access | AccessControlSections.Group;

        /// <summary>
        /// Copy all sections.
        /// </summary>
        protected const AccessControlSections COPY_ACL_SECTIONS = AccessControlSections.Access | AccessControlSections.Owner | AccessControlSections.Group;


        private bool directory = false;
        private FileAttributes attributes;
        /// <summary>
        /// Holds either a FileSecurity or a DirectorySecurity; the typed properties cast with as,
        /// so each yields null for the other kind.
        /// </summary>
        private FileSystemSecurity securityInfo;
        private DateTime creationTime;
        private DateTime lastAccessed;
        private DateTime lastModified;
        /// <summary>
        /// Starts as the shared empty array, so Warnings is never null unless a caller assigns null
        /// through the setter.
        /// </summary>
        private Exception[] warnings = NO_WARNINGS;


        /// <summary>
        /// Initializes an empty instance of <see cref="FileAttributeData"/> class
        /// </summary>
        public FileAttributeData()
        {
            // Without Clear the timestamps would stay at default(DateTime); Clear sets them to the
            // current local time instead.
            Clear();
        }


        /// <summary>
        /// Copy contructor.
        /// </summary>
        /// <param name="isDirectory"></param>
        /// <param name="copyFrom"></param>
        public FileAttributeData(bool isDirectory, IFileAttributeData copyFrom)
        {
            // IsDirectory comes from the parameter because IFileAttributeData exposes no such
            // flag.
            CopyFrom(isDirectory, copyFrom);
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="FileAttributeData"/> class
        /// </summary>
        /// <param name="fileAttributes">The file attributes.</param>
        /// <param name="fileSecurity">The file security.</param>
        /// <param name="creationTime">The creation time.</param>
        /// <param name="modificationTime">The modification time.</param>
        /// <param name="accessTime">The access time.</param>
        public FileAttributeData(
            FileAttributes fileAttributes,
            FileSecurity fileSecurity,
            DateTime creationTime,
            DateTime modificationTime,
            DateTime accessTime)
        {
            // Clear runs first so warnings start empty; this overload takes a FileSecurity and
            // fixes IsDirectory to false, keeping the flag and the security kind in agreement.
            Clear();
            IsDirectory = false;
            Attributes = fileAttributes;
            FileSystemSecurity = fileSecurity;
            CreationTime = creationTime;
            ModificationTime = modificationTime;
            AccessTime = accessTime;
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="FileAttributeData"/> class
        /// </summary>
        /// <param name="fileAttributes">The file attributes.</param>
        /// <param name="directorySecurity">The directory security.</param>
        /// <param name="creationTime">The creation time.</param>
        /// <param name="modificationTime">The modification time.</param>
        /// <param name="accessTime">The access time.</param>
        public FileAttributeData(
            FileAttributes fileAttributes,
            DirectorySecurity directorySecurity,
            DateTime creationTime,
            DateTime modificationTime,
            DateTime accessTime)
        {
            // The directory counterpart: IsDirectory true together with a DirectorySecurity.
            Clear();
            IsDirectory = true;
            Attributes = fileAttributes;
            FileSystemSecurity = directorySecurity;
            CreationTime = creationTime;
            ModificationTime = modificationTime;
            AccessTime = accessTime;
        }


        #region IFileAttributeData Members

        /// <summary>
        /// Returns <see langword="true"/>, if the instance represents a location on a file system.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        [System.Xml.Serialization.XmlAttribute("isDirectory")]
        public bool IsDirectory
        {
            get { return directory; }
            set { directory = value; }
        }


        /// <summary>
        /// Returns the opposite of <see cref="IsDirectory"/>
        /// </summary>
        [XmlIgnore]
        public bool IsFile
        {
            get { return !IsDirectory; }
        }


        /// <summary>
        /// Gets or sets the attributes.
        /// </summary>
        [XmlAttribute("attributes")]
        public FileAttributes Attributes
        {
            get { return attributes; }
            set { attributes = value; }
        }


        /// <summary>
        /// Gets the file security.
        /// </summary>
        [XmlIgnore]
        public DirectorySecurity DirectorySecurity
        {
            get { return securityInfo as DirectorySecurity; }
        }


        /// <summary>
        /// Gets the file security.
        /// </summary>
        [XmlIgnore]
        public FileSecurity FileSecurity
        {
            get { return securityInfo as FileSecurity; }
        }


        /// <summary>
        /// <c>True</c> if the object's security has inherited permissions.
        /// </summary>
        public bool HasInheritedPermissions
        {
            get
            {
                // GetAccessRules(false, true, ...) returns only inherited rules, leaving explicit
                // ones out, with identities as SecurityIdentifier; one such rule is enough for
                // true, and null security gives false.
                return securityInfo != null && securityInfo.GetAccessRules(false, true, typeof(SecurityIdentifier)).Count > 0;
            }
        }


        /// <summary>
        /// Gets or sets the file system security.
        /// </summary>
        /// <value>The file system security.</value>
        [XmlIgnore]
        public FileSystemSecurity FileSystemSecurity
        {
            get { return securityInfo; }
            set { securityInfo = value; }
        }


        /// <summary>
        /// Gets or sets the security description.
        /// </summary>
        /// <value>The security descriptor.</value>
        [System.Xml.Serialization.XmlElement("sddl")]
        [System.Runtime.Serialization.DataMember]
        public string SecurityDescription
        {
            get
            {
                string sddl;
                if (securityInfo != null)
                {
                    try
                    {
                        // Owner, group and access go into the SDDL string; a failure returns null
                        // instead of throwing, so serialization and ToString keep working.
                        sddl = securityInfo.GetSecurityDescriptorSddlForm(COPY_ACL_SECTIONS);
                    }
                    catch
                    {
                        sddl = null;
                    }
                }
                else
                    return null;

                return sddl;
            }

            set
            {
                // A null, empty or blank string clears security, mirroring the null the getter
                // returns for absent security.
                if (string.IsNullOrWhiteSpace(value))
                {
                    securityInfo = null;
                    return;
                }

                // The security kind follows IsDirectory at the moment of assignment, so
                // IsDirectory must already hold its final value; if parsing throws, securityInfo
                // already holds the new empty object.
                if (IsDirectory)
                    securityInfo = new DirectorySecurity();
                else
                    securityInfo = new FileSecurity();
                securityInfo.SetSecurityDescriptorSddlForm(value);
            }
        }


        /// <summary>
        /// Gets or sets the creation time.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        [XmlAttribute("created")]
        public DateTime CreationTime
        {
            get { return creationTime; }
            set { creationTime = value; }
        }


        /// <summary>
        /// Gets or sets the modification time.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        [XmlAttribute("modified")]
        public DateTime ModificationTime
        {
            get { return lastModified; }
            set { lastModified = value; }
        }


        /// <summary>
        /// Gets or sets the access time.
        /// </summary>
        [XmlAttribute("access")]
        [System.Runtime.Serialization.DataMember]
        public DateTime AccessTime
        {
            get { return lastAccessed; }
            set { lastAccessed = value; }
        }


        /// <summary>
        /// Exceptions that occured during read or write operations.
        /// </summary>
        [XmlIgnore]
        public Exception[] Warnings
        {
            get { return warnings; }
            set { warnings = value; }
        }

        #endregion


        /// <summary>
        /// Adds a warning (a non-application-breaking error condition)
        /// </summary>
        /// <param name="exception">The exception.</param>
        public void AddWarning(Exception exception)
        {
            warnings = warnings.Add(exception);
        }


        /// <summary>
        /// Clears this instance.
        /// </summary>
        public void Clear()
        {
            // All three timestamps take one DateTime.Now reading, a local time, so they are
            // identical after Clear.
            warnings = NO_WARNINGS;
            IsDirectory = false;
            Attributes = 0;
            CreationTime = DateTime.Now;
            ModificationTime = CreationTime;
            AccessTime = CreationTime;
            FileSystemSecurity = null;
        }


        /// <summary>
        /// Copys the attributes from another instance of <see cref="IFileAttributeData"/>.
        /// </summary>
        /// <param name="isDirectory"></param>
        /// <param name="copyFrom"></param>
        public void CopyFrom(bool isDirectory, IFileAttributeData copyFrom)
        {
            // The null check runs before Clear, so a rejected call leaves this instance unchanged.
            ArgumentChecker.CheckNotNull(copyFrom, "copyFrom");
            Clear();

            IsDirectory = isDirectory;
            Attributes = copyFrom.Attributes;
            // The security object is taken as the source returns it and not cloned here, so when
            // the source returns its own object both instances share it.
            FileSystemSecurity = copyFrom.FileSystemSecurity;
            CreationTime = copyFrom.CreationTime;
            ModificationTime = copyFrom.ModificationTime;
            AccessTime = copyFrom.AccessTime;
        }


        /// <summary>
        /// Compares two timestamps for their equality.
        /// </summary>
        /// <param name="fileTime1">First timestamp to compare.</param>
        /// <param name="fileTime2">Second timestamp to compare.</param>
        /// <returns>0, if both timestamps are considered to be the same with the maximum difference of <see cref="MAX_TIMEDIFFERENCE_MS"/> milliseconds. Returns -1, if <paramref name="fileTime1"/> is smaller than <paramref name="fileTime2"/>, and 1 if <paramref name="fileTime1"/> is bigger than <paramref name="fileTime2"/>.</returns>
        public static int CompareFileTimes(DateTime fileTime1, DateTime fileTime2)
        {
            // Subtract works on ticks only and ignores DateTimeKind. Example: 10:00:00.600 against
            // 10:00:01.500 is -900 ms, below 1000 in magnitude, so 0; against 10:00:02.000 it is
            // -1400 ms, so -1. A difference of exactly 1000 ms is not treated as equal.
            TimeSpan diff = fileTime1.Subtract(fileTime2);

            if (Math.Abs(diff.TotalMilliseconds) < MAX_TIMEDIFFERENCE_MS)
                return 0;

            if (diff.Ticks < 0)
                return -1;

            return 1;
        }


        #region IEquatable<IFileAttributeData> Members

        /// <summary>
        /// Determino si el objeto actual es igual a otro objeto del mismo tipo.
        /// </summary>
        /// <param name="other">Objeto que se va a comparar con este objeto.</param>
        /// <returns>
        /// true, si el objeto actual es igual al parámetro <paramref name="other"/>; en caso contrario, false.
        /// </returns>
        public bool Equals(IFileAttributeData other)
        {
            if (other == null)
                return false;

            if (ReferenceEquals(this, other))
                return true;

            // Timestamps must match exactly here, without the tolerance of CompareFileTimes, and
            // Warnings are not compared; the security objects do not compare their rules, so their
            // SDDL forms are compared, which gives true when both are null.
            return
                Attributes == other.Attributes &&
                Equals(SecurityDescription, other.SecurityDescription) &&
                CreationTime.Equals(other.CreationTime) &&
                ModificationTime.Equals(other.ModificationTime) &&
                AccessTime.Equals(other.AccessTime);
        }

        #endregion


        /// <summary>
        /// Determina si el objeto especificado es igual al objeto actual.
        /// </summary>
        /// <returns>
        /// true, si el objeto especificado es igual al objeto actual; en caso contrario, false.
        /// </returns>
        /// <param name="obj">Objeto que se va a comparar con el objeto actual. </param>
        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Runtime types must match exactly, so through this overload a FileAttributeData never
            // equals an AlphaFileAttributeData, even with identical values.
            if (obj.GetType() != GetType()) return false;

            return Equals((IFileAttributeData)obj);
        }


        /// <summary>
        /// Serves as a hash function for a particular type. 
        /// </summary>
        /// <returns>
        /// A hash code for the current <see cref="T:System.Object"/>.
        /// </returns>
        public override int GetHashCode()
        {
            // unchecked lets the multiply-and-xor chain wrap on overflow instead of throwing. The
            // hash is built from mutable properties, so changing an instance while it is a
            // dictionary key or set member makes it unfindable there.
            unchecked
            {
                // ReSharper disable NonReadonlyFieldInGetHashCode
                var hashCode = (int)Attributes;
                hashCode = (hashCode * 397) ^ (SecurityDescription != null ? SecurityDescription.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ CreationTime.GetHashCode();
                hashCode = (hashCode * 397) ^ ModificationTime.GetHashCode();
                hashCode = (hashCode * 397) ^ AccessTime.GetHashCode();
                return hashCode;
                // ReSharper restore NonReadonlyFieldInGetHashCode
            }
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            // SecurityDescription may be null, which string.Format writes as an empty string.
            return string.Format("Type={0}, Attributes={1}, SDDL={2}, CreationTime={3}, LastWriteTime={4}, LastAccessTime={5}, Warnings={6}",
                                 IsDirectory ? "Directory" : "File",
                                 Attributes,
                                 SecurityDescription,
                                 CreationTime,
                                 ModificationTime,
                                 AccessTime,
                                 Warnings);
        }
    }
}
