/*
 * Runs one backup or restore worker for a single client process and relays the worker's events to
 * that client through a callback wrapper. The session moves from Init to Executing when
 * ExecuteBackup or RestoreBackup starts a worker, and to Finished when that worker finishes or
 * fails. It returns to Init only after ReleaseBackupEngine has run, which then calls the close
 * delegate. In between, the finish action runs if one is set, or the release thread waits up to
 * FINISHED_SESSION_ALIVE_TIMEOUT, which Dispose can cut short. The state, the finish action, the
 * cancel flag and the worker references are shared across threads and guarded by lock(this).
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using GardeNo.Utilities;
using GardeNo.Worker.Error;
using GardeNo.Progress;
using GardeNo.Worker;
using GardeNo.Logging;
using GardeNo.Win32;
using GardeNo.HardlinkBackup.Engine.Options;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.HardlinkBackup.Engine.Workers;

namespace GardeNo.HardlinkBackup.Engine.Service
{
    /// <summary>
    /// This class encapsulates the execution of the worker needed to perform the backup and manages its interaction
    /// with the client.
    /// It is not intended for other use and can only be used locally (because it is not SerializeableAttribute 
    /// supporting).
    /// </summary>
    public class HardlinkBackupSession : IHardlinkBackupSession, IDisposable
    {
        /** 
         * The timeout before the backup sessions shuts down after the backup is finished (no matter if it was 
         * finished successfully or failed).
         */
        public static readonly TimeSpan FINISHED_SESSION_ALIVE_TIMEOUT = TimeSpan.FromMinutes(5);

        // General variables of the backup process
        private readonly int _clientProcessId; // The process ID of the client
        /// <summary>
        /// Every client notification goes through this wrapper; callbacks can be attached or
        /// removed later without rebuilding the session.
        /// </summary>
        private readonly HardlinkSessionClientCallback _ClientCallback; // The client callback to pass events to...
        /// <summary>
        /// The instance from FileSystem.Copy() is handed to each worker this session creates.
        /// </summary>
        private readonly FileSystem _fileSystem;
        /// <summary>
        /// Invoked once at the end of ReleaseBackupEngine, outside the lock, after the workers have
        /// been cleared.
        /// </summary>
        private readonly Action _CloseBackupSession;
        private String _username; // The name of the backup user requesting the backup
        private TO.BackupFinishAction _BackupFinishAction; // The action to perform after the backup finished
        /// <summary>
        /// Passed to Configure when a run starts, so a change made by SetBackupUserCredentials only
        /// affects runs started afterwards.
        /// </summary>
        private Impersonator _BackupUserAsUserIdentity; // The identity of the current backup user
        /// <summary>
        /// Stays true until the progress monitor reports otherwise through CancelEnabledChanged.
        /// </summary>
        private bool _CancelEnabled = true; // indicates if the cancel button is enabled or disabled
        private BackupOperation _BackupOperation; // Defines if it is a backup or restore process
        /// <summary>
        /// Goes Init, then Executing in ExecuteBackup or RestoreBackup, then Finished in
        /// BackupFinish or RestoreFinish, then back to Init in ReleaseBackupEngine.
        /// </summary>
        private BackupSessionState _BackupState = BackupSessionState.Init;
        /// <summary>
        /// At most one of the two worker fields is normally non-null; where both are consulted, the
        /// backup worker is checked first.
        /// </summary>
        private FullBackupWorker _BackupWorker = null;
        private FullRestoreWorker _RestoreWorker = null;
        /// <summary>
        /// Supplies FinishActionDelay to PerformBackupFinishAction, so it must come from the run
        /// that is finishing.
        /// </summary>
        private BackupSettingsTO _BackupSettings = null; // The settings of the current backup or restore run

        public HardlinkBackupSession(int clientProcessId, String backupUserName, IHardlinkSessionClient clientCallback,
            Action closeBackupSession)
        {
            ArgumentChecker.CheckNotNull(backupUserName, "username");
            ArgumentChecker.CheckNotNull(closeBackupSession, "closeBackupSession");

            _CloseBackupSession = closeBackupSession;
            _ClientCallback = new HardlinkSessionClientCallback(clientCallback);
            _clientProcessId = clientProcessId;
            _username = backupUserName;
            // Until SetBackupUserCredentials replaces it, the identity is derived from the user
            // name and the client's process ID.
            _BackupUserAsUserIdentity = new Impersonator(backupUserName, clientProcessId);
            _fileSystem = FileSystem.Copy();
        }

        /// <summary>
        /// Does not stop a running worker; it only wakes waiters on this object's monitor.
        /// </summary>
        public void Dispose()
        {
            lock (this)
            {
                // Wakes a ReleaseBackupEngine thread blocked in Monitor.Wait, so it releases the
                // engine now instead of waiting out the full timeout.
                Monitor.PulseAll(this);
            }
        }

        public void AttachCallback(IHardlinkSessionClient callback)
        {
            ArgumentChecker.CheckNotNull(callback, "callback");
            _ClientCallback.AttachCallback(callback);
        }

        public void RemoveCallback(IHardlinkSessionClient callback)
        {
            ArgumentChecker.CheckNotNull(callback, "callback");
            _ClientCallback.RemoveCallback(callback);
        }

        public BackupOperation BackupOperation
        {
            get { return _BackupOperation; }
        }

        public BackupSessionState BackupSessionState
        {
            get
            {
                lock (this)
                {
                    return _BackupState;
                }
            }
        }

        /// <summary>
        /// Passes if the current state matches any of the given states; otherwise it throws,
        /// reading the state under the lock.
        /// </summary>
        private void CheckIfSessionState(params BackupSessionState[] desiredBackupSessionStates)
        {
            lock (this)
            {
                foreach (BackupSessionState desiredState in desiredBackupSessionStates)
                {
                    if (_BackupState == desiredState)
                        return;
                }
                // The message names the current state and the list of allowed states, which helps
                // trace calls made in the wrong order.
                throw new IllegalStateException(
                    String.Format(
                        "Illegal state detected! The backup session is in state {0} but should be in state {1}!",
                        _BackupState,
                        desiredBackupSessionStates.ToString(" or ")));
            }
        }
        /**
         * {@link IHardlinkBackupSession}
         */
        public int ClientProcessId
        {
            get { return _clientProcessId; }
        }
        /**
         * {@link IHardlinkBackupSession}
         */
        public String Username
        {
            get { return _username; }
        }
        /**
         * {@link IHardlinkBackupSession}
         */
        public BackupRunDefinitionTO BackupRunDefinition
        {
            // Only a backup run fills this; during a restore, or with no worker, it is null.
            get { return _BackupWorker?.BackupRunDefinition; }
        }
        /**
         * {@link IHardlinkBackupSession}
         */
        public TO.BackupFinishAction BackupFinishAction
        {
            get
            {
                lock (this)
                {
                    return _BackupFinishAction;
                }
            }
            set
            {
                // The comparison is done outside the lock, so setting an unchanged value raises no
                // event.
                if (value == _BackupFinishAction)
                    return;
                lock (this)
                {
                    _BackupFinishAction = value;
                }
                // The client is notified after the lock is released, but when this setter is
                // called from ExecuteBackup or RestoreBackup the caller's lock is still held.
                _ClientCallback.BackupFinishActionChanged(_BackupFinishAction);
            }
        }
        /**
         * {@link IHardlinkBackupSession}
         */
        public void SetBackupUserCredentials(String username, String domainname, String passwd)
        {
            ArgumentChecker.CheckNotNull(username, "username");
            this._username = username;
            // Replaces the identity built in the constructor; a worker that is already configured
            // keeps the identity it was given.
            _BackupUserAsUserIdentity = new Impersonator(username, domainname, passwd);
        }
        /**
         * {@link IHardlinkBackupSession}
         */
        public String BackupDefinitionFilename
        {
            // Null when no backup worker exists, including during a restore.
            get { return _BackupWorker != null ? _BackupWorker.BackupRunDefinition.BackupDefinition.FileName : null; }
        }
        /**
         * {@link IHardlinkBackupSession}
         */
        public DateTime StartTime
        {
            // DateTime.MinValue stands for "no backup worker", so it also appears while a restore
            // runs.
            get { return _BackupWorker != null ? _BackupWorker.StartTime : DateTime.MinValue; }
        }
        /**
         * {@link IHardlinkBackupSession}
         */
        public double CurrentProgress
        {
            get { return _BackupWorker != null ? _BackupWorker.CurrentProgress : 0; }
        }
        /**
         * {@link IHardlinkBackupSession}
         */
        public void ExecuteBackup(BackupRunDefinitionTO backupRunDefinition, BackupSettingsTO backupSettings)
        {
            ArgumentChecker.CheckNotNull(backupRunDefinition, "backupRunDefinition");
            ArgumentChecker.CheckNotNull(backupSettings, "backupSettings");
            // Checking the state and switching to Executing under one lock lets only one of two
            // concurrent calls pass; a Finished session may start again before its release thread
            // has run.
            lock (this)
            {
                // Check state
                CheckIfSessionState(BackupSessionState.Init, BackupSessionState.Finished);
                // Set new state
                _BackupOperation = TO.BackupOperation.Backup;
                // The BackupFinishAction assignment below re-enters this same monitor, which
                // Monitor allows for the owning thread.
                _BackupState = Service.BackupSessionState.Executing;
                // Save the backup finish action
                BackupFinishAction = backupRunDefinition.BackupDefinition.BackupOptions.FinishAction;
                // Initialize backup worker
                _BackupWorker = new FullBackupWorker(_fileSystem);
                // Settings are stored before the worker runs, so the finish action later reads the
                // delay of this run.
                _BackupSettings = backupSettings;
            }
            // Subscribed before Configure, so any such event raised during configuration is
            // already forwarded.
            _BackupWorker.TargetBackupSetChangedEvent += _ClientCallback.TargetBackupSetChanged;
            // Configuring and starting the worker happen outside the lock, so status queries are
            // not blocked while the worker starts.
            _BackupWorker.Configure(backupRunDefinition, _BackupUserAsUserIdentity, backupSettings);
            // Setup monitors and things...
            IWorkerRunControl workerRunControl = new DelegateWorkerRunControl
            {
                OnFinishAction = BackupFinish,
                OnFailAction = BackupFinish
            };
            // Detached again in BackupFinish, so a finished worker no longer pushes errors to the
            // client.
            _BackupWorker.ErrorProtocol.ErrorEntryAdded += ErrorProtocolOnErrorEntryAdded;
            IProgressMonitor monitor = new DefaultProgressMonitor(BackupProgressChanged,
                CancelEnabledChanged);
            // Start execution of the worker
            _BackupWorker.RunAsync(workerRunControl, monitor);
            // Sent after RunAsync returns; it reports the state field, which by then may already
            // be Finished if the worker ended quickly.
            _ClientCallback.BackupSessionStateChanged(_BackupState);
        }
        /**
         * {@link IHardlinkBackupSession}
         */
        public void RestoreBackup(BackupRestoreDefinitionTO backupRestoreDefinition, BackupSettingsTO backupSettings)
        {
            ArgumentChecker.CheckNotNull(backupRestoreDefinition, "backupRestoreDefinition");
            ArgumentChecker.CheckNotNull(backupSettings, "backupSettings");
            lock (this)
            {
                // Check state
                CheckIfSessionState(BackupSessionState.Init, BackupSessionState.Finished);
                // Set new state
                _BackupOperation = TO.BackupOperation.Restore;
                // Mirrors ExecuteBackup; the only differences are the operation type, the worker
                // class and the RestoreFinish handler.
                _BackupState = Service.BackupSessionState.Executing;
                // Save the backup finish action
                BackupFinishAction = backupRestoreDefinition.BackupDefinition.BackupOptions.FinishAction;
                // Initialize restore worker
                _RestoreWorker = new FullRestoreWorker(_fileSystem);
                _BackupSettings = backupSettings;
            }
            // This subscription is not removed in ReleaseBackupEngine, which only detaches the
            // backup worker's handler.
            _RestoreWorker.TargetBackupSetChangedEvent += _ClientCallback.TargetBackupSetChanged;
            _RestoreWorker.Configure(backupRestoreDefinition, _BackupUserAsUserIdentity, backupSettings);
            _RestoreWorker.ErrorProtocol.ErrorEntryAdded += ErrorProtocolOnErrorEntryAdded;
            // Setup monitors and things...
            IWorkerRunControl workerRunControl = new DelegateWorkerRunControl
            {
                OnFinishAction = RestoreFinish,
                OnFailAction = RestoreFinish
            };
            IProgressMonitor monitor = new DefaultProgressMonitor(BackupProgressChanged,
                CancelEnabledChanged);
            // Start execution of the worker
            _RestoreWorker.RunAsync(workerRunControl, monitor);
            // As in ExecuteBackup, the state is read without the lock after the worker has
            // started.
            _ClientCallback.BackupSessionStateChanged(_BackupState);
        }
        /**
         * {@link IHardlinkBackupSession}
         */
        public void PauseExecution()
        {
            // Only an Executing session is paused; the worker call itself is made after the lock
            // is released.
            lock (this)
            {
                if (_BackupState != BackupSessionState.Executing)
                    return;
            }
            // If both worker fields are set, only the backup worker is paused.
            if (_BackupWorker != null)
            {
                _BackupWorker.Pause();
            }
            else if (_RestoreWorker != null)
            {
                _RestoreWorker.Pause();
            }
        }
        /**
         * {@link IHardlinkBackupSession}
         */
        public void ResumeExecution()
        {
            lock (this)
            {
                if (_BackupState != BackupSessionState.Executing)
                    return;
            }

            // Same rule as PauseExecution: the backup worker takes precedence over the restore
            // worker.
            if (_BackupWorker != null)
            {
                _BackupWorker.Resume();
            }
            else if (_RestoreWorker != null)
            {
                _RestoreWorker.Resume();
            }
        }

        /// <summary>
        /// Attached to the active worker's error protocol and forwards each new entry to the client
        /// as it is added.
        /// </summary>
        private void ErrorProtocolOnErrorEntryAdded(ErrorEntry newEntry)
        {
            _ClientCallback.RecordErrorEntry(newEntry);
        }
        /**
         * {@link IHardlinkBackupSession}
         */
        public WorkerState BackupWorkerState
        {
            get
            {
                lock (this)
                {
                    // Yields default(WorkerState) when neither worker exists, for example after
                    // the release thread has cleared them.
                    return _BackupWorker != null
                        ? _BackupWorker.State
                        : _RestoreWorker != null ? _RestoreWorker.State : default(WorkerState);
                }
            }
        }
        /**
         * {@link IHardlinkBackupSession}
         */
        public byte[] QueryBackupStatusInfo()
        {
            lock (this)
            {
                // The lock keeps the release thread from clearing the worker fields while the
                // status is serialized.
                using (MemoryStream b = new MemoryStream())
                {
                    // The status object is serialized to a byte array, so the client needs the
                    // same WorkerStatusInfo type to read it.
                    BinaryFormatter format = new BinaryFormatter();
                    if (_BackupWorker != null)
                    {
                        format.Serialize(b, _BackupWorker.QueryStatusInfo<WorkerStatusInfo>());
                        return b.ToArray();
                    }

                    if (_RestoreWorker != null)
                    {
                        format.Serialize(b, _RestoreWorker.QueryStatusInfo<WorkerStatusInfo>());
                        return b.ToArray();
                    }
                    // Null means no worker is attached, either before the first run or after
                    // release.
                    return null;
                }
            }
        }
        /**
         * {@link IHardlinkBackupSession}
         */
        public void Abort(bool fail, String abortReason)
        {
            lock (this)
            {
                // Aborts are ignored unless the session is Executing; both workers are aborted if
                // both are set.
                if (_BackupState == BackupSessionState.Executing)
                {
                    if (_BackupWorker != null)
                        _BackupWorker.Abort(fail, abortReason);
                    if (_RestoreWorker != null)
                        _RestoreWorker.Abort(fail, abortReason);
                }
            }
        }

        /// <summary>
        /// The handler does nothing with the value; progress can be read from the CurrentProgress
        /// property, which asks the backup worker directly.
        /// </summary>
        private void BackupProgressChanged(double newProgress, IProgressMonitorTask performTask, IProgressMonitor monitor)
        {
        }

        private void CancelEnabledChanged(bool cancelPossible)
        {
            // The flag is stored under the lock, and the client is notified after the lock is
            // released.
            lock (this)
            {
                _CancelEnabled = cancelPossible;
            }
            _ClientCallback.CancelEnabledChanged(cancelPossible);
        }
        /**
         * {@link IHardlinkBackupSession}
         */
        public bool CancelEnabled
        {
            get
            {
                lock (this)
                {
                    return _CancelEnabled;
                }
            }
        }

        /// <summary>
        /// Handles both success and failure of a backup run, since both OnFinishAction and
        /// OnFailAction point here.
        /// </summary>
        private void BackupFinish(IWorker worker)
        {
            // Ignores calls from any worker other than the current backup worker, such as a worker
            // that has already been replaced.
            if (worker != _BackupWorker)
                return;
            lock (this)
            {
                _BackupState = Service.BackupSessionState.Finished;
            }
            // The handler is detached before the client learns the run is Finished.
            _BackupWorker.ErrorProtocol.ErrorEntryAdded -= ErrorProtocolOnErrorEntryAdded;
            // Inform the client about the finished state...
            _ClientCallback.BackupSessionStateChanged(_BackupState);
            // Sub-Thread releases the BackupEngine from its callbacks...
            Thread.CurrentThread.StartSubThread("Back in slumberland..",
                ReleaseBackupEngine,
                _ClientCallback.IsAlive);
        }

        private void RestoreFinish(IWorker worker)
        {
            // Restore counterpart of BackupFinish, with the same order: set Finished, detach
            // errors, notify, start release.
            if (worker != _RestoreWorker)
                return;
            lock (this)
            {
                _BackupState = Service.BackupSessionState.Finished;
            }
            _RestoreWorker.ErrorProtocol.ErrorEntryAdded -= ErrorProtocolOnErrorEntryAdded;
            // Inform the client about the finished state...
            _ClientCallback.BackupSessionStateChanged(_BackupState);
            // Sub-Thread releases the BackupEngine from its callbacks...
            Thread.CurrentThread.StartSubThread("Back in slumberland..",
                ReleaseBackupEngine,
                _ClientCallback.IsAlive);
        }

        /// <summary>
        /// Snapshots the workers first, so a run started while this thread waits is detected and
        /// not torn down.
        /// </summary>
        private void ReleaseBackupEngine(bool isClientAlive)
        {
            bool finishActionPossible = false;
            FullBackupWorker backupWorker = _BackupWorker;
            FullRestoreWorker restoreWorker = _RestoreWorker;
            // The finish action is tried only while a client is connected; otherwise the session
            // just waits out the timeout.
            if (isClientAlive)
            {
                Logger.Info("Waiting for client session to be ended.");
                // Check if we can issue BackupFinishAction
                try
                {
                    // With FinishAction Shutdown and FinishActionDelay 30, this sleeps 30 seconds,
                    // calls ShutDownComputer and returns true, so the wait below is skipped.
                    finishActionPossible = PerformBackupFinishAction(true, true);
                }
                catch (Exception e)
                {
                    // A failing finish action is logged and treated as not possible, which leads
                    // to the timed wait.
                    Logger.Exception(e, "Unable to perform backup finish action");
                }
            }
            if (!finishActionPossible)
            {
                lock (this)
                {
                    // Monitor.Wait releases the lock while waiting, so ExecuteBackup or Dispose
                    // can take it; Dispose's PulseAll ends the wait early.
                    Monitor.Wait(this, FINISHED_SESSION_ALIVE_TIMEOUT);
                }
            }

            Logger.Debug("Releasing the backup engine.");
            lock (this)
            {
                // If a new run replaced either worker during the wait, this thread leaves without
                // resetting state or closing the session.
                if (_BackupWorker != backupWorker || _RestoreWorker != restoreWorker)
                    return;
                if (_BackupWorker != null)
                    _BackupWorker.TargetBackupSetChangedEvent -= _ClientCallback.TargetBackupSetChanged;
                // Clearing both fields is what makes the progress, state and summary properties
                // report "no worker" again.
                _BackupWorker = null;
                _RestoreWorker = null;
                _BackupState = Service.BackupSessionState.Init;
            }
            Logger.Debug("Trigger 'CloseBackupSession'.");
            // Called outside the lock, so the close handler can call back into this session
            // without blocking on its monitor.
            _CloseBackupSession();
        }

        /// <summary>
        /// Passing false for both wait and execute just reports, with no side effect, whether a
        /// power action is configured.
        /// </summary>
        public bool PerformBackupFinishAction(bool wait, bool execute)
        {
            // The value is read through the property, so under the lock; only Standby, Hibernate
            // and Shutdown produce an action.
            switch (BackupFinishAction)
            {
                case TO.BackupFinishAction.Standby:
                    // Sleep for a while before performing the standby...
                    if (wait)
                        Thread.Sleep(TimeSpan.FromSeconds((double)_BackupSettings.FinishActionDelay));
                    // The delay is FinishActionDelay seconds from the settings of the last started
                    // run.
                    if (execute)
                        SystemUtilities.SuspendComputer();
                    return true;
                case TO.BackupFinishAction.Hibernate:
                    // Sleep for a while before performing the hibernate...
                    if (wait)
                        Thread.Sleep(TimeSpan.FromSeconds((double)_BackupSettings.FinishActionDelay));
                    if (execute)
                        SystemUtilities.HibernateComputer();
                    return true;
                case TO.BackupFinishAction.Shutdown:
                    // Sleep for a while before performing the shutdown...
                    if (wait)
                        Thread.Sleep(TimeSpan.FromSeconds((double)_BackupSettings.FinishActionDelay));
                    if (execute)
                        SystemUtilities.ShutDownComputer();
                    return true;
            }
            // Any other finish action returns false, which makes ReleaseBackupEngine use the timed
            // wait.
            return false;
        }

        /**
         * Returns the current summary results, no matter if active or already finished and no matter if successful or not.
         * {@link IHardlinkBackupSession}
         */
        public BackupSummaryTO GetBackupSummary(bool includeErrors)
        {
            // The backup worker is checked first; a restore summary is returned only when no
            // backup worker exists.
            lock (this)
            {
                if (_BackupWorker != null)
                {
                    try
                    {
                        BackupSummaryTO backupSummary = _BackupWorker.OverallBackupSummary;
                        // Without errors, the properties are copied into a new object, so the
                        // worker's own summary is left unchanged.
                        if (!includeErrors)
                        {
                            BackupSummaryTO target = backupSummary;
                            backupSummary = new BackupSummaryTO();
                            // BackupPropSelect lets every property through except the errors
                            // property.
                            backupSummary.CopyFrom(target, BackupPropSelect);
                        }
                        return backupSummary;
                    }
                    catch
                    {
                        // swallow it
                    }
                }
                else
                    if (_RestoreWorker != null)
                    {
                        try
                        {
                            BackupSummaryTO backupSummary = _RestoreWorker.OverallBackupSummary;
                            if (!includeErrors)
                            {
                                BackupSummaryTO target = backupSummary;
                                backupSummary = new BackupSummaryTO();
                                // This inline filter does the same as BackupPropSelect.
                                backupSummary.CopyFrom(target,
                                    propertyName => propertyName != BackupSummaryTO.BACKUP_ERRORS_PROPERTY.PropertyName);
                            }
                            return backupSummary;
                        }
                        catch
                        {
                            // swallow it
                        }
                    }
            }
            // Returned when no worker exists or when reading the summary threw.
            return null;
        }

        /// <summary>
        /// Filter for CopyFrom: returns false only for the name of the errors property, so the copy
        /// keeps everything else.
        /// </summary>
        private static bool BackupPropSelect(string propertyName)
        {
            return propertyName != BackupSummaryTO.BACKUP_ERRORS_PROPERTY.PropertyName;
        }
    }
}
