namespace GardeNo.IO.FileInfo
{
    using GardeNo.IO.FileAccess;
    using GardeNo.Utilities;
    using GardeNo.Utilities.Serialization;

    using System;
    using System.Globalization;
    using System.IO;
    using System.Runtime.Serialization;
    using System.Security.AccessControl;
    using System.Security.Principal;
    using System.Xml;
    using System.Xml.Schema;
    using System.Xml.Serialization;

    /// <summary>
    /// Implements <see cref="IFileAttributes"/> on basis of CLR (and in some cases SafeCopy-) data types.
    /// </summary>
    [Serializable]
    [DataContract]
    [XmlRoot("fileattributes")]
    public partial class FileAttributes : IFileAttributes, IXmlSerializable
    {
        /// <summary>
        /// The access control sections to copy, without the owner.
        /// </summary>
        protected const AccessControlSections COPY_ACL_SECTIONS_WITHOUT_OWNER
            = AccessControlSections.Access | AccessControlSections.Group;

        /// <summary>
        /// The access control sections to copy.
        /// </summary>
        protected const AccessControlSections COPY_ACL_SECTIONS
            = AccessControlSections.Access | AccessControlSections.Owner | AccessControlSections.Group;

        /// <summary>
        /// The time a file time may differ from another file time.
        /// This is the difference used to handle file time approximation: the OS measures file time differently than the CLR.
        /// </summary>
        public static readonly TimeSpan MAX_TIMEDIFFERENCE = TimeSpan.FromMilliseconds(1000);

        /// <summary>
        /// The creation time in ticks.
        /// </summary>
        private long creationTime;

        /// <summary>
        /// The attributes of this or a derived instance.
        /// </summary>
        private System.IO.FileAttributes fileAttributes;

        /// <summary>
        /// The last access time of this or a derived instance.
        /// </summary>
        private long lastAccessed;

        /// <summary>
        /// The last modified time of this or a derived instance.
        /// </summary>
        private long lastModified;

        /// <summary>
        /// The file security descriptor.
        /// </summary>
        private string securityDescription;

