namespace GardeNo.HardlinkBackup.Engine.Service
{
   using System;
   using System.Collections.Generic;
   using System.Runtime.InteropServices;
   using System.Security.Principal;
   using System.ServiceModel;
   using GardeNo.HardlinkBackup.Engine.TO;
   using GardeNo.Logging;
   using GardeNo.Utilities;
   using GardeNo.Win32;
   using Microsoft.Win32.TaskScheduler;
   using TaskLogonType = Microsoft.Win32.TaskScheduler.TaskLogonType;

   /// <summary>
   /// Implements the ISchedulingService service.
   /// </summary>
   [ServiceBehavior(
       InstanceContextMode = InstanceContextMode.Single,
       ConcurrencyMode = ConcurrencyMode.Multiple,
       UseSynchronizationContext = false,
       IncludeExceptionDetailInFaults = true)]
   public class SchedulingService : ISchedulingService
   {
      /// <summary>
      /// HardlinkBackup folder in the Task scheduler.
      /// </summary>
      public const String HARDLINK_BACKUP_TASKFOLDER = "HardlinkBackup";

      /// <summary>
      /// Source of the HardlinkBackup service tasks.
      /// </summary>
      public const String HARDLINK_BACKUP_TASKSOURCE = "HardlinkBackup";

      /// <summary>
      /// The system username.
      /// </summary>
      public const String SYSTEM_USERNAME = "SYSTEM";

      /// <summary>
      /// The name of the application which has to be triggered.
      /// </summary>
      private String applicationFileName;

      /// <summary>
      /// Initializes a new instance of the SchedulingService class.
      /// </summary>
      public SchedulingService()
      {
      }

      /// <summary>
      /// Sets the name of the application which has to be triggered by the scheduler.
      /// </summary>
      /// <param name="applicationName">Name of the application.</param>
      public void SetApplicationFileName(String applicationName)
      {
         applicationFileName = applicationName;
      }

      /// <summary>
      /// Loads the scheduling settings for a profile from the scheduler.
      /// </summary>
      /// <param name="fileName">filename of the profile.</param>
      /// <param name="scheduling">scheduling settings.</param>
      /// <returns>
      /// updated scheduling settings.
      /// </returns>
      public SchedulingTO LoadFromScheduler(String fileName, SchedulingTO scheduling)
      {
         if (fileName != null)
         {
            // backup & restore the old mode
            var oldMode = scheduling.SchedulingMode;
            try
            {
               LoadFromSchedulerInternal(fileName, scheduling);
            }
            catch (Exception ex)
            {
               Logger.Exception(ex, "Cannot load scheduling info.");
               scheduling.SchedulingMode = oldMode == SchedulingMode.TimeSchedule ? SchedulingMode.None : oldMode;
            }
         }

         return scheduling;
      }

      /// <summary>
      /// Saves the scheduling settings for a profile to the scheduler.
      /// </summary>
      /// <param name="fileName">filename of the profile.</param>
      /// <param name="scheduling">scheduling settings.</param>
      public void SaveToScheduler(String fileName, SchedulingTO scheduling)
      {
         try
         {
            SaveToSchedulerInternal(fileName, scheduling);
         }
         catch (COMException ex)
         {
            Logger.Exception(ex, "Cannot save scheduling info.");
            throw new SchedulingException(ex.ErrorCode, fileName, null, ex);
         }
         catch (Exception ex)
         {
            Logger.Exception(ex, "Cannot save scheduling info.");
            throw new SchedulingException(0, fileName, null, ex);
         }
      }

