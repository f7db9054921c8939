/*
 * Carries the state of one backup session (id, operation, state, user, file, start time and
 * progress) as a transfer object. Its values live in the AbstractDeepTO property store, keyed by
 * the static PropertyDefinitions. Each public property is a thin getter and setter over that store
 * and is marked for both data-contract and XML serialization under its own element name. ToString
 * renders the whole object as XML through XmlSerializer, and Equals defers to the base comparison.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml.Serialization;
using System.Linq.Expressions;
using GardeNo.Transfer;
using GardeNo.HardlinkBackup.Engine.Service;

namespace GardeNo.HardlinkBackup.Engine.TO
{
    [DataContract]
    [XmlRoot("backupSessionInfo")]
    public class BackupSessionInfoTO : AbstractDeepTO, IEquatable<BackupSessionInfoTO>
    {
        public BackupSessionInfoTO()
        {
        }

        /// <summary>
        /// Each definition registers a name and value type for this class; the optional second
        /// argument is the default read before a value is set, e.g. SessionState reads Init and
        /// StartTime reads DateTime.MinValue on a new instance.
        /// </summary>
        public static readonly PropertyDefinition SESSION_ID_PROPERTY = PropertyDefinition.Register<string, BackupSessionInfoTO>("SessionId");
        public static readonly PropertyDefinition BACKUP_OPERATION_PROPERTY = PropertyDefinition.Register<BackupOperation, BackupSessionInfoTO>("BackupOperation", BackupOperation.None);
        public static readonly PropertyDefinition SESSION_STATE_PROPERTY = PropertyDefinition.Register<BackupSessionState, BackupSessionInfoTO>("SessionState", BackupSessionState.Init);
        public static readonly PropertyDefinition BACKUP_USER_NAME_PROPERTY = PropertyDefinition.Register<string, BackupSessionInfoTO>("BackupUserName");
        public static readonly PropertyDefinition FILE_NAME_PROPERTY = PropertyDefinition.Register<string, BackupSessionInfoTO>("FileName");
        public static readonly PropertyDefinition START_TIME_PROPERTY = PropertyDefinition.Register<DateTime, BackupSessionInfoTO>("StartTime", DateTime.MinValue);
        public static readonly PropertyDefinition PROGRESS_PROPERTY = PropertyDefinition.Register<double, BackupSessionInfoTO>("Progress", 0d, new string[] { "Progress must not be negative." });

        [DataMember, XmlElement("sessionId")]
        public string SessionId
        {
            get { return GetPropertyValue<string>(SESSION_ID_PROPERTY); }
            set { SetPropertyValue(SESSION_ID_PROPERTY, value); }
        }

        [DataMember, XmlElement("operation")]
        public BackupOperation BackupOperation
        {
            get { return GetPropertyValue<BackupOperation>(BACKUP_OPERATION_PROPERTY); }
            set { SetPropertyValue(BACKUP_OPERATION_PROPERTY, value); }
        }

        [DataMember, XmlElement("sessionState")]
        public BackupSessionState SessionState
        {
            get { return GetPropertyValue<BackupSessionState>(SESSION_STATE_PROPERTY); }
            set { SetPropertyValue(SESSION_STATE_PROPERTY, value); }
        }

        [DataMember, XmlElement("userName")]
        public string BackupUserName
        {
            get { return GetPropertyValue<string>(BACKUP_USER_NAME_PROPERTY); }
            set { SetPropertyValue(BACKUP_USER_NAME_PROPERTY, value); }
        }

        [DataMember, XmlElement("startTime")]
        public DateTime StartTime
        {
            get { return GetPropertyValue<DateTime>(START_TIME_PROPERTY); }
            set { SetPropertyValue(START_TIME_PROPERTY, value); }
        }

        [DataMember, XmlElement("filename")]
        public string FileName
        {
            get { return GetPropertyValue<string>(FILE_NAME_PROPERTY); }
            set { SetPropertyValue(FILE_NAME_PROPERTY, value); }
        }

        [DataMember, XmlElement("progress")]
        public double Progress
        {
            get { return GetPropertyValue<double>(PROGRESS_PROPERTY); }
            set { SetPropertyValue(PROGRESS_PROPERTY, value); }
        }

        /// <summary>
        /// Derived from Progress only, and excluded from both XML and the data contract, so a
        /// receiver computes it again from Progress.
        /// </summary>
        [XmlIgnore]
        public int ProgressPromille
        {
            // Scales by 1000 and truncates toward zero: Progress 0.4567 gives 456.7 and then 456.
            get { return (int)(Progress * 1000d); }
        }

        #region object implementation

        public bool Equals(BackupSessionInfoTO other)
        {
            // Equality is whatever AbstractDeepTO defines; this class holds no fields of its own
            // outside the property store.
            return base.Equals(other);
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            TextWriter stringWriter = new StringWriter(sb);
            using (stringWriter)
            {
                // A new serializer is built on each call, and the output follows the XmlRoot and
                // XmlElement names above, e.g. a backupSessionInfo root with children such as
                // sessionId and progress.
                XmlSerializer xs = new XmlSerializer(typeof(BackupSessionInfoTO));
                xs.Serialize(stringWriter, this);
                // Closing inside the using block flushes the writer before the builder is read;
                // the later Dispose of the already closed writer adds nothing.
                stringWriter.Close();
            }
            return sb.ToString();
        }

        #endregion
    }
}
