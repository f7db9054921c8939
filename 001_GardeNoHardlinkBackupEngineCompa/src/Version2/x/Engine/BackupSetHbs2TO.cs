/*
 * Describes a version 2.x backupset.hbs document as an XML-serializable transfer object that can
 * only be read. Its values live in registered property definitions, whose defaults apply to any
 * element the document omits. ReadBackupSetHbsTO stores the includeSummary choice in a
 * thread-static flag and then runs an XmlSerializer, which calls ReadXml on the same thread.
 * ReadXml checks that flag to decide whether to deserialize or skip the summary.
 */
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;
using GardeNo.Transfer;
using GardeNo.Utilities;
using GardeNo.Utilities.Serialization;
using System;
using System.Reflection;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace GardeNo.HardlinkBackup.Engine.Compatibility.Version2.x.Engine
{
    /// <summary>
    /// XmlSerializer accepts a document as this type only when its root element is backupset in the
    /// version 2 namespace.
    /// </summary>
    [XmlRoot (ElementName = "backupset", Namespace = "http://www.hardlinkbackup.com/backupset/V2.0")]
    [Obfuscation (Exclude = true, ApplyToMembers = true)]
    public class BackupSetHbs2TO : AbstractDeepTO, IXmlSerializable
    {
        #region Properties

        /// <summary>
        /// Registered defaults apply wherever an element is absent: name null, date from
        /// DateTime.Now through a factory, mode HardLink, status InProgress, managing mode
        /// Automatic, and summary null.
        /// </summary>
        public static readonly PropertyDefinition BACKUP_NAME_PROPERTY = PropertyDefinition.Register<string, BackupSetHbs2TO> ("BackupName", (string)null);

        public static readonly PropertyDefinition BACKUP_DATE_PROPERTY = PropertyDefinition.Register<DateTime, BackupSetHbs2TO> ("BackupDate", () => DateTime.Now);

        public static readonly PropertyDefinition BACKUP_MODE_PROPERTY = PropertyDefinition.Register<BackupMode, BackupSetHbs2TO> ("BackupMode", BackupMode.HardLink);

        public static readonly PropertyDefinition BACKUP_STATUS_PROPERTY = PropertyDefinition.Register<BackupStatus, BackupSetHbs2TO> ("BackupStatus", BackupStatus.InProgress);

        public static readonly PropertyDefinition MANAGING_MODE_PROPERTY = PropertyDefinition.Register<BackupSetManagingMode, BackupSetHbs2TO> ("ManagingMode", BackupSetManagingMode.Automatic);

        public static readonly PropertyDefinition BACKUP_SUMMARY_PROPERTY = PropertyDefinition.Register<BackupSummaryTO, BackupSetHbs2TO> ("BackupSummary", (BackupSummaryTO)null);

        [XmlElement ("date")]
        public DateTime BackupDate
        {
            get => GetPropertyValue<DateTime> (BACKUP_DATE_PROPERTY);
            set => SetPropertyValue (BACKUP_DATE_PROPERTY, value);
        }

        [XmlElement ("name")]
        public string BackupName
        {
            get => GetPropertyValue<string> (BACKUP_NAME_PROPERTY);
            set => SetPropertyValue (BACKUP_NAME_PROPERTY, value);
        }

        [XmlElement ("mode")]
        public BackupMode BackupMode
        {
            get => GetPropertyValue<BackupMode> (BACKUP_MODE_PROPERTY);
            set => SetPropertyValue (BACKUP_MODE_PROPERTY, value);
        }

        [XmlElement("status")]
        public BackupStatus BackupStatus
        {
            get => GetPropertyValue<BackupStatus> (BACKUP_STATUS_PROPERTY);
            set => SetPropertyValue (BACKUP_STATUS_PROPERTY, value);
        }

        [XmlElement ("manage")]
        public BackupSetManagingMode ManagingMode
        {
            get => GetPropertyValue<BackupSetManagingMode> (MANAGING_MODE_PROPERTY);
            set => SetPropertyValue (MANAGING_MODE_PROPERTY, value);
        }

        [XmlElement ("summary")]
        public BackupSummaryTO BackupSummary
        {
            get => GetPropertyValue<BackupSummaryTO> (BACKUP_SUMMARY_PROPERTY);
            set => SetPropertyValue (BACKUP_SUMMARY_PROPERTY, value);
        }

        #endregion Properties

        public BackupSetHbs2TO ()
            : base ()
        {
        }

        #region Constants

        public const string BACKUPSETINFO_FILENAME = "backupset.hbs";

        #endregion Constants

        /// <summary>
        /// Produces, for example,
        /// BackupSetHbs2TO[Date=...,Mode=HardLink,Status=Finished,Name="Daily"]. The name part is
        /// format argument 1 but is placed last, and it is left out entirely when BackupName is
        /// null or whitespace; the date uses the universal sortable u format.
        /// </summary>
        public override string ToString ()
        {
            return String.Format ("{0}[Date={2:u},Mode={3},Status={4}{1}]",
                                  this.GetType ().Name,
                                  String.IsNullOrWhiteSpace (BackupName) ? "" : String.Format (",Name=\"{0}\"", BackupName),
                                  BackupDate, BackupMode, BackupStatus);
        }

        /// <summary>
        /// Returns null, which IXmlSerializable permits for implementations that supply no schema.
        /// </summary>
        public XmlSchema GetSchema ()
        {
            return (null);
        }

        /// <summary>
        /// A thread-static variable indicating whether the summary should be read in the thread.
        /// </summary>
        [ThreadStatic]
        private static bool readSummaryinThread = false;

        /// <summary>
        /// Consumes the root start tag, then handles the children by name until a non-start node is
        /// reached; an unknown element is skipped together with its whole subtree.
        /// </summary>
        public void ReadXml (XmlReader reader)
        {
            reader.ReadStartElement ();

            while (reader.IsStartElement ())
            {
                switch (reader.Name)
                {
                    case "name":
                        reader.ReadStartElement ("name");
                        BackupName = reader.ReadContentAsString ();
                        reader.ReadEndElement ();
                        break;

                    case "date":
                        reader.ReadStartElement ("date");
                        BackupDate = reader.ReadContentAsDateTime ();
                        reader.ReadEndElement ();
                        break;

                    case "mode":
                        reader.ReadStartElement ("mode");
                        BackupMode = reader.ReadElementAsEnum<BackupMode> ();
                        reader.ReadEndElement ();
                        break;

                    case "status":
                        reader.ReadStartElement ("status");
                        BackupStatus = reader.ReadElementAsEnum<BackupStatus> ();
                        reader.ReadEndElement ();
                        break;

                    case "manage":
                        reader.ReadStartElement ("manage");
                        ManagingMode = reader.ReadElementAsEnum<BackupSetManagingMode> ();
                        reader.ReadEndElement ();
                        break;

                    case "summary":
                        // The summary is deserialized only when ReadBackupSetHbsTO has set the
                        // flag on this thread; otherwise Skip moves past it.
                        if (readSummaryinThread)
                        {
                            System.Xml.Serialization.XmlSerializer serializer = new XmlSerializer (typeof (BackupSummaryTO), reader.NamespaceURI);
                            BackupSummary = serializer.Deserialize (reader) as BackupSummaryTO;
                        }
                        else reader.Skip ();
                        break;

                    default:
                        reader.Skip ();
                        break;
                }
            }
        }

        /// <summary>
        /// Serializing this type throws NotSupportedException, so instances can only be read from
        /// XML.
        /// </summary>
        public void WriteXml (XmlWriter writer)
        {
            throw new NotSupportedException ();
        }

        /// <summary>
        /// XmlSerializer offers no way to pass includeSummary to ReadXml, so the value is handed
        /// over through the thread-static flag before Deserialize runs on the same thread.
        /// </summary>
        public static BackupSetHbs2TO ReadBackupSetHbsTO (XmlReader reader, bool includeSummary = true)
        {
            readSummaryinThread = includeSummary;
            XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer (typeof (BackupSetHbs2TO));
            return (BackupSetHbs2TO)(serializer.Deserialize (reader));
        }
    }
}