      /// <summary>
      /// Removes the scheduling settings for a profile from the scheduler.
      /// </summary>
      /// <param name="fileName">filename of the profile.</param>
      /// <returns>
      /// true if OK; false otherwise
      /// </returns>
      public bool RemoveFromScheduler(String fileName)
      {
         if (fileName == null)
         {
            return false;
         }

         try
         {
            /*
             * This section of code is certainly faster than using the library's ExistsTask(String) method, where an additional search for all tasks in
             * the root folder is performed.
             */
            using (TaskService ts = new TaskService())
            {
               TaskFolder tf = RetrieveBwFolder(ts);
               foreach (Task task in tf.Tasks)
               {
                  if (SafeEquals.Equals(task.Definition.RegistrationInfo.Author, HARDLINK_BACKUP_TASKSOURCE))
                  {
                     string tData = task.Definition.Data;
                     if (!string.IsNullOrEmpty(tData) && tData.Equals(fileName))
                     {
                        tf.DeleteTask(task.Name);
                        return true;
                     }
                  }
               }

               return false;
            }
         }
         catch (Exception ex)
         {
            Logger.Exception(ex, "Cannot delete scheduling info.");
            return false;
         }
      }

      /// <summary>
      /// Gets all scheduled backups which are managed by HardlinkBackup.
      /// </summary>
      /// <returns>
      /// The array containing the scheduled backups.
      /// </returns>
      public ScheduledBackupTO[] GetAllScheduledBackups()
      {
         List<ScheduledBackupTO> backupList = new List<ScheduledBackupTO>();

         try
         {
            using (TaskService ts = new TaskService())
            {
               TaskFolder tf = RetrieveBwFolder(ts);
               foreach (Task task in tf.Tasks)
               {
                  if (SafeEquals.Equals(task.Definition.RegistrationInfo.Author, HARDLINK_BACKUP_TASKSOURCE))
                  {
                     string tData = task.Definition.Data;
                     if (!string.IsNullOrEmpty(tData))
                     {
                        var backupTask = new ScheduledBackupTO(tData);
                        backupTask.NextExecutionTime = task.NextRunTime;
                        backupList.Add(backupTask);
                     }
                  }
               }
            }
         }
         catch (Exception ex)
         {
            Logger.Exception(ex, "Cannot delete scheduling info.");
         }

         return backupList.ToArray();
      }

      /// <summary>
      /// Gets the next execution time of a given backup profile.
      /// </summary>
      /// <param name="fileName">The profile.</param>
      /// <returns>
      /// The next execution time. Returns <see cref="DateTime.MinValue"/> if an error occures or the given backup is not scheduled.
      /// </returns>
      /// <exception cref="ArgumentException">If <paramref name="fileName"/> is <c>null</c>.</exception>
      public DateTime GetNextExecutionTime(String fileName)
      {
         ArgumentChecker.CheckNotNull(fileName, "fileName");

         try
         {
            using (TaskService ts = new TaskService())
            {
               TaskFolder tf = RetrieveBwFolder(ts);
               foreach (Task task in tf.Tasks)
               {
                  if (SafeEquals.Equals(task.Definition.RegistrationInfo.Author, HARDLINK_BACKUP_TASKSOURCE))
                  {
                     string tData = task.Definition.Data;
                     if (!string.IsNullOrEmpty(tData) && fileName.Equals(tData))
                     {
                        return task.NextRunTime;
                     }
                  }
               }

               return DateTime.MinValue;
            }
         }
         catch (Exception ex)
         {
            Logger.Exception(ex, "Cannot delete scheduling info.");
            return DateTime.MinValue;
         }
      }

      private Task FindTaskInFolder(TaskFolder folder, String name)
      {
         foreach (Task task in folder.Tasks)
         {
            if (task.Name.Equals(name, StringComparison.InvariantCulture))
            {
               return task;
            }
         }
         return null;
      }

