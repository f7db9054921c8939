/*
 * Runs a full restore for a client on a server-side worker and exposes its definition, progress
 * summary and finish action. ExecuteRestore must be called while the session is still in its Init
 * state. It takes the finish action from the restore definition, creates and configures a
 * FullRestoreWorker, and starts it. RestoreDefinition and GetOverallBackupSummary read from that
 * worker and return null when no worker is set. When the worker terminates and no client is
 * connected any more, the finish action runs after the configured delay.
 */
#region Using Directives

using System;
using System.Threading;
using GardeNo.HardlinkBackup.Engine.Options;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.Workers.Full;
using GardeNo.Worker;
using BackupDefinition=GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;
using Logger=GardeNo.Logging.Logger;
using ISessionServiceService=GardeNo.HardlinkBackup.Engine.Service.Server.AbstractSession.ISessionServiceService;
using GardeNo.Utilities;

#endregion

namespace GardeNo.HardlinkBackup.Engine.Service.Server
{
    ////////////////////////////////////////////////////////////////////////
    public class RestoreSession : WorkerSession, IRestoreSession
    {
        /********************************************************************/
        private BackupDefinition.BackupFinishAction finishAction;

        /********************************************************************/
        public RestoreSession(Type sessionType,
                              string sessionId,
                              int clientProcessId,
                              string userName,
                              ISessionServiceService sessionService)
            : base(sessionType, sessionId, clientProcessId, userName, sessionService) {}

        /********************************************************************/
        private FullRestoreWorker assertRestoreWorker()
        {
            // Direct cast: yields null when no worker is set yet, and throws if Worker holds a
            // different worker type.
            return (FullRestoreWorker)Worker;
        }

        /********************************************************************/
        private bool executeFinishAction(bool delay, bool execute)
        {
            // Returns true only for Standby, Hibernate and Shutdown, which may put the machine to
            // sleep or power it off. Nothing, Close, LogOff and any unlisted value return false
            // without delaying or acting. With delay set, the calling thread sleeps for
            // FinishActionDelay seconds from the worker's settings before acting, so a delay of 30
            // blocks it for 30 seconds.
            switch (FinishAction)
            {
                case BackupDefinition.BackupFinishAction.Nothing:
                case BackupDefinition.BackupFinishAction.Close:
                case BackupDefinition.BackupFinishAction.LogOff:
                    return false;

                case BackupDefinition.BackupFinishAction.Standby:
                    if (delay)
                        Thread.Sleep(TimeSpan.FromSeconds(assertRestoreWorker().BackupSettings.FinishActionDelay));
                    if (execute)
                        SystemUtilities.SuspendComputer();
                    return true;

                case BackupDefinition.BackupFinishAction.Hibernate:
                    if (delay)
                        Thread.Sleep(TimeSpan.FromSeconds(assertRestoreWorker().BackupSettings.FinishActionDelay));
                    if (execute)
                        SystemUtilities.HibernateComputer();
                    return true;

                case BackupDefinition.BackupFinishAction.Shutdown:
                    if (delay)
                        Thread.Sleep(TimeSpan.FromSeconds(assertRestoreWorker().BackupSettings.FinishActionDelay));
                    if (execute)
                        SystemUtilities.ShutDownComputer();
                    return true;
            }
            return false;
        }

        #region IRestoreSession Members

        /********************************************************************/
        public BackupRestoreDefinitionTO RestoreDefinition
        {
            get
            {
                FullRestoreWorker restoreWorker = assertRestoreWorker();
                if (restoreWorker != null)
                    return restoreWorker.RestoreDefinition;
                return null;
            }
        }

        /********************************************************************/
        public BackupDefinition.BackupFinishAction FinishAction
        {
            get
            {
                lock (this)
                    return finishAction;
            }

            set
            {
                // Compared before taking the lock, so assigning the current value again raises no
                // change notification.
                if (value == finishAction)
                    return;

                lock (this)
                    finishAction = value;

                // Raised after the lock is released, so handlers run without holding the session
                // lock.
                FirePropertyChanged("FinishAction");
            }
        }

        /********************************************************************/
        public void ExecuteRestore(BackupRestoreDefinitionTO restoreDefinition, BackupSettingsTO backupSettings)
        {
            ArgumentChecker.CheckNotNull(restoreDefinition, "restoreDefinition");
            ArgumentChecker.CheckNotNull(backupSettings, "backupSettings");

            lock (this)
            {
                // The state check and the finish-action assignment share one locked block, and a
                // restore can only start from Init. The setter's own lock on the same object is
                // re-entrant here.
                SessionState.AssertIs(SessionState.Init);
                FinishAction = restoreDefinition.BackupDefinition.BackupOptions.FinishAction;
            }

            // Worker must be assigned before assertRestoreWorker is used below, or Configure would
            // be called on null.
            Worker = new FullRestoreWorker(FileSystem);
            Name   = restoreDefinition.BackupDefinition.FileName;

            assertRestoreWorker()
                .Configure(LocalSessionsServiceLocator, restoreDefinition, backupSettings, false);

            // Started only after Configure has received the definition and settings.
            RunWorker();
        }

        /********************************************************************/
        public BackupSummaryTO GetOverallBackupSummary(bool includeErrors)
        {
            FullRestoreWorker restoreWorker = assertRestoreWorker();

            if (restoreWorker != null)
            {
                try
                {
                    BackupSummaryTO overallBackupSummary = restoreWorker.OverallBackupSummary;

                    // To exclude errors, every property except the backup-errors one is copied
                    // into a new BackupSummaryTO, rather than changing the object the worker
                    // returned.
                    if (!includeErrors)
                    {
                        var oldBackupSummary = overallBackupSummary;
                        overallBackupSummary = new BackupSummaryTO();
                        overallBackupSummary.CopyFrom(oldBackupSummary,
                            e => e != BackupSummaryTO.BACKUP_ERRORS_PROPERTY.PropertyName);
                    }

                    return overallBackupSummary;
                }
                catch
                {
                    return null;
                }
            }
            return null;
        }

        #endregion

        #region WorkerSession Members

        /********************************************************************/
        protected override void OnWorkerTerminated(IWorker worker)
        {
            // The finish action runs only if every client has disconnected; a connected client
            // keeps the machine running.
            if (!IsAnyClientConnected)
            {
                Logger.Info("No clients connected anymore after restore session finished.");
                try
                {
                    // Waits for the delay and then acts. Failures are logged rather than rethrown
                    // out of worker termination.
                    executeFinishAction(true, true);
                }
                catch (Exception ex)
                {
                    Logger.Exception(ex, "Could not execute restore finish action.");
                }
            }
        }

        #endregion
    }
}
