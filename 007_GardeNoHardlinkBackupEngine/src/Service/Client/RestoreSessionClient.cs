/*
 * Client-side proxy for a restore session. It either starts a new server session or attaches to an
 * existing one by id, then forwards restore execution. It keeps local copies of the restore
 * definition and finish action, so reads still answer when the connection is gone or a remote call
 * fails. Worker state changes drop the cached server definition, and finish-action property
 * notifications refresh the local value and raise FinishActionChanged.
 */
#region

using System;
using GardeNo.HardlinkBackup.Engine.Options;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.Logging;
using GardeNo.Net;
using GardeNo.Utilities;
using GardeNo.Worker;
using BackupDefinition = GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;

#endregion

namespace GardeNo.HardlinkBackup.Engine.Service.Client {
  public class RestoreSessionClient : WorkerSessionClient<IRestoreSession>, IRestoreSession {
    private BackupDefinition.BackupFinishAction _finishAction;

    /// <summary>
    /// _localRestoreDefinition holds the last known definition, whether it was passed to
    /// ExecuteRestore or fetched from the server. _restoreDefinitionDef is the server copy; null
    /// means it must be fetched again.
    /// </summary>
    private BackupRestoreDefinitionTO _localRestoreDefinition;
    private BackupRestoreDefinitionTO _restoreDefinitionDef;

    public RestoreSessionClient(
      ServiceFactoryDelegate<ISessionService> sessionServiceFactory)
      : base(sessionServiceFactory) {
      CreateAndConnect();
    }

    public RestoreSessionClient(
      ServiceFactoryDelegate<ISessionService> sessionServiceFactory,
      string sessionId) : base(sessionServiceFactory, sessionId) {
      ArgumentChecker.CheckNotNull(sessionId, @"sessionId");

      Connect();
    }

    #region IRestoreSession Members

    public event Action<IRestoreSession> FinishActionChanged;

    public BackupRestoreDefinitionTO RestoreDefinition {
      get {
        // The server is asked only when no server copy is cached and a connection exists. Success
        // fills both fields. Failure is logged and the last local copy is returned, which is null
        // if none was ever set.
        if (_restoreDefinitionDef == null) {
          if (IsConnected) {
            try {
              _localRestoreDefinition = _restoreDefinitionDef = ServerSession.RestoreDefinition;
            }
            catch (Exception e) {
              Logger.Exception(e);
              return _localRestoreDefinition;
            }
          }

          return _localRestoreDefinition;
        }

        return _restoreDefinitionDef;
      }
    }

    public BackupSummaryTO OverallBackupSummary {
      get {
        if (IsConnected) {
          try {
            // GetOverallBackupSummary already logs failures and returns null, so a disconnected or
            // failing session yields null here.
            return GetOverallBackupSummary(true);
          }
          catch {}
        }

        return null;
      }
    }

    protected override void OnSessionPropertyChanged(string propertyName) {
      if (!IsConnected) {
        return;
      }
      if (propertyName == RestoreSessionProperties.FINISH_ACTION_PROPERTY_NAME) {
        Logger.Info(@"OnSessionPropertyChanged(BackupSetFinishAction) invoked.");
        try {
          // The finish action is reread from the server rather than taken from the notification,
          // so the local field matches the server value at that moment before handlers run.
          lock (this) {
            _finishAction = ServerSession.FinishAction;
          }

          var handler = FinishActionChanged;
          if (handler != null) {
            Dispatch(() => handler(this));
          }
        }
        catch (Exception e) {
          Logger.Exception(e, @"Error on OnSessionPropertyChanged(BackupSetFinishAction)");
        }
      }
    }

    /// <summary>
    /// Clearing the server copy makes the next RestoreDefinition read fetch it again after every
    /// worker state change.
    /// </summary>
    protected override void OnWorkerStateChanged(WorkerState workerState) {
      _restoreDefinitionDef = null;
    }

    public BackupDefinition.BackupFinishAction FinishAction {
      get { return _finishAction; }
      // The local value is updated first, so the getter returns it even when disconnected or when
      // the remote assignment fails; remote failures are swallowed.
      set {
        _finishAction = value;
        if (IsConnected) {
          try {
            ServerSession.FinishAction = value;
          }
          catch {}
        }
      }
    }

    public void ExecuteRestore(BackupRestoreDefinitionTO restoreDefinition, BackupSettingsTO backupSettings) {
      try {
        // Local fields are set before the server call. If the call throws, they keep the new
        // definition, finish action and threshold while the exception is logged and rethrown.
        _restoreDefinitionDef = null;
        _localRestoreDefinition = restoreDefinition;
        _finishAction = restoreDefinition.BackupDefinition.BackupOptions.FinishAction;
        ErrorProtocol.Threshold = backupSettings.MaxErrorsThreshold;

        ServerSession.ExecuteRestore(restoreDefinition, backupSettings);
      }
      catch (Exception e) {
        Logger.Exception(e);
        throw;
      }
    }


    public BackupSummaryTO GetOverallBackupSummary(bool includeErrors) {
      if (!IsConnected) {
        return null;
      }

      try {
        return ServerSession.GetOverallBackupSummary(includeErrors);
      }
      catch (Exception e) {
        Logger.Exception(e);
        return null;
      }
    }

    #endregion
  }
}
