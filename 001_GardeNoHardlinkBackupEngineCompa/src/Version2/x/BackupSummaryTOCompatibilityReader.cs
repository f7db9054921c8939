/*
 * Reads the version 2.x layout of a backup summary, in which start time and end time are child
 * elements, into an existing BackupSummaryTO. Install adds ReadCompatibilityXml once to the
 * compatibility deserializer of BackupSummaryTO, and the static constructor also calls Install.
 * ReadCompatibilityXml first checks whether the element uses this layout and returns false without
 * reading anything if it does not. Otherwise it reads the two times and deserializes the operation
 * statistics through a serializer cached per namespace. It then collects each errors element
 * through ReadCompatibilityErrorEntry.
 */
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.Transfer;
using GardeNo.Worker.Error;
using GardeNo.Worker.Statistics;
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace GardeNo.HardlinkBackup.Engine.Compatibility.Version2.x
{
    public static class BackupSummaryTOCompatibilityReader
    {
        /// <summary>
        /// Installs the compatibility deserialization for <see cref="BackupSummaryTOCompatibilityReader"/>.
        /// </summary>
        static BackupSummaryTOCompatibilityReader ()
        {
            Install ();
        }

        private static bool installed = false;

        /// <summary>
        /// Caches one XmlSerializer per namespace URI for the operationStatistics element; the
        /// cache is static and shared between threads, so every access goes through a lock on the
        /// dictionary.
        /// </summary>
        private static readonly Dictionary<string, XmlSerializer> statisticsSerializers = new Dictionary<string, XmlSerializer> ();

        /// <summary>
        /// Installs the compatibility deserialization for this class.
        /// </summary>
        public static void Install ()
        {
            if (!installed)
            {
                BackupSummaryTO.COMPATIBILITY_DESERIALIZER.AddXmlDeserializationMethod (ReadCompatibilityXml);
                installed = true;
            }
        }

        /// <summary>
        /// True only when the current element has no startTime attribute and lies in the version 2
        /// namespace; an element that carries startTime as an attribute is left to other readers.
        /// </summary>
        public static bool IsVersion2BackupSummary (XmlReader reader)
        {
            return reader.GetAttribute ("startTime") == null && reader.NamespaceURI.Equals ("http://www.hardlinkbackup.com/backupset/V2.0");
        }

        /// <summary>
        /// Returns true after reading the whole summary. The children must appear in the fixed
        /// order startTime, endTime, operationStatistics, then errors, otherwise ReadStartElement
        /// throws.
        /// </summary>
        private static bool ReadCompatibilityXml (XmlReader reader, BackupSummaryTO instance)
        {
            if (!IsVersion2BackupSummary (reader))
                return false;

            reader.ReadStartElement ();

            reader.ReadStartElement ("startTime");
            instance.StartTime = reader.ReadContentAsDateTime ();
            reader.ReadEndElement ();

            reader.ReadStartElement ("endTime");
            instance.EndTime = reader.ReadContentAsDateTime ();
            reader.ReadEndElement ();

            XmlSerializer statisticsSerializer;
            // The serializer is created at most once per namespace under the lock, so concurrent
            // reads of the same namespace share one instance.
            lock (statisticsSerializers)
            {
                if (!statisticsSerializers.TryGetValue (reader.NamespaceURI, out statisticsSerializer))
                {
                    XmlRootAttribute statisticsRoot = new XmlRootAttribute ();
                    statisticsRoot.ElementName = "operationStatistics";
                    statisticsRoot.Namespace = reader.NamespaceURI;
                    statisticsRoot.IsNullable = true;
                    // The root override lets OperationStatisticsTO be read from an element named
                    // operationStatistics in whatever namespace the summary uses, with a nil
                    // element allowed.
                    statisticsSerializer = new XmlSerializer (typeof (OperationStatisticsTO), statisticsRoot);
                    statisticsSerializers[reader.NamespaceURI] = statisticsSerializer;
                }
            }
            OperationStatisticsTO statistics = statisticsSerializer.Deserialize (reader) as OperationStatisticsTO;
            // A null result, for example from a nil element, keeps the instance's existing
            // statistics.
            if (statistics != null)
                instance.OperationStatistics = statistics;

            // If an end tag follows the statistics, it is consumed here before the errors are
            // looked for.
            if (!reader.IsStartElement ())
                reader.ReadEndElement ();

            // Each errors element holds one entry: ReadCompatibilityErrorEntry opens it and reads
            // its children, and the ReadEndElement here closes it.
            while (reader.IsStartElement ("errors"))
            {
                BackupErrorEntryTO errorEntry = ReadCompatibilityErrorEntry (reader);
                instance.BackupErrors.Add (errorEntry);
                reader.ReadEndElement ();
            }

            // Closes the enclosing summary element when the reader is on its end tag.
            if (!reader.IsStartElement ())
                reader.ReadEndElement ();

            return true;
        }

        /// <summary>
        /// Opens the current element and reads severity, timestamp and exception strictly in that
        /// order; a missing or reordered child throws.
        /// </summary>
        private static BackupErrorEntryTO ReadCompatibilityErrorEntry (XmlReader reader)
        {
            reader.ReadStartElement ();
            BackupErrorEntryTO errorEntry = new BackupErrorEntryTO ();

            reader.ReadStartElement ("severity");
            // Enum.Parse is called without ignoreCase, so the name must match an ErrorSeverity
            // member exactly or the call throws.
            errorEntry.Severity = (ErrorSeverity)Enum.Parse (typeof (ErrorSeverity), reader.ReadContentAsString ());
            reader.ReadEndElement ();

            reader.ReadStartElement ("timestamp");
            errorEntry.TimeOccurred = reader.ReadContentAsDateTime ();
            reader.ReadEndElement ();

            reader.ReadStartElement ("exception");
            // The exception is kept as its serialized text and is not turned back into an
            // exception object.
            errorEntry.ExceptionSerialized = reader.ReadContentAsString ();
            reader.ReadEndElement ();

            return errorEntry;
        }
    }
}
