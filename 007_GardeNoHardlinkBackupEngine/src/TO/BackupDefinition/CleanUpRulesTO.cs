/*
 * Holds the retention settings of a backup definition as registered properties. For XML they are
 * written as attributes of a cleanup element, and for data-contract serialization as data members.
 * Six retention buckets (last, hourly, daily, weekly, monthly, annual) each keep a count, and all
 * buckets except the last-backups one also keep a per-count. A negative count marks a bucket as
 * off. The boolean Is...Enabled wrappers translate that sign rule into on/off switches, seeding a
 * preset count when a bucket is turned on, and Enabled reports whether any bucket is on.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using GardeNo.Transfer;

namespace GardeNo.HardlinkBackup.Engine.TO.BackupDefinition
{
	[Serializable]
	[DataContract]
	[XmlRoot(ElementName = "cleanup")]
	public class CleanUpRulesTO: AbstractDeepTO, IEquatable<CleanUpRulesTO>
	{
		/// <summary>
		/// Each count property is registered with -1, which the matching Is...Enabled getter reads
		/// as off, together with the names "MoreThanZero" and "IntTest".
		/// </summary>
		public static readonly PropertyDefinition LAST_BACKUP_COUNT_PROPERTY =
			PropertyDefinition.Register<int, CleanUpRulesTO>("LastBackupCount", -1, "MoreThanZero", "IntTest");
		
		public static readonly PropertyDefinition HOURLY_BACKUP_COUNT_PROPERTY =
			PropertyDefinition.Register<int, CleanUpRulesTO>("HourlyBackupCount", -1, "MoreThanZero", "IntTest");
		
		/// <summary>
		/// Per-count properties are registered with 1, and the Is...Enabled setters put them back
		/// to 1 whenever their bucket is switched on or off.
		/// </summary>
		public static readonly PropertyDefinition HOURLY_PER_COUNT_PROPERTY =
			PropertyDefinition.Register<int, CleanUpRulesTO>("HourlyPerCount", 1);

		public static readonly PropertyDefinition DAILY_BACKUP_COUNT_PROPERTY =
			PropertyDefinition.Register<int, CleanUpRulesTO>("DailyBackupCount", -1, "MoreThanZero", "IntTest");
		
		public static readonly PropertyDefinition DAILY_PER_COUNT_PROPERTY =
			PropertyDefinition.Register<int, CleanUpRulesTO>("DailyPerCount", 1);
		
		public static readonly PropertyDefinition WEEKLY_BACKUP_COUNT_PROPERTY =
			PropertyDefinition.Register<int, CleanUpRulesTO>("WeeklyBackupCount", -1, "MoreThanZero", "IntTest");
		
		public static readonly PropertyDefinition WEEKLY_PER_COUNT_PROPERTY =
			PropertyDefinition.Register<int, CleanUpRulesTO>("WeeklyPerCount", 1);
		
		public static readonly PropertyDefinition MONTHLY_BACKUP_COUNT_PROPERTY =
			PropertyDefinition.Register<int, CleanUpRulesTO>("MonthlyBackupCount", -1, "MoreThanZero", "IntTest");
		
		public static readonly PropertyDefinition MONTHLY_PER_COUNT_PROPERTY =
			PropertyDefinition.Register<int, CleanUpRulesTO>("MonthlyPerCount", 1);
		
		public static readonly PropertyDefinition ANNUAL_BACKUP_COUNT_PROPERTY =
			PropertyDefinition.Register<int, CleanUpRulesTO>("AnnualBackupCount", -1, "MoreThanZero", "IntTest");
		
		public static readonly PropertyDefinition ANNUAL_PER_COUNT_PROPERTY =
			PropertyDefinition.Register<int, CleanUpRulesTO>("AnnualPerCount", 1);
		
		/// <summary>
		/// These two switches stand apart from the buckets: RemoveOlderBackups is registered as
		/// false and RemoveOldBackupsIfNoSpace as true, and neither takes part in Enabled.
		/// </summary>
		public static readonly PropertyDefinition REMOVE_OLDER_BACKUPS_PROPERTY =
			PropertyDefinition.Register<bool, CleanUpRulesTO>("RemoveOlderBackups", false);
		
		public static readonly PropertyDefinition REMOVE_OLD_BACKUPS_IF_NO_SPACE_PROPERTY =
			PropertyDefinition.Register<bool, CleanUpRulesTO>("RemoveOldBackupsIfNoSpace", true);

		/// <summary>
		/// A count of zero counts as enabled, since only negative counts are off; XmlIgnore keeps
		/// this derived flag out of the XML, which carries only LastBackupCount.
		/// </summary>
		[XmlIgnore]
		public bool IsLastBackupsEnabled
		{
			get
			{
				return LastBackupCount >= 0;
			}

			set
			{
				// Assigning the current state does nothing, so a bucket that is already enabled
				// keeps a custom count such as 10 instead of being reset to its preset.
				if (value != IsLastBackupsEnabled)
				{
					// Turning on writes the preset 3 and turning off writes -1; this bucket has no
					// per-count to reset.
					LastBackupCount = value ? 3 : -1;
				}
			}
		}

		[DataMember]
		[XmlAttribute("lastBackupCount")]
		public int LastBackupCount
		{
			get => GetPropertyValue<int>(LAST_BACKUP_COUNT_PROPERTY);

			set => SetPropertyValue(LAST_BACKUP_COUNT_PROPERTY, value);
		}

		[XmlIgnore]
		public bool IsHourlyBackupsEnabled
		{
			get
			{
				return HourlyBackupCount >= 0;
			}

			set
			{
				if (value != IsHourlyBackupsEnabled)
				{
					// For example, with HourlyBackupCount at -1, setting IsHourlyBackupsEnabled to
					// true stores 24 and HourlyPerCount 1; setting it to false later stores -1 and
					// again sets HourlyPerCount to 1.
					HourlyBackupCount = value ? 24 : -1;
					HourlyPerCount = 1;
				}
			}
		}

		[DataMember]
		[XmlAttribute("hourlyBackupCount")]
		public int HourlyBackupCount
		{
			get => GetPropertyValue<int>(HOURLY_BACKUP_COUNT_PROPERTY);

			set => SetPropertyValue(HOURLY_BACKUP_COUNT_PROPERTY, value);
		}

		[DataMember]
		[XmlAttribute("hourlyPerCount")]
		public int HourlyPerCount
		{
			get => GetPropertyValue<int>(HOURLY_PER_COUNT_PROPERTY);

			set => SetPropertyValue(HOURLY_PER_COUNT_PROPERTY, value);
		}

		[XmlIgnore]
		public bool IsDailyBackupsEnabled
		{
			get
			{
				return DailyBackupCount >= 0;
			}

			set
			{
				if (value != IsDailyBackupsEnabled)
				{
					// This follows the same switch pattern as the hourly bucket, with 7 as the
					// daily preset; the weekly, monthly and annual setters below use 4, 6 and 10.
					DailyBackupCount = value ? 7 : -1;
					DailyPerCount = 1;
				}
			}
		}

		[DataMember]
		[XmlAttribute("dailyBackupCount")]
		public int DailyBackupCount
		{
			get => GetPropertyValue<int>(DAILY_BACKUP_COUNT_PROPERTY);

			set => SetPropertyValue(DAILY_BACKUP_COUNT_PROPERTY, value);
		}

		[DataMember]
		[XmlAttribute("dailyPerCount")]
		public int DailyPerCount
		{
			get => GetPropertyValue<int>(DAILY_PER_COUNT_PROPERTY);

			set => SetPropertyValue(DAILY_PER_COUNT_PROPERTY, value);
		}

		[XmlIgnore]
		public bool IsWeeklyBackupsEnabled
		{
			get
			{
				return WeeklyBackupCount >= 0;
			}

			set
			{
				if (value != IsWeeklyBackupsEnabled)
				{
					WeeklyBackupCount = value ? 4 : -1;
					WeeklyPerCount = 1;
				}
			}
		}

		[DataMember]
		[XmlAttribute("weeklyBackupCount")]
		public int WeeklyBackupCount
		{
			get => GetPropertyValue<int>(WEEKLY_BACKUP_COUNT_PROPERTY);

			set => SetPropertyValue(WEEKLY_BACKUP_COUNT_PROPERTY, value);
		}

		[DataMember]
		[XmlAttribute("weeklyPerCount")]
		public int WeeklyPerCount
		{
			get => GetPropertyValue<int>(WEEKLY_PER_COUNT_PROPERTY);

			set => SetPropertyValue(WEEKLY_PER_COUNT_PROPERTY, value);
		}

		[XmlIgnore]
		public bool IsMonthlyBackupsEnabled
		{
			get
			{
				return MonthlyBackupCount >= 0;
			}

			set
			{
				if (value != IsMonthlyBackupsEnabled)
				{
					MonthlyBackupCount = value ? 6 : -1;
					MonthlyPerCount = 1;
				}
			}
		}

		[DataMember]
		[XmlAttribute("monthlyBackupCount")]
		public int MonthlyBackupCount
		{
			get => GetPropertyValue<int>(MONTHLY_BACKUP_COUNT_PROPERTY);

			set => SetPropertyValue(MONTHLY_BACKUP_COUNT_PROPERTY, value);
		}

		[DataMember]
		[XmlAttribute("monthlyPerCount")]
		public int MonthlyPerCount
		{
			get => GetPropertyValue<int>(MONTHLY_PER_COUNT_PROPERTY);

			set => SetPropertyValue(MONTHLY_PER_COUNT_PROPERTY, value);
		}

		[XmlIgnore]
		public bool IsAnnualBackupsEnabled
		{
			get
			{
				return AnnualBackupCount >= 0;
			}

			set
			{
				if (value != IsAnnualBackupsEnabled)
				{
					AnnualBackupCount = value ? 10 : -1;
					AnnualPerCount = 1;
				}
			}
		}

		[DataMember]
		[XmlAttribute("annualBackupCount")]
		public int AnnualBackupCount
		{
			get => GetPropertyValue<int>(ANNUAL_BACKUP_COUNT_PROPERTY);

			set => SetPropertyValue(ANNUAL_BACKUP_COUNT_PROPERTY, value);
		}

		[DataMember]
		[XmlAttribute("annualPerCount")]
		public int AnnualPerCount
		{
			get => GetPropertyValue<int>(ANNUAL_PER_COUNT_PROPERTY);

			set => SetPropertyValue(ANNUAL_PER_COUNT_PROPERTY, value);
		}

		[DataMember]
		[XmlAttribute("removeOlderBackups")]
		public bool RemoveOlderBackups
		{
			get => GetPropertyValue<bool>(REMOVE_OLDER_BACKUPS_PROPERTY);

			set => SetPropertyValue(REMOVE_OLDER_BACKUPS_PROPERTY, value);
		}

		[DataMember]
		[XmlAttribute("removeOldBackupsIfNoSpace")]
		public bool RemoveOldBackupsIfNoSpace
		{
			get => GetPropertyValue<bool>(REMOVE_OLD_BACKUPS_IF_NO_SPACE_PROPERTY);

			set => SetPropertyValue(REMOVE_OLD_BACKUPS_IF_NO_SPACE_PROPERTY, value);
		}

		/// <summary>
		/// True when at least one of the six buckets has a count of zero or more; with all counts
		/// at -1 it is false.
		/// </summary>
		[XmlIgnore]
		public bool Enabled
		{
			get
			{
				return IsLastBackupsEnabled || IsHourlyBackupsEnabled || IsDailyBackupsEnabled || IsWeeklyBackupsEnabled || IsMonthlyBackupsEnabled || IsAnnualBackupsEnabled;
			}
		}

		/// <summary>
		/// Compares nothing itself and returns whatever the base class's Equals decides for other.
		/// </summary>
		public bool Equals(CleanUpRulesTO other)
		{
			return base.Equals(other);
		}

		/// <summary>
		/// Renders the object as the XML produced by XmlSerializer, so only the attribute-mapped
		/// counts and switches appear, not the XmlIgnore'd Is...Enabled flags or Enabled.
		/// </summary>
		public override string ToString()
		{
			var result = new System.Text.StringBuilder();

			using (System.IO.TextWriter writer = new System.IO.StringWriter(result))
			{
				var serializer = new XmlSerializer(typeof(CleanUpRulesTO));
				serializer.Serialize(writer, this);
				writer.Close();
			}

			return result.ToString();
		}

	}

}