      /// <summary>
      /// Loads the scheduling settings for a profile from the scheduler.
      /// </summary>
      /// <param name="fileName">filename of the profile.</param>
      /// <param name="scheduling">scheduling settings.</param>
      private void LoadFromSchedulerInternal(String fileName, SchedulingTO scheduling)
      {
         using (TaskService ts = new TaskService())
         {
            var taskName = BuildNameFromFilename(fileName);
            TaskFolder bwFolder = RetrieveBwFolder(ts);
            var task = this.FindTaskInFolder(bwFolder, taskName);

            if (task != null && SafeEquals.Equals(task.Definition.RegistrationInfo.Author, HARDLINK_BACKUP_TASKSOURCE))
            {
               var taskDefinition = task.Definition;

               scheduling.SchedulingMode = SchedulingMode.TimeSchedule;
               scheduling.UserName = taskDefinition.Principal.UserId;
               switch (taskDefinition.Principal.LogonType)
               {
                  case TaskLogonType.ServiceAccount:
                     if (string.IsNullOrEmpty(scheduling.UserName) || !scheduling.UserName.Equals(SYSTEM_USERNAME, StringComparison.InvariantCultureIgnoreCase))
                     {
                        // it should be 'SYSTEM'. Just fix it for the Gui...
                        scheduling.UserName = SYSTEM_USERNAME;
                     }

                     scheduling.StartOnlyIfUserIsLoggedOn = false;

                     break;
                  case TaskLogonType.InteractiveToken:
                     scheduling.StartOnlyIfUserIsLoggedOn = true;
                     break;
                  case TaskLogonType.Password:
                  case TaskLogonType.InteractiveTokenOrPassword:
                     scheduling.StartOnlyIfUserIsLoggedOn = false;
                     break;
                  case TaskLogonType.S4U:
                     scheduling.StartOnlyIfUserIsLoggedOn = false;
                     scheduling.Password = string.Empty;
                     break;
                  case TaskLogonType.None:
                     // NONE. Nothing to do here...
                     break;
               }

               if (taskDefinition.Triggers.Count > 0)
               {
                  var firstTrigger = taskDefinition.Triggers[0];

                  if (firstTrigger is TimeTrigger)
                  {
                     TimeTrigger tt = (TimeTrigger)firstTrigger;

                     scheduling.TriggerType = TriggerType.Once;
                     scheduling.StartTime = tt.StartBoundary;
                  }
                  else if (firstTrigger is DailyTrigger)
                  {
                     DailyTrigger day = (DailyTrigger)firstTrigger;

                     if (day.Repetition != null && day.Repetition.Interval.Ticks != 0)
                     {
                        // hourly
                        scheduling.TriggerType = TriggerType.Hourly;
                        scheduling.StartTime = day.StartBoundary;
                        scheduling.Trigger.Interval = (Int32)day.Repetition.Interval.TotalHours;
                     }
                     else
                     {
                        // daily trigger
                        scheduling.TriggerType = TriggerType.Daily;
                        scheduling.StartTime = day.StartBoundary;
                        scheduling.Trigger.Interval = day.DaysInterval;
                     }
                  }
                  else if (firstTrigger is WeeklyTrigger)
                  {
                     WeeklyTrigger week = (WeeklyTrigger)firstTrigger;

                     scheduling.TriggerType = TriggerType.Weekly;
                     scheduling.StartTime = week.StartBoundary;
                     scheduling.Trigger.Interval = week.WeeksInterval;
                     ToDaysOfWeek((WeeklyTriggerTO)scheduling.Trigger, week.DaysOfWeek);
                  }
                  else if (firstTrigger is MonthlyTrigger)
                  {
                     MonthlyTrigger month = (MonthlyTrigger)firstTrigger;
                     scheduling.TriggerType = TriggerType.Monthly;
                     MonthlyTriggerTO trigger = (MonthlyTriggerTO)scheduling.Trigger;
                     scheduling.StartTime = month.StartBoundary;
                     ToMonthsOfYear(trigger, month.MonthsOfYear);
                     trigger.DaysInMonth = month.DaysOfMonth;
                  }
               }
               else
               {
                  // no trigger. This should be a 'start-once' task.
                  scheduling.TriggerType = TriggerType.Once;
               }

               scheduling.StartOnlyOnMainsOperation = taskDefinition.Settings.DisallowStartIfOnBatteries;
               if (taskDefinition.Settings.RunOnlyIfIdle)
               {
                  scheduling.StartOnlyIfComputerIsIdle = true;
                  scheduling.StartIdleMinutes = (Int32)taskDefinition.Settings.IdleSettings.IdleDuration.TotalMinutes;
               }
               else
               {
                  scheduling.StartOnlyIfComputerIsIdle = false;
               }
            }
            else
            {
               // no "old" task
               if (scheduling.SchedulingMode == SchedulingMode.TimeSchedule)
               {
                  // must not happen so far
                  scheduling.SchedulingMode = SchedulingMode.None;
               }
            }
         }
      }

