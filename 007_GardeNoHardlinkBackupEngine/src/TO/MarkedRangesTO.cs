/*
 * Serializable record of what CleanUpRulesMarker.MarkBackupSetsToKeep worked out. It holds the
 * overall time span that was looked at. For the last-backups rule and for each hourly, daily,
 * weekly, monthly and annual rule, it holds the bounds of the range covered and how many backup
 * sets that rule keeps. Each value is stored under a PropertyDefinition registered for this type
 * and is read and written through GetPropertyValue and SetPropertyValue. The marker fills only the
 * groups of enabled rules, so a disabled rule keeps its dates at DateTime.MaxValue and its count
 * at 0.
 */
using GardeNo.Transfer;
using System;

namespace GardeNo.HardlinkBackup.Engine.TO
{
	[Serializable()]
	public class MarkedRangesTO : AbstractDeepTO
	{
		/// <summary>
		/// EndDate is the date the marker was called with. StartDate is the start of the oldest
		/// range reached, or that same call date when no range-based rule runs.
		/// </summary>
		public static readonly PropertyDefinition START_DATE_PROPERTY = PropertyDefinition.Register<DateTime, MarkedRangesTO>("StartDate", DateTime.MaxValue);
		public static readonly PropertyDefinition END_DATE_PROPERTY = PropertyDefinition.Register<DateTime, MarkedRangesTO>("EndDate", DateTime.MaxValue);

		/// <summary>
		/// LastBackupStartDate is the date of the last set the last-backups rule unmarked, or the
		/// call date if it unmarked none. Its keep count covers complete, unmarked sets, up to
		/// LastBackupCount.
		/// </summary>
		public static readonly PropertyDefinition LAST_BACKUP_START_DATE_PROPERTY = PropertyDefinition.Register<DateTime, MarkedRangesTO>("LastBackupStartDate", DateTime.MaxValue);
		public static readonly PropertyDefinition LAST_BACKUP_KEEP_COUNT_PROPERTY = PropertyDefinition.Register<int, MarkedRangesTO>("LastBackupKeepCount", 0);

		/// <summary>
		/// Ranges include their start and exclude their end, and they are chained: each rule begins
		/// where the previous one stopped. Example for the hourly rule at 10:25 with
		/// HourlyBackupCount 3: the end date is 11:00 and the start date is 08:00. The keep count
		/// is the sum of what PreserveSelectedOfRange returned for each hour.
		/// </summary>
		public static readonly PropertyDefinition HOURLY_BACKUP_START_DATE_PROPERTY = PropertyDefinition.Register<DateTime, MarkedRangesTO>("HourlyBackupStartDate", DateTime.MaxValue);
		public static readonly PropertyDefinition HOURLY_BACKUP_END_DATE_PROPERTY = PropertyDefinition.Register<DateTime, MarkedRangesTO>("HourlyBackupEndDate", DateTime.MaxValue);
		public static readonly PropertyDefinition HOURLY_BACKUP_KEEP_COUNT_PROPERTY = PropertyDefinition.Register<int, MarkedRangesTO>("HourlyBackupKeepCount", 0);

		/// <summary>
		/// The daily end is the midnight after the day of the previous bound. For example, starting
		/// from 08:00 it is the next midnight, and the start lies DailyBackupCount days earlier.
		/// </summary>
		public static readonly PropertyDefinition DAILY_BACKUP_START_DATE_PROPERTY = PropertyDefinition.Register<DateTime, MarkedRangesTO>("DailyBackupStartDate", DateTime.MaxValue);
		public static readonly PropertyDefinition DAILY_BACKUP_END_DATE_PROPERTY = PropertyDefinition.Register<DateTime, MarkedRangesTO>("DailyBackupEndDate", DateTime.MaxValue);
		public static readonly PropertyDefinition DAILY_BACKUP_KEEP_COUNT_PROPERTY = PropertyDefinition.Register<int, MarkedRangesTO>("DailyBackupKeepCount", 0);

