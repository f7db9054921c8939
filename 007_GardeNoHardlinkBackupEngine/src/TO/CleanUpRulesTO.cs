/*
 * Holds the backup clean-up rules: a keep-count for each of six retention levels (last, hourly,
 * daily, weekly, monthly, annual), a per count for every level except the last, and two removal
 * switches. Each value is stored through a registered PropertyDefinition with a default, and the
 * base class's GetPropertyValue and SetPropertyValue read and write it. A count below zero means
 * the level is off. The boolean Is...Enabled properties are derived from the counts, and setting
 * one moves its count between -1 and a fixed default. Only the counts, the per counts and the
 * switches are serialized, so the enabled state travels inside the counts.
 */
using GardeNo.Transfer;
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml.Serialization;

namespace GardeNo.HardlinkBackup.Engine.TO
{
    /// <summary>
    /// Serialized by XmlSerializer as an element named cleanup, with each value written as an
    /// attribute. Data contract serialization writes only members marked DataMember. The
    /// Is...Enabled flags and Enabled carry neither marker, so both forms leave them out.
    /// </summary>
    [Serializable, XmlRoot(ElementName="cleanup"), DataContract()]
    public class CleanUpRulesTO : AbstractDeepTO, IEquatable<CleanUpRulesTO>
    {
        #region Properties