      private void SaveToSchedulerInternal(String fileName, SchedulingTO scheduling)
      {
         ArgumentChecker.CheckNotNull(fileName, "fileName");
         ArgumentChecker.CheckNotNull(scheduling, "scheduling");

         try
         {
            Logger.TimingStart("SaveSchedulingToScheduler");
            using (TaskService ts = new TaskService())
            {
               var taskName = BuildNameFromFilename(fileName);
               TaskFolder bwFolder = RetrieveBwFolder(ts);
               Task task = this.FindTaskInFolder(bwFolder, taskName);
               if (task != null)
               {
                  // delete if already present.
                  bwFolder.DeleteTask(task.Name);
               }

               if (scheduling.SchedulingMode == SchedulingMode.TimeSchedule)
               {
                  TaskDefinition td;

                  // use new COM
                  td = ts.NewTask();

                  var v12SupportAvailable = IsV12Available(ts);
                  if (v12SupportAvailable)
                  {
                     td.RegistrationInfo.Source = HARDLINK_BACKUP_TASKSOURCE;
                  }

                  this.CreateTimeSchedule(td, fileName, scheduling, v12SupportAvailable);
                  var password = string.IsNullOrEmpty(scheduling.Password) ? string.Empty : scheduling.Password;

                  bwFolder.RegisterTaskDefinition(taskName, td, TaskCreation.CreateOrUpdate, scheduling.UserName, password, td.Principal.LogonType);
               }
            }
         }
         finally
         {
            Logger.Timing("SaveSchedulingToScheduler");
         }
      }

