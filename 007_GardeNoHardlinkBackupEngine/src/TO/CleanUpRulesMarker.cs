using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;
using GardeNo.Utilities;
using System;
using System.Collections.Generic;

namespace GardeNo.HardlinkBackup.Engine.TO
{

	/// <summary>
	/// Has to be computed for a specific time (typically now). Using a time in the past may result in wrong marks.
	/// The computation has to start with the most recent backup set. That is, "rules of the newest backup set" prevail.
	/// This is because e.g. date ranges can overlap.
	/// </summary>
	public class CleanUpRulesMarker
	{

		public CleanUpRulesMarker()
		{
		}

		/// <summary>
		/// Marks sets in place and returns the windows used. backupSets must be ordered newest
		/// first, since the last-backups step keeps the leading entries. Only complete, unmarked
		/// sets in Auto mode are marked, so sets already marked otherwise or managed manually keep
		/// their state.
		/// </summary>
		public static MarkedRangesTO MarkBackupSetsToKeep(DateTime startDate, CleanUpRulesTO cleanUpRules, params BackupSetTO[] backupSets)
		{
			ArgumentChecker.CheckNotNull(cleanUpRules, "cleanUpRules");
			ArgumentChecker.CheckNotNull(backupSets, "backupSets");

			int i;

			MarkedRangesTO markedRanges = new MarkedRangesTO();
			markedRanges.EndDate = startDate;

			// mark all as to delete:
			for (i = 0; i < backupSets.Length; i++)
			{
				// Every eligible set starts as MarkedByRule, and each later rule can only turn
				// MarkedByRule back to Unmarked, so the rules add up and none of them marks a set.
				if (backupSets[i].IsBackupComplete && backupSets[i].MarkedForDeletion == MarkMode.Unmarked && backupSets[i].ManagingMode == BackupSetManagingMode.Auto)
				{
					backupSets[i].MarkedForDeletion = MarkMode.MarkedByRule;
				}
			}

			// mark the ones to keep because they are the "last backups", or in other further computations not yet marked ones:

			DateTime endDate = startDate;

			if (cleanUpRules.IsLastBackupsEnabled)
			{
				int keepCount = 0;
				// Sets that were already unmarked, such as non-Auto ones, count toward
				// LastBackupCount as well, so fewer rule-marked sets may be released than the
				// count suggests.
				for (i = 0; i < backupSets.Length && keepCount < cleanUpRules.LastBackupCount; i++)
				{
					if (backupSets[i].IsBackupComplete)
					{
						if (backupSets[i].MarkedForDeletion == MarkMode.MarkedByRule)
						{
							backupSets[i].MarkedForDeletion = MarkMode.Unmarked;
							// The later windows are anchored at the date of the oldest set
							// released here, so the hourly rule starts below the kept latest
							// backups rather than at startDate. If none is released, endDate stays
							// at startDate.
							endDate = backupSets[i].BackupDate;
						}
						if (!backupSets[i].IsMarkedForDeletion)
						{
							keepCount++;
						}
					}
				}
				markedRanges.LastBackupStartDate = endDate;
				markedRanges.LastBackupKeepCount = keepCount;
			}

			DateTime newEndDate;
			int validCount;

			if (cleanUpRules.IsHourlyBackupsEnabled)
			{
				// beginning of current hour
				newEndDate = new DateTime(endDate.Year, endDate.Month, endDate.Day, endDate.Hour, 0, 0);
				// The first window is the whole hour containing endDate. For example, 14:37 gives
				// the window from 14:00 to 15:00, so it covers the rest of the current hour.
				endDate = newEndDate.AddHours(1);

				markedRanges.HourlyBackupEndDate = endDate;
				validCount = 0;
				for (i = 0; i < cleanUpRules.HourlyBackupCount; i++)
				{
					// startDate is reused as the running window start. After all rules it holds
					// the oldest window start, which the RemoveOlderBackups step and StartDate
					// rely on.
					startDate = endDate.AddHours(-1);
					validCount += PreserveSelectedOfRange(startDate, endDate, cleanUpRules.HourlyPerCount, backupSets);
					// continue with next range... may overlap a little for rare cases with days increased/decreased by the user
					endDate = startDate;
				}
				markedRanges.HourlyBackupStartDate = endDate;
				markedRanges.HourlyBackupKeepCount = validCount;
			}

			if (cleanUpRules.IsDailyBackupsEnabled)
			{
				// beginning of current day
				newEndDate = endDate.Date;
				// Continues from where the hourly windows stopped. The day containing that point
				// is counted again, so the windows can overlap with the hourly ones.
				endDate = newEndDate.AddDays(1);

				markedRanges.DailyBackupEndDate = endDate;
				validCount = 0;
				for (i = 0; i < cleanUpRules.DailyBackupCount; i++)
				{
					startDate = endDate.AddDays(-1);
					validCount += PreserveSelectedOfRange(startDate, endDate, cleanUpRules.DailyPerCount, backupSets);
					// continue with next range... may overlap a little for rare cases with days increased/decreased by the user
					endDate = startDate;
				}
				markedRanges.DailyBackupStartDate = endDate;
				markedRanges.DailyBackupKeepCount = validCount;
			}

			if (cleanUpRules.IsWeeklyBackupsEnabled)
			{
				// beginning of the monday following the next sunday
				endDate = endDate.Date;
				// Moves forward to Sunday (or stays on it), then one day on, so weeks run from
				// Monday 00:00 to Monday 00:00. For example, Wednesday 2nd gives an end of Monday
				// 7th.
				while (!endDate.DayOfWeek.Equals(DayOfWeek.Sunday))
				{
					endDate = endDate.AddDays(1);
				}
				endDate = endDate.AddDays(1);

				markedRanges.WeeklyBackupEndDate = endDate;
				validCount = 0;
				for (i = 0; i < cleanUpRules.WeeklyBackupCount; i++)
				{
					startDate = endDate.AddDays(-7);
					validCount += PreserveSelectedOfRange(startDate, endDate, cleanUpRules.WeeklyPerCount, backupSets);
					// continue with next range... may overlap a little for rare cases with days increased/decreased by the user
					endDate = startDate;
				}
				markedRanges.WeeklyBackupStartDate = endDate;
				markedRanges.WeeklyBackupKeepCount = validCount;
			}

			if (cleanUpRules.IsMonthlyBackupsEnabled)
			{
				// beginning of current month
				newEndDate = new DateTime(endDate.Year, endDate.Month, 1, 0, 0, 0);
				// For example, 15 March gives a window from 1 March to 1 April. AddMonths handles
				// months of different lengths.
				endDate = newEndDate.AddMonths(1);

				markedRanges.MonthlyBackupEndDate = endDate;
				validCount = 0;
				for (i = 0; i < cleanUpRules.MonthlyBackupCount; i++)
				{
					startDate = endDate.AddMonths(-1);
					validCount += PreserveSelectedOfRange(startDate, endDate, cleanUpRules.MonthlyPerCount, backupSets);
					// continue with next range... may overlap a little for rare cases with days increased/decreased by the user
					endDate = startDate;
				}
				markedRanges.MonthlyBackupStartDate = endDate;
				markedRanges.MonthlyBackupKeepCount = validCount;
			}

			if (cleanUpRules.IsAnnualBackupsEnabled)
			{
				// beginning of current year
				newEndDate = new DateTime(endDate.Year, 1, 1, 0, 0, 0);
				endDate = newEndDate.AddYears(1);

				markedRanges.AnnualBackupEndDate = endDate;
				validCount = 0;
				for (i = 0; i < cleanUpRules.AnnualBackupCount; i++)
				{
					startDate = endDate.AddYears(-1);
					validCount += PreserveSelectedOfRange(startDate, endDate, cleanUpRules.AnnualPerCount, backupSets);
					// continue with next range... may overlap a little for rare cases with days increased/decreased by the user
					endDate = startDate;
				}
				markedRanges.AnnualBackupStartDate = endDate;
				markedRanges.AnnualBackupKeepCount = validCount;
			}

			// Sets older than the oldest window are kept only while RemoveOlderBackups is off.
			// With no rule enabled, startDate is still the original argument, so every earlier set
			// is kept.
			if (!cleanUpRules.RemoveOlderBackups)
			{
				foreach (BackupSetTO backupSet in backupSets)
				{
					if (backupSet.IsBackupComplete)
					{
						newEndDate = backupSet.BackupDate;
						if (newEndDate.CompareTo(startDate) < 0)
						{
							if (backupSet.MarkedForDeletion == MarkMode.MarkedByRule)
							{
								backupSet.MarkedForDeletion = MarkMode.Unmarked;
							}
						}
					}
				}
			}

			markedRanges.StartDate = startDate;
			return markedRanges;
		}