        /// <summary>
        /// The default of -1 leaves the level disabled on a new object. Any value from 0 upward
        /// reports as enabled, so a count of 0 still makes IsLastBackupsEnabled true.
        /// </summary>
        public static readonly PropertyDefinition LAST_BACKUP_COUNT_PROPERTY = PropertyDefinition.Register<int, CleanUpRulesTO>("LastBackupCount", -1);
        /// <summary>
        /// Derived only from LastBackupCount and never stored itself.
        /// </summary>
        [XmlIgnore()]
        public bool IsLastBackupsEnabled {
            get { return LastBackupCount >= 0; }
            // Assigning the state the level already has does nothing, so assigning true to a level
            // whose count is 5 does not reset it to 3. This level has no per count to reset,
            // unlike the five levels below.
            set { if (value != IsLastBackupsEnabled) LastBackupCount = value ? 3 : -1; }
        }
        [XmlAttribute("lastBackupCount"), DataMember()]
        public int LastBackupCount {
            get { return GetPropertyValue<int>(LAST_BACKUP_COUNT_PROPERTY); }
            set { SetPropertyValue(LAST_BACKUP_COUNT_PROPERTY, value); }
        }
        public static readonly PropertyDefinition HOURLY_BACKUP_COUNT_PROPERTY = PropertyDefinition.Register<int, CleanUpRulesTO>("HourlyBackupCount", -1);
        [XmlIgnore()]
        public bool IsHourlyBackupsEnabled {
            get { return HourlyBackupCount >= 0; }
            // Example: with HourlyBackupCount at -1, assigning true sets it to 24 and
            // HourlyPerCount to 1. Assigning false afterwards sets it back to -1 and again resets
            // HourlyPerCount to 1. The daily, weekly, monthly and annual setters follow the same
            // pattern, with defaults of 7, 4, 6 and 10.
            set { if (value != IsHourlyBackupsEnabled) { HourlyBackupCount = value ? 24 : -1; HourlyPerCount = 1; } }
        }
        [XmlAttribute("hourlyBackupCount"), DataMember()]
        public int HourlyBackupCount {
            get { return GetPropertyValue<int>(HOURLY_BACKUP_COUNT_PROPERTY); }
            set { SetPropertyValue(HOURLY_BACKUP_COUNT_PROPERTY, value); }
        }
        /// <summary>
        /// Per counts default to 1. They are serialized whether or not their level is enabled, so
        /// they keep their value while the matching count is -1.
        /// </summary>
        public static readonly PropertyDefinition HOURLY_PER_COUNT_PROPERTY = PropertyDefinition.Register<int, CleanUpRulesTO>("HourlyPerCount", 1);
        [XmlAttribute("hourlyPerCount"), DataMember()]
        public int HourlyPerCount {
            get { return GetPropertyValue<int>(HOURLY_PER_COUNT_PROPERTY); }
            set { SetPropertyValue(HOURLY_PER_COUNT_PROPERTY, value); }
        }
        public static readonly PropertyDefinition DAILY_BACKUP_COUNT_PROPERTY = PropertyDefinition.Register<int, CleanUpRulesTO>("DailyBackupCount", -1);
        [XmlIgnore()]
        public bool IsDailyBackupsEnabled {
            get { return DailyBackupCount >= 0; }
            set { if (value != IsDailyBackupsEnabled) { DailyBackupCount = value ? 7 : -1; DailyPerCount = 1; } }
        }
        [XmlAttribute("dailyBackupCount"), DataMember()]
        public int DailyBackupCount {
            get { return GetPropertyValue<int>(DAILY_BACKUP_COUNT_PROPERTY); }
            set { SetPropertyValue(DAILY_BACKUP_COUNT_PROPERTY, value); }
        }
        public static readonly PropertyDefinition DAILY_PER_COUNT_PROPERTY = PropertyDefinition.Register<int, CleanUpRulesTO>("DailyPerCount", 1);
        [DataMember()]
        [XmlAttribute("dailyPerCount")]
        public int DailyPerCount {
            get { return GetPropertyValue<int>(DAILY_PER_COUNT_PROPERTY); }
            set { SetPropertyValue(DAILY_PER_COUNT_PROPERTY, value); }
        }
        public static readonly PropertyDefinition WEEKLY_BACKUP_COUNT_PROPERTY = PropertyDefinition.Register<int, CleanUpRulesTO>("WeeklyBackupCount", -1);
        [XmlIgnore()]
        public bool IsWeeklyBackupsEnabled {
            get { return WeeklyBackupCount >= 0; }
            set { if (value != IsWeeklyBackupsEnabled) { WeeklyBackupCount = value ? 4 : -1; WeeklyPerCount = 1; } }
        }
        [XmlAttribute("weeklyBackupCount"), DataMember()]
        public int WeeklyBackupCount {
            get { return GetPropertyValue<int>(WEEKLY_BACKUP_COUNT_PROPERTY); }
            set { SetPropertyValue(WEEKLY_BACKUP_COUNT_PROPERTY, value); }
        }
        public static readonly PropertyDefinition WEEKLY_PER_COUNT_PROPERTY = PropertyDefinition.Register<int, CleanUpRulesTO>("WeeklyPerCount", 1);
        [DataMember()]
        [XmlAttribute("weeklyPerCount")]
        public int WeeklyPerCount {
            get { return GetPropertyValue<int>(WEEKLY_PER_COUNT_PROPERTY); }
            set { SetPropertyValue(WEEKLY_PER_COUNT_PROPERTY, value); }
        }
        public static readonly PropertyDefinition MONTHLY_BACKUP_COUNT_PROPERTY = PropertyDefinition.Register<int, CleanUpRulesTO>("MonthlyBackupCount", -1);
        [XmlIgnore()]
        public bool IsMonthlyBackupsEnabled {
            get { return MonthlyBackupCount >= 0; }
            set { if (value != IsMonthlyBackupsEnabled) { MonthlyBackupCount = value ? 6 : -1; MonthlyPerCount = 1; } }
        }
        [DataMember()]
        [XmlAttribute("monthlyBackupCount")]
        public int MonthlyBackupCount {
            get { return GetPropertyValue<int>(MONTHLY_BACKUP_COUNT_PROPERTY); }
            set { SetPropertyValue(MONTHLY_BACKUP_COUNT_PROPERTY, value); }
        }
        public static readonly PropertyDefinition MONTHLY_PER_COUNT_PROPERTY = PropertyDefinition.Register<int, CleanUpRulesTO>("MonthlyPerCount", 1);
        [DataMember()]
        [XmlAttribute("monthlyPerCount")]
        public int MonthlyPerCount {
            get { return GetPropertyValue<int>(MONTHLY_PER_COUNT_PROPERTY); }
            set { SetPropertyValue(MONTHLY_PER_COUNT_PROPERTY, value); }
        }
        public static readonly PropertyDefinition ANNUAL_BACKUP_COUNT_PROPERTY = PropertyDefinition.Register<int, CleanUpRulesTO>("AnnualBackupCount", -1);
        [XmlIgnore()]
        public bool IsAnnualBackupsEnabled {
            get { return AnnualBackupCount >= 0; }
            set { if (value != IsAnnualBackupsEnabled) { AnnualBackupCount = value ? 10 : -1; AnnualPerCount = 1; } }
        }
        [XmlAttribute("annualBackupCount"), DataMember()]
        public int AnnualBackupCount {
            get { return GetPropertyValue<int>(ANNUAL_BACKUP_COUNT_PROPERTY); }
            set { SetPropertyValue(ANNUAL_BACKUP_COUNT_PROPERTY, value); }
        }
        public static readonly PropertyDefinition ANNUAL_PER_COUNT_PROPERTY = PropertyDefinition.Register<int, CleanUpRulesTO>("AnnualPerCount", 1);
        [DataMember()]
        [XmlAttribute("annualPerCount")]
        public int AnnualPerCount {
            get { return GetPropertyValue<int>(ANNUAL_PER_COUNT_PROPERTY); }
            set { SetPropertyValue(ANNUAL_PER_COUNT_PROPERTY, value); }
        }
        /// <summary>
        /// Defaults to false on a new object, while RemoveOldBackupsIfNoSpace below defaults to
        /// true.
        /// </summary>
        public static readonly PropertyDefinition REMOVE_OLDER_BACKUPS_PROPERTY = PropertyDefinition.Register<bool, CleanUpRulesTO>("RemoveOlderBackups", false);
        [DataMember()]
        [XmlAttribute("removeOlderBackups")]
        public bool RemoveOlderBackups {
            get { return GetPropertyValue<bool>(REMOVE_OLDER_BACKUPS_PROPERTY); }
            set { SetPropertyValue(REMOVE_OLDER_BACKUPS_PROPERTY, value); }
        }
        public static readonly PropertyDefinition REMOVE_OLD_BACKUPS_IF_NO_SPACE_PROPERTY = PropertyDefinition.Register<bool, CleanUpRulesTO>("RemoveOldBackupsIfNoSpace", true);
        [DataMember()]
        [XmlAttribute("removeOldBackupsIfNoSpace")]
        public bool RemoveOldBackupsIfNoSpace {
            get { return GetPropertyValue<bool>(REMOVE_OLD_BACKUPS_IF_NO_SPACE_PROPERTY); }
            set { SetPropertyValue(REMOVE_OLD_BACKUPS_IF_NO_SPACE_PROPERTY, value); }
        }
        /// <summary>
        /// True when at least one of the six retention levels has a count of 0 or more. The two
        /// removal switches do not affect the result.
        /// </summary>
        [XmlIgnore()]
        public bool Enabled {
            get {
                return IsLastBackupsEnabled || IsHourlyBackupsEnabled || IsDailyBackupsEnabled || IsWeeklyBackupsEnabled || IsMonthlyBackupsEnabled || IsAnnualBackupsEnabled;
            }
        }
        #endregion 

        #region IEquatable<CleanUpRulesTo> Members

        /// <summary>
        /// Equality is handed entirely to the base class's Equals. This type adds no comparison of
        /// its own.
        /// </summary>
        public bool Equals(CleanUpRulesTO other)
        {
            return base.Equals(other);
        }

        #endregion 

        #region ToString

        /// <summary>
        /// Returns the XML that XmlSerializer writes for this object: the cleanup root with its
        /// attributes. The text is built in a StringBuilder through a StringWriter.
        /// </summary>
        public override string ToString() {
            StringBuilder builder = new StringBuilder();
            TextWriter writer = new StringWriter(builder);
            try
            {
                // A new XmlSerializer for this type is constructed on every call.
                XmlSerializer serializer = new XmlSerializer(typeof(CleanUpRulesTO));
                serializer.Serialize(writer, this); 
                // The writer is closed before the builder is read. The finally block disposes it
                // even when Serialize throws.
                writer.Close();
            }
            finally
            {
                ((IDisposable)writer).Dispose();
            }
            return builder.ToString();
        }

        #endregion 
    }
}