		/// <summary>
		/// The weekly end is Monday 00:00 after the first Sunday on or after the previous bound's
		/// date. From a Wednesday that is five days later; from a Sunday it is the next day. The
		/// start lies WeeklyBackupCount times seven days earlier.
		/// </summary>
		public static readonly PropertyDefinition WEEKLY_BACKUP_START_DATE_PROPERTY = PropertyDefinition.Register<DateTime, MarkedRangesTO>("WeeklyBackupStartDate", DateTime.MaxValue);
		public static readonly PropertyDefinition WEEKLY_BACKUP_END_DATE_PROPERTY = PropertyDefinition.Register<DateTime, MarkedRangesTO>("WeeklyBackupEndDate", DateTime.MaxValue);
		public static readonly PropertyDefinition WEEKLY_BACKUP_KEEP_COUNT_PROPERTY = PropertyDefinition.Register<int, MarkedRangesTO>("WeeklyBackupKeepCount", 0);

		/// <summary>
		/// The monthly end is the first day of the month after the previous bound. The annual end
		/// is 1 January of the following year.
		/// </summary>
		public static readonly PropertyDefinition MONTHLY_BACKUP_START_DATE_PROPERTY = PropertyDefinition.Register<DateTime, MarkedRangesTO>("MonthlyBackupStartDate", DateTime.MaxValue);
		public static readonly PropertyDefinition MONTHLY_BACKUP_END_DATE_PROPERTY = PropertyDefinition.Register<DateTime, MarkedRangesTO>("MonthlyBackupEndDate", DateTime.MaxValue);
		public static readonly PropertyDefinition MONTHLY_BACKUP_KEEP_COUNT_PROPERTY = PropertyDefinition.Register<int, MarkedRangesTO>("MonthlyBackupKeepCount", 0);

		public static readonly PropertyDefinition ANNUAL_BACKUP_START_DATE_PROPERTY = PropertyDefinition.Register<DateTime, MarkedRangesTO>("AnnualBackupStartDate", DateTime.MaxValue);
		public static readonly PropertyDefinition ANNUAL_BACKUP_END_DATE_PROPERTY = PropertyDefinition.Register<DateTime, MarkedRangesTO>("AnnualBackupEndDate", DateTime.MaxValue);
		public static readonly PropertyDefinition ANNUAL_BACKUP_KEEP_COUNT_PROPERTY = PropertyDefinition.Register<int, MarkedRangesTO>("AnnualBackupKeepCount", 0);

		public MarkedRangesTO()
		{
		}

		/// <summary>
		/// Both overall dates are set on every call, even when no rule is enabled.
		/// </summary>
		public DateTime EndDate
		{
			get { return GetPropertyValue<DateTime>(END_DATE_PROPERTY); }
			set { SetPropertyValue(END_DATE_PROPERTY, value); }
		}

		public DateTime StartDate
		{
			get { return GetPropertyValue<DateTime>(START_DATE_PROPERTY); }
			set { SetPropertyValue(START_DATE_PROPERTY, value); }
		}

		public DateTime LastBackupStartDate
		{
			get { return GetPropertyValue<DateTime>(LAST_BACKUP_START_DATE_PROPERTY); }
			set { SetPropertyValue(LAST_BACKUP_START_DATE_PROPERTY, value); }
		}
		public int LastBackupKeepCount
		{
			get { return GetPropertyValue<int>(LAST_BACKUP_KEEP_COUNT_PROPERTY); }
			set { SetPropertyValue(LAST_BACKUP_KEEP_COUNT_PROPERTY, value); }
		}

		/// <summary>
		/// The hourly end always falls on a full hour, because minutes and seconds are dropped
		/// before an hour is added.
		/// </summary>
		public DateTime HourlyBackupEndDate
		{
			get { return GetPropertyValue<DateTime>(HOURLY_BACKUP_END_DATE_PROPERTY); }
			set { SetPropertyValue(HOURLY_BACKUP_END_DATE_PROPERTY, value); }
		}