        /// <summary>
        /// Initializes a new instance of the <see cref="FileAttributes" /> class.
        /// </summary>
        public FileAttributes()
        {
            // Resets every field so a new instance starts with zero attributes, zero ticks for all
            // three times and no security descriptor.
            this.Clear();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FileAttributes" /> class.
        /// </summary>
        public FileAttributes(IFileAttributes copyFrom)
        {
            // CopyFrom clears first, so any field the source cannot supply stays at its cleared
            // value rather than a leftover.
            this.CopyFrom(copyFrom);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FileAttributes" /> class.
        /// </summary>
        /// <param name="fileAttributes">The file attributes.</param>
        /// <param name="creationTime">The creation time.</param>
        /// <param name="modificationTime">The modification time.</param>
        /// <param name="accessTime">The access time.</param>
        /// <param name="objectSecurity">The security object.</param>
        public FileAttributes(
                System.IO.FileAttributes fileAttributes,
                DateTime creationTime,
                DateTime modificationTime,
                DateTime accessTime,
                FileSystemSecurity objectSecurity)
        {
            this.SetData(fileAttributes, creationTime, modificationTime, accessTime, objectSecurity);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FileAttributes" /> class.
        /// </summary>
        /// <param name="fileAttributes">The file attributes.</param>
        /// <param name="creationTime">The creation time.</param>
        /// <param name="modificationTime">The modification time.</param>
        /// <param name="accessTime">The access time.</param>
        /// <param name="securityDescription">The security description.</param>
        public FileAttributes(
                System.IO.FileAttributes fileAttributes,
                DateTime creationTime,
                DateTime modificationTime,
                DateTime accessTime,
                string securityDescription)
        {
            this.SetData(fileAttributes, creationTime, modificationTime, accessTime, securityDescription);
        }

        /// <summary>
        /// Compares the file modification date only.
        /// </summary>
        /// <remarks>
        /// This method implements a more permissive date time comparison as defined by const MAX_TIMEDIFFERENCE that might befound in FileAttributes.cs.
        /// A time span differences within the declared MAX_TIMEIFFERENCE will always result in the files time to be equal.
        /// </remarks>
        /// <param name="other">The other FileAttributes to compare.</param>
        /// <exception cref="ArgumentException">Other is <see langword="null" />.</exception>
        /// <returns>
        /// Returns the state as <see cref="int" /> defining if <paramref name="other" /> is less than, equal or greater than this instance.
        /// </returns>
        public int CompareModificationTimeTo(FileAttributes other)
        {
            ArgumentChecker.CheckNotNull(other, "other");
            // The subtraction is done on raw ticks, so the Kind of either DateTime plays no part
            // in the comparison.
            long ticks = this.lastModified - other.lastModified;
            // Differences strictly below MAX_TIMEDIFFERENCE count as equal; with the 1000 ms
            // tolerance, ticks 10,000,000 apart (exactly one second) already compare as different.
            if (Math.Abs(ticks) < MAX_TIMEDIFFERENCE.Ticks)
            {
                return 0;
            }
            else if (ticks < 0)
            {
                return -1;
            }
            else
            {
                return 1;
            }
        }

        #region XmlSerialization [To serialize the boost information]

        XmlSchema IXmlSerializable.GetSchema()
        {
            return null;
        }

        void IXmlSerializable.ReadXml(XmlReader reader)
        {
            // The attributes value is optional in the XML; when it is absent the current
            // attributes are kept unchanged.
            string sAttributes = reader.GetAttribute(ATTR_ATTRIBUTES);
            if (sAttributes != null)
            {
                // Parsed with the current culture's number format and NumberStyles.Integer; a
                // value that is not an integer throws FormatException and aborts the read.
                this.AttributesAsInt = int.Parse(sAttributes, NumberStyles.Integer);
            }

            this.CreationTime = reader.GetAttributeAsDateTime(ATTR_CREATIONTIME);
            this.ModificationTime = reader.GetAttributeAsDateTime(ATTR_MODIFICATIONTIME);
            this.AccessTime = reader.GetAttributeAsDateTime(ATTR_ACCESSTIME);

            // An empty element holds no child and has no end tag, so only the element itself is consumed.
            if (!reader.IsEmptyElement)
            {
                reader.Read(); // Advance to next tag
                // The security descriptor child is optional; when it is missing,
                // SecurityDescription keeps its prior value.
                if (reader.IsStartElement(ELEM_SECURITYDESCRIPTOR))
                {
                    reader.ReadStartElement(ELEM_SECURITYDESCRIPTOR);        // the security descriptor may be optional
                    this.SecurityDescription = reader.ReadContentAsString(); // <-- Valid assumption from XML standard
                }
                // When the descriptor element was read this closes it, otherwise it closes the
                // parent element; the next call then moves past the enclosing item.
                reader.ReadEndElement();                                     // terminating security descriptor or parent automatically
                reader.ReadEndElement();                                     // terminating item
            }
            else
            {
                reader.Read();
            }
        }

        void IXmlSerializable.WriteXml(XmlWriter writer)
        {
            // Attributes are written as their integer value so ReadXml can parse them back with
            // int.Parse.
            writer.WriteAttributeString(ATTR_ATTRIBUTES, this.AttributesAsInt.ToString());
            writer.SetAttributeAsDateTime(ATTR_CREATIONTIME, this.CreationTime);
            writer.SetAttributeAsDateTime(ATTR_MODIFICATIONTIME, this.ModificationTime);
            writer.SetAttributeAsDateTime(ATTR_ACCESSTIME, this.AccessTime);

            // A null descriptor writes no child element, which ReadXml treats as optional.
            if (this.SecurityDescription != null)
            {
                writer.WriteElementString(ELEM_SECURITYDESCRIPTOR, this.SecurityDescription);
            }
        }

        public override string ToString()
        {
            return string.Format("FileAttributes = {0}, CreationTime = {1}, AccessTime = {2}, ModificationTime = {3}, SecurityDescription = {4}", this.fileAttributes, this.CreationTime, this.AccessTime, this.ModificationTime, this.securityDescription);
        }

        #endregion XmlSerialization [To serialize the boost information]

        /// <summary>
        /// Clears all data.
        /// </summary>
        public void Clear()
        {
            // Zero ticks correspond to DateTime.MinValue when read back through the time
            // properties.
            this.fileAttributes = 0;
            this.creationTime = 0;
            this.lastModified = 0;
            this.lastAccessed = 0;
            this.securityDescription = null;
        }

        /// <summary>
        /// Copies file attributes from anothe instance of FileAttributes.
        /// </summary>
        /// <param name="copyFrom">The file attributes to be copied from.</param>
        /// <exception cref="ArgumentNullException">Can't copy from null.</exception>
        public void CopyFrom(IFileAttributes copyFrom)
        {
            ArgumentChecker.CheckNotNull(copyFrom, "copyFrom");
            this.Clear();
            this.fileAttributes = copyFrom.Attributes;
            // Times are copied only from a concrete FileAttributes; for any other IFileAttributes
            // they stay at zero ticks after Clear, even though the interface exposes the times.
            FileAttributes safe = copyFrom as FileAttributes;
            if (safe != null)
            {
                this.creationTime = safe.creationTime;
                this.lastModified = safe.lastModified;
                this.lastAccessed = safe.lastAccessed;
            }

            // The security descriptor is copied from any implementation, not only from
            // FileAttributes.
            this.securityDescription = copyFrom.SecurityDescription;
        }

        /// <summary>
        /// Reads all data.
        /// </summary>
        /// <param name="fileAttributes">The file attributes.</param>
        /// <param name="creationTime">The creation time.</param>
        /// <param name="modificationTime">The modification time.</param>
        /// <param name="accessTime">The access time.</param>
        /// <param name="objectSecurity">The security object.</param>
        public void SetData(
                System.IO.FileAttributes fileAttributes,
                DateTime creationTime,
                DateTime modificationTime,
                DateTime accessTime,
                FileSystemSecurity objectSecurity)
        {
            this.Clear();
            this.fileAttributes = fileAttributes;
            this.creationTime = creationTime.Ticks;
            this.lastModified = modificationTime.Ticks;
            this.lastAccessed = accessTime.Ticks;
            // A null security object leaves the descriptor null; otherwise it is read as SDDL
            // covering access, owner and group.
            this.ReadSecurityDescriptorFrom(objectSecurity);
        }

        /// <summary>
        /// Reads all data.
        /// </summary>
        /// <param name="fileAttributes">The file attributes.</param>
        /// <param name="creationTime">The creation time.</param>
        /// <param name="modificationTime">The modification time.</param>
        /// <param name="accessTime">The access time.</param>
        /// <param name="securityDescription">The security description.</param>
        public void SetData(
                System.IO.FileAttributes fileAttributes,
                DateTime creationTime,
                DateTime modificationTime,
                DateTime accessTime,
                string securityDescription)
        {
            this.Clear();
            this.fileAttributes = fileAttributes;
            this.creationTime = creationTime.Ticks;
            this.lastModified = modificationTime.Ticks;
            this.lastAccessed = accessTime.Ticks;
            this.securityDescription = securityDescription;
        }

        /// <summary>
        /// Gets the file attributes.
        /// </summary>
        /// <value>The file attributes.</value>
        public System.IO.FileAttributes Attributes
        {
            get
            {
                return this.fileAttributes;
            }
        }

        /// <summary>
        /// Gets the file attributes as int.
        /// </summary>
        /// <value>The file attributes as int.</value>
        [DataMember]
        public int AttributesAsInt
        {
            get
            {
                return (int)this.fileAttributes;
            }
            private set
            {
                this.fileAttributes = (System.IO.FileAttributes)value;
            }
        }

        /// <summary>
        /// Gets the creation time.
        /// </summary>
        /// <value>The creation time.</value>
        [DataMember]
        public DateTime CreationTime
        {
            get
            {
                // Stored ticks are always returned as UTC, whatever Kind the DateTime passed in
                // had; only its tick count is kept.
                return new DateTime(this.creationTime, DateTimeKind.Utc);
            }
            private set
            {
                // Only Ticks is stored; the Kind of the incoming value is dropped.
                this.creationTime = value.Ticks;
            }
        }

        /// <summary>
        /// Gets the last modified time.
        /// </summary>
        /// <value>The last modified time.</value>
        [DataMember]
        public DateTime ModificationTime
        {
            get
            {
                return new DateTime(this.lastModified, DateTimeKind.Utc);
            }
            private set
            {
                this.lastModified = value.Ticks;
            }
        }

        /// <summary>
        /// Gets the last access time.
        /// </summary>
        /// <value>The last access time.</value>
        [DataMember]
        public DateTime AccessTime
        {
            get
            {
                return new DateTime(this.lastAccessed, DateTimeKind.Utc);
            }
            private set
            {
                this.lastAccessed = value.Ticks;
            }
        }

        /// <summary>
        /// Gets or sets the file security descriptor.
        /// </summary>
        /// <value>The file security descriptor.</value>
        [DataMember]
        public string SecurityDescription
        {
            get
            {
                return this.securityDescription;
            }
            set
            {
                this.securityDescription = value;
            }
        }

        /// <summary>
        /// Copies stored security descriptor to a target.
        /// </summary>
        /// <param name="fileSystemSecurity">The target security descriptor.</param>
        /// <returns>Returns fileSystemSecurity.</returns>
        public FileSystemSecurity ApplySecurityDescriptorTo(FileSystemSecurity fileSystemSecurity)
        {
            ArgumentChecker.CheckNotNull(fileSystemSecurity, "fileSystemSecurity");
            if (this.securityDescription != null)
            {
                // Applies access, owner and group sections; a null descriptor leaves the target
                // untouched and it is still returned.
                fileSystemSecurity.SetSecurityDescriptorSddlForm(this.securityDescription, COPY_ACL_SECTIONS);
            }

            return fileSystemSecurity;
        }

        /// <summary>
        /// Reads the security descriptor.
        /// </summary>
        /// <param name="security">The source security descriptor.</param>
        public void ReadSecurityDescriptorFrom(FileSystemSecurity security)
        {
            if (security == null)
            {
                this.securityDescription = null;
            }
            else
            {
                // Reads the same three sections that ApplySecurityDescriptorTo writes back, so the
                // pair round-trips.
                this.securityDescription = security.GetSecurityDescriptorSddlForm(COPY_ACL_SECTIONS);
            }
        }

        /// <summary>
        /// Determines whether the specified file attributes is equal to the current one.
        /// </summary>
        /// <param name="other">The other file attributes instance.</param>
        /// <returns>
        /// Returns <see langword="true"/> when the file attributes are the same.
        /// </returns>
        public bool Equals(IFileAttributes other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Times are compared exactly here, unlike CompareModificationTimeTo, which allows a
            // tolerance.
            return 
                this.fileAttributes == other.Attributes
                && object.Equals(this.SecurityDescription, other.SecurityDescription)
                && this.CreationTime.Equals(other.CreationTime)
                && this.ModificationTime.Equals(other.ModificationTime)
                && this.AccessTime.Equals(other.AccessTime);
        }

        /// <summary>
        /// Determines whether the specified object is equal to the current one.
        /// </summary>
        /// <param name="obj">The object.</param>
        /// <returns>Returns <c>true</c> when the objects are the same.</returns>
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

            // Requires the exact same runtime type, so a derived instance never equals a base
            // instance through this overload.
            if (obj.GetType() != this.GetType())
            {
                return false;
            }

            return this.Equals((IFileAttributes)obj);
        }

        /// <summary>
        /// Returns the hash code.
        /// </summary>
        /// <returns>Returns the hash code.</returns>
        public override int GetHashCode()
        {
            // Unchecked lets the multiply-and-xor overflow and wrap instead of throwing.
            unchecked
            {
                int hashCode = (int)this.fileAttributes;
                hashCode = (hashCode * 397) ^ this.creationTime.GetHashCode();
                hashCode = (hashCode * 397) ^ this.lastModified.GetHashCode();
                hashCode = (hashCode * 397) ^ this.lastAccessed.GetHashCode();
                // A null descriptor contributes 0, matching Equals, where two null descriptors are
                // equal.
                hashCode = (hashCode * 397) ^ (this.securityDescription != null ? this.securityDescription.GetHashCode() : 0);
                return hashCode;
            }
        }
    }
}
