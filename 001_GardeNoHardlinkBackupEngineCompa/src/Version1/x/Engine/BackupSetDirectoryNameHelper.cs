/*
 * Turns a naming rule such as "{YEAR}-{MONTH}-{DAY}{IF:HAS.BACKUPNAME} {BACKUPNAME}{ENDIF}" into a
 * directory name for a new backup set. BackupDirectoryName hands the rule to the ReplaceVariables
 * extension with "{", "}", ":" and "," as its markers, and uses ReplaceBackupSetNameVariable as
 * the callback for each variable. The callback resolves date parts and the name from the new set's
 * info. IF, ELSE and ENDIF switch the controller's IsAddingText flag so that text in a false
 * branch is dropped. Conditions about existing backups are answered by counting the
 * ExistingBackupSets whose creation date falls in the same period as the new set.
 */
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;
using System;
using System.Collections.Generic;

namespace GardeNo.HardlinkBackup.Engine.Compatibility.Version1.x.Engine {
    public class BackupSetDirectoryNameHelper {

        /// <summary>
        /// existingBackupSets is not checked. Calling with no sets gives an empty params array, so
        /// every EXISTS condition is false and the default rule produces only year, month, day and
        /// the optional name.
        /// </summary>
        public BackupSetDirectoryNameHelper(String backupNamePattern, BackupSetInfo backupSetInfo, params BackupSet[] existingBackupSets) {
            ArgumentChecker.CheckNotNull(backupNamePattern, "backupNamePattern");
            ArgumentChecker.CheckNotNull(backupSetInfo, "backupSetInfo");
            this.CurrentbackupSetInfo = backupSetInfo;
            this.BackupNamePattern = backupNamePattern;
            this.ExistingBackupSets = existingBackupSets;
        }

        /// <summary>
        /// Gets or sets the backup naming rule / patter.
        /// </summary>
        public string BackupNamePattern { get; set; }

        /// <summary>
        /// Gets or sets the backup set info.
        /// </summary>
        public BackupSetInfo CurrentbackupSetInfo { get; set; }

        /// <summary>
        /// Gets or sets existing backup sets.
        /// </summary>
        public BackupSet[] ExistingBackupSets { get; set; }

        /// <summary>
        /// Gets the calculated backup directory name (not the full path).
        /// </summary>
        public string BackupDirectoryName {
            get {
                // A fresh stack is passed on every read, so conditional state never carries over
                // between evaluations; the callback gets it back through controller.Context.
                return BackupNamePattern.ReplaceVariables("{", "}", ":", ",",
                    new ReplaceStringVariableDelegate(ReplaceBackupSetNameVariable),
                    new Stack<bool[]>()
                );
            }
        }