      private void CreateTimeSchedule(TaskDefinition td, String fileName, SchedulingTO scheduling, bool v12SupportAvailable)
      {
         ArgumentChecker.CheckNotNull(td, "td");
         ArgumentChecker.CheckNotNull(fileName, "fileName");
         ArgumentChecker.CheckNotNull(scheduling, "scheduling");

         /*
          * Task info
          */
         if (v12SupportAvailable)
         {
            td.RegistrationInfo.Source = HARDLINK_BACKUP_TASKSOURCE;
            td.RegistrationInfo.Date = DateTime.Now;
         }

         td.RegistrationInfo.Author = HARDLINK_BACKUP_TASKSOURCE;
         td.RegistrationInfo.Description = String.Format("HardlinkBackup profile {0}", fileName);
         td.Data = fileName;

         /*
          * Task principal
          */
         if (scheduling.StartOnlyIfUserIsLoggedOn)
         {
            td.Principal.LogonType = TaskLogonType.InteractiveToken;
         }
         else
         {
            if (scheduling.UserName != null && scheduling.UserName.Equals(SYSTEM_USERNAME, StringComparison.InvariantCultureIgnoreCase))
            {
               td.Principal.LogonType = TaskLogonType.ServiceAccount;
            }
            else if (string.IsNullOrEmpty(scheduling.Password) && v12SupportAvailable)
            {
               // use minimum requirements for the logon type to avoid access denied errors if SchedulingService runs as LocalSystem, which does not provide the password.
               td.Principal.LogonType = TaskLogonType.S4U;
            }
            else
            {
               td.Principal.LogonType = TaskLogonType.Password;
            }
         }

         td.Principal.UserId = scheduling.UserName;

         if (v12SupportAvailable)
         {
            //microsoft says this an anti-pattern. Its even problematic when using a windows serivce!
            //but removing this piece of code will cause 'Access Denied' issues for elevated processes 
            //(eg, Visual Studio 'Run as administrator', this means that the service should not run in administrator mode and should not be elevated)
            if (UacHelper.IsProcessElevated || (WindowsIdentity.GetCurrent() != null && WindowsIdentity.GetCurrent().IsSystem))
            {
               td.Principal.RunLevel = TaskRunLevel.Highest;
            }
         }

         /*
          * Trigger(s)
          */
         // remove all existing triggers (not ever used...)
         td.Triggers.Clear();

         switch (scheduling.TriggerType)
         {
            case TriggerType.Once:
               td.Triggers.Add(new TimeTrigger(scheduling.StartTime));
               break;
            case TriggerType.Hourly:
               var dhour = td.Triggers.Add(new DailyTrigger(1));
               dhour.StartBoundary = scheduling.StartTime;
               ((DailyTrigger)dhour).Repetition.Duration = TimeSpan.FromHours(24);
               ((DailyTrigger)dhour).Repetition.Interval = TimeSpan.FromHours(scheduling.Trigger.Interval);
               break;
            case TriggerType.Daily:
               var dday = td.Triggers.Add(new DailyTrigger((Int16)scheduling.Trigger.Interval));
               dday.StartBoundary = scheduling.StartTime;
               break;
            case TriggerType.Weekly:
               var dweek = (WeeklyTrigger)td.Triggers.Add(new WeeklyTrigger(DaysOfTheWeek.Sunday, 1));
               dweek.StartBoundary = scheduling.StartTime;
               dweek.WeeksInterval = (Int16)scheduling.Trigger.Interval;
               dweek.DaysOfWeek = ToDaysOfWeek((WeeklyTriggerTO)scheduling.Trigger);
               break;
            case TriggerType.Monthly:
               var dmonth = (MonthlyTrigger)td.Triggers.Add(new MonthlyTrigger(1, MonthsOfTheYear.AllMonths));
               MonthlyTriggerTO monthlyTrigger = (MonthlyTriggerTO)scheduling.Trigger;
               dmonth.StartBoundary = scheduling.StartTime;
               dmonth.MonthsOfYear = ToMonthsOfYear(monthlyTrigger);
               dmonth.DaysOfMonth = monthlyTrigger.DaysInMonth;
               break;
         }

         /*
          * Settings
          */
         td.Settings.WakeToRun = scheduling.AllowReactivation;
         if (v12SupportAvailable && OSUtilities.IsOSAtLeastVista())
         {
            td.Settings.StartWhenAvailable = scheduling.StartWhenAvailable;
         }

         td.Settings.DisallowStartIfOnBatteries = scheduling.StartOnlyOnMainsOperation;
         if (scheduling.StartOnlyIfComputerIsIdle)
         {
            td.Settings.RunOnlyIfIdle = true;
            td.Settings.IdleSettings.IdleDuration = TimeSpan.FromMinutes(scheduling.StartIdleMinutes);
         }
         else
         {
            td.Settings.RunOnlyIfIdle = false;
         }

         /*
          * Action
          */
         // remove all existing actions (not ever used...)
         td.Actions.Clear();
         td.Actions.Add(new ExecAction(applicationFileName, String.Format("schedule -s \"{0}\"", fileName), PathUtilities.GetParentPath(applicationFileName)));
      }

      /// <summary>
      /// Converts a <see cref="WeeklyTriggerTO"/> to <see cref="DaysOfTheWeek"/>.
      /// </summary>
      /// <param name="trigger">The trigger.</param>
      /// <returns>The days of week.</returns>
      private static DaysOfTheWeek ToDaysOfWeek(WeeklyTriggerTO trigger)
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
      /// Converts from <see cref="DaysOfTheWeek"/> to a <see cref="WeeklyTriggerTO"/>.
      /// </summary>
      /// <param name="trigger">The trigger.</param>
      /// <param name="days">The days.</param>
      private static void ToDaysOfWeek(WeeklyTriggerTO trigger, DaysOfTheWeek days)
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
      /// Converts a <see cref="MonthlyTriggerTO"/> to <see cref="MonthsOfTheYear"/>.
      /// </summary>
      /// <param name="trigger">The trigger.</param>
      /// <returns>The month of year.</returns>
      private static MonthsOfTheYear ToMonthsOfYear(MonthlyTriggerTO trigger)
      {
         MonthsOfTheYear months = 0;
         if (trigger.IsJanuary)
         {
            months |= MonthsOfTheYear.January;
         }

         if (trigger.IsFebruary)
         {
            months |= MonthsOfTheYear.February;
         }

         if (trigger.IsMarch)
         {
            months |= MonthsOfTheYear.March;
         }

         if (trigger.IsApril)
         {
            months |= MonthsOfTheYear.April;
         }

         if (trigger.IsMay)
         {
            months |= MonthsOfTheYear.May;
         }

         if (trigger.IsJune)
         {
            months |= MonthsOfTheYear.June;
         }

         if (trigger.IsJuly)
         {
            months |= MonthsOfTheYear.July;
         }

         if (trigger.IsAugust)
         {
            months |= MonthsOfTheYear.August;
         }

         if (trigger.IsSeptember)
         {
            months |= MonthsOfTheYear.September;
         }

         if (trigger.IsOctober)
         {
            months |= MonthsOfTheYear.October;
         }

         if (trigger.IsNovember)
         {
            months |= MonthsOfTheYear.November;
         }

         if (trigger.IsDecember)
         {
            months |= MonthsOfTheYear.December;
         }

         return months;
      }

