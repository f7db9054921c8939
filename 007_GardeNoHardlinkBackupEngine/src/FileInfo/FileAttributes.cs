/*
 * Holds a file's attribute flags, three timestamps and its access rules as SDDL text. Times are
 * kept as raw ticks and always read back as UTC, so the kind of a DateTime passed in is lost. A
 * constructor, SetData or CopyFrom fills the values, and each of them clears first. The values can
 * be saved through the data contract members or the IXmlSerializable methods. Equals needs exact
 * matches, while CompareModificationTimeTo accepts small time differences.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Security.AccessControl;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using GardeNo.Utilities;
using GardeNo.Utilities.Serialization;

namespace GardeNo.HardlinkBackup.Engine.FileInfo
{
    [Serializable]
    [XmlRoot(ElementName = "fileattributes")]
    [DataContract]
    public class FileAttributes : IEquatable<IFileAttributes>, IFileAttributes, IXmlSerializable
    {
        protected const AccessControlSections COPY_ACL_SECTIONS_WITHOUT_OWNER = AccessControlSections.Access | AccessControlSections.Group;
        /// <summary>
        /// Sections the ObjectSecurity form of SetData reads into the SDDL text: access rules,
        /// owner and group.
        /// </summary>
        protected const AccessControlSections COPY_ACL_SECTIONS = AccessControlSections.Access | AccessControlSections.Owner | AccessControlSections.Group;
        /// <summary>
        /// Modification times less than one second apart compare as equal in
        /// CompareModificationTimeTo.
        /// </summary>
        public static readonly TimeSpan MAX_TIMEDIFFERENCE = TimeSpan.FromMilliseconds(1000);

        private System.IO.FileAttributes fileAttributes;
        /// <summary>
        /// Tick counts; zero reads back as DateTime.MinValue, which FillLevel treats as unset.
        /// </summary>
        private long creationTime;
        private long lastAccessed;
        private long lastModified;
        private string securityDescription;

        public FileAttributes()
        {
            Clear();
        }

        public FileAttributes(IFileAttributes copyFrom)
        {
            CopyFrom(copyFrom);
        }

        public FileAttributes(System.IO.FileAttributes fileAttributes, DateTime creationTime, DateTime modificationTime, DateTime accessTime, ObjectSecurity objectSecurity)
        {
            SetData(fileAttributes, creationTime, modificationTime, accessTime, objectSecurity);
        }

        public FileAttributes(System.IO.FileAttributes fileAttributes, DateTime creationTime, DateTime modificationTime, DateTime accessTime, string securityDescription)
        {
            SetData(fileAttributes, creationTime, modificationTime, accessTime, securityDescription);
        }

        public void Clear()
        {
            fileAttributes = 0;
            creationTime = 0;
            lastModified = 0;
            lastAccessed = 0;
            securityDescription = null;
        }

        /// <summary>
        /// Flags and security text are always copied, but times only from another FileAttributes.
        /// For any other implementation the times stay at zero after Clear.
        /// </summary>
        public void CopyFrom(IFileAttributes copyFrom)
        {
            ArgumentChecker.CheckNotNull(copyFrom, "copyFrom");
            Clear();
            fileAttributes = copyFrom.Attributes;
            if (copyFrom is FileAttributes)
            {
                var copyFromStruct = (FileAttributes)copyFrom;
                creationTime = copyFromStruct.creationTime;
                lastModified = copyFromStruct.lastModified;
                lastAccessed = copyFromStruct.lastAccessed;
            }
            securityDescription = copyFrom.SecurityDescription;
        }

        /// <summary>
        /// The access rules become SDDL text at once, limited to access, owner and group; a null
        /// objectSecurity leaves the text null.
        /// </summary>
        public void SetData(System.IO.FileAttributes fileAttributes, DateTime creationTime, DateTime modificationTime, DateTime accessTime, ObjectSecurity objectSecurity)
        {
            Clear();
            this.fileAttributes = fileAttributes;
            this.creationTime = creationTime.Ticks;
            lastModified = modificationTime.Ticks;
            lastAccessed = accessTime.Ticks;
            ReadSecurityDescriptorFrom(objectSecurity, COPY_ACL_SECTIONS);
        }

        public void SetData(System.IO.FileAttributes fileAttributes, DateTime creationTime, DateTime modificationTime, DateTime accessTime, string securityDescription)
        {
            Clear();
            this.fileAttributes = fileAttributes;
            this.creationTime = creationTime.Ticks;
            lastModified = modificationTime.Ticks;
            lastAccessed = accessTime.Ticks;
            this.securityDescription = securityDescription;
        }

        public System.IO.FileAttributes Attributes
        {
            [System.Diagnostics.DebuggerStepThrough]
            get { return fileAttributes; }
        }

        /// <summary>
        /// The DataMember properties have private setters so that data contract serialization can
        /// restore the fields; AttributesAsInt carries the flag enum as a plain int.
        /// </summary>
        [DataMember]
        public int AttributesAsInt
        {
            [System.Diagnostics.DebuggerStepThrough]
            get { return (int)fileAttributes; }
            [System.Diagnostics.DebuggerStepThrough]
            private set { fileAttributes = (System.IO.FileAttributes)value; }
        }

        [DataMember]
        public DateTime CreationTime
        {
            [System.Diagnostics.DebuggerStepThrough]
            get { return new DateTime(creationTime, DateTimeKind.Utc); }
            [System.Diagnostics.DebuggerStepThrough]
            private set { creationTime = value.Ticks; }
        }

        [DataMember]
        public DateTime ModificationTime
        {
            [System.Diagnostics.DebuggerStepThrough]
            get { return new DateTime(lastModified, DateTimeKind.Utc); }
            [System.Diagnostics.DebuggerStepThrough]
            private set { lastModified = value.Ticks; }
        }

        [DataMember]
        public DateTime AccessTime
        {
            [System.Diagnostics.DebuggerStepThrough]
            get { return new DateTime(lastAccessed, DateTimeKind.Utc); }
            [System.Diagnostics.DebuggerStepThrough]
            private set { lastAccessed = value.Ticks; }
        }

        [DataMember]
        public string SecurityDescription
        {
            [System.Diagnostics.DebuggerStepThrough]
            get { return securityDescription; }
            [System.Diagnostics.DebuggerStepThrough]
            set { securityDescription = value; }
        }

        /// <summary>
        /// With no stored SDDL text the target object is left unchanged; only the requested
        /// sections are applied.
        /// </summary>
        public void ApplySecurityDescriptorTo(ObjectSecurity objectSecurity, AccessControlSections includeSections)
        {
            ArgumentChecker.CheckNotNull(objectSecurity, "objectSecurity");
            if (securityDescription != null)
            {
                objectSecurity.SetSecurityDescriptorSddlForm(securityDescription, includeSections);
            }
        }

        public void ReadSecurityDescriptorFrom(ObjectSecurity objectSecurity, AccessControlSections includeSections)
        {
            if (objectSecurity == null)
            {
                securityDescription = null;
            }
            else
            {
                securityDescription = objectSecurity.GetSecurityDescriptorSddlForm(includeSections);
            }
        }

        /// <summary>
        /// Exact equality, tick for tick, unlike CompareModificationTimeTo. The security text is
        /// compared as plain strings.
        /// </summary>
        public bool Equals(IFileAttributes other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            return
                fileAttributes == other.Attributes &&
                Equals(SecurityDescription, other.SecurityDescription) &&
                CreationTime.Equals(other.CreationTime) &&
                ModificationTime.Equals(other.ModificationTime) &&
                AccessTime.Equals(other.AccessTime);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires the same runtime type, while the IFileAttributes overload accepts any
            // implementation.
            if (obj.GetType() != GetType()) return false;
            return Equals((IFileAttributes)obj);
        }

        /// <summary>
        /// Uses every field, including ones that SetData, CopyFrom and the SecurityDescription
        /// setter can change, so the hash changes with them.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = (int)fileAttributes;
                hashCode = (hashCode * 397) ^ creationTime.GetHashCode();
                hashCode = (hashCode * 397) ^ lastModified.GetHashCode();
                hashCode = (hashCode * 397) ^ lastAccessed.GetHashCode();
                hashCode = (hashCode * 397) ^ (securityDescription != null ? securityDescription.GetHashCode() : 0);
                return hashCode;
            }
        }

        public override string ToString()
        {
            return string.Format("{0}; Create={1}; Access={2}; Modify={3}; Security={4}",
                                 fileAttributes,
                                 CreationTime,
                                 AccessTime,
                                 ModificationTime,
                                 securityDescription);
        }

        /// <summary>
        /// Works on raw ticks, read directly when other is a FileAttributes and through
        /// ModificationTime otherwise. A difference strictly below one second gives 0; otherwise
        /// the sign decides. Example: this time 12,000,000 ticks (1.2 s) earlier returns -1, while
        /// 9,000,000 ticks (0.9 s) returns 0.
        /// </summary>
        public int CompareModificationTimeTo(IFileAttributes other)
        {
            ArgumentChecker.CheckNotNull(other, "other");
            long compareResult;
            if (other is FileAttributes)
                compareResult = lastModified - ((FileAttributes)other).lastModified;
            else
                compareResult = lastModified - other.ModificationTime.Ticks;
            if (Math.Abs(compareResult) < MAX_TIMEDIFFERENCE.Ticks)
            {
                return 0;
            }
            return compareResult < 0 ? -1 : 1;
        }

        #region IXmlSerializable Members

        XmlSchema IXmlSerializable.GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Reads the flags and then the three times from attributes of the current element; a
        /// missing flag attribute leaves the previous flags in place. A non-empty element is
        /// entered to read the optional SDDL child.
        /// </summary>
        void IXmlSerializable.ReadXml(XmlReader reader)
        {
            {
                var attrAsString = reader.GetAttribute(XmlElementNames.ATTRIBUTE_VALUE_FILE_ATTRIBUTES);
                if (attrAsString != null)
                {
                    // Int32.Parse throws on text that is not a decimal integer.
                    AttributesAsInt = Int32.Parse(attrAsString, NumberStyles.Integer);
                }
            }

            CreationTime = reader.GetAttributeAsDateTime(XmlElementNames.ATTRIBUTE_VALUE_CREATION_TIME);
            ModificationTime = reader.GetAttributeAsDateTime(XmlElementNames.ATTRIBUTE_VALUE_MODIFCATION_TIME);
            AccessTime = reader.GetAttributeAsDateTime(XmlElementNames.ATTRIBUTE_VALUE_ACCESS_TIME);

            if (!reader.IsEmptyElement)
            {
                // Moves past the start tag so that the reader sits on the first child.
                reader.Read();
                if (reader.IsStartElement(XmlElementNames.ELEMENT_VALUE_FILE_ATTRIBUTES))
                {
                    reader.ReadStartElement(XmlElementNames.ELEMENT_VALUE_FILE_ATTRIBUTES);
                    SecurityDescription = reader.ReadContentAsString();
                }
                // When the child is present, the first ReadEndElement closes it and the second
                // closes this element, leaving the reader after the record.
                reader.ReadEndElement();
                reader.ReadEndElement();
            }
            else
            {
                reader.Read();
            }
        }

        /// <summary>
        /// Mirrors ReadXml: the flags as a decimal int and the three times as attributes, then the
        /// SDDL text as a child element only when it is not null.
        /// </summary>
        void IXmlSerializable.WriteXml(XmlWriter writer)
        {
            writer.WriteAttributeString(XmlElementNames.ATTRIBUTE_VALUE_FILE_ATTRIBUTES, AttributesAsInt.ToString());
            writer.SetAttributeAsDateTime(XmlElementNames.ATTRIBUTE_VALUE_CREATION_TIME, CreationTime);
            writer.SetAttributeAsDateTime(XmlElementNames.ATTRIBUTE_VALUE_MODIFCATION_TIME, ModificationTime);
            writer.SetAttributeAsDateTime(XmlElementNames.ATTRIBUTE_VALUE_ACCESS_TIME, AccessTime);
            if (SecurityDescription != null)
            {
                writer.WriteElementString(XmlElementNames.ELEMENT_VALUE_FILE_ATTRIBUTES, SecurityDescription);
            }
        }

        #endregion
    }
}
