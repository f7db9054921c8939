using System;
using System.Runtime.Serialization;
using GardeNo.Utilities;
using GardeNo.Transfer;
using System.Xml.Serialization;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;
using System.Linq;

namespace GardeNo.HardlinkBackup.Engine.TO
{
    [Serializable]
    [XmlRoot(ElementName = "restoreDefinition")]
    [DataContract]
    public class BackupRestoreDefinitionTO : AbstractDeepTO
    {
        /// <summary>
        /// Describes <see cref="BackupDefinition"/> property.
        /// </summary>
        public static readonly PropertyDefinition BACKUP_DEFINITION_PROPERTY = PropertyDefinition.Register<BackupDefinitionTO, BackupRestoreDefinitionTO>("BackupDefinition");
        
        /// <summary>
        /// Describes <see cref="RestoreBackupSet"/> property.
        /// </summary>
        public static readonly PropertyDefinition RESTORE_BACKUP_SET_PROPERTY = PropertyDefinition.Register<BackupSetTO, BackupRestoreDefinitionTO>("RestoreBackupSet");

        /// <summary>
        /// Describes <see cref="ExistingBackupSets"/> property.
        /// </summary>
        public static readonly PropertyDefinition EXISTING_BACKUP_SETS_PROPERTY = PropertyDefinition.Register<BackupSetTO[], BackupRestoreDefinitionTO>("ExistingBackupSets",
            new BackupSetTO[0]);

        /// <summary>
        /// Describes <see cref="RestoreMode"/> property.
        /// </summary>
        public static readonly PropertyDefinition RESTORE_MODE_PROPERTY = PropertyDefinition.Register<RestoreMode, BackupRestoreDefinitionTO>("RestoreMode",
            RestoreMode.DeletedFiles|RestoreMode.ChangedFiles,
                "DeletedFiles", "ChangedFiles", "UnchangedFiles", "RemoveNewFiles");

        public BackupRestoreDefinitionTO() : this(new BackupDefinitionTO(), new BackupSetTO()) {}

        public BackupRestoreDefinitionTO(BackupDefinitionTO backupDefinition, BackupSetTO restoreBackupSet)
        {
            ArgumentChecker.CheckNotNull(backupDefinition, "backupDefinition");
            BackupDefinition = backupDefinition;
            RestoreBackupSet = restoreBackupSet;
        }

        /// <summary>
        /// Get/Set the definition of the backup.
        /// </summary>
        [DataMember]
        [XmlAttribute("backupDefinition")]
        public BackupDefinitionTO BackupDefinition
        {
            get
            {
                return GetPropertyValue<BackupDefinitionTO>(BACKUP_DEFINITION_PROPERTY);
            }
            private set 
            {
                SetPropertyValue(BACKUP_DEFINITION_PROPERTY, value);
            }
        }

        [DataMember]
        [XmlAttribute("restoreBackupSet")]
        public BackupSetTO RestoreBackupSet
        {
            get
            {
                return GetPropertyValue<BackupSetTO>(RESTORE_BACKUP_SET_PROPERTY);
            }
            private set
            {
                SetPropertyValue(RESTORE_BACKUP_SET_PROPERTY, value);
            }
        }

        /// <summary>
        /// Get/Set the existing backup sets.
        /// </summary>
        [DataMember]
        public BackupSetTO[] ExistingBackupSets
        {
            get
            {
                return GetPropertyValue<BackupSetTO[]>(EXISTING_BACKUP_SETS_PROPERTY);
            }
            set 
            {
                SetPropertyValue(EXISTING_BACKUP_SETS_PROPERTY, value);
            }
        }

        /// <summary>
        /// Get/Set the restore mode.
        /// </summary>
        [DataMember]
        [XmlAttribute("restoreMode")]
        public RestoreMode RestoreMode
        {
            get
            {
                return GetPropertyValue<RestoreMode>(RESTORE_MODE_PROPERTY);
            }
            set 
            {
                SetPropertyValue(RESTORE_MODE_PROPERTY, value);
            }
        }

        public bool IsRestoreMode(RestoreMode mode)
        {
            return (RestoreMode & mode) == mode;
        }

        public void SetRestoreMode(RestoreMode mode, bool enable)
        {
            if (enable)
            {
                RestoreMode |= mode;
            }
            else
            {
                RestoreMode &= ~mode;
            }
        }

        /// <summary>
        /// Indicate if deleted files from the last backup set should also be restored (default=true).
        /// </summary>
        [XmlIgnore]
        public bool RestoreDeletedFiles
        {
            get
            {
                return IsRestoreMode(RestoreMode.DeletedFiles);
            }
            set 
            {
                SetRestoreMode(RestoreMode.DeletedFiles, value);
            }
        }

        /// <summary>
        /// Indicate whether files that have been changed compared to the backupset should be restored (default=true).
        /// </summary>
        [XmlIgnore]
        public bool RestoreChangedFiles
        {
            get
            {
                return IsRestoreMode(RestoreMode.ChangedFiles);
            }
            set
            {
                SetRestoreMode(RestoreMode.ChangedFiles, value);
            }
        }

        /// <summary>
        /// Indicate whether files that have not been changed compared to the backupset should be restored (default=false).
        /// </summary>
        [XmlIgnore]
        public bool RestoreUnchangedFiles
        {
            get
            {
                return IsRestoreMode(RestoreMode.UnchangedFiles);
            }
            set
            {
                SetRestoreMode(RestoreMode.UnchangedFiles, value);
            }
        }

        /// <summary>
        /// Indicate whether files that do no exist in the backup set should be removed.
        /// </summary>
        [XmlIgnore]
        public bool RemoveNewFiles
        {
            get
            {
                return IsRestoreMode(RestoreMode.RemoveNewFiles);
            }
            set
            {
                SetRestoreMode(RestoreMode.RemoveNewFiles, value);
            }
        }
    }
}