		public DateTime HourlyBackupStartDate
		{
			get { return GetPropertyValue<DateTime>(HOURLY_BACKUP_START_DATE_PROPERTY); }
			set { SetPropertyValue(HOURLY_BACKUP_START_DATE_PROPERTY, value); }
		}

		public int HourlyBackupKeepCount
		{
			get { return GetPropertyValue<int>(HOURLY_BACKUP_KEEP_COUNT_PROPERTY); }
			set { SetPropertyValue(HOURLY_BACKUP_KEEP_COUNT_PROPERTY, value); }
		}

		public DateTime DailyBackupEndDate
		{
			get { return GetPropertyValue<DateTime>(DAILY_BACKUP_END_DATE_PROPERTY); }
			set { SetPropertyValue(DAILY_BACKUP_END_DATE_PROPERTY, value); }
		}

		public DateTime DailyBackupStartDate
		{
			get { return GetPropertyValue<DateTime>(DAILY_BACKUP_START_DATE_PROPERTY); }
			set { SetPropertyValue(DAILY_BACKUP_START_DATE_PROPERTY, value); }
		}

		public int DailyBackupKeepCount
		{
			get { return GetPropertyValue<int>(DAILY_BACKUP_KEEP_COUNT_PROPERTY); }
			set { SetPropertyValue(DAILY_BACKUP_KEEP_COUNT_PROPERTY, value); }
		}

		public DateTime WeeklyBackupEndDate
		{
			get { return GetPropertyValue<DateTime>(WEEKLY_BACKUP_END_DATE_PROPERTY); }
			set { SetPropertyValue(WEEKLY_BACKUP_END_DATE_PROPERTY, value); }
		}

		public DateTime WeeklyBackupStartDate
		{
			get { return GetPropertyValue<DateTime>(WEEKLY_BACKUP_START_DATE_PROPERTY); }
			set { SetPropertyValue(WEEKLY_BACKUP_START_DATE_PROPERTY, value); }
		}

		public int WeeklyBackupKeepCount
		{
			get { return GetPropertyValue<int>(WEEKLY_BACKUP_KEEP_COUNT_PROPERTY); }
			set { SetPropertyValue(WEEKLY_BACKUP_KEEP_COUNT_PROPERTY, value); }
		}

		public DateTime MonthlyBackupEndDate
		{
			get { return GetPropertyValue<DateTime>(MONTHLY_BACKUP_END_DATE_PROPERTY); }
			set { SetPropertyValue(MONTHLY_BACKUP_END_DATE_PROPERTY, value); }
		}

		public DateTime MonthlyBackupStartDate
		{
			get { return GetPropertyValue<DateTime>(MONTHLY_BACKUP_START_DATE_PROPERTY); }
			set { SetPropertyValue(MONTHLY_BACKUP_START_DATE_PROPERTY, value); }
		}

		public int MonthlyBackupKeepCount
		{
			get { return GetPropertyValue<int>(MONTHLY_BACKUP_KEEP_COUNT_PROPERTY); }
			set { SetPropertyValue(MONTHLY_BACKUP_KEEP_COUNT_PROPERTY, value); }
		}

		public DateTime AnnualBackupEndDate
		{
			get { return GetPropertyValue<DateTime>(ANNUAL_BACKUP_END_DATE_PROPERTY); }
			set { SetPropertyValue(ANNUAL_BACKUP_END_DATE_PROPERTY, value); }
		}

		public DateTime AnnualBackupStartDate
		{
			get { return GetPropertyValue<DateTime>(ANNUAL_BACKUP_START_DATE_PROPERTY); }
			set { SetPropertyValue(ANNUAL_BACKUP_START_DATE_PROPERTY, value); }
		}

		/// <summary>
		/// A keep count can be larger than a rule's per-range target, because every set already
		/// unmarked within a range is counted, including those kept by an earlier rule.
		/// </summary>
		public int AnnualBackupKeepCount
		{
			get { return GetPropertyValue<int>(ANNUAL_BACKUP_KEEP_COUNT_PROPERTY); }
			set { SetPropertyValue(ANNUAL_BACKUP_KEEP_COUNT_PROPERTY, value); }
		}

	}
}
