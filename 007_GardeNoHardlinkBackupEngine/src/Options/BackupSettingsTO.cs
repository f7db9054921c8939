/*
 * Holds the engine's backup options as named property definitions, each registered with a default,
 * and exposes them as typed properties whose getters and setters go through the inherited
 * GetPropertyValue and SetPropertyValue. The object can be written either as XML with root element
 * options or as a data contract. Three user, location and culture values are marked XmlIgnore, so
 * they travel only through the data contract. E-mail settings are nested as an EMailOptionsTO
 * whose default is built by a lambda, and ToString renders the whole object as XML.
 */
using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;

using GardeNo.Transfer;
using GardeNo.HardlinkBackup.Engine.Workers;
using System.Runtime.Serialization;
using GardeNo.Utilities.Extensions;

namespace GardeNo.HardlinkBackup.Engine.Options {

    [Serializable, XmlRoot(ElementName = "options"), DataContract]
    public partial class BackupSettingsTO : AbstractDeepTO, IEquatable<BackupSettingsTO> {
        
        #region Serializable members

        /// <summary>
        /// Default template for naming backup sets, registered as the default of
        /// BackupSetNamingRule. Registering it does not go through that property's setter, so this
        /// default is stored exactly as written and is not filtered.
        /// </summary>
        private const string backupSetNamingRuleDefault = "{day}_{second}{if[name} {name}{fi}";

        /// <summary>
        /// Each definition pairs a property name, taken from nameof so that renaming the property
        /// also renames the key, with its default value. The properties below read and write their
        /// values through these objects, so each property must use its own definition.
        /// </summary>
        public static readonly PropertyDefinition MARK_BACKUP_SET_COUNT_PROPERTY    = PropertyDefinition.Register<int, BackupSettingsTO>($"{nameof(MarkBackupSetCount)}", 3);
        public static readonly PropertyDefinition USE_UNBUFFERED_FOR_BIG_FILES_PROPERTY = PropertyDefinition.Register<bool, BackupSettingsTO>($"{nameof(UseUnbufferedForBigFiles)}", true);
        public static readonly PropertyDefinition DETECT_ONLY_REMOVABLE_DRIVES_PROPERTY = PropertyDefinition.Register<bool, BackupSettingsTO>($"{nameof(DetectOnlyRemovableDrives)}", true);
        public static readonly PropertyDefinition ALWAYS_CHECK_TARGET_DRIVE_ONLINE_PROPERTY = PropertyDefinition.Register<bool, BackupSettingsTO>($"{nameof(AlwaysCheckTargetDriveOnline)}", true);
        public static readonly PropertyDefinition LOGGING_LEVEL_PROPERTY = PropertyDefinition.Register<LoggingLevel, BackupSettingsTO>($"{nameof(LoggingLevel)}", LoggingLevel.Normal);
        public static readonly PropertyDefinition MAX_ERRORS_THRESHOLD_PROPERTY = PropertyDefinition.Register<int, BackupSettingsTO>($"{nameof(MaxErrorsThreshold)}", 100);
        public static readonly PropertyDefinition BACKUPSET_NAMING_RULE_PROPERTY = PropertyDefinition.Register<string, BackupSettingsTO>($"{nameof(BackupSetNamingRule)}", backupSetNamingRuleDefault);
        public static readonly PropertyDefinition FINISH_ACTION_DELAY_PROPERTY = PropertyDefinition.Register<int, BackupSettingsTO>($"{nameof(FinishActionDelay)}", 30);
        public static readonly PropertyDefinition PARALLEL_EXECUTION_MODE_PROPERTY = PropertyDefinition.Register<ParallelExecutionMode, BackupSettingsTO>($"{nameof(ParallelExecutionMode)}", ParallelExecutionMode.Normal);
        /// <summary>
        /// Unlike the fixed defaults above, this default is given as a lambda that builds a new
        /// EMailOptionsTO.
        /// </summary>
        public static readonly PropertyDefinition E_MAIL_OPTIONS_PROPERTY = PropertyDefinition.Register<EMailOptionsTO, BackupSettingsTO>($"{nameof(EMailOptions)}", () => new EMailOptionsTO());
        /// <summary>
        /// These three defaults are null. Because the matching properties are XmlIgnore, they never
        /// appear in the XML that ToString produces.
        /// </summary>
        public static readonly PropertyDefinition BACKUP_USER_NAME_PROPERTY = PropertyDefinition.Register<string, BackupSettingsTO>($"{nameof(BackupUserName)}", null);
        public static readonly PropertyDefinition BACKUP_APPLICATION_LOCATION_PROPERTY = PropertyDefinition.Register<string, BackupSettingsTO>($"{nameof(BackupApplicationLocation)}", null);
        public static readonly PropertyDefinition USER_CULTURE_PROPERTY = PropertyDefinition.Register<string, BackupSettingsTO>($"{nameof(UserCulture)}", null);

        [XmlElement(nameof(MarkBackupSetCount)), DataMember]
        public int MarkBackupSetCount {
            get => GetPropertyValue<int>(MARK_BACKUP_SET_COUNT_PROPERTY);
            set => SetPropertyValue(MARK_BACKUP_SET_COUNT_PROPERTY, value);
        }

