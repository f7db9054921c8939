/*
 * Reads the version 2.x layout of a backupset.hbs XML document into a BackupSetHbsTO. Install adds
 * ReadBackupSetHbsTO once as an XML factory method on the compatibility deserializer of
 * BackupSetHbsTO, and the static constructor also calls Install. The factory checks that the
 * current element is in the version 2 namespace. ReadXml then walks the child elements by name and
 * leaves a property unset when its element is empty or unknown. The optional parameters object
 * decides whether the nested summary is deserialized or skipped.
 */
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;
using GardeNo.Transfer;
using GardeNo.Utilities.Serialization;
using System;
using System.Xml.Serialization;

namespace GardeNo.HardlinkBackup.Engine.Compatibility.Version2.x
{
    public static class BackupSetHbsTOCompatibilityReader
    {
        #region Constants

        /// <summary>
        /// Namespace URI that marks an element as written in the version 2 backup set layout; it is
        /// compared exactly, including letter case.
        /// </summary>
        public const string VERSION_2_NAMESPACE = "http://www.hardlinkbackup.com/backupset/V2.0";

        #endregion Constants

        /// <summary>
        /// Installs the compatibility deserialization for <see cref="BackupSetHbsTOCompatibilityReader"/>.
        /// </summary>
        static BackupSetHbsTOCompatibilityReader ()
        {
            Install ();
        }

        /// <summary>
        /// Ensures the factory method is added only once, even when both the static constructor and
        /// Installer.InstallAll call Install.
        /// </summary>
        private static bool installed = false;

        /// <summary>
        /// Installs the compatibility deserialization for this class.
        /// </summary>
        public static void Install ()
        {
            if (!installed)
            {
                BackupSetHbsTO.COMPATIBILITY_DESERIALIZER.AddXmlDeserializationFactoryMethod (ReadBackupSetHbsTO);
                installed = true;
            }
        }

        /// <summary>
        /// Looks only at the namespace of the node the reader is positioned on, so the reader must
        /// already be on the root element rather than on a declaration or whitespace.
        /// </summary>
        public static bool IsVersion2BackupSet (System.Xml.XmlReader reader)
        {
            return reader.NamespaceURI.Equals (VERSION_2_NAMESPACE);
        }

        /// <summary>
        /// The summary is read by default; only a boxed bool in parameters changes that, and any
        /// other object, including null, keeps it true. A root element outside the version 2
        /// namespace throws instead of returning null.
        /// </summary>
        public static BackupSetHbsTO ReadBackupSetHbsTO (System.Xml.XmlReader reader, object parameters = null)
        {
            bool includeSummary = true;
            if (parameters is bool) includeSummary = (bool)parameters;

            if (IsVersion2BackupSet (reader))
            {
                BackupSetHbsTO backupSetHbs = new BackupSetHbsTO ();
                ReadXml (reader, backupSetHbs, includeSummary);
                return backupSetHbs;
            }
            else
            {
                throw new Exception ("Invalid file format for \"backupset.hbs\"");
            }
        }

        /// <summary>
        /// ReadStartElement consumes the root start tag, and the loop then handles the children
        /// until a non-start node is reached, such as the root's end tag; that end tag is left for
        /// the caller to consume.
        /// </summary>
        private static void ReadXml (System.Xml.XmlReader reader, BackupSetHbsTO backupSetHbs, bool includeSummary)
        {
            reader.ReadStartElement ();

            while (reader.IsStartElement ())
            {
                switch (reader.Name)
                {
                    case "name":
                        // An empty name element is stepped over with Read and BackupName keeps its
                        // initial value; date, mode and manage follow the same pattern.
                        if (!reader.IsEmptyElement)
                        {
                            reader.ReadStartElement ("name");
                            backupSetHbs.BackupName = reader.ReadContentAsString ();
                            reader.ReadEndElement ();
                        }
                        else reader.Read ();
                        break;

                    case "date":
                        if (!reader.IsEmptyElement)
                        {
                            reader.ReadStartElement ("date");
                            backupSetHbs.BackupDate = reader.ReadContentAsDateTime ();
                            reader.ReadEndElement ();
                        }
                        else reader.Read ();
                        break;

                    case "mode":
                        if (!reader.IsEmptyElement)
                        {
                            reader.ReadStartElement ("mode");
                            backupSetHbs.BackupMode = reader.ReadElementAsEnum<BackupMode> ();
                            reader.ReadEndElement ();
                        }
                        else reader.Read ();
                        break;

                    case "status":
                        reader.ReadStartElement ("status");
                        backupSetHbs.BackupStatus = reader.ReadElementAsEnum<BackupStatus> ();
                        reader.ReadEndElement ();
                        break;

                    case "manage":
                        if (!reader.IsEmptyElement)
                        {
                            reader.ReadStartElement ("manage");
                            backupSetHbs.ManagingMode = reader.ReadElementAsEnum<BackupSetManagingMode> ();
                            reader.ReadEndElement ();
                        }
                        else reader.Read ();
                        break;

                    case "summary":
                        // With includeSummary true, an XmlSerializer for BackupSummaryTO, using
                        // the current element's namespace as its default namespace, consumes the
                        // whole summary element. With includeSummary false, Skip moves past the
                        // element and all of its content.
                        if (includeSummary)
                        {
                            System.Xml.Serialization.XmlSerializer serializer = new XmlSerializer (typeof (BackupSummaryTO), reader.NamespaceURI);
                            backupSetHbs.BackupSummary = serializer.Deserialize (reader) as BackupSummaryTO;
                        }
                        else reader.Skip ();
                        break;

                    default:
                        // An unrecognised node is passed over with a single Read, so the loop
                        // resumes at the node that follows.
                        reader.Read ();
                        break;
                }
            }
        }
    }
}