		/// <summary>
		/// Ensures at least preserveCount sets in [startDate, endDate) are not marked for deletion,
		/// and returns how many are. Sets already kept count toward the quota, and it only ever
		/// releases MarkedByRule sets.
		/// </summary>
		private static int PreserveSelectedOfRange(DateTime startDate, DateTime endDate, int preserveCount, IEnumerable<BackupSetTO> backupSets)
		{
			double millisFromStart;
			int i, result;
			DateTime date;

			double minutes, millis;
			DateTime testDate;

			BackupSetTO matchBackupSet;

			minutes = endDate.Subtract(startDate).TotalMinutes;
			result = 0;
			// count the not deleted, found ones:
			foreach (BackupSetTO backupSet in backupSets)
			{
				if (backupSet.IsBackupComplete)
				{
					date = backupSet.BackupDate;
					if (date.CompareTo(startDate) >= 0)
					{
						date = backupSet.BackupDate;
						if (date.CompareTo(endDate) < 0)
						{
							if (!backupSet.IsMarkedForDeletion)
							{
								result++;
							}
						}
					}
				}
			}
			// Extra sets kept by an earlier rule are not marked again. A window may report more
			// than preserveCount.
			if (result >= preserveCount)
			{
				return result;
			}
			preserveCount -= result;
			// for every missing interval: pick the rule-marked one that is nearest to the interval start
			for (i = 0; i < preserveCount; i++)
			{

				// The window is split into preserveCount equal slots. For example, 60 minutes with
				// 3 missing gives targets at +0, +20 and +40 minutes, and the closest rule-marked
				// set is released for each one.
				testDate = startDate.AddMinutes(minutes / preserveCount * i);

				matchBackupSet = null;
				millisFromStart = Double.MaxValue;
				foreach (BackupSetTO backupSet in backupSets)
				{
					if (backupSet.IsBackupComplete)
					{
						date = backupSet.BackupDate;
						if (date.CompareTo(startDate) >= 0)
						{
							date = backupSet.BackupDate;
							if (date.CompareTo(endDate) < 0)
							{
								date = backupSet.BackupDate;
								// The value is in seconds even though the name says millis. Only
								// the comparison matters, so the unit does not change the result.
								millis = Math.Abs(date.Subtract(testDate).TotalSeconds);
								if (millis < millisFromStart)
								{
									// Only rule-marked sets can be chosen, and a released set is
									// then Unmarked, so the same set is never picked twice. If a
									// slot finds none, it adds nothing to the result.
									if (backupSet.MarkedForDeletion == MarkMode.MarkedByRule)
									{
										millisFromStart = millis;
										matchBackupSet = backupSet;
									}
								}
							}
						}
					}
				}
				if (matchBackupSet != null)
				{
					matchBackupSet.MarkedForDeletion = MarkMode.Unmarked;
					result++;
				}
			}

			return result;
		}
	}
}