        [DataMember, XmlElement(nameof(UseUnbufferedForBigFiles))]
        public bool UseUnbufferedForBigFiles {
            get => GetPropertyValue<bool>(USE_UNBUFFERED_FOR_BIG_FILES_PROPERTY);
            set => SetPropertyValue(USE_UNBUFFERED_FOR_BIG_FILES_PROPERTY, value);
        }

        [XmlElement(nameof(DetectOnlyRemovableDrives)), DataMember]
        public bool DetectOnlyRemovableDrives {
            get => GetPropertyValue<bool>(DETECT_ONLY_REMOVABLE_DRIVES_PROPERTY);
            set => SetPropertyValue(DETECT_ONLY_REMOVABLE_DRIVES_PROPERTY, value);
        }

        [XmlElement(nameof(AlwaysCheckTargetDriveOnline)), DataMember]
        public bool AlwaysCheckTargetDriveOnline {
            get => GetPropertyValue<bool>(ALWAYS_CHECK_TARGET_DRIVE_ONLINE_PROPERTY);
            set => SetPropertyValue(ALWAYS_CHECK_TARGET_DRIVE_ONLINE_PROPERTY, value);
        }

        [DataMember, XmlElement(nameof(LoggingLevel))]
        public LoggingLevel LoggingLevel {
            get => GetPropertyValue<LoggingLevel>(LOGGING_LEVEL_PROPERTY);
            set => SetPropertyValue(LOGGING_LEVEL_PROPERTY, value);
        }

        [DataMember, XmlElement(nameof(MaxErrorsThreshold))]
        public int MaxErrorsThreshold {
            get => GetPropertyValue<int>(MAX_ERRORS_THRESHOLD_PROPERTY);
            set => SetPropertyValue(MAX_ERRORS_THRESHOLD_PROPERTY, value);
        }

        [DataMember, XmlElement(nameof(FinishActionDelay))]
        public int FinishActionDelay {
            get => GetPropertyValue<int>(FINISH_ACTION_DELAY_PROPERTY);
            set => SetPropertyValue(FINISH_ACTION_DELAY_PROPERTY, value);
        }

        [DataMember, XmlElement(nameof(ParallelExecutionMode))]
        public ParallelExecutionMode ParallelExecutionMode {
            get => GetPropertyValue<ParallelExecutionMode>(PARALLEL_EXECUTION_MODE_PROPERTY);
            set => SetPropertyValue(PARALLEL_EXECUTION_MODE_PROPERTY, value);
        }

        [XmlElement(nameof(BackupSetNamingRule)), DataMember]
        public string BackupSetNamingRule {
            get => GetPropertyValue<string>(BACKUPSET_NAMING_RULE_PROPERTY);
            // Stores whatever FilterOut returns for the value together with the characters that
            // Path.GetInvalidFileNameChars reports. Reading the property back can therefore give a
            // different string from the one assigned, and the set of characters removed depends on
            // the platform.
            set => SetPropertyValue(BACKUPSET_NAMING_RULE_PROPERTY, value.FilterOut(new string(Path.GetInvalidFileNameChars())));
        }

        [DataMember, XmlElement(nameof(EMailOptions))]
        public EMailOptionsTO EMailOptions {
            get => GetPropertyValue<EMailOptionsTO>(E_MAIL_OPTIONS_PROPERTY);
            set => SetPropertyValue(E_MAIL_OPTIONS_PROPERTY, value);
        }

        /// <summary>
        /// XmlIgnore keeps this value out of XmlSerializer output, including ToString. DataMember
        /// still includes it in data contract serialization.
        /// </summary>
        [XmlIgnore, DataMember]
        public string BackupUserName {
            get => GetPropertyValue<string>(BACKUP_USER_NAME_PROPERTY);
            set => SetPropertyValue(BACKUP_USER_NAME_PROPERTY, value);
        }

        [XmlIgnore, DataMember]
        public string BackupApplicationLocation {
            get => GetPropertyValue<string>(BACKUP_APPLICATION_LOCATION_PROPERTY);
            set => SetPropertyValue(BACKUP_APPLICATION_LOCATION_PROPERTY, value);
        }

        /// <summary>Name of the user's UI culture, sent along like BackupUserName.</summary>
        [XmlIgnore, DataMember]
        public string UserCulture {
            get => GetPropertyValue<string>(USER_CULTURE_PROPERTY);
            set => SetPropertyValue(USER_CULTURE_PROPERTY, value);
        }
        #endregion

        public BackupSettingsTO() : base() { }

        #region IEquatable

        /// <summary>
        /// Equality is decided entirely by the base class. This type declares no instance fields of
        /// its own, since every value lives behind a property definition.
        /// </summary>
        public bool Equals(BackupSettingsTO other) {
            return base.Equals(other);
        }
        #endregion

        /// <summary>
        /// Serializes this object with XmlSerializer into a StringWriter over the builder. The
        /// using block disposes the writer before the builder is read, and only members not marked
        /// XmlIgnore appear in the result.
        /// </summary>
        public override string ToString() {
            StringBuilder output = new StringBuilder();
            using (TextWriter tw = new StringWriter(output)) {
                XmlSerializer s = new XmlSerializer(typeof(BackupSettingsTO));
                s.Serialize(tw, this);
                tw.Close();
            }
            return output.ToString();
        }
    }
}
