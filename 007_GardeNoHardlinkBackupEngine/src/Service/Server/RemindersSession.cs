/*
 * Keeps a user's reminders and checks them once a minute. OnStart probes a file-system capability,
 * loads the reminder settings and starts the timer. Each tick picks the reminders whose check date
 * has passed and looks at the protocols of their messages; e-mail falls through with no action and
 * any other protocol is logged at debug level. SetReminder stores a new reminder and writes the
 * settings, and closing the session stops the timer and writes them again.
 */
using System;
using System.Linq;
using JetBrains.Annotations;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.HardlinkBackup.Engine.Options;
using GardeNo.HardlinkBackup.Engine.Resources;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.Logging;
using GardeNo.Threading;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.Engine.Service.Server {
   public class RemindersSession : AbstractDeamonSession, IRemindersSession {
      public RemindersSession(Type sessionType, string sessionId, int clientProcessId, string userName, ISessionServiceService sessionService)
         : base(sessionType, sessionId, clientProcessId, userName, sessionService)
      {
         // Subscribed in the constructor, but ticks begin only when OnStart starts the timer.
         reminderScheduler.Tick += ReminderScheduler_Tick;
      }

      /// <summary>
      /// Null until OnStart has read it; the tick, SetReminder and OnSessionClosing dereference it.
      /// </summary>
      [CanBeNull] private ReminderSettingsTO reminderSettings;
      /// <summary>
      /// Stays false when the capability query throws; it is passed to every SetReminder call.
      /// </summary>
      private bool isReminderFolderSupported;
      private readonly SingleThreadTimer reminderScheduler = new SingleThreadTimer(TimeSpan.FromMinutes(1), true);

      protected override void OnStart()
      {
         try {
            isReminderFolderSupported = FileSystem.Instance.GetFileSystemCapabilities(@"D:\", false).IsSupported(GardeNo.IO.FileAccess.FileSystemCapability.CaseSensitiveSearch);
         } catch {
            //Silencing
         }
         reminderSettings = ReminderSettingsTO.Read(FileSystem.Instance);
         reminderScheduler.Start(true);
      }

      private void ReminderScheduler_Tick(SingleThreadTimer sende)
      {
         var now = DateTime.Now;
         // A reminder is due when its CheckDate is at or before the local time. Due reminders are
         // not removed here, so they match again on every later tick.
         var dueReminders = reminderSettings.Reminders.Where(r => r.CheckDate.CompareTo(now) <= 0).ToArray();
         if(dueReminders.Length > 0) {
            foreach(var r in dueReminders) {
               foreach(var protocol in r.Message.ReceiverProtocols) {
                  switch(protocol) {
                     case MessageTO.PROTOCOL_EMAIL:
                        break;
                     default:
                        // Not supported yet. Thrown here, it ended the timer thread and with it the service.
                        Logger.Debug("Reminder for '{0}': protocol '{1}' not supported yet", r.HBDFile, protocol);
                        break;
                  }
               }
            }
         }
      }

      /// <summary>
      /// Stops the timer first, then writes the settings to disk.
      /// </summary>
      protected override void OnSessionClosing()
      {
         reminderScheduler.Stop();
         reminderSettings.Write(FileSystem.Instance);
      }

      /// <summary>
      /// Returns whether writing the settings after adding the reminder succeeded.
      /// </summary>
      public bool SetReminder([NotNull] string hbdPath, DateTime remindDate, [NotNull] MessageTO reminderMessage)
      {
         ArgumentChecker.CheckNotNull(hbdPath, nameof(hbdPath));
         ArgumentChecker.CheckNotNull(reminderMessage, nameof(reminderMessage));

         reminderSettings.SetReminder(new ReminderTO { HBDFile = hbdPath, CheckDate = remindDate, Message = reminderMessage }, isReminderFolderSupported);
         return reminderSettings.Write(FileSystem.Instance);
      }
   }
}