        /// <summary>
        /// Resolves YEAR to current year, MONTH to
        /// current month, DAY to current day,
        /// HOUR to current hour, MINUTE to
        /// current minute, SECOND to current second, BACKUPNAME to
        /// backup name (if exists).
        /// </summary>
        private string ReplaceBackupSetNameVariable(StringVariable stringVariable, IStringReplacementController controller) {
            // Holds one frame per open IF: the frame is {condition, IsAddingText as it was before
            // that IF}.
            Stack<bool[]> ifThenStatusStack = (Stack<bool[]>)controller.Context;

            // Value variables are resolved only while text is being added. Inside a false branch
            // they fall through every case, and the final check returns null for them.
            if (controller.IsAddingText) {
                switch (stringVariable.Name) {
                    case "DAY":
                        // These formats use the current culture, so DAYOFWEEK and the MONTH.NAME
                        // forms follow it. HOUR is on the 24-hour clock, so at 14:05:09 HOUR,
                        // MINUTE and SECOND give 14, 05 and 09.
                        return CurrentbackupSetInfo.BackupDate.ToString("dd");
                    case "DAYOFWEEK":
                        return CurrentbackupSetInfo.BackupDate.ToString("ddd");
                    case "DAYOFWEEK.FULL":
                        return CurrentbackupSetInfo.BackupDate.ToString("dddd");
                    case "MONTH":
                        return CurrentbackupSetInfo.BackupDate.ToString("MM");
                    case "MONTH.NAME":
                        return CurrentbackupSetInfo.BackupDate.ToString("MMM");
                    case "MONTH.NAME.FULL":
                        return CurrentbackupSetInfo.BackupDate.ToString("MMMM");
                    case "HOUR":
                        return CurrentbackupSetInfo.BackupDate.ToString("HH");
                    case "MINUTE":
                        return CurrentbackupSetInfo.BackupDate.ToString("mm");
                    case "SECOND":
                        return CurrentbackupSetInfo.BackupDate.ToString("ss");
                    case "YEAR.SHORT":
                        return CurrentbackupSetInfo.BackupDate.ToString("yy");
                    case "YEAR":
                        return CurrentbackupSetInfo.BackupDate.ToString("yyyy");
                    case "BACKUPNAME":
                        // A null name becomes an empty string, so the token vanishes instead of
                        // being kept.
                        return !string.IsNullOrEmpty(CurrentbackupSetInfo.BackupName) ? CurrentbackupSetInfo.BackupName : "";
                }
            }

            // Control variables are handled whether or not text is being added, so the frames for
            // nested IFs are still pushed and popped inside skipped branches.
            switch (stringVariable.Name) {
                case "IF":
                    // An IF needs exactly one argument. With any other count it pushes no frame
                    // and, while adding, is kept as its ReplaceString.
                    if (stringVariable.Arguments.Length == 1) {
                        bool val = false;
                        switch (stringVariable.Arguments[0]) {
                            case "HAS.BACKUPNAME":
                                val = !string.IsNullOrEmpty(CurrentbackupSetInfo.BackupName);
                                break;
                            case "EXISTS.BACKUP.YEAR":
                                val = (CountExistingBackupsInYear(CurrentbackupSetInfo.BackupDate) > 0);
                                break;
                            case "EXISTS.BACKUP.MONTH":
                                val = (CountExistingBackupsInMonth(CurrentbackupSetInfo.BackupDate) > 0);
                                break;
                            case "EXISTS.BACKUP.WEEK":
                                val = (CountExistingBackupsInWeek(CurrentbackupSetInfo.BackupDate) > 0);
                                break;
                            case "EXISTS.BACKUP.DAY":
                                val = (CountExistingBackupsInDay(CurrentbackupSetInfo.BackupDate) > 0);
                                break;
                            case "EXISTS.BACKUP.HOUR":
                                val = (CountExistingBackupsInHour(CurrentbackupSetInfo.BackupDate) > 0);
                                break;
                            case "EXISTS.BACKUP.MINUTE":
                                val = (CountExistingBackupsInMinute(CurrentbackupSetInfo.BackupDate) > 0);
                                break;
                            // An unknown condition also pushes no frame; while adding, the token
                            // is kept as its ReplaceString.
                            default:
                                if (!controller.IsAddingText) {
                                    return null;
                                }
                                else {
                                    return stringVariable.ReplaceString;
                                }
                        }
                        // For nesting, an IF inside a false branch records false as its outer
                        // state and keeps IsAddingText false even when val is true. In the default
                        // rule with no set on that day, the outer IF turns adding off. The inner
                        // EXISTS.BACKUP.MINUTE frame stores false as its outer state, so its ENDIF
                        // restores false, and only the outer ENDIF restores true.
                        ifThenStatusStack.Push(new[] { val, controller.IsAddingText });
                        controller.IsAddingText = controller.IsAddingText && val;
                        return null;
                    }
                    else {
                        // error, this should never happen, so just add text
                        if (controller.IsAddingText) { return stringVariable.ReplaceString; } else { return null; }
                    }
                case "ELSE":
                    if (ifThenStatusStack.Count > 0) {
                        bool[] stat = ifThenStatusStack.Pop();
                        // The flipped condition is pushed back, so a second ELSE would flip it
                        // again. The branch is shown only if the enclosing state was adding, so an
                        // ELSE under a false outer IF stays hidden.
                        stat[0] = !stat[0];
                        ifThenStatusStack.Push(stat);
                        controller.IsAddingText = (stat[1] ? stat[0] : false);
                        return null;
                    }
                    else {
                        // With no open IF, an ELSE, and likewise an ENDIF below, is treated like
                        // an unknown variable and kept as text while adding.
                        if (controller.IsAddingText) { return stringVariable.ReplaceString; } else { return null; }
                    }
                case "ENDIF":
                    // restore setting from previous stack or do nothing
                    if (ifThenStatusStack.Count > 0) {
                        // Pops the frame and restores the state from before its IF, which also
                        // closes any ELSE branch.
                        bool[] stat = ifThenStatusStack.Pop();
                        controller.IsAddingText = stat[1];
                        return null;
                    }
                    else {
                        if (controller.IsAddingText) { return stringVariable.ReplaceString; } else { return null; }
                    }
            }

            // Any other name is unknown: it is dropped inside a false branch and otherwise
            // replaced by its ReplaceString.
            if (!controller.IsAddingText) {
                return null;
            }
            return stringVariable.ReplaceString;
        }

