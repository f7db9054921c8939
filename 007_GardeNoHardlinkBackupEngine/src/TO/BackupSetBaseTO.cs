/*
 * Describes one backup set (target directory, name, date, mode, status, management mode and marks)
 * as a transfer object storing its values in the AbstractDeepTO property store. Only date, name,
 * mode, status and management mode go into XML; the other stored values travel only through the
 * data contract. Setting IsProtected or MarkedForDeletion recomputes ManagingMode through
 * UpdateBackupSetManagingMode, which can also clear the deletion mark. CompareTo orders sets
 * newest first and breaks date ties by target directory, and ToString gives a one-line summary.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;
using GardeNo.Transfer;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.Engine.TO
{
    [DataContract]
    [XmlRoot("backupset", Namespace = "http://www.backupsets.example/backupset/V2.0")]
    public class BackupSetBaseTO : AbstractDeepTO, IComparable<BackupSetBaseTO>, IComparable
    {
        public static readonly PropertyDefinition BACKUP_NAME_PROPERTY = PropertyDefinition.Register<string, BackupSetBaseTO>("BackupName");
        /// <summary>
        /// The default date comes from a lambda, so it is the current time when produced rather
        /// than one value fixed when the class loads.
        /// </summary>
        public static readonly PropertyDefinition BACKUP_DATE_PROPERTY = PropertyDefinition.Register<DateTime, BackupSetBaseTO>("BackupDate", ()=>DateTime.Now);
        public static readonly PropertyDefinition BACKUP_MODE_PROPERTY = PropertyDefinition.Register<BackupMode, BackupSetBaseTO>("BackupMode", BackupMode.Hardlink);
        public static readonly PropertyDefinition BACKUP_STATUS_PROPERTY = PropertyDefinition.Register<BackupStatus, BackupSetBaseTO>("BackupStatus", BackupStatus.Created);
        public static readonly PropertyDefinition MANAGING_MODE_PROPERTY = PropertyDefinition.Register<BackupSetManagingMode, BackupSetBaseTO>("ManagingMode", BackupSetManagingMode.Auto);
        public static readonly PropertyDefinition TARGET_DIRECTORY_PROPERTY = PropertyDefinition.Register<string, BackupSetBaseTO>("TargetDirectory");
        public static readonly PropertyDefinition LOG_FILE_PROPERTY = PropertyDefinition.Register<string, BackupSetBaseTO>("LogFile");
        public static readonly PropertyDefinition IS_PROTECTED_PROPERTY = PropertyDefinition.Register<bool, BackupSetBaseTO>("IsProtected", false);
        public static readonly PropertyDefinition IS_COMPATIBLE_PROPERTY = PropertyDefinition.Register<bool, BackupSetBaseTO>("IsCompatible", true);
        public static readonly PropertyDefinition MARKED_PROPERTY = PropertyDefinition.Register<MarkMode, BackupSetBaseTO>("Marked", MarkMode.Unmarked, new string[] { "MarkedForDeletion" });
        public static readonly PropertyDefinition MARKED_FOR_DELETION_PROPERTY = PropertyDefinition.Register<MarkMode, BackupSetBaseTO>("MarkedForDeletion", MarkMode.Unmarked, new string[] { "NotMarked" });

        #region constructors

        public BackupSetBaseTO()
        {
        }

        /// <summary>
        /// The directory must not be null, while backupname may stay null, in which case ToString
        /// leaves the name out.
        /// </summary>
        public BackupSetBaseTO(string directory, string backupname = null
            ) : this()
        {
            ArgumentChecker.CheckNotNull(directory, "directory");

            TargetDirectory = directory;
            BackupName = backupname;
        }

        #endregion

        /// <summary>
        /// DataMember but XmlIgnore: the directory is carried by the data contract yet never
        /// written to or read from the XML form.
        /// </summary>
        [DataMember, XmlIgnore]
        public string TargetDirectory
        {
            get { return GetPropertyValue<string>(TARGET_DIRECTORY_PROPERTY); }
            set { SetPropertyValue(TARGET_DIRECTORY_PROPERTY, value); }
        }

        [DataMember, XmlIgnore]
        public string LogFile
        {
            get { return GetPropertyValue<string>(LOG_FILE_PROPERTY); }
            set { SetPropertyValue(LOG_FILE_PROPERTY, value); }
        }

        [DataMember, XmlElement("date")]
        public DateTime BackupDate
        {
            get { return GetPropertyValue<DateTime>(BACKUP_DATE_PROPERTY); }
            set { SetPropertyValue(BACKUP_DATE_PROPERTY, value); }
        }

        [DataMember, XmlElement("name")]
        public string BackupName
        {
            get { return GetPropertyValue<string>(BACKUP_NAME_PROPERTY); }
            set { SetPropertyValue(BACKUP_NAME_PROPERTY, value); }
        }

        [DataMember, XmlElement("mode")]
        public BackupMode BackupMode
        {
            get { return GetPropertyValue<BackupMode>(BACKUP_MODE_PROPERTY); }
            set { SetPropertyValue(BACKUP_MODE_PROPERTY, value); }
        }

        [DataMember, XmlElement("status")]
        public BackupStatus BackupStatus
        {
            get { return GetPropertyValue<BackupStatus>(BACKUP_STATUS_PROPERTY); }
            set { SetPropertyValue(BACKUP_STATUS_PROPERTY, value); }
        }

        [XmlIgnore]
        public bool IsBackupComplete
        {
            // A set is complete only when it is still compatible and its status is Completed or
            // Modified; an incompatible Completed set is not complete.
            get { return IsCompatible && ((BackupStatus == BackupStatus.Completed) || (BackupStatus == BackupStatus.Modified)); }
        }

        [XmlIgnore]
        public bool IsBackupFinished
        {
            // Failed counts as finished even for an incompatible set, whereas an incompatible set
            // with any other status is not finished.
            get { return IsBackupComplete || (BackupStatus == BackupStatus.Failed); }
        }

        [DataMember, XmlElement("manage")]
        public BackupSetManagingMode ManagingMode
        {
            get { return GetPropertyValue<BackupSetManagingMode>(MANAGING_MODE_PROPERTY); }
            set { SetPropertyValue(MANAGING_MODE_PROPERTY, value); }
        }

        private void UpdateBackupSetManagingMode()
        {
            // Precedence: an explicit Marked deletion mark gives Delete even when protected;
            // otherwise protection gives Manual, else Auto. MarkedByRule alone does not give
            // Delete.
            BackupSetManagingMode bsmm = (MarkedForDeletion == MarkMode.Marked) ? BackupSetManagingMode.Delete : (IsProtected ? BackupSetManagingMode.Manual : BackupSetManagingMode.Auto);
            // Example: a protected set with MarkedForDeletion = MarkedByRule gets Manual, so the
            // rule mark is cleared to Unmarked. The store is written directly instead of through
            // the MarkedForDeletion setter, which would call this method again.
            if (bsmm == BackupSetManagingMode.Manual)
                SetPropertyValue(MARKED_FOR_DELETION_PROPERTY, MarkMode.Unmarked);

            // The ManagingMode setter does not call this method, so a value set there directly
            // lasts until IsProtected or MarkedForDeletion is next set.
            if (bsmm != ManagingMode)
                ManagingMode = bsmm;
        }

        [DataMember, XmlIgnore]
        public bool IsProtected
        {
            get { return GetPropertyValue<bool>(IS_PROTECTED_PROPERTY); }
            set 
            { 
                // The new value is stored before the mode is recomputed, because
                // UpdateBackupSetManagingMode reads IsProtected.
                SetPropertyValue(IS_PROTECTED_PROPERTY, value);
                UpdateBackupSetManagingMode();
            }
        }

        [DataMember, XmlIgnore]
        public bool IsCompatible
        {
            get { return GetPropertyValue<bool>(IS_COMPATIBLE_PROPERTY); }
            set { SetPropertyValue(IS_COMPATIBLE_PROPERTY, value); }
        }

        [XmlIgnore]
        public bool IsMarked
        {
            // MarkedByRule also counts as marked.
            get { return ((Marked == MarkMode.Marked) || (Marked == MarkMode.MarkedByRule)); }
            // Assigning true always stores Marked, so a MarkedByRule value that reads true becomes
            // Marked if true is assigned back.
            set { Marked = value ? MarkMode.Marked : MarkMode.Unmarked; }
        }

        [XmlIgnore]
        public bool IsMarkedForDeletion
        {
            get { return ((MarkedForDeletion == MarkMode.Marked) || (MarkedForDeletion == MarkMode.MarkedByRule)); }
            // Goes through the MarkedForDeletion setter, so ManagingMode is recomputed as well.
            set { MarkedForDeletion = value ? MarkMode.Marked : MarkMode.Unmarked; }
        }

        [DataMember, XmlIgnore]
        public MarkMode Marked
        {
            get { return GetPropertyValue<MarkMode>(MARKED_PROPERTY); }
            set { SetPropertyValue(MARKED_PROPERTY, value); }
        }

        [DataMember, XmlIgnore]
        public MarkMode MarkedForDeletion
        {
            get { return GetPropertyValue<MarkMode>(MARKED_FOR_DELETION_PROPERTY); }
            set
            {
                SetPropertyValue(MARKED_FOR_DELETION_PROPERTY, value);
                UpdateBackupSetManagingMode();
            }
        }

        #region implement IComparable

        public int CompareTo(BackupSetBaseTO other)
        {
            // A null other sorts after this set.
            if (other == null)
                return -1;
            // The operands are swapped so that later dates sort first: a set dated after the other
            // returns a negative result.
            int result = other.BackupDate.CompareTo(this.BackupDate);
            if (result == 0)
            {
                // On equal dates: the same directory (or both null) gives 0, a null directory
                // sorts after a non-null one, and otherwise ordinal order is reversed like the
                // dates, so between "A" and "B" the one at "B" comes first.
                if (this.TargetDirectory == other.TargetDirectory)
                    return 0;
                else
                    if (this.TargetDirectory == null)
                        return 1;
                    else
                        if (other.TargetDirectory == null)
                            return -1;
                        else
                            return string.CompareOrdinal(other.TargetDirectory, this.TargetDirectory);
            }
            else
                return result;
        }

        public int CompareTo(object obj)
        {
            // A null or foreign argument fails the is check and throws ArgumentException, unlike
            // CompareTo(BackupSetBaseTO), which accepts null.
            if (obj is BackupSetBaseTO)
                return CompareTo(obj as BackupSetBaseTO);
            else
                throw new ArgumentException(String.Format("obj is of unknown type {0}", obj));
        }

        #endregion

        #region object implementation

        public override string ToString()
        {
            // The name part appears only when BackupName has visible characters, e.g. ", Name:
            // weekly"; BackupDate uses the default DateTime formatting of the current culture.
            return string.Format("{0}(TargetDirectory: {1}{2}, BackupDate: {3}, Mode: {4}, Status: {5})", 
                GetType().Name, TargetDirectory, string.IsNullOrWhiteSpace(BackupName)?string.Empty:string.Format(", Name: {0}", BackupName), BackupDate, BackupMode, BackupStatus);
        }
        #endregion
    }
}
