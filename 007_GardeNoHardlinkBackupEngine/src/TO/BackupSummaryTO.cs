/*
 * Keeps the summary of a backup run: its start and end time, its operation statistics and a list
 * of error entries, all stored as registered properties on the AbstractDeepTO base. Summaries can
 * be merged with Add, or filled from an error protocol or a statistics object through the
 * UpdateFrom overloads, and the error counts are derived by severity on each read. Code that
 * changes or reads BackupErrors locks the collection itself, and the cached array behind
 * BackupErrorsAsArray is dropped in OnPropertyChanged whenever the collection reports a change.
 * ReadXml first tries the shared compatibility deserializer and only reads the layout that
 * WriteXml produces when that call returns false.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using GardeNo.Transfer;
using GardeNo.Utilities;
using GardeNo.Utilities.Serialization;
using GardeNo.Worker.Error;
using GardeNo.Worker.Statistics;

namespace GardeNo.HardlinkBackup.Engine.TO
{
    [Serializable]
    [XmlRoot("summary")]
    public partial class BackupSummaryTO
        : AbstractDeepTO, IEquatable<BackupSummaryTO>,
            IXmlSerializable
    {
        /// <summary>
        /// Copy of BackupErrors handed out by BackupErrorsAsArray; it is built on first read after
        /// being cleared, is cleared when entries are added to or removed from BackupErrors, and is
        /// not serialized.
        /// </summary>
        [NonSerialized]
        private BackupErrorEntryTO[] cachedBackupErrorEntries;
    #region Properties
        /// <summary>
        /// Public parameterless constructor, which XmlSerializer needs in order to create the
        /// instance before it calls ReadXml.
        /// </summary>
        public BackupSummaryTO()
        {
        }
        /// <summary>
        /// Shared by all instances; ReadXml asks it first, and a true result means it has already
        /// filled this object, so the regular reading is skipped.
        /// </summary>
        public static readonly CompatibilityDeserializer<BackupSummaryTO> COMPATIBILITY_DESERIALIZER
            = new CompatibilityDeserializer<BackupSummaryTO>();

        /// <summary>
        /// Merges another summary into this one: the earlier start time, the later end time, all of
        /// its error entries and its statistics. DateTime.MinValue counts as unset, so it never
        /// wins the comparison. Example: this start 10:00 and other start 09:30 gives 09:30; this
        /// end 11:00 and other end MinValue keeps 11:00.
        /// </summary>
        public void Add(BackupSummaryTO backupSummary)
        {
            ArgumentChecker.CheckNotNull(backupSummary,
                "backupSummary");

            // Only this summary's collection is locked; the other summary's entries are read
            // through its array snapshot, which takes its own lock while being built.
            lock (BackupErrors)
            {
                // When this start is still unset it takes the other value as is, even if that is
                // also MinValue.
                if (StartTime.Equals(DateTime.MinValue))
                    StartTime = backupSummary.StartTime;
                else if (!backupSummary.StartTime.Equals(DateTime.MinValue))
                    StartTime = StartTime.CompareTo(backupSummary.StartTime)
                                <= 0
                        ? StartTime
                        : backupSummary.StartTime;
                if (EndTime.Equals(DateTime.MinValue))
                    EndTime = backupSummary.EndTime;
                else if (!backupSummary.EndTime
                         .Equals(DateTime.MinValue))
                    EndTime = EndTime.CompareTo(backupSummary.EndTime)
                              >= 0
                        ? EndTime
                        : backupSummary.EndTime;

                // Reads the other summary's array, which holds all of its current entries.
                foreach (var entry in backupSummary.BackupErrorsAsArray)
                    BackupErrors.Add(entry);

                // Statistics are folded in under the same lock, so a concurrent Add on this object
                // cannot interleave the time, error and statistics steps.
                OperationStatistics.Add(backupSummary
                    .OperationStatistics);
            }
        }

        /// <summary>
        /// Appends one BackupErrorEntryTO for each entry of the protocol that passes the filter.
        /// With clear set, existing entries are removed first, so a null protocol together with
        /// clear just empties the list.
        /// </summary>
        public void UpdateFrom(IErrorProtocol errorProtocol,
            bool clear = false,
            Predicate<ErrorEntry> errorEntryFilter = null)
        {
            lock (BackupErrors)
            {
                if (clear)
                    BackupErrors.Clear();
                if (errorProtocol != null)
                {
                    // Reads the collection through the property getter once, before the loop.
                    var backupErrors = BackupErrors;
                    foreach (var errorEntry in errorProtocol
                        .ErrorEntries)
                    {
                        // A null filter accepts every entry; a filter that returns false drops
                        // only that entry.
                        if ((errorEntryFilter != null)
                            && !errorEntryFilter(errorEntry))
                            continue;

                        // Copies time, severity and exception; the collection's change
                        // notification then clears the cached array.
                        var entryTO = new BackupErrorEntryTO
                        {
                            TimeOccurred = errorEntry.TimeOccurred,
                            Severity = errorEntry.Severity,
                            Exception = errorEntry.Exception
                        };
                        backupErrors.Add(entryTO);
                    }
                }
            }
        }

        /// <summary>
        /// With overwrite the statistics are reset before the new values are added; without it they
        /// accumulate. This overload does not lock BackupErrors.
        /// </summary>
        public void UpdateFrom(OperationStatisticsTO statistics,
            bool overwrite)
        {
            if (overwrite)
                OperationStatistics.Clear();
            OperationStatistics.Add(statistics);
        }

        /// <summary>
        /// MinValue, the registered default, means the time has not been set; Add and Duration
        /// depend on that meaning.
        /// </summary>
        public DateTime StartTime
        {
            get { return GetPropertyValue<DateTime>(START_TIME_PROPERTY); }
            set { SetPropertyValue(START_TIME_PROPERTY, value); }
        }

        public static readonly PropertyDefinition START_TIME_PROPERTY
            = PropertyDefinition.Register<DateTime, BackupSummaryTO>(
                "StartTime",
                DateTime.MinValue);

        public DateTime EndTime
        {
            get { return GetPropertyValue<DateTime>(END_TIME_PROPERTY); }
            set { SetPropertyValue(END_TIME_PROPERTY, value); }
        }

        public static readonly PropertyDefinition END_TIME_PROPERTY
            = PropertyDefinition
                .Register<DateTime, BackupSummaryTO>(
                    "EndTime",
                    DateTime.MinValue);

        /// <summary>
        /// Derived only, so it is left out of XML. With both times unset it is zero; with only
        /// EndTime set it covers the whole span from DateTime.MinValue.
        /// </summary>
        [XmlIgnore]
        public TimeSpan Duration
        {
            get { return EndTime.Subtract(StartTime); }
        }

        [System.Runtime.Serialization.DataMember]
        public OperationStatisticsTO OperationStatistics
        {
            get
            {
                return GetPropertyValue<OperationStatisticsTO>(
                    OPERATION_STATISTICS_PROPERTY);
            }
            // Null is rejected so that Add, UpdateFrom and ReadXml can call methods on the
            // statistics without a check.
            set
            {
                ArgumentChecker.CheckNotNull(value,
                    "OperationStatistics");
                SetPropertyValue(OPERATION_STATISTICS_PROPERTY,
                    value);
            }
        }

        /// <summary>
        /// The default is registered as a factory rather than as one fixed value.
        /// </summary>
        public static readonly PropertyDefinition
            OPERATION_STATISTICS_PROPERTY
                = PropertyDefinition.Register<OperationStatisticsTO,
                    BackupSummaryTO>(
                    "OperationStatistics",
                    () => new OperationStatisticsTO());

        /// <summary>
        /// The getter builds a snapshot once and reuses it until entries are added to or removed
        /// from BackupErrors.
        /// </summary>
        public BackupErrorEntryTO[] BackupErrorsAsArray
        {
            // The array is built under the collection lock, so it never holds a half-applied Clear
            // and refill from the setter.
            get
            {
                if (cachedBackupErrorEntries == null)
                {
                    lock (BackupErrors)
                    {
                        cachedBackupErrorEntries =
                            BackupErrors.ToArray();
                    }
                }
                return cachedBackupErrorEntries;
            }
            // Replaces every entry with the given array; adding them clears the cache, so the next
            // read builds a new snapshot. Null leaves the collection empty.
            set
            {
                var errorCollection = BackupErrors;
                // Clear and refill happen under one lock, so readers that lock the collection see
                // either the old entries or all of the new ones.
                lock (errorCollection)
                {
                    errorCollection.Clear();
                    cachedBackupErrorEntries = value;
                    if (value != null)
                    {
                        foreach (var entry in value)
                            errorCollection.Add(entry);
                    }
                }
            }
        }

        /// <summary>
        /// Read-only; the same instance is used as the lock object throughout this class.
        /// </summary>
        public ObservableCollection<BackupErrorEntryTO> BackupErrors
        {
            get
            {
                return GetPropertyValue<ObservableCollection<BackupErrorEntryTO>>(
                    BACKUP_ERRORS_PROPERTY);
            }
        }

        public static readonly PropertyDefinition BACKUP_ERRORS_PROPERTY
            = PropertyDefinition.Register<
                ObservableCollection<BackupErrorEntryTO>,
                BackupSummaryTO>(
                "BackupErrors",
                () =>
                    new ObservableCollection<BackupErrorEntryTO>());

        /// <summary>
        /// Counts every entry that is not a warning. Example: 2 warnings, 1 error and 1 fatal give
        /// ErrorCount 2, FatalErrorCount 1 and WarningCount 2.
        /// </summary>
        public int ErrorCount
        {
            get
            {
                lock (BackupErrors)
                {
                    return BackupErrors
                        .Count(
                            e =>
                                e.Severity
                                != ErrorSeverity.Warning);
                }
            }
        }

        public int FatalErrorCount
        {
            get
            {
                lock (BackupErrors)
                {
                    return BackupErrors
                        .Count(
                            e =>
                                e.Severity
                                == ErrorSeverity.Fatal);
                }
            }
        }

        public int WarningCount
        {
            get
            {
                lock (BackupErrors)
                {
                    return BackupErrors
                        .Count(e => e.Severity == ErrorSeverity.Warning);
                }
            }
        }
    #endregion

    #region Methods

        /// <summary>
        /// Delegates to base.Equals, so equality is whatever the base class defines.
        /// </summary>
        public bool Equals(BackupSummaryTO other)
        {
            return base.Equals(other);
        }

        /// <summary>
        /// An entry added to or removed from BackupErrors (reported as "BackupErrors.Item[n]")
        /// clears the cached array before listeners are told, so BackupErrorsAsArray then builds
        /// a new one.
        /// </summary>
        protected override void OnPropertyChanged(string propertyName)
        {
            // A prefix match, so both "BackupErrors" and item names such as "BackupErrors.Item[0]"
            // drop the cache.
            if (propertyName.StartsWith(BACKUP_ERRORS_PROPERTY.PropertyName))
                cachedBackupErrorEntries = null;
            base.OnPropertyChanged(propertyName);
        }

        /// <summary>
        /// Returning null is the value IXmlSerializable expects from this method.
        /// </summary>
        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Expected layout: start and end time as attributes of the summary element, then the
        /// statistics element, then an optional errors element with one child per entry, named
        /// after its severity.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            if (!COMPATIBILITY_DESERIALIZER.ReadXml(reader, this))
            {
                lock (BackupErrors)
                {
                    // Attributes must be read while the reader is still on the summary's start
                    // tag, that is, before ReadStartElement moves inside it.
                    StartTime = reader
                        .GetAttributeAsDateTime(
                            XML_ATTRIBUTE_START_TIME)
                        .ToLocalTime();
                    EndTime = reader
                        .GetAttributeAsDateTime(
                            XML_ATTRIBUTE_END_TIME)
                        .ToLocalTime();
                    reader.ReadStartElement();
                    // The namespace is taken from the element the reader now stands on, while
                    // WriteXml uses BackupSetHbsTO.DefaultNamespace.
                    var serializer = new XmlSerializer(typeof(OperationStatisticsTO),
                        reader.NamespaceURI);
                    var statistics =
                        (OperationStatisticsTO) serializer.Deserialize(
                            reader);
                    // A null result resets the existing statistics instead of assigning null,
                    // which the property setter would reject.
                    if (statistics != null)
                        OperationStatistics = statistics;
                    else
                        OperationStatistics.Clear();
                    if (!reader.IsStartElement())
                        reader.ReadEndElement();
                    // An empty errors element ("<errors />") has no end tag of its own.
                    if (reader.IsStartElement(XML_ELEMENT_BACKUP_ERRORS) && reader.IsEmptyElement)
                        reader.Read();
                    else if (reader.IsStartElement(
                        XML_ELEMENT_BACKUP_ERRORS))
                    {
                        // Each child element becomes one entry; ReadErrorEntry advances past every
                        // child, including unknown ones, so the loop ends at the errors end tag.
                        reader.ReadStartElement();
                        while (reader.IsStartElement())
                        {
                            var entry = ReadErrorEntry(reader);
                            if (entry != null)
                                BackupErrors.Add(entry);
                        }
                        reader.ReadEndElement();
                    }
                    // the summary's own end tag, so a following sibling (the definition) is read
                    reader.ReadEndElement();
                }
            }
        }

        /// <summary>
        /// The severity comes from the element name; an element of an unknown name is skipped and
        /// gives null.
        /// </summary>
        private BackupErrorEntryTO ReadErrorEntry(XmlReader reader)
        {
            // Expects the reader on an entry's start tag and leaves it after that entry's end.
            var backupErrorEntry = new BackupErrorEntryTO();

            switch (reader.Name)
            {
                case XML_ELEMENT_ERROR_ENTRY_WARNING:
                    backupErrorEntry.Severity = ErrorSeverity.Warning;
                    break;

                case XML_ELEMENT_ERROR_ENTRY_ERROR:
                    backupErrorEntry.Severity = ErrorSeverity.Error;
                    break;

                case XML_ELEMENT_ERROR_ENTRY_FATAL:
                    backupErrorEntry.Severity = ErrorSeverity.Fatal;
                    break;

                default:
                    reader.Skip();
                    return null;
            }

            // Read before the reader moves off the start tag, since attributes are only available
            // there.
            backupErrorEntry
                .TimeOccurred = reader.GetAttributeAsDateTime(
                    XML_ATTRIBUTE_TIME_OCCURRED);
            // An empty entry has no text, so ExceptionSerialized stays unset.
            if (reader.IsEmptyElement)
                reader.Read();
            else
            {
                reader.ReadStartElement();
                // The text is stored in its serialized form through ExceptionSerialized rather
                // than as an Exception object.
                backupErrorEntry.ExceptionSerialized
                    = reader.ReadContentAsString();
                reader.ReadEndElement();
            }

            return backupErrorEntry;
        }

        /// <summary>
        /// The caller writes the summary element itself; attributes are written first because they
        /// must come before any child content.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            writer.SetAttributeAsDateTime(XML_ATTRIBUTE_START_TIME,
                StartTime);
            writer.SetAttributeAsDateTime(XML_ATTRIBUTE_END_TIME,
                EndTime);

            // Statistics are always written, even when empty, because ReadXml expects them right
            // after the start tag.
            var statisticsSerializer = new XmlSerializer(typeof(OperationStatisticsTO),
                BackupSetHbsTO.DefaultNamespace);
            statisticsSerializer.Serialize(writer, OperationStatistics);

            // No errors element is written for an empty list; ReadXml accepts the element either
            // missing or empty.
            if (BackupErrors.Count > 0)
            {
                writer.WriteStartElement(XML_ELEMENT_BACKUP_ERRORS);
                // Iterates the cached snapshot, so additions to BackupErrors during writing do not
                // disturb the loop.
                foreach (var entry in BackupErrorsAsArray)
                {
                    switch (entry.Severity)
                    {
                        case ErrorSeverity.Warning:
                            writer.WriteStartElement(
                                XML_ELEMENT_ERROR_ENTRY_WARNING);
                            break;

                        case ErrorSeverity.Error:
                            writer.WriteStartElement(
                                XML_ELEMENT_ERROR_ENTRY_ERROR);
                            break;

                        case ErrorSeverity.Fatal:
                            writer.WriteStartElement(
                                XML_ELEMENT_ERROR_ENTRY_FATAL);
                            break;
                    }

                    writer.SetAttributeAsDateTime(
                        XML_ATTRIBUTE_TIME_OCCURRED,
                        entry.TimeOccurred);
                    // Writes the serialized exception as the element's text, which ReadErrorEntry
                    // reads back into ExceptionSerialized.
                    writer.WriteString(entry.ExceptionSerialized);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
        }
    #endregion
    }
}