        /// <summary>
        /// Counts existing backups in the specified year.
        /// </summary>
        /// <returns>Number of backups in the year.</returns>
        private int CountExistingBackupsInYear(DateTime time) {
            int count = 0;
            foreach (var item in ExistingBackupSets) {
                // Only the calendar year is compared, so every set from any month of that year
                // counts.
                if (item.CreationDate.Year == time.Year)
                    count++;
            }
            return count;
        }

        /// <summary>
        /// Counts existing backups in the specified month.
        /// </summary>
        /// <returns>Number of backups in the month.</returns>
        private int CountExistingBackupsInMonth(DateTime time) {
            int count = 0;
            foreach (var item in ExistingBackupSets) {
                if (item.CreationDate.Year == time.Year && item.CreationDate.Month == time.Month)
                    count++;
            }
            return count;
        }

        /// <summary>
        /// Counts existing backups in the specified week.
        /// </summary>
        /// <returns>Number of backups in the week.</returns>
        private int CountExistingBackupsInWeek(DateTime time) {
            int count = 0;
            foreach (var item in ExistingBackupSets) {
                // Requiring the same Year splits a week that spans the turn of the year: sets on
                // its days before the new year are not counted for a new set after it.
                if (item.CreationDate.Year == time.Year && GetWeekNumber(item.CreationDate) == GetWeekNumber(time))
                    count++;
            }
            return count;
        }

        private static Int32 GetWeekNumber(DateTime date) {
            // Weeks start on Monday, and week 1 is the first week with at least four days in the
            // year, computed with the current culture's calendar.
            var cal = System.Globalization.CultureInfo.CurrentCulture.Calendar;
            // determine correct week of year
            return cal.GetWeekOfYear(date, System.Globalization.CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
        }

        /// <summary>
        /// Counts existing backups in the specified day.
        /// </summary>
        /// <returns>Number of backups in the day.</returns>
        private int CountExistingBackupsInDay(DateTime time) {
            int count = 0;
            foreach (var item in ExistingBackupSets) {
                // Comparing the Date parts ignores the time of day, so any set from the same
                // calendar day counts.
                if (item.CreationDate.Date.Equals(time.Date))
                    count++;
            }
            return count;
        }

        /// <summary>
        /// Counts existing backups in the specified hour.
        /// </summary>
        /// <returns>Number of backups in the hour.</returns>
        private int CountExistingBackupsInHour(DateTime time) {
            int count = 0;
            foreach (var item in ExistingBackupSets) {
                if (item.CreationDate.Date.Equals(time.Date) && item.CreationDate.Hour == time.Hour)
                    count++;
            }
            return count;
        }

        /// <summary>
        /// Counts existing backups in the specified minute.
        /// </summary>
        /// <returns>Number of backups in the minute.</returns>
        private int CountExistingBackupsInMinute(DateTime time) {
            int count = 0;
            foreach (var item in ExistingBackupSets) {
                // Seconds are ignored: a set at 14:05:50 counts for a new set at 14:05:09 on the
                // same day, and that match is what makes the default rule append seconds.
                if (item.CreationDate.Date.Equals(time.Date) && item.CreationDate.Hour == time.Hour && item.CreationDate.Minute == time.Minute)
                    count++;
            }
            return count;
        }
    }
}
