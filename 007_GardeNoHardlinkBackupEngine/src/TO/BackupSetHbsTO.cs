/*
 * Stores one backup set's metadata as an XML file named backupset.hbs inside the set's directory,
 * and loads it back. Each value lives in a registered PropertyDefinition with a default and is
 * reached through typed properties. Write creates the directory when allowed, then lets
 * XmlSerializer emit the root element and call WriteXml for the content. Read finds the root
 * element and branches on its namespace attribute: V3-prefixed files go through the private
 * ReadXml, and any other namespace goes through the compatibility deserializer. Write and Read
 * both lock on the interned directory string, so calls in one process that pass the same path text
 * run one at a time.
 */
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.IO.FileAccess;
using GardeNo.Transfer;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;
using GardeNo.Utilities.Serialization;
using System;
using System.Text;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using GardeNo.Worker;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.Engine.TO
{
    [Serializable]
    [XmlRoot(ElementName = BackupSetHbsTO.XML_ELEMENT, Namespace = "http://www.backupset.example/backupset/V3.1")]
    public partial class BackupSetHbsTO : AbstractDeepTO, IXmlSerializable, IBackupSetHbs
    {
        /// <summary>
        /// Read tests the root namespace against this text as a prefix, so both this namespace and
        /// the V3.1 namespace of the XmlRoot take the native read path.
        /// </summary>
        public const string XML_NAMESPACE_V3 = "http://www.backupset.example/backupset/V3";
        /// <summary>
        /// Exists, Write and Read all look for the file under this name, combined with the set
        /// directory.
        /// </summary>
        public const string BACKUPSETINFO_FILENAME = "backupset.hbs";

        private static AverageDurationCounter averageReadDuration = new AverageDurationCounter();

        // Serializers with a custom root are built once and reused for every write.
        private static XmlSerializer summaryWriteSerializer;
        /// <summary>
        /// WriteXml builds each one the first time it writes a non-null summary or definition. The
        /// root element is named after the matching element constant and placed in
        /// DefaultNamespace. XmlSerializer instances built with a custom XmlRootAttribute are not
        /// cached by the framework, so reusing one avoids generating serializer code on every
        /// write.
        /// </summary>
        private static XmlSerializer definitionWriteSerializer;

        /// <summary>
        /// Gets the default namespace as defined by the XML-Attribute set on this class.
        /// </summary>
        public static String DefaultNamespace
        {
            get
            {
                // Reads the attribute by reflection on every call and takes the first
                // XmlRootAttribute found, which gives the V3.1 namespace declared above.
                return ((XmlRootAttribute)typeof(BackupSetHbsTO).GetCustomAttributes(typeof(XmlRootAttribute), true)[0]).Namespace;
            }
        }


        /// <summary>
        /// Read uses this for files whose root namespace attribute is missing or does not start
        /// with the V3 prefix.
        /// </summary>
        public static readonly CompatibilityDeserializer<BackupSetHbsTO> COMPATIBILITY_DESERIALIZER =
            new CompatibilityDeserializer<BackupSetHbsTO>();

        /// <summary>
        /// Id stays Guid.Empty until it is set, either directly or by parsing the id element
        /// through IdString.
        /// </summary>
        public static readonly PropertyDefinition ID_PROPERTY =
            PropertyDefinition.Register<Guid, BackupSetHbsTO>("Id", () => Guid.Empty);

        public static readonly PropertyDefinition BACKUP_NAME_PROPERTY =
            PropertyDefinition.Register<String, BackupSetHbsTO>("BackupName", (String)null);
        public static readonly PropertyDefinition BACKUP_DATE_PROPERTY =
            PropertyDefinition.Register<DateTime, BackupSetHbsTO>("BackupDate", () => DateTime.Now);
        public static readonly PropertyDefinition BACKUP_MODE_PROPERTY =
            PropertyDefinition.Register<BackupMode, BackupSetHbsTO>("BackupMode", () => BackupMode.Hardlink);
        public static readonly PropertyDefinition BACKUP_STATUS_PROPERTY =
            PropertyDefinition.Register<BackupStatus, BackupSetHbsTO>("BackupStatus", () => BackupStatus.Created);

        public static readonly PropertyDefinition MANAGING_MODE_PROPERTY =
            PropertyDefinition.Register<BackupSetManagingMode, BackupSetHbsTO>(
                "ManagingMode", () => BackupSetManagingMode.Auto);
        public static readonly PropertyDefinition BACKUP_SET_DIRECTORY_PROPERTY =
            PropertyDefinition.Register<String, BackupSetHbsTO>("BackupSetDirectory", (String)null);
        public static readonly PropertyDefinition LOG_FILE_PROPERTY =
            PropertyDefinition.Register<String, BackupSetHbsTO>("LogFile", (String)null);

        /// <summary>
        /// Summary and definition default to null, and WriteXml then omits them. When Read is
        /// called with includeSummary, it replaces a missing summary with an empty BackupSummaryTO.
        /// </summary>
        public static readonly PropertyDefinition BACKUP_SUMMARY_PROPERTY =
            PropertyDefinition.Register<BackupSummaryTO, BackupSetHbsTO>("BackupSummary", (BackupSummaryTO)null);

        public static readonly PropertyDefinition BACKUP_DEFINITION_PROPERTY =
            PropertyDefinition.Register<BackupDefinitionTO, BackupSetHbsTO>("BackupDefinition", (BackupDefinitionTO)null);


        /// <summary>
        /// XmlSerializer needs a public parameterless constructor, and Read also uses it before
        /// filling the instance from XML.
        /// </summary>
        public BackupSetHbsTO()
        {
        }

        /// <summary>
        /// Because the class implements IXmlSerializable, XmlSerializer calls ReadXml and WriteXml
        /// and ignores these member attributes. The Guid reaches the file only as text through
        /// IdString.
        /// </summary>
        [XmlIgnore]
        public Guid Id
        {
            get { return GetPropertyValue<Guid>(ID_PROPERTY); }
            set { SetPropertyValue(ID_PROPERTY, value); }
        }
        [XmlElement(XML_ELEMENT_ID)]
        public string IdString
        {
            get { return Id.ToString(XML_STRING_FORMAT_GUID); }
            // Guid.Parse throws on null or malformed text, so an empty or damaged id element makes
            // the read fail.
            set { Id = Guid.Parse(value); }
        }
        [XmlElement(XML_ELEMENT_DATE)]
        public DateTime BackupDate
        {
            get { return GetPropertyValue<DateTime>(BACKUP_DATE_PROPERTY); }
            set { SetPropertyValue(BACKUP_DATE_PROPERTY, value); }
        }
        [XmlElement(XML_ELEMENT_NAME)]
        public String BackupName
        {
            get { return GetPropertyValue<String>(BACKUP_NAME_PROPERTY); }
            set { SetPropertyValue(BACKUP_NAME_PROPERTY, value); }
        }
        [XmlElement(XML_ELEMENT_MODE)]
        public BackupMode BackupMode
        {
            get { return GetPropertyValue<BackupMode>(BACKUP_MODE_PROPERTY); }
            set { SetPropertyValue(BACKUP_MODE_PROPERTY, value); }
        }
        [XmlElement(XML_ELEMENT_STATUS)]
        public BackupStatus BackupStatus
        {
            get { return GetPropertyValue<BackupStatus>(BACKUP_STATUS_PROPERTY); }
            set { SetPropertyValue(BACKUP_STATUS_PROPERTY, value); }
        }

        [XmlElement(XML_ELEMENT_MANAGE)]
        public BackupSetManagingMode ManagingMode
        {
            get { return GetPropertyValue<BackupSetManagingMode>(MANAGING_MODE_PROPERTY); }
            set { SetPropertyValue(MANAGING_MODE_PROPERTY, value); }
        }
        [XmlElement(XML_ELEMENT_DIRECTORY)]
        public String BackupSetDirectory
        {
            get { return GetPropertyValue<String>(BACKUP_SET_DIRECTORY_PROPERTY); }
            set { SetPropertyValue(BACKUP_SET_DIRECTORY_PROPERTY, value); }
        }
        [XmlElement(XML_ELEMENT_LOGFILE)]
        public String LogFile
        {
            get { return GetPropertyValue<String>(LOG_FILE_PROPERTY); }
            set { SetPropertyValue(LOG_FILE_PROPERTY, value); }
        }

        [XmlElement(XML_ELEMENT_SUMMARY)]
        public BackupSummaryTO BackupSummary
        {
            get { return GetPropertyValue<BackupSummaryTO>(BACKUP_SUMMARY_PROPERTY); }
            set { SetPropertyValue(BACKUP_SUMMARY_PROPERTY, value); }
        }

        [XmlElement(XML_ELEMENT_DEFINITION)]
        public BackupDefinitionTO BackupDefinition
        {
            get { return GetPropertyValue<BackupDefinitionTO>(BACKUP_DEFINITION_PROPERTY); }
            set { SetPropertyValue(BACKUP_DEFINITION_PROPERTY, value); }
        }


        public override String ToString()
        {
            // A blank name drops the whole "name=..., " segment, so the date follows the type name
            // directly. With name "Daily" and default mode and status, the text reads
            // "BackupSetHbsTO name=Daily, <date> mode=Hardlink, status=Created". GetType() reports
            // a subclass name if there is one.
            return String.Format("{0} {1}{2:yyyy-MM-dd HH:mm:ss} mode={3}, status={4}",
                GetType().Name,
                (String.IsNullOrWhiteSpace(BackupName) ? String.Empty : String.Format("name={0}, ", BackupName)),
                BackupDate,
                BackupMode,
                BackupStatus);
        }


        public System.Xml.Schema.XmlSchema GetSchema()
        {
            // Returning null is allowed by IXmlSerializable. No schema is published for this type.
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            // The public entry point always reads the summary and the definition. Only Read can
            // ask to skip them.
            ReadXml(reader, true);
        }
        private void ReadXml(XmlReader reader, Boolean includeSummary)
        {
            // Consumes the root start tag, then handles child elements in any order until the
            // reader is no longer on a start element, normally at the root end tag, which is left
            // unread. A repeated element overwrites the value read earlier.
            reader.ReadStartElement();
            while(reader.IsStartElement())
            {
                if (reader.Name.Equals(XML_ELEMENT_ID))
                {
                    reader.ReadStartElement(XML_ELEMENT_ID);
                    IdString = reader.ReadContentAsString();
                    reader.ReadEndElement();
                } else if(reader.Name.Equals(XML_ELEMENT_NAME))
                {
                    // An empty name element is stepped over and BackupName keeps its default of
                    // null. WriteXml omits the element when the name is null.
                    if (reader.IsEmptyElement)
                        reader.Read();
                    else
                    {
                        reader.ReadStartElement(XML_ELEMENT_NAME);
                        BackupName = reader.ReadContentAsString();
                        reader.ReadEndElement();
                    }
                } else if (reader.Name.Equals(XML_ELEMENT_DATE))
                {
                    reader.ReadStartElement(XML_ELEMENT_DATE);
                    // Date, mode, status and managing mode have no empty-element branch, unlike
                    // name, directory and log file, so they are read as if they always carry
                    // content.
                    BackupDate = reader.ReadElementAsDateTime();
                    reader.ReadEndElement();
                } else if (reader.Name.Equals(XML_ELEMENT_MODE))
                {
                    reader.ReadStartElement(XML_ELEMENT_MODE);
                    BackupMode = reader.ReadElementAsEnum<BackupMode>();
                    reader.ReadEndElement();
                }
                else if (reader.Name.Equals(XML_ELEMENT_STATUS))
                {
                    reader.ReadStartElement(XML_ELEMENT_STATUS);
                    BackupStatus = reader.ReadElementAsEnum<BackupStatus>();
                    reader.ReadEndElement();
                } else if(reader.Name.Equals(XML_ELEMENT_MANAGE))
                {
                    reader.ReadStartElement(XML_ELEMENT_MANAGE);
                    ManagingMode = reader.ReadElementAsEnum<BackupSetManagingMode>();
                    reader.ReadEndElement();
                }
                else if (reader.Name.Equals(XML_ELEMENT_DIRECTORY))
                {
                    if (reader.IsEmptyElement)
                        reader.Read();
                    else
                    {
                        reader.ReadStartElement(XML_ELEMENT_DIRECTORY);
                        BackupSetDirectory = reader.ReadContentAsString();
                        reader.ReadEndElement();
                    }
                }
                else if (reader.Name.Equals(XML_ELEMENT_LOGFILE))
                {
                    if (reader.IsEmptyElement)
                        reader.Read();
                    else
                    {
                        reader.ReadStartElement(XML_ELEMENT_LOGFILE);
                        LogFile = reader.ReadContentAsString();
                        reader.ReadEndElement();
                    }
                } else if(reader.Name.Equals(XML_ELEMENT_SUMMARY))
                {
                    if(includeSummary)
                    {
                        // The serializer takes the summary element's own namespace from the
                        // reader. Deserialize consumes the whole element, so the loop continues at
                        // the next sibling.
                        XmlSerializer backupSummarySerializer = new XmlSerializer(typeof(BackupSummaryTO), reader.NamespaceURI);
                        BackupSummary = (BackupSummaryTO)backupSummarySerializer.Deserialize(reader);
                    } else
                    {
                        // Skip moves past the element and its entire subtree. includeSummary
                        // governs the definition as well, so a read without the summary also
                        // leaves BackupDefinition null.
                        reader.Skip();
                    }
                } else if (reader.Name.Equals(XML_ELEMENT_DEFINITION))
                {
                    if (includeSummary)
                    {
                        // the same root as WriteXml gives it (XmlRoot of BackupDefinitionTO names another element and namespace)
                        XmlSerializer backupDefinitionSerializer = new XmlSerializer(typeof(BackupDefinitionTO),
                            new XmlRootAttribute { ElementName = XML_ELEMENT_DEFINITION, Namespace = reader.NamespaceURI, IsNullable = true });
                        // A new serializer is built for each definition read because its root
                        // namespace comes from the file instead of DefaultNamespace.
                        BackupDefinition = (BackupDefinitionTO)backupDefinitionSerializer.Deserialize(reader);
                    }
                    else
                    {
                        reader.Skip();
                    }
                } else
                {
                    // An element with an unknown name is skipped together with its whole
                    // subtree, so unknown elements do not stop the read.
                    reader.Skip();
                }
            }
        }

        public void WriteXml(XmlWriter writer)
        {
            // Elements are written in a fixed order. Id, date, mode, status and managing mode are
            // always present. Name, directory, log file, summary and definition appear only when
            // non-null, and ReadXml leaves their defaults when they are absent. The enclosing root
            // element comes from the XmlSerializer in Write.
            writer.WriteElementString(XML_ELEMENT_ID, IdString);
            XmlReaderExtension.WriteElementAsDateTime(writer, XML_ELEMENT_DATE, BackupDate);
            if (BackupName != null)
                writer.WriteElementString(XML_ELEMENT_NAME, BackupName);
            writer.WriteElementString(XML_ELEMENT_MODE, BackupMode.ToString());
            writer.WriteElementString(XML_ELEMENT_STATUS, BackupStatus.ToString());
            writer.WriteElementString(XML_ELEMENT_MANAGE, ManagingMode.ToString());
            if (BackupSetDirectory != null)
                writer.WriteElementString(XML_ELEMENT_DIRECTORY, BackupSetDirectory);
            if (LogFile != null)
                writer.WriteElementString(XML_ELEMENT_LOGFILE, LogFile);
            if(BackupSummary != null)
            {
                if (summaryWriteSerializer == null)
                {
                    XmlRootAttribute root = new XmlRootAttribute();
                    root.ElementName = XML_ELEMENT_SUMMARY;
                    // Using DefaultNamespace gives the nested summary root the same V3.1 namespace
                    // as the class root.
                    root.Namespace = DefaultNamespace;
                    root.IsNullable = true;

                    summaryWriteSerializer = new XmlSerializer(typeof(BackupSummaryTO), root );
                }
                XmlSerializer backupSummarySerializer = summaryWriteSerializer;
                backupSummarySerializer.Serialize(writer, BackupSummary);
            }
            if (BackupDefinition != null)
            {
                if (definitionWriteSerializer == null)
                {
                    XmlRootAttribute root = new XmlRootAttribute();
                    root.ElementName = XML_ELEMENT_DEFINITION;
                    root.Namespace = DefaultNamespace;
                    root.IsNullable = true;

                    definitionWriteSerializer = new XmlSerializer(typeof(BackupDefinitionTO), root);
                }
                XmlSerializer backupDefinitionSerializer = definitionWriteSerializer;
                backupDefinitionSerializer.Serialize(writer, BackupDefinition);
            }
        }


        public static Boolean Exists(String directory, FileSystem fileSystem = null)
        {
            // The filesystem argument is optional, and FileSystem.Instance is used when none is
            // given.
            ArgumentChecker.CheckNotNull(directory, XML_ELEMENT_DIRECTORY);
            if (fileSystem == null)
                fileSystem = FileSystem.Instance;

            // The result is true only when the directory exists and contains backupset.hbs. A
            // missing directory answers false without looking for the file.
            if (fileSystem.DirectoryExists(directory))
            {
                String backupSetFile = PathUtilities.CombinePaths(directory, BACKUPSETINFO_FILENAME);
                return fileSystem.FileExists(backupSetFile);
            } else
            {
                return false;
            }
        }

        /// <summary>
        /// <para>Serializes the instance into the given directory.</para>
        /// </summary>
        /// <param name="allowCreate">Whether to create the file if it does not already exist. If false, the method does nothing
        /// in case the file can's be found. If true, the BackupSetHbsTO is created at the desired destination.</param>
        /// <returns>TRUE if a new BackupSetHbsTO registration has been created. FALSE if an existing one has been overwritten.</returns>
        public Boolean Write(String directory, FileSystem fileSystem = null, Boolean allowCreate = true)
        {
            ArgumentChecker.CheckNotNull(directory, XML_ELEMENT_DIRECTORY);
            if (fileSystem == null)
                fileSystem = FileSystem.Instance;

            // String.Intern returns one shared instance for equal strings, so every Write and Read
            // given the same path text locks the same object. Different spellings of one
            // directory, such as a trailing separator or different case, get different locks.
            directory = String.Intern(directory); // Intern directory as lock object
            lock (directory) // Do not create data file within two threads simultaneously!
            {
                if (!fileSystem.DirectoryExists(directory))
                {
                    // With allowCreate false and no directory, the call returns false and writes
                    // nothing.
                    if (!allowCreate)
                        return false;
                    // A file sitting at the target path cannot become the set directory, so this
                    // is reported as a bad argument.
                    if (fileSystem.FileExists(directory))
                        throw new ArgumentException(String.Format("Path {0} points to a file instead of a directory.", directory));
                    try
                    {
                        fileSystem.CreateDirectory(directory);
                    }
                    catch when (!fileSystem.DirectoryExists(directory))
                    {
                        // The directory may have been created by another thread ... if so, do not crash!
                        throw new ArgumentException(String.Format("Unable to create directory {0}", directory));
                    }
                }

                String backupSetFile = PathUtilities.CombinePaths(directory, BACKUPSETINFO_FILENAME);
                // created is true when backupset.hbs is absent before the write. A fresh directory
                // gives true, and an existing file gives false because it is overwritten.
                Boolean created = !fileSystem.FileExists(backupSetFile);
                if (!allowCreate && created)
                    return false;

                // FileMode.Create truncates an existing file on open, and FileShare.None keeps
                // other handles out until the writer is disposed.
                TextWriter writer = new StreamWriter(
                    fileSystem.Open(backupSetFile, FileMode.Create, System.IO.FileAccess.Write, FileShare.None),
                    Encoding.UTF8);
                try
                {
                    // The serializer built from the type alone takes its root element and V3.1
                    // namespace from the class XmlRoot, and the content from WriteXml.
                    XmlSerializer serializer = new XmlSerializer(typeof(BackupSetHbsTO));
                    serializer.Serialize(writer, this);
                } finally
                {
                    // Disposing flushes and closes the stream even when Serialize throws. Because
                    // the file was truncated on open, a failed write leaves only what was written
                    // before the failure.
                    writer.Dispose();
                }

                return created;
            }
        }

        /// <summary>
        /// Reads the backup set file from the given directory.
        /// </summary>
        /// <returns>NULL if no file can be found or the file holds no backup set.</returns>
        public static BackupSetHbsTO Read(String directory, Boolean includeSummary = true, IFileAccessBasic fileSystem = null)
        {
            ArgumentChecker.CheckNotNull(directory, XML_ELEMENT_DIRECTORY);
            if (fileSystem == null)
                fileSystem = FileSystem.Instance;

            String backupSetFile = PathUtilities.CombinePaths(directory, BACKUPSETINFO_FILENAME);
            // A missing file returns null before any lock is taken.
            if (!fileSystem.FileExists(backupSetFile))
            {
                return null;
            }
            else
            {
                // This is the same interned lock as Write, so a read of a path waits for a write
                // to the same path text in this process.
                directory = String.Intern(directory); // Intern directory as lock object
                lock (directory) // Do not read data file within two threads simultaneously!
                {
                    using (TextReader writer = new StreamReader( fileSystem.Open(backupSetFile, FileMode.Open, System.IO.FileAccess.Read, FileShare.Read)))
                    {
                            using(XmlTextReader reader = new XmlTextReader(writer))
                            {
                                // Setting XmlResolver to null stops the reader from fetching
                                // external resources such as DTDs while parsing.
                                reader.WhitespaceHandling = WhitespaceHandling.Significant;
                                reader.Normalization = true;
                                reader.XmlResolver = null;
                                // The loop reads nodes until it meets the first element. Only that
                                // element is examined, and every branch below returns, so later
                                // content in the file is never scanned.
                                while(reader.Read())
                                {
                                if (reader.IsStartElement())
                                {
                                    if(reader.Name.Equals(XML_ELEMENT))
                                    {
                                        String ns = reader.GetAttribute(XML_ATTRIBUTE_NAMESPACE);
                                        // The namespace comes from the attribute named by
                                        // XML_ATTRIBUTE_NAMESPACE. For example, the V3.1 namespace
                                        // starts with the V3 prefix and takes this branch, while a
                                        // missing or other namespace falls through to the
                                        // compatibility deserializer.
                                        if(!String.IsNullOrEmpty(ns) && ns.StartsWith(@"http://www.backupset.example/backupset/V3"))
                                        {
                                            BackupSetHbsTO set = new BackupSetHbsTO();
                                            set.ReadXml(reader, includeSummary);
                                            // With includeSummary, a file without a summary
                                            // element still yields a non-null, empty summary.
                                            // Without it, BackupSummary stays null.
                                            if (set != null && includeSummary && set.BackupSummary == null)
                                                set.BackupSummary = new BackupSummaryTO(); // Never return NULL object - at least available but no events.
                                            return set;
                                        } else
                                        {
                                            // The compatibility reader can return null, and the
                                            // check below handles that before the summary is
                                            // filled in.
                                            BackupSetHbsTO set = COMPATIBILITY_DESERIALIZER.ReadXmlObject(reader, includeSummary);
                                            if (set != null && includeSummary && set.BackupSummary == null)
                                                set.BackupSummary = new BackupSummaryTO(); // Never return NULL object - at least available but no events.
                                            return set;
                                        }
                                    }
                                    // The first element in the file is not the backup set root, so
                                    // the file is treated as holding no backup set.
                                    return null;
                                } // else: continue with next Read-event
                            }
                            // The file contains no element at all, for example when it is empty.
                            return null;
                        }
                    }
                }
            }
        }
    }
}
