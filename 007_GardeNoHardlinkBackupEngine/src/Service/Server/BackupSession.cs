/*
 * Runs one full backup inside a worker session and, once the worker ends with no client connected,
 * carries out the backup definition's finish action. ExecuteBackup must be called while the
 * session is still in its Init state. It records the finish action, creates and configures a
 * FullBackupWorker, and then starts it. The connect and disconnect hooks attach to the worker's
 * target-backup-set event and pass it on as a property change. The finish action is read and
 * written under a lock on the session, and ShutdownInternal reads it to decide whether to suspend,
 * hibernate or power off the machine.
 */
using System;
using System.Threading;
using JetBrains.Annotations;
using GardeNo.HardlinkBackup.Engine.Options;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.Workers.Backup;
using GardeNo.HardlinkBackup.Engine.Workers.Full;
using GardeNo.Logging;
using GardeNo.Utilities;
using GardeNo.Worker;
using BackupDefinition = GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;

namespace GardeNo.HardlinkBackup.Engine.Service.Server {
   public class BackupSession : WorkerSession, IBackupSession {
      public BackupSession(Type sessionType, string sessionId, int clientProcessId, string userName, ISessionServiceService sessionService)
         : base(sessionType, sessionId, clientProcessId, userName, sessionService)
      {
      }

      /// <summary>
      /// Casts the base Worker, so it is null while no worker is assigned and throws if Worker
      /// holds another worker type.
      /// </summary>
      private FullBackupWorker FullWorker { [CanBeNull] get { return (FullBackupWorker)Worker; } }

      /// <summary>
      /// Null until a worker exists, because the null-conditional stops at a missing worker.
      /// </summary>
      public BackupRunDefinitionTO BackupRunDefinition { [CanBeNull] get { return FullWorker?.BackupRunDefinition; } }

      private BackupDefinition.BackupFinishAction backupFinishAction;

      public BackupDefinition.BackupFinishAction BackupFinishAction {
         get {
            lock(this) {
               return backupFinishAction;
            }
         }
         // The equality check runs before the lock, and the change event is raised after the lock
         // is released and only when the value actually differs.
         set {
            if (value == backupFinishAction) return;
            lock(this) {
               backupFinishAction = value;
            }
            FirePropertyChanged(nameof(BackupFinishAction));
         }
      }

      public void ExecuteBackup(BackupRunDefinitionTO backupRunDefinition, BackupSettingsTO backupSettings)
      {
         ArgumentChecker.CheckNotNull(backupRunDefinition, nameof(backupRunDefinition));
         ArgumentChecker.CheckNotNull(backupSettings, nameof(backupSettings));

         // lock(this) is re-entrant, so the property setter's own lock on the same object inside
         // this block does not deadlock; the state check and the assignment happen together.
         lock(this) {
            SessionState.AssertIs(SessionState.Init);
            BackupFinishAction = backupRunDefinition.BackupDefinition.BackupOptions.FinishAction;
         }

         // Worker must be assigned before Configure, because FullWorker reads it back from Worker.
         Worker = new FullBackupWorker(FileSystem);
         Name = backupRunDefinition.BackupDefinition.FileName;
         FullWorker.Configure(LocalSessionsServiceLocator, backupRunDefinition, backupSettings);

         // Started only after Configure so the worker runs with the given definition and settings.
         RunWorker();
      }

      /// <summary>
      /// Returns null when no worker exists or when reading the summary throws. With includeErrors
      /// false, every property except the errors property is copied into a new object, so the
      /// worker's own summary is left unchanged.
      /// </summary>
      public BackupSummaryTO GetOverallBackupSummary(bool includeErrors) {
         var fullWorker = FullWorker;
         if (fullWorker != null) {
            try {
               var result = fullWorker.OverallBackupSummary;

               if (!includeErrors) {
                  var copy = result;
                  result = new BackupSummaryTO();
                  result.CopyFrom(copy,
                                  e => e != BackupSummaryTO.BACKUP_ERRORS_PROPERTY.PropertyName);
               }

               return result;
            } catch {
               return null;
            }
         } else {
            return null;
         }
      }

      /// <summary>
      /// Runs the finish action only when no client is connected; a failure is logged and not
      /// rethrown, so the worker's termination still completes.
      /// </summary>
      protected override void OnWorkerTerminated(IWorker worker)
      {
         if (!IsAnyClientConnected) {
            Logger.Info("Shutting down because of BackupWorkerFinished");
            try {
               ShutdownInternal(true, true);
            } catch (Exception ex) {
               Logger.Exception(ex, "Error while shutting down after BackupWorkerFinished");
            }
         }
      }

      /// <summary>
      /// Paired with OnDisconnectWorker, which removes the same handler so a replaced worker no
      /// longer raises events into this session.
      /// </summary>
      protected override void OnConnectWorker(IWorker worker)
      {
         ((FullBackupWorker)worker).TargetBackupSetChangedEvent += FullWorker_TargetBackupSetChangedEvent;
      }

      protected override void OnDisconnectWorker(IWorker worker)
      {
         ((FullBackupWorker)worker).TargetBackupSetChangedEvent -= FullWorker_TargetBackupSetChangedEvent;
      }

      /// <summary>
      /// The index and set are ignored; nameof yields just "LastBackupSetWritten", which is the
      /// property name clients are told changed.
      /// </summary>
      private void FullWorker_TargetBackupSetChangedEvent(int targetIndex, BackupSetTO targetBackupSet)
      {
         FirePropertyChanged(nameof(FullWorker.LastBackupSetWritten));
      }

      protected override IWorker CreateWorker()
      {
         return new FullBackupWorker(FileSystem);
      }

      /// <summary>
      /// Returns true only for Standby, Hibernate and Shutdown. With wait set it first sleeps
      /// FinishActionDelay seconds (a delay of 30 blocks the calling thread for 30 s), and with
      /// doShutdown set it then calls the system action. Nothing, Close, LogOff and any other value
      /// return false at once, without reading FullWorker.
      /// </summary>
      private bool ShutdownInternal(bool wait, bool doShutdown)
      {
         switch (BackupFinishAction) {
            case BackupDefinition.BackupFinishAction.Standby: {
               if (wait) {
                  Thread.Sleep(TimeSpan.FromSeconds(FullWorker.BackupSettings.FinishActionDelay));
               }
               if (doShutdown) {
                  SystemUtilities.SuspendComputer();
               }
               return true;
            }
            case BackupDefinition.BackupFinishAction.Hibernate: {
                  if (wait) {
                     Thread.Sleep(TimeSpan.FromSeconds(FullWorker.BackupSettings.FinishActionDelay));
                  }
                  if (doShutdown) {
                     SystemUtilities.HibernateComputer();
                  }
                  return true;
               }
            case BackupDefinition.BackupFinishAction.Shutdown: {
                  if (wait) {
                     Thread.Sleep(TimeSpan.FromSeconds(FullWorker.BackupSettings.FinishActionDelay));
                  }
                  if (doShutdown) {
                     SystemUtilities.ShutDownComputer();
                  }
                  return true;
               }
            case BackupDefinition.BackupFinishAction.Nothing:
            case BackupDefinition.BackupFinishAction.Close:
            case BackupDefinition.BackupFinishAction.LogOff:
               return false;
            default:
               return false;
         }
      }
   }
}