      /// <summary>
      /// Converts from <see cref="MonthsOfTheYear"/> to a <see cref="MonthlyTriggerTO"/>.
      /// </summary>
      /// <param name="trigger">The trigger.</param>
      /// <param name="months">The months.</param>
      private static void ToMonthsOfYear(MonthlyTriggerTO trigger, MonthsOfTheYear months)
      {
         trigger.IsJanuary = (months & MonthsOfTheYear.January) != 0;
         trigger.IsFebruary = (months & MonthsOfTheYear.February) != 0;
         trigger.IsMarch = (months & MonthsOfTheYear.March) != 0;
         trigger.IsApril = (months & MonthsOfTheYear.April) != 0;
         trigger.IsMay = (months & MonthsOfTheYear.May) != 0;
         trigger.IsJune = (months & MonthsOfTheYear.June) != 0;
         trigger.IsJuly = (months & MonthsOfTheYear.July) != 0;
         trigger.IsAugust = (months & MonthsOfTheYear.August) != 0;
         trigger.IsSeptember = (months & MonthsOfTheYear.September) != 0;
         trigger.IsOctober = (months & MonthsOfTheYear.October) != 0;
         trigger.IsNovember = (months & MonthsOfTheYear.November) != 0;
         trigger.IsDecember = (months & MonthsOfTheYear.December) != 0;
      }

      /// <summary>
      /// Builds the task name from file name.
      /// </summary>
      /// <param name="fileName">Name of the file.</param>
      /// <returns>
      /// The civilized task-compatible name.
      /// </returns>
      private static String BuildNameFromFilename(String fileName)
      {
         String taskName = fileName.Replace('\\', '_');
         taskName = taskName.Replace(':', '_');
         taskName = taskName.Replace(".bflproj", String.Empty);

         int point = taskName.LastIndexOf('.');
         if (point > 0)
         {
            taskName = taskName.Substring(0, point);
         }

         if (taskName.Length > 100)
         {
            taskName = taskName.Substring(taskName.Length - 100);
         }

         return taskName;
      }

      /// <summary>
      /// Retrieves the bw folder. If it does not exist, it is created automatically.
      /// </summary>
      /// <param name="ts">The task service.</param>
      /// <returns>
      /// The HardlinkBackup task folder.
      /// </returns>
      private static TaskFolder RetrieveBwFolder(TaskService ts)
      {
         if (IsV12Available(ts))
         {
            TaskFolderCollection tfs = ts.RootFolder.SubFolders;
            foreach (TaskFolder tf in tfs)
            {
               if (tf.Name != null && tf.Name.Equals(HARDLINK_BACKUP_TASKFOLDER))
               {
                  return tf;
               }
            }

            return ts.RootFolder.CreateFolder(HARDLINK_BACKUP_TASKFOLDER, null);
         }

         return ts.RootFolder;
      }

      private static bool IsV12Available(TaskService ts)
      {
         return (Version)ts.HighestSupportedVersion >= new Version(1, 2);
      }
   }
}
