/*
 * Stores the scheduling settings of each backup definition as a Windows Task Scheduler task and
 * reads them back, using the Microsoft.Win32.TaskScheduler wrapper. Each public call opens and
 * disposes its own TaskService and gets the task folder from GetTaskFolder. That folder is a
 * dedicated subfolder when the scheduler supports version 1.2, otherwise the root folder. Saving
 * deletes any task with the name derived from the file and, in TimeSchedule mode, registers a new
 * one built by FillDefinitionImpl, which marks it through Author and stores the file path in Data.
 * Loading reads the principal, the first trigger and the settings back into a SchedulingTO, while
 * listing, next-run lookup and removal match tasks by Author and Data. The executable path is the
 * only instance state, and it must be set through SetApplicationFileName before any save, because
 * every registered action runs that path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;
using GardeNo.Logging;
using GardeNo.Utilities;
using GardeNo.Win32;
using Microsoft.Win32.TaskScheduler;

namespace GardeNo.HardlinkBackup.Engine.Service.Server
{
    /// <summary>
    /// Implementation of the <see cref="ISchedulingService"/>.
    /// </summary>
    [global::System.ServiceModel.ServiceBehavior(
        InstanceContextMode = global::System.ServiceModel.InstanceContextMode.Single,
        ConcurrencyMode = global::System.ServiceModel.ConcurrencyMode.Multiple,
        UseSynchronizationContext = false,
        IncludeExceptionDetailInFaults = true)]
    public class SchedulingService : ISchedulingService
    {
        /// <summary>
        /// Define the used taskfolder.
        /// </summary>
        public const string HARDLINK_BACKUP_TASKFOLDER = "HardlinkBackup";

        /// <summary>
        /// Define the identifier of the own tasks.
        /// </summary>
        public const string HARDLINK_BACKUP_TASKSOURCE = "HardlinkBackup";

        /// <summary>
        /// Your friendly local system.
        /// </summary>
        public const string SYSTEM_USERNAME = "SYSTEM";

        /// <summary>
        /// Path of the executable that scheduled tasks start, also used to derive their working
        /// directory. It is null until SetApplicationFileName runs, and the ServiceBehavior makes
        /// one instance serve every caller, so all sessions share it.
        /// </summary>
        private string application;

        /// <summary>
        /// the ctor.
        /// </summary>
        public SchedulingService()
        {
        }

        /// <summary>
        /// Method to set the local file name of the application.
        /// </summary>
        /// <param name="applicationName">File name of the application.</param>
        public void SetApplicationFileName(string applicationName)
        {
            // The value is read only when a task definition is filled. Tasks registered earlier
            // keep the path they were saved with until they are saved again.
            this.application = applicationName;
        }

        /// <summary>
        /// Load scheduling information of the definition.
        /// </summary>
        /// <param name="fileName">Filename of the definition.</param>
        /// <param name="scheduling">Default <see cref="SchedulingTO"/>.</param>
        /// <returns>filled <see cref="SchedulingTO"/></returns>
        public SchedulingTO LoadFromScheduler(string fileName, SchedulingTO scheduling)
        {
            // A null file name skips the scheduler entirely and hands back the given object
            // unchanged.
            if (fileName != null)
            {
                // Captured first because LoadFromSchedulerImpl switches the mode to TimeSchedule
                // before it reads the task details, and it may fail after that.
                var oldMode = scheduling.SchedulingMode;
                try
                {
                    this.LoadFromSchedulerImpl(fileName, scheduling);
                }
                catch (Exception ex)
                {
                    Logger.Exception(ex, "LoadFromScheduler");
                    // On failure the mode goes back to what the caller passed, except that a
                    // TimeSchedule mode becomes None. For example, old mode None, then the task is
                    // found, then a cast fails while reading the trigger: the mode ends as None.
                    // Fields assigned before the failure keep their new values.
                    scheduling.SchedulingMode = oldMode == SchedulingMode.TimeSchedule ? SchedulingMode.None : oldMode;
                }
            }

            // The same instance passed in is filled in place and returned.
            return scheduling;
        }

        /// <summary>
        /// Save scheduling information of the definition to the Windows Task Scheduler.
        /// </summary>
        /// <param name="fileName">Filename of the definition.</param>
        /// <param name="scheduling">Filled <see cref="SchedulingTO"/>.</param>
        public void SaveToScheduler(string fileName, SchedulingTO scheduling)
        {
            // Unlike the other public methods, failures here are not swallowed. Each one is logged
            // and rethrown wrapped in a SchedulingException.
            try
            {
                this.SaveToSchedulerImpl(fileName, scheduling);
            }
            catch (global::System.Runtime.InteropServices.COMException ex)
            {
                Logger.Exception(ex, "SaveToScheduler");
                // A COM failure passes its HRESULT from ErrorCode into the exception, so callers
                // can tell scheduler errors apart.
                throw new SchedulingException(ex.ErrorCode, fileName, null, ex);
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, "SaveToScheduler");
                // Any other failure is reported with error code 0.
                throw new SchedulingException(0, fileName, null, ex);
            }
        }

        /// <summary>
        /// Remove scheduling information of the definition from the Windows Task Scheduler.
        /// </summary>
        /// <param name="fileName">Filename of the definition.</param>
        /// <returns>Operation successful?</returns>
        public bool RemoveFromScheduler(string fileName)
        {
            // Returns false for a null name without opening the scheduler.
            if (fileName == null)
            {
                return false;
            }

            try
            {
                using (var ts = new TaskService())
                {
                    var folder = this.GetTaskFolder(ts);
                    // Matches on the stored Data rather than on the derived task name. Only the
                    // first matching task is deleted before returning true.
                    foreach (var task in folder.Tasks)
                    {
                        // The Author check skips tasks in the folder that FillDefinitionImpl did
                        // not create.
                        if (object.Equals(task.Definition.RegistrationInfo.Author, HARDLINK_BACKUP_TASKSOURCE))
                        {
                            var data = task.Definition.Data;
                            // string.Equals here is ordinal and case-sensitive, so the path must
                            // match the saved Data exactly.
                            if (!string.IsNullOrEmpty(data) && data.Equals(fileName))
                            {
                                folder.DeleteTask(task.Name, true);
                                return true;
                            }
                        }
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                // Every error is turned into false, the same result as when no task is found.
                Logger.Exception(ex, "GetAllScheduledBackups");
                return false;
            }
        }

        /// <summary>
        /// Get a list of all scheduled backups.
        /// </summary>
        /// <returns>List of filled <see cref="ScheduledBackupTO"/></returns>
        public ScheduledBackupTO[] GetAllScheduledBackups()
        {
            // Results gathered before an exception are still returned, because the catch only
            // logs.
            var result = new List<ScheduledBackupTO>();
            try
            {
                using (var ts = new TaskService())
                {
                    var folder = this.GetTaskFolder(ts);
                    foreach (var task in folder.Tasks)
                    {
                        if (object.Equals(task.Definition.RegistrationInfo.Author, HARDLINK_BACKUP_TASKSOURCE))
                        {
                            var data = task.Definition.Data;
                            // Own tasks without Data cannot be tied to a definition and are left
                            // out.
                            if (!string.IsNullOrEmpty(data))
                            {
                                // The stored Data, the full definition path, is what identifies
                                // the backup in the result.
                                var scheduling = new ScheduledBackupTO(data);
                                // Taken directly from the scheduler, so it reflects the trigger
                                // and any later edits made there.
                                scheduling.NextExecutionTime = task.NextRunTime;
                                result.Add(scheduling);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, "GetAllScheduledBackups");
            }

            return result.ToArray();
        }

        /// <summary>
        /// Get the next execution time of a definition from scheduler mode.
        /// </summary>
        /// <param name="fileName">File name of the definition.</param>
        /// <returns>Next execution time, or <see cref="DateTime.MinValue"/> if none.</returns>
        public DateTime GetNextExecutionTime(string fileName)
        {
            // This check runs outside the try, so whatever it raises reaches the caller instead of
            // becoming DateTime.MinValue.
            ArgumentChecker.CheckNotNull(fileName, "fileName");
            try
            {
                using (var ts = new TaskService())
                {
                    var folder = this.GetTaskFolder(ts);
                    foreach (var task in folder.Tasks)
                    {
                        if (object.Equals(task.Definition.RegistrationInfo.Author, HARDLINK_BACKUP_TASKSOURCE))
                        {
                            var data = task.Definition.Data;
                            // The first own task whose Data equals the path wins.
                            if (!string.IsNullOrEmpty(data) && fileName.Equals(data))
                            {
                                return task.NextRunTime;
                            }
                        }
                    }

                    // DateTime.MinValue means no matching task, and the catch returns the same
                    // value on any error.
                    return DateTime.MinValue;
                }
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, "GetAllScheduledBackups");
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Linear search by exact task name. StringComparison.InvariantCulture is case-sensitive.
        /// Returns null when no task matches.
        /// </summary>
        private Task FindTask(TaskFolder folder, string taskName)
        {
            foreach (var task in folder.Tasks)
            {
                if (task.Name.Equals(taskName, StringComparison.InvariantCulture))
                {
                    return task;
                }
            }

            return null;
        }

        /// <summary>
        /// Finds the task by the name derived from the file, not by Data as removal and listing do,
        /// and copies its settings into the given SchedulingTO.
        /// </summary>
        private void LoadFromSchedulerImpl(string fileName, SchedulingTO scheduling)
        {
            using (var ts = new TaskService())
            {
                var taskName = this.GetSchedulerTaskName(fileName);
                var folder = this.GetTaskFolder(ts);
                var task = this.FindTask(folder, taskName);
                // A task with the derived name but a different Author is treated as if no task
                // existed.
                if (task != null && object.Equals(task.Definition.RegistrationInfo.Author, HARDLINK_BACKUP_TASKSOURCE))
                {
                    var def = task.Definition;
                    // Set before any detail is read. This is why LoadFromScheduler keeps the
                    // previous mode for its error path.
                    scheduling.SchedulingMode = SchedulingMode.TimeSchedule;
                    if (string.IsNullOrEmpty(scheduling.UserName) ||
                        string.IsNullOrEmpty(def.Principal.UserId) ||
                        !scheduling.UserName.EndsWith(@"\" + def.Principal.UserId))
                    {
                        scheduling.UserName = def.Principal.UserId;
                    }

                    // load settings of the users
                    switch (def.Principal.LogonType)
                    {
                        case TaskLogonType.ServiceAccount:
                            // A service account task is always shown as SYSTEM, and the logged-on
                            // flag is always cleared.
                            if (string.IsNullOrEmpty(scheduling.UserName) ||
                                !scheduling.UserName.Equals(SYSTEM_USERNAME, StringComparison.InvariantCultureIgnoreCase))
                            {
                                // The comparison ignores case, so an existing "system" is kept
                                // with its own casing.
                                scheduling.UserName = SYSTEM_USERNAME;
                            }

                            scheduling.StartOnlyIfUserIsLoggedOn = false;

                            break;
                        // InteractiveToken is the only logon type read back as logged-on only. It
                        // mirrors FillDefinitionImpl, which writes this type when that flag is
                        // set.
                        case TaskLogonType.InteractiveToken:
                            scheduling.StartOnlyIfUserIsLoggedOn = true;
                            break;
                        case TaskLogonType.Password:
                        case TaskLogonType.InteractiveTokenOrPassword:
                            scheduling.StartOnlyIfUserIsLoggedOn = false;
                            break;
                        // FillDefinitionImpl chooses S4U when no password was given, so loading
                        // clears the password to match that.
                        case TaskLogonType.S4U:
                            scheduling.StartOnlyIfUserIsLoggedOn = false;
                            scheduling.Password = string.Empty;
                            break;
                        // Other logon types leave the user flags as they were.
                        default:
                            break;
                    }

                    // load the trigger
                    if (def.Triggers.Count > 0)
                    {
                        // Only the first trigger is read. FillDefinitionImpl clears the triggers
                        // and always adds one.
                        var trigger = def.Triggers[0];
                        if (trigger is TimeTrigger)
                        {
                            var tt = (TimeTrigger)trigger;
                            scheduling.TriggerType = TriggerType.Once;
                            scheduling.StartTime = tt.StartBoundary;
                        }
                        else if (trigger is DailyTrigger)
                        {
                            var dt = (DailyTrigger)trigger;
                            // An hourly schedule is saved as a daily trigger with a repetition, so
                            // a missing repetition or a zero interval means a plain daily
                            // schedule.
                            if (dt.Repetition == null || dt.Repetition.Interval.Ticks == 0)
                            {
                                scheduling.TriggerType = TriggerType.Daily;
                                scheduling.StartTime = dt.StartBoundary;
                                scheduling.Trigger.Interval = dt.DaysInterval;
                            }
                            else
                            {
                                scheduling.TriggerType = TriggerType.Hourly;
                                scheduling.StartTime = dt.StartBoundary;
                                // TotalHours is truncated, so a repetition of 90 minutes loads as
                                // an interval of 1 hour.
                                scheduling.Trigger.Interval = (int)dt.Repetition.Interval.TotalHours;
                            }
                        }
                        else if (trigger is WeeklyTrigger)
                        {
                            var wt = (WeeklyTrigger)trigger;
                            scheduling.TriggerType = TriggerType.Weekly;
                            scheduling.StartTime = wt.StartBoundary;
                            scheduling.Trigger.Interval = wt.WeeksInterval;
                            // The cast requires scheduling.Trigger to already be a
                            // WeeklyTriggerTO. Otherwise it throws InvalidCastException, which
                            // LoadFromScheduler catches and logs.
                            LoadDaysOfWeek((WeeklyTriggerTO)scheduling.Trigger, wt.DaysOfWeek);
                        }
                        else if (trigger is MonthlyTrigger)
                        {
                            var mt = (MonthlyTrigger)trigger;
                            scheduling.TriggerType = TriggerType.Monthly;
                            var st = (MonthlyTriggerTO)scheduling.Trigger;
                            scheduling.StartTime = mt.StartBoundary;
                            LoadMonths(st, mt.MonthsOfYear);
                            st.DaysInMonth = mt.DaysOfMonth;
                            // RunOnLastDayOfMonth is only read on version 1.2, the same condition
                            // under which it is written.
                            if (IsAdvancedV12(ts))
                            {
                                st.LastDayInMonth = mt.RunOnLastDayOfMonth;
                            }
                        }
                    }
                    else
                    {
                        // A task without triggers loads as Once, and StartTime keeps its previous
                        // value.
                        scheduling.TriggerType = TriggerType.Once;
                    }

                    scheduling.StartOnlyOnMainsOperation = def.Settings.DisallowStartIfOnBatteries;
                    if (def.Settings.RunOnlyIfIdle)
                    {
                        scheduling.StartOnlyIfComputerIsIdle = true;
                        // Truncated to whole minutes, the unit that FillDefinitionImpl writes.
                        scheduling.StartIdleMinutes = (int)def.Settings.IdleSettings.IdleDuration.TotalMinutes;
                    }
                    else
                    {
                        scheduling.StartOnlyIfComputerIsIdle = false;
                    }
                }
                else
                {
                    // With no own task, a stored time schedule is no longer valid, so TimeSchedule
                    // drops to None. Other modes are kept.
                    if (scheduling.SchedulingMode == SchedulingMode.TimeSchedule)
                    {
                        scheduling.SchedulingMode = SchedulingMode.None;
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the task for a definition: it deletes any task with the derived name, then
        /// registers a new one only when the mode is TimeSchedule.
        /// </summary>
        private void SaveToSchedulerImpl(string fileName, SchedulingTO scheduling)
        {
            ArgumentChecker.CheckNotNull(fileName, "fileName");
            ArgumentChecker.CheckNotNull(scheduling, "scheduling");

            Logger.Log(LogLevel.Debug, "SaveToSchedulerImpl() called");

            using (var sw = Logger.LogTiming("SaveToSchedulerImpl finished"))
            using (var ts = new TaskService())
            {
                var taskName = this.GetSchedulerTaskName(fileName);
                var folder = this.GetTaskFolder(ts);
                // The lookup and the delete below both use this service's folder. Deleting first
                // means a switch to a non-time mode only removes the task.
                var existingTask = this.FindTask(folder, taskName);

                // first remove my existing task
                if (existingTask != null)
                {
                    folder.DeleteTask(existingTask.Name, true);
                }

                // add a new task and define as time schedule base
                if (scheduling.SchedulingMode == SchedulingMode.TimeSchedule)
                {
                    var def = ts.NewTask();
                    // Computed once and passed on, so this method and FillDefinitionImpl agree on
                    // which version-1.2 features to use.
                    var advanced = IsAdvancedV12(ts);
                    if (advanced)
                    {
                        def.RegistrationInfo.Source = HARDLINK_BACKUP_TASKSOURCE;
                    }

                    // fill the definition with our settings
                    this.FillDefinitionImpl(def, fileName, scheduling, advanced);

                    // save the new schedule definition to the task scheduler
                    var userPasswd = string.IsNullOrEmpty(scheduling.Password) ? string.Empty : scheduling.Password;
                    // CreateOrUpdate registers under the derived name. The logon type comes from
                    // the principal that FillDefinitionImpl chose, and a null password is sent as
                    // an empty string.
                    folder.RegisterTaskDefinition(
                        taskName,
                        def,
                        TaskCreation.CreateOrUpdate,
                        scheduling.UserName,
                        userPasswd,
                        def.Principal.LogonType);
                }
            }
        }

        /// <summary>
        /// Writes every setting of the SchedulingTO into the definition: marker fields, principal,
        /// exactly one trigger, power and idle settings, and one action.
        /// </summary>
        private void FillDefinitionImpl(TaskDefinition td, string fileName, SchedulingTO scheduling, bool advanced)
        {
            ArgumentChecker.CheckNotNull(td, "td");
            ArgumentChecker.CheckNotNull(fileName, "fileName");
            ArgumentChecker.CheckNotNull(scheduling, "scheduling");

            // write author and description
            if (advanced)
            {
                td.RegistrationInfo.Source = HARDLINK_BACKUP_TASKSOURCE;
                td.RegistrationInfo.Date = DateTime.Now;
            }

            // Author is the marker every lookup in this class filters on. Tasks written with
            // another Author are ignored by load, list, lookup and remove.
            td.RegistrationInfo.Author = HARDLINK_BACKUP_TASKSOURCE;
            td.RegistrationInfo.Description = string.Format(
                Texts.TASK_SCHEDULE_DESCRIPTION,
                fileName);

            // Data keeps the full definition path. RemoveFromScheduler, GetAllScheduledBackups and
            // GetNextExecutionTime map tasks back through it.
            td.Data = fileName;

            // fill the principal with the user credentials
            if (scheduling.StartOnlyIfUserIsLoggedOn)
            {
                // The logon type is chosen in order: logged-on only, then the SYSTEM name, then an
                // empty password on 1.2 (S4U), otherwise Password. For example, user "system" who
                // is not logged on gets ServiceAccount whatever the password is, and an empty
                // password before 1.2 gets Password.
                td.Principal.LogonType = TaskLogonType.InteractiveToken;
            }
            else if (scheduling.UserName != null &&
                scheduling.UserName.Equals(SchedulingService.SYSTEM_USERNAME, StringComparison.InvariantCultureIgnoreCase))
            {
                td.Principal.LogonType = TaskLogonType.ServiceAccount;
            }
            else if (string.IsNullOrEmpty(scheduling.Password) && advanced)
            {
                td.Principal.LogonType = TaskLogonType.S4U;
            }
            else
            {
                td.Principal.LogonType = TaskLogonType.Password;
            }

            // The user name is written as given, including SYSTEM for service-account tasks.
            td.Principal.UserId = scheduling.UserName;
            if (advanced)
            {
                // The highest run level is requested only when the current process is elevated or
                // runs as SYSTEM. Otherwise the default run level stays.
                if (UacHelper.IsProcessElevated ||
                (WindowsIdentity.GetCurrent() != null && WindowsIdentity.GetCurrent().IsSystem))
                {
                    td.Principal.RunLevel = TaskRunLevel.Highest;
                }
            }

            // Cleared so the definition ends with exactly the one trigger that the load path
            // reads.
            td.Triggers.Clear();
            switch (scheduling.TriggerType)
            {
                case TriggerType.Once:
                    td.Triggers.Add(new TimeTrigger(scheduling.StartTime));
                    break;
                case TriggerType.Hourly:
                    // An hourly schedule is a trigger that fires every day and repeats every
                    // Interval hours within a 24-hour window. For example, Interval 6 with a start
                    // at 02:00 runs at 02:00, 08:00, 14:00 and 20:00.
                    var hourlyTrigger = td.Triggers.Add(new DailyTrigger(1));
                    hourlyTrigger.StartBoundary = scheduling.StartTime;
                    hourlyTrigger.Repetition.Duration = TimeSpan.FromHours(24);
                    hourlyTrigger.Repetition.Interval = TimeSpan.FromHours(scheduling.Trigger.Interval);
                    break;
                case TriggerType.Daily:
                    // Interval is cast to short and becomes the number of days between runs.
                    td.Triggers.Add(new DailyTrigger((short)scheduling.Trigger.Interval)).StartBoundary = scheduling.StartTime;
                    break;
                case TriggerType.Weekly:
                    // The constructor arguments are placeholders. Start, interval and days are all
                    // overwritten below.
                    var weeklyTrigger = td.Triggers.Add(new WeeklyTrigger(DaysOfTheWeek.Sunday, 1));
                    weeklyTrigger.StartBoundary = scheduling.StartTime;
                    weeklyTrigger.WeeksInterval = (short)scheduling.Trigger.Interval;
                    // If no weekday flag is set, an empty DaysOfTheWeek value (0) is written.
                    weeklyTrigger.DaysOfWeek = GetDaysOfWeek((WeeklyTriggerTO)scheduling.Trigger);
                    break;
                case TriggerType.Monthly:
                    // The constructor values are placeholders. Months and days come from the
                    // MonthlyTriggerTO below.
                    var monthlyTrigger = td.Triggers.Add(new MonthlyTrigger(1, MonthsOfTheYear.AllMonths));
                    var mt = (MonthlyTriggerTO)scheduling.Trigger;
                    monthlyTrigger.StartBoundary = scheduling.StartTime;
                    monthlyTrigger.MonthsOfYear = GetMonthsOfTheYear(mt);
                    monthlyTrigger.DaysOfMonth = mt.DaysInMonth;
                    if (advanced)
                    {
                        // cannot be set on xp systems
                        monthlyTrigger.RunOnLastDayOfMonth = mt.LastDayInMonth;
                    }

                    break;
            }

            // Maps AllowReactivation to the scheduler's wake-to-run setting.
            td.Settings.WakeToRun = scheduling.AllowReactivation;

            // cannot be set on xp systems, so enable check it for vistas and above only
            if (advanced && OSUtilities.IsOSAtLeastVista())
            {
                td.Settings.StartWhenAvailable = scheduling.StartWhenAvailable;
            }

            td.Settings.DisallowStartIfOnBatteries = scheduling.StartOnlyOnMainsOperation;
            if (scheduling.StartOnlyIfComputerIsIdle)
            {
                td.Settings.RunOnlyIfIdle = true;
                // The idle duration is written only when idle is required. When it is not, the
                // existing value is left alone.
                td.Settings.IdleSettings.IdleDuration = TimeSpan.FromMinutes(scheduling.StartIdleMinutes);
            }
            else
            {
                td.Settings.RunOnlyIfIdle = false;
            }

            // write the actions
            td.Actions.Clear();
            // The single action runs the application with SCHEDULER_PARMS formatted with the file
            // name, in the application's parent directory. This is why the application path must
            // be set before saving.
            td.Actions.Add(new ExecAction(
                this.application,
                string.Format(GardeNo.HardlinkBackup.Engine.Texts.SCHEDULER_PARMS, fileName),
                PathUtilities.GetParentPath(this.application, false)));
        }

        /// <summary>
        /// Builds a flag set by ORing one bit per selected weekday, for example Monday and Friday
        /// give Monday | Friday. It is the inverse of LoadDaysOfWeek.
        /// </summary>
        private static DaysOfTheWeek GetDaysOfWeek(WeeklyTriggerTO trigger)
        {
            DaysOfTheWeek days = 0;
            if (trigger.IsMonday)
            {
                days |= DaysOfTheWeek.Monday;
            }

            if (trigger.IsTuesday)
            {
                days |= DaysOfTheWeek.Tuesday;
            }

            if (trigger.IsWednesday)
            {
                days |= DaysOfTheWeek.Wednesday;
            }

            if (trigger.IsThursday)
            {
                days |= DaysOfTheWeek.Thursday;
            }

            if (trigger.IsFriday)
            {
                days |= DaysOfTheWeek.Friday;
            }

            if (trigger.IsSaturday)
            {
                days |= DaysOfTheWeek.Saturday;
            }

            if (trigger.IsSunday)
            {
                days |= DaysOfTheWeek.Sunday;
            }

            return days;
        }

        /// <summary>
        /// Overwrites all seven weekday flags from the bit set, so days absent from the value are
        /// cleared.
        /// </summary>
        private static void LoadDaysOfWeek(WeeklyTriggerTO trigger, DaysOfTheWeek days)
        {
            trigger.IsMonday = (days & DaysOfTheWeek.Monday) != 0;
            trigger.IsTuesday = (days & DaysOfTheWeek.Tuesday) != 0;
            trigger.IsWednesday = (days & DaysOfTheWeek.Wednesday) != 0;
            trigger.IsThursday = (days & DaysOfTheWeek.Thursday) != 0;
            trigger.IsFriday = (days & DaysOfTheWeek.Friday) != 0;
            trigger.IsSaturday = (days & DaysOfTheWeek.Saturday) != 0;
            trigger.IsSunday = (days & DaysOfTheWeek.Sunday) != 0;
        }

        /// <summary>
        /// Builds the month flag set the same way as the weekday set. With no month selected, the
        /// result is 0.
        /// </summary>
        private static MonthsOfTheYear GetMonthsOfTheYear(MonthlyTriggerTO trigger)
        {
            MonthsOfTheYear moth = 0;
            if (trigger.IsJanuary)
            {
                moth |= MonthsOfTheYear.January;
            }

            if (trigger.IsFebruary)
            {
                moth |= MonthsOfTheYear.February;
            }

            if (trigger.IsMarch)
            {
                moth |= MonthsOfTheYear.March;
            }

            if (trigger.IsApril)
            {
                moth |= MonthsOfTheYear.April;
            }

            if (trigger.IsMay)
            {
                moth |= MonthsOfTheYear.May;
            }

            if (trigger.IsJune)
            {
                moth |= MonthsOfTheYear.June;
            }

            if (trigger.IsJuly)
            {
                moth |= MonthsOfTheYear.July;
            }

            if (trigger.IsAugust)
            {
                moth |= MonthsOfTheYear.August;
            }

            if (trigger.IsSeptember)
            {
                moth |= MonthsOfTheYear.September;
            }

            if (trigger.IsOctober)
            {
                moth |= MonthsOfTheYear.October;
            }

            if (trigger.IsNovember)
            {
                moth |= MonthsOfTheYear.November;
            }

            if (trigger.IsDecember)
            {
                moth |= MonthsOfTheYear.December;
            }

            return moth;
        }

        /// <summary>
        /// Overwrites all twelve month flags from the bit set. It is the inverse of
        /// GetMonthsOfTheYear.
        /// </summary>
        private static void LoadMonths(MonthlyTriggerTO trigger, MonthsOfTheYear moth)
        {
            trigger.IsJanuary = (moth & MonthsOfTheYear.January) != 0;
            trigger.IsFebruary = (moth & MonthsOfTheYear.February) != 0;
            trigger.IsMarch = (moth & MonthsOfTheYear.March) != 0;
            trigger.IsApril = (moth & MonthsOfTheYear.April) != 0;
            trigger.IsMay = (moth & MonthsOfTheYear.May) != 0;
            trigger.IsJune = (moth & MonthsOfTheYear.June) != 0;
            trigger.IsJuly = (moth & MonthsOfTheYear.July) != 0;
            trigger.IsAugust = (moth & MonthsOfTheYear.August) != 0;
            trigger.IsSeptember = (moth & MonthsOfTheYear.September) != 0;
            trigger.IsOctober = (moth & MonthsOfTheYear.October) != 0;
            trigger.IsNovember = (moth & MonthsOfTheYear.November) != 0;
            trigger.IsDecember = (moth & MonthsOfTheYear.December) != 0;
        }

        /// <summary>
        /// Derives the task name from the definition path. For example, a path such as
        /// C:\Backup\docs with an extension becomes C__Backup_docs after the separators are
        /// replaced and the text from the last dot is cut off. The name depends on the whole path,
        /// so the same file at another location gets a different task.
        /// </summary>
        private string GetSchedulerTaskName(string fileName)
        {
            var taskName = fileName.Replace('\\', '_');
            taskName = taskName.Replace(':', '_');
            // The extension replacement applies to every occurrence of DEFAULT_EXTENSION in the
            // name, not only the one at the end.
            taskName = taskName.Replace(SchedulingTO.DEFAULT_EXTENSION, SchedulingTO.PLAN_EXTENSION);
            // The cut happens only when the last dot is past position 0, so a name that begins
            // with its only dot is kept whole.
            var idx = taskName.LastIndexOf('.');
            if (idx > 0)
            {
                taskName = taskName.Substring(0, idx);
            }

            // Names longer than 100 characters keep their last 100 characters. For example, a
            // 130-character name loses its first 30, so the file-name end survives.
            if (taskName.Length > 100)
            {
                taskName = taskName.Substring(taskName.Length - 100);
            }

            return taskName;
        }

        /// <summary>
        /// On version 1.2 this returns the subfolder whose name matches exactly, or creates it.
        /// Creation can therefore happen even during read-only calls such as listing. Older
        /// schedulers use the root folder.
        /// </summary>
        private TaskFolder GetTaskFolder(TaskService ts)
        {
            if (IsAdvancedV12(ts))
            {
                foreach (TaskFolder sub in ts.RootFolder.SubFolders)
                {
                    if (sub.Name != null && sub.Name.Equals(HARDLINK_BACKUP_TASKFOLDER))
                    {
                        return sub;
                    }
                }

                return ts.RootFolder.CreateFolder(HARDLINK_BACKUP_TASKFOLDER);
            }
            else
            {
                return ts.RootFolder;
            }
        }

        private static bool IsAdvancedV12(TaskService ts)
        {
            // Version 1.2 is the threshold for the subfolder, Source and Date, S4U logon, highest
            // run level, last-day-of-month and StartWhenAvailable.
            return ts.HighestSupportedVersion >= new Version(1, 2);
        }
    }
}
