/*
 * Turns a backup name pattern into a directory name for a new backup set. It expands variables
 * from the set's backup date, the machine name and the backup name, and evaluates conditional
 * blocks against the backup sets that already exist. The public instance holds only the pattern
 * and the culture; each CalculateBackupDirectoryName call builds a private helper bound to one
 * backup set and its existing sets, then hands ReplaceVariable to the ReplaceVariables string
 * extension. Nested if, else and fi markers share a stack of flag pairs, passed as the
 * controller's context, that switches text output on and off.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using GardeNo.HardlinkBackup.Engine;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;

namespace GardeNo.HardlinkBackup.Engine.TO
{
    public class BackupSetDirectoryNameHelper
    {
        /// <summary>
        /// The set being named and the sets it is compared with. The public constructors bind empty
        /// placeholders here, which the public CalculateBackupDirectoryName does not read because
        /// it works on a new helper.
        /// </summary>
        private readonly BackupSetTO backupSet;
        private readonly BackupSetTO[] existingBackupSets;

        /// <summary>
        /// Formats the date variables and is copied into each per-call helper; week numbers ignore
        /// it and use the current culture's calendar.
        /// </summary>
        private CultureInfo cultureInfo = CultureInfo.CurrentCulture;

        private string backupNamePattern;

        /// <summary>
        /// Checks only for null; the BackupNamePattern setter additionally rejects blank patterns.
        /// </summary>
        private BackupSetDirectoryNameHelper(string backupNamePattern, BackupSetTO backupSet, params BackupSetTO[] existingBackupSets)
        {
            ArgumentChecker.CheckNotNull(backupNamePattern, "backupNamePattern");
            ArgumentChecker.CheckNotNull(backupSet, "backupSet");

            this.backupSet = backupSet;
            this.backupNamePattern = backupNamePattern;
            this.existingBackupSets = existingBackupSets;
        }

        public BackupSetDirectoryNameHelper(string backupNamePattern) : this(backupNamePattern, new BackupSetTO(), new BackupSetTO[0])
        {
        }

        public BackupSetDirectoryNameHelper() : this("default")
        {
        }

        public CultureInfo CultureInfo
        {
            get
            {
                return this.cultureInfo;
            }
            set
            {
                this.cultureInfo = value;
            }
        }

        public string BackupNamePattern
        {
            get
            {
                return this.backupNamePattern;
            }
            set
            {
                ArgumentChecker.CheckNotNull(value, "BackupNamePattern");
                ArgumentChecker.CheckTrue(!string.IsNullOrWhiteSpace(value), "backup name pattern can not be empty string!");
                this.backupNamePattern = value;
            }
        }

        /// <summary>
        /// Creates a helper bound to backupSet and existingBackupSets with this instance's pattern
        /// and culture, so the instance itself keeps no per-call state.
        /// </summary>
        public string CalculateBackupDirectoryName(BackupSetTO backupSet, params BackupSetTO[] existingBackupSets)
        {
            BackupSetDirectoryNameHelper x = new BackupSetDirectoryNameHelper(this.backupNamePattern, backupSet, existingBackupSets);
            x.CultureInfo = this.cultureInfo;
            return x.CalculateBackupDirectoryName();
        }

        /// <summary>
        /// Passes brace and bracket delimiter pairs and a fresh, empty condition stack as context,
        /// so each expansion starts with no open if block.
        /// </summary>
        private string CalculateBackupDirectoryName()
        {
            return BackupNamePattern.ReplaceVariables(
                "{", "}", "[", "]", new ReplaceStringVariableDelegate(this.ReplaceVariable), new Stack<bool[]>());
        }

        /// <summary>
        /// Text variables are expanded only while output is on; otherwise they fall through to the
        /// second switch and yield null. The date variables use fixed patterns with literal hyphens
        /// and underscores. An unknown variable, an if without exactly one argument, or an unknown
        /// condition yields the variable's ReplaceString while output is on and null while it is
        /// off.
        /// </summary>
        private string ReplaceVariable(StringVariable variable, IStringReplacementController controller)
        {
            Stack<bool[]> condValues = (Stack<bool[]>)controller.Context;

            if (controller.IsAddingText)
            {
                switch (variable.Name)
                {
                    case "day":
                        return this.backupSet.BackupDate.ToString("yy-MM-dd", this.cultureInfo);
                    case "second":
                        return this.backupSet.BackupDate.ToString("HH_mm_ss", this.cultureInfo);
                    case "minute":
                        return this.backupSet.BackupDate.ToString("HH_mm", this.cultureInfo);
                    case "hour":
                        return this.backupSet.BackupDate.ToString("HH", this.cultureInfo);
                    case "time":
                        return this.backupSet.BackupDate.ToString("yy-MM-dd_HH_mm", this.cultureInfo);
                    case "week_of_year":
                        // Uses the same week number as the week_of_year condition.
                        return this.backupSet.BackupDate.ToString("yyyy", this.cultureInfo) + "_" + GetWeek(this.backupSet.BackupDate).ToString("00", this.cultureInfo);
                    case "month":
                        return this.backupSet.BackupDate.ToString("yyyy-MM", this.cultureInfo);
                    case "year":
                        return this.backupSet.BackupDate.ToString("yyyy", this.cultureInfo);
                    case "working_day":
                        // The abbreviated day name comes from the culture, so this text changes
                        // with CultureInfo.
                        return this.backupSet.BackupDate.ToString("yyyy_MM_dd_ddd", this.cultureInfo);
                    case "machine":
                        return Environment.MachineName;
                    case "name":
                        // Yields the pending set's BackupName, or an empty string when that is
                        // null or empty.
                        if (!string.IsNullOrEmpty(this.backupSet.BackupName))
                            return this.backupSet.BackupName;
                        else
                            return string.Empty;
                }
            }

            switch (variable.Name)
            {
                // An if condition is true when at least one existing set shares the period named
                // by the argument with the new set's date, or, for name, when the set has a backup
                // name. The if pushes the pair (condition, output state before the if) and leaves
                // output on only if both are true, so an if nested inside a block that is off
                // stays off whatever its condition.
                case "if":
                    {
                        if (variable.Arguments.Length != 1)
                        {
                            return controller.IsAddingText ? variable.ReplaceString : null;
                        }

                        bool newParam = false;

                        switch (variable.Arguments[0])
                        {
                            case "year":
                                newParam = this.CountExistingWithYear(this.backupSet.BackupDate) > 0;
                                break;
                            case "month":
                                newParam = this.CountExistingWithMonth(this.backupSet.BackupDate) > 0;
                                break;
                            case "week_of_year":
                                newParam = this.CountExistingWithSameWeek(this.backupSet.BackupDate) > 0;
                                break;
                            case "working_day":
                                newParam = this.CountExistingWithSameWorkingDay(this.backupSet.BackupDate) > 0;
                                break;
                            case "hour":
                                newParam = this.CountExistingWithSameHour(this.backupSet.BackupDate) > 0;
                                break;
                            case "minute":
                                newParam = this.CountExistingWithSameMinute(this.backupSet.BackupDate) > 0;
                                break;
                            case "name":
                                newParam = !string.IsNullOrEmpty(this.backupSet.BackupName);
                                break;
                            default:
                                if (controller.IsAddingText)
                                    return variable.ReplaceString;
                                return null;
                        }

                        // Example: an outer if with a true condition pushes (true, true) and
                        // output stays on. An inner if with a false condition pushes (false, true)
                        // and output turns off. The inner else flips this to (true, true) and
                        // output turns on. The inner fi pops it and output returns to the outer on
                        // state.
                        condValues.Push(new[] { newParam, controller.IsAddingText });

                        controller.IsAddingText = controller.IsAddingText && newParam;

                        return null;
                    }
                // Flips the innermost stored condition in place and recomputes output from the
                // saved outer state, so the else branch emits only when the outer block was
                // emitting and the condition was false. With no open if, the marker is treated
                // like an unknown variable.
                case "else":
                    {
                        if (condValues.Count > 0)
                        {
                            bool[] t = condValues.Pop();
                            t[0] = !t[0];
                            condValues.Push(t);

                            controller.IsAddingText = t[1] && t[0];
                        }
                        else
                        {
                            if (controller.IsAddingText)
                                return variable.ReplaceString;
                            return null;
                        }
                        return null;
                    }
                // Closes the innermost block by popping it and restoring the output state its if
                // saved; an unmatched fi is treated like an unknown variable.
                case "fi":
                    {
                        if (condValues.Count > 0)
                        {
                            bool[] t = condValues.Pop();
                            controller.IsAddingText = t[1];
                        }
                        else
                        {
                            if (controller.IsAddingText)
                                return variable.ReplaceString;
                            return null;
                        }
                        return null;
                    }
                default:
                    {
                        if (controller.IsAddingText)
                            return variable.ReplaceString;
                        return null;
                    }
            }
        }

        /// <summary>
        /// Counts existing sets dated in the same calendar year; the year condition only asks
        /// whether the count is above zero.
        /// </summary>
        private int CountExistingWithYear(DateTime date)
        {
            int c = 0;
            foreach (BackupSetTO existingBackupSet in this.existingBackupSets)
            {
                if (existingBackupSet.BackupDate.Year == date.Year) c++;
            }
            return c;
        }

        /// <summary>
        /// Requires the same year as well as the same month number, so the same month in different
        /// years does not match.
        /// </summary>
        private int CountExistingWithMonth(DateTime date)
        {
            int c = 0;
            foreach (BackupSetTO existingBackupSet in this.existingBackupSets)
            {
                if (existingBackupSet.BackupDate.Year == date.Year)
                {
                    if (existingBackupSet.BackupDate.Month == date.Month) c++;
                }
            }
            return c;
        }

        /// <summary>
        /// Requires the same calendar year as well as the same week number, so dates in different
        /// years never match even when they fall in one week.
        /// </summary>
        private int CountExistingWithSameWeek(DateTime date)
        {
            int c = 0;
            foreach (BackupSetTO existingBackupSet in this.existingBackupSets)
            {
                if (existingBackupSet.BackupDate.Year == date.Year && GetWeek(existingBackupSet.BackupDate) == GetWeek(date))
                    c++;
            }
            return c;
        }

        /// <summary>
        /// Week number by the first-four-day rule with Monday as the first day, taken from the
        /// current culture's calendar; it ranges from 1 to 53 and the week_of_year variable prints
        /// it with two digits, so week 7 appears as 07.
        /// </summary>
        private static int GetWeek(DateTime date)
        {
            return CultureInfo.CurrentCulture.Calendar.GetWeekOfYear(date, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
        }

        /// <summary>
        /// Matches on the calendar date alone; the day of the week plays no part.
        /// </summary>
        private int CountExistingWithSameWorkingDay(DateTime date)
        {
            int c = 0;
            foreach (BackupSetTO existingBackupSet in this.existingBackupSets)
            {
                if (existingBackupSet.BackupDate.Date.Equals(date.Date)) c++;
            }
            return c;
        }

        /// <summary>
        /// Same calendar date and hour; minutes and seconds are ignored.
        /// </summary>
        private int CountExistingWithSameHour(DateTime date)
        {
            int c = 0;
            foreach (BackupSetTO existingBackupSet in this.existingBackupSets)
            {
                if (existingBackupSet.BackupDate.Date.Equals(date.Date))
                {
                    if (existingBackupSet.BackupDate.Hour == date.Hour) c++;
                }
            }
            return c;
        }

        /// <summary>
        /// Same calendar date, hour and minute; seconds are ignored, so any existing backup within
        /// that minute makes the minute condition true.
        /// </summary>
        private int CountExistingWithSameMinute(DateTime date)
        {
            int c = 0;
            foreach (BackupSetTO existingBackupSet in this.existingBackupSets)
            {
                if (existingBackupSet.BackupDate.Date.Equals(date.Date))
                {
                    if (existingBackupSet.BackupDate.Hour == date.Hour)
                    {
                        if (existingBackupSet.BackupDate.Minute == date.Minute) c++;
                    }
                }
            }
            return c;
        }
    }
}
