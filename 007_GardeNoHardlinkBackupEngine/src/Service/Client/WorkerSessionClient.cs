/*
 * Base for client proxies of worker sessions. It caches the server's worker state when connecting
 * and receives worker-state, error and cancel-enabled callbacks from the server. These are exposed
 * as an event, an error protocol and a boolean state for a cancel control. Cancel is enabled only
 * when the session's user name matches the current process user name, case-insensitively, and the
 * server also allows it. Pause, resume and abort swallow all exceptions, and queries return null
 * or false on failure, so callers cannot tell a failed call from an empty answer.
 */
#region

using System;
using GardeNo.Net;
using GardeNo.States;
using GardeNo.Utilities;
using GardeNo.Worker;
using GardeNo.Worker.Error;
using GardeNo.Worker.Progress;

#endregion

namespace GardeNo.HardlinkBackup.Engine.Service.Client {
  public abstract class WorkerSessionClient<TSession> :
      AbstractSessionClient<TSession>, IWorkerSessionClient, IWorkerSessionCallback
    where TSession : IWorkerSession {
    private readonly MutableBooleanState _cancelButtonState = new MutableBooleanState(true);
    /// <summary>
    /// Created with int.MaxValue - 1 as its constructor argument;
    /// RestoreSessionClient.ExecuteRestore later overwrites its Threshold from the backup settings.
    /// </summary>
    private readonly ErrorProtocol _errorProtocol = new ErrorProtocol(int.MaxValue - 1);
    private WorkerState _workerState;


    protected WorkerSessionClient(ServiceFactoryDelegate<ISessionService> sessionServiceFactory,
                                  string sessionId = null)
      : base(sessionServiceFactory, sessionId) {}

    #region IWorkerSessionClient Members

    public event Action<IWorkerSession, WorkerState> WorkerStateChanged;

    public bool PermissionCancelBackup {
      // A null session user name yields false instead of throwing.
      get { return (UserName != null) && UserName.Equals(Environment.UserName, StringComparison.InvariantCultureIgnoreCase); }
    }

    public ErrorProtocol ErrorProtocol {
      get { return _errorProtocol; }
    }

    public IBooleanState CancelEnabledBooleanState {
      get { return _cancelButtonState; }
    }

    #endregion

    protected virtual void OnWorkerStateChanged(WorkerState workerState) {}

    /// <summary>
    /// Runs while connecting, so WorkerState and the cancel state hold server values before any
    /// callback arrives. Here the cancel state depends only on the user check.
    /// </summary>
    protected override void OnSessionConnecting() {
      _workerState = ServerSession.WorkerState;
      _cancelButtonState.SetValue(PermissionCancelBackup);
    }

    #region IWorkerSession Members

    public WorkerState WorkerState {
      get {
        return _workerState;
      }
    }

    /// <summary>
    /// The cache is updated and the subclass hook runs before the event is dispatched, so handlers
    /// already see the new state and any cleared caches.
    /// </summary>
    void IWorkerSessionCallback.WorkerStateChanged(WorkerState workerState) {
      _workerState = workerState;
      OnWorkerStateChanged(workerState);
      Action<IWorkerSession, WorkerState> handler = WorkerStateChanged;
      if (handler != null) {
        Dispatch(
          state => handler(this, state), workerState);
      }
    }

    /// <summary>
    /// Entries arriving while disconnected are dropped.
    /// </summary>
    void IWorkerSessionCallback.RecordErrorEntry(ErrorEntry errorEntry) {
      if (!IsConnected) {
        return;
      }
      _errorProtocol.Add(errorEntry);
    }

    void IWorkerSessionCallback.CancelEnabledChanged(bool enableCancel) {
      if (!IsConnected) {
        return;
      }
      // Server permission alone is not enough. For example, enableCancel true with a different
      // user name still leaves cancel disabled.
      _cancelButtonState.SetValue(PermissionCancelBackup && enableCancel);
    }


    public IProgress Progress {
      get {
        try {
          TSession session = ServerSession;
          return session.Progress;
        }
        catch {
          return null;
        }
      }
    }

    public void PauseExecution(string stopReason) {
      try {
        ServerSession.PauseExecution(stopReason);
      }
      catch {}
    }

    public void ResumeExecution() {
      try {
        ServerSession.ResumeExecution();
      }
      catch {}
    }

    /// <summary>
    /// A null status casts to null, while a status of another WorkerStatus subtype throws
    /// InvalidCastException.
    /// </summary>
    public TInfoType QueryWorkerStatus<TInfoType>() where TInfoType : WorkerStatus {
      return (TInfoType) QueryWorkerStatus();
    }

    public WorkerStatus QueryWorkerStatus() {
      try {
        TSession session = ServerSession;
        return session.QueryWorkerStatus();
      }
      catch {
        return null;
      }
    }

    public bool CancelEnabled {
      get {
        try {
          // The connection is checked first so a disconnected client answers false without
          // touching ServerSession.
          if (!IsConnected) {
            return false;
          }
          TSession session = ServerSession;
          return session.CancelEnabled;
        }
        catch {
          return false;
        }
      }
    }

    public void Abort(string abortReason) {
      try {
        ServerSession.Abort(abortReason);
      }
      catch {}
    }

    #endregion
  }
}
