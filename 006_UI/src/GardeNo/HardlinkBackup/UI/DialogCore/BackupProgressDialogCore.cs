/*
 * Connects the progress page to one running backup or restore session. Connect attaches to the
 * session's change events and starts a dispatcher timer that polls the worker status. Each status
 * is passed to the page through UpdateWorkerStatus. The other properties read the session's
 * current state on demand and check whether it is a backup or a restore client. Disconnect stops
 * the polling; after that every property falls back to its no-session value.
 */
using System;
using System.Linq;
using System.Windows.Threading;
using GardeNo.HardlinkBackup.Engine.Service.Client;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;
using GardeNo.Logging;
using GardeNo.UI.Base;
using GardeNo.Utilities;
using GardeNo.Worker;

namespace GardeNo.HardlinkBackup.UI.DialogCore
{
    /// <summary>
    /// Follows a running backup or restore session for the progress page: polls its worker status twice a
    /// second, and passes pause, resume, abort and the chosen finish action on to the session.
    /// </summary>
    public class BackupProgressDialogCore : AbstractFeature
    {
        public static readonly TimeSpan STATUS_INTERVAL = TimeSpan.FromMilliseconds(500);

        /// <summary>
        /// A DispatcherTimer raises Tick on the dispatcher thread it was created on, so the status
        /// event reaches the page on that thread.
        /// </summary>
        private readonly DispatcherTimer statusTimer = new DispatcherTimer { Interval = STATUS_INTERVAL };
        private IWorkerSessionClient session;

        public event Action<WorkerStatus> UpdateWorkerStatus;
        public event Action UpdateBackupDescription;

        public BackupProgressDialogCore()
        {
            statusTimer.Tick += (sender, e) => QueryStatus();
        }

        /// <summary>
        /// Must be called before any polling or command takes effect. A session that is neither a
        /// backup nor a restore client is still polled, but it has no description or finish action
        /// events.
        /// </summary>
        public void Connect(IWorkerSessionClient sessionClient)
        {
            ArgumentChecker.CheckNotNull(sessionClient, nameof(sessionClient));
            session = sessionClient;
            if (session is BackupSessionClient backupSession)
            {
                backupSession.BackupRunDefinitionChanged += s => UpdateBackupDescription?.Invoke();
                backupSession.BackupFinishActionChanged += s => FirePropertyChanged(nameof(FinishAction));
            }
            else if (session is RestoreSessionClient restoreSession)
            {
                restoreSession.FinishActionChanged += s => FirePropertyChanged(nameof(FinishAction));
            }
            // Tells the page to read the new session's finish action and source list at once.
            FirePropertyChanged(nameof(FinishAction));
            FirePropertyChanged(nameof(ScanSourcesText));
            // Polls once at once, so the page shows a status before the first tick, 500 ms later.
            QueryStatus();
            statusTimer.Start();
        }

        public void Disconnect()
        {
            // Stops the timer first, so no tick runs after the session is cleared; the last poll
            // passes the final status to the page.
            statusTimer.Stop();
            QueryStatus();
            session = null;
        }

        private void QueryStatus()
        {
            // With no session, or a null status, nothing is sent to the page.
            WorkerStatus status = session?.QueryWorkerStatus();
            if (status != null)
            {
                UpdateWorkerStatus?.Invoke(status);
            }
        }

        public bool IsConnected => session != null;

        public bool PermissionCancelBackup => session != null && session.PermissionCancelBackup;

        /// <summary>
        /// Restore is checked first; with no session the operation is None.
        /// </summary>
        public BackupOperation BackupOperation =>
            session is RestoreSessionClient ? BackupOperation.Restore : session is BackupSessionClient ? BackupOperation.Backup : BackupOperation.None;

        public BackupRunDefinitionTO BackupRunDefinition => (session as BackupSessionClient)?.BackupRunDefinition;

        /// <summary>
        /// Taken from the backup run definition, or else from the restore definition, whichever the
        /// session has.
        /// </summary>
        private BackupDefinitionTO BackupDefinition =>
            BackupRunDefinition?.BackupDefinition ?? (session as RestoreSessionClient)?.RestoreDefinition?.BackupDefinition;

        public WorkerState WorkerState => session == null ? WorkerState.Unknown : session.WorkerState;

        /// <summary>
        /// Never null: with no session the page gets an empty summary.
        /// </summary>
        public BackupSummaryTO BackupSummary =>
            (session as BackupSessionClient)?.OverallBackupSummary ?? (session as RestoreSessionClient)?.OverallBackupSummary ?? new BackupSummaryTO();

        /// <summary>The finish actions the user may choose while the session runs.</summary>
        public Array FinishActions => Enum.GetValues(typeof(BackupFinishAction));

        /// <summary>What happens when the session has finished; a choice is sent to the session at once.</summary>
        public BackupFinishAction FinishAction
        {
            get
            {
                if (session is BackupSessionClient backupSession) return backupSession.BackupFinishAction;
                if (session is RestoreSessionClient restoreSession) return restoreSession.FinishAction;
                return BackupFinishAction.Nothing;
            }
            // Without a session the choice is dropped, but the change is still signalled, so the
            // page reads back Nothing.
            set
            {
                if (session is BackupSessionClient backupSession) backupSession.BackupFinishAction = value;
                else if (session is RestoreSessionClient restoreSession) restoreSession.FinishAction = value;
                FirePropertyChanged(nameof(FinishAction));
            }
        }

        public string ScanSourcesText
        {
            get
            {
                // With sources at C:\Data and D:\Photos the pattern gets "C:\Data, D:\Photos";
                // with no definition the text is null.
                BackupDefinitionTO definition = BackupDefinition;
                return definition == null ? null : string.Format(BackupProgressPageStrings.ScanSourcesTextPattern(),
                    string.Join(", ", definition.SourceDirectories.Select(s => s.EffectivePath)));
            }
        }

        public string GetBackupDescription(BackupTargetTO backupTarget) =>
            backupTarget == null ? null : string.Format(BackupProgressPageStrings.BackupDescriptionPattern(), backupTarget.TargetBackupSetTO.TargetDirectory);

        /// <summary>The backup sets the run deletes, or null if none.</summary>
        public string GetDeleteDescription()
        {
            // No run definition counts as zero sets, so the description is null.
            int count = BackupRunDefinition?.AllMarkedForDeletionBackupSetInfos.Length ?? 0;
            return count == 0 ? null : string.Format(BackupProgressPageStrings.DeleteDescriptionPattern(), count);
        }

        public string GetRestoreDescription()
        {
            BackupSetTO backupSet = (session as RestoreSessionClient)?.RestoreDefinition?.RestoreBackupSet;
            return backupSet == null ? null : string.Format(BackupProgressPageStrings.RestoreDescriptionPattern(), backupSet.TargetDirectory);
        }

        public void PauseExecution(bool pause)
        {
            // Pause and resume do nothing without a session, and nothing is logged.
            if (session == null) return;
            Logger.Info(pause ? "Pausing the running operation" : "Resuming the running operation");
            if (pause) session.PauseExecution("Paused by user");
            else session.ResumeExecution();
        }

        public void Abort(string reason)
        {
            Logger.Info("Aborting the running operation: {0}", reason);
            // The abort is logged even when there is no session to pass it to.
            session?.Abort(reason);
        }
    }
}
