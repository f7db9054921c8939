/*
 * Service-side session that owns one worker and relays its events to the connected client. The
 * constructor sets up a file system for the session and a callback proxy to the client. The file
 * system impersonates the client user unless the client process id is -1. Assigning Worker hooks
 * the worker's error, cancel-enabled and state events to that proxy. RunWorker moves the session
 * from Init to Executing, starts the worker asynchronously, and marks the session Terminated and
 * closes it when the worker ends. Snapshots write the base session data and then the worker state,
 * and restore them in that same order.
 */
using System.Xml.Serialization;
using System;
using System.Linq;
using System.IO;
using GardeNo.Net.Services;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;
using GardeNo.Utilities.I18N;
using GardeNo.Transfer;
using GardeNo.Win32;
using GardeNo.Worker;
using GardeNo.Worker.Error;
using GardeNo.Worker.Progress;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.HardlinkBackup.Engine.IO.Common;
using GardeNo.HardlinkBackup.Engine.IO.Delegate;
using GardeNo.HardlinkBackup.Engine.Service;
using GardeNo.States;

namespace GardeNo.HardlinkBackup.Engine.Service.Server {
  /// <summary>
  /// Implements a session for the Service.
  /// This type supports the .NET Framework infrastructure and is not intended 
  /// to be used from your code.
  /// </summary>
  public class WorkerSession : AbstractSession, IWorkerSession {
    /// <summary>
    /// Null when the session was created with client process id -1; otherwise built from the user
    /// name and client process id.
    /// </summary>
    private readonly Impersonator impersonator;
    /// <summary>
    /// Instance returned by FileSystem.Copy() and configured by the constructor; it is distinct
    /// from the static FileSystem whose access it wraps.
    /// </summary>
    private readonly FileSystem fileSystem;

    /// <summary>
    /// Replace only through the Worker property, so event handlers are moved along with the
    /// reference.
    /// </summary>
    private IWorker worker;
    private readonly IWorkerSessionCallback sessionCallback;

    public WorkerSession(Type sessionType, string sessionId, int clientProcessId, string userName,
                         ISessionServiceService sessionService)
      : base(sessionType, sessionId, clientProcessId, userName, sessionService) {
      // The impersonator and file system access are installed on this instance, not on the static
      // FileSystem.
      fileSystem = FileSystem.Copy();

      // A client process id of -1 means no impersonation, so file access runs without an
      // impersonator.
      if (clientProcessId == -1) {
        impersonator = null;
        fileSystem.Impersonator = null;
      } else {
        impersonator = new Impersonator(userName, clientProcessId);
        fileSystem.Impersonator = impersonator;
      }

      // Wraps the static FileSystem.FileSystemAccess and passes the impersonator, which may be
      // null.
      fileSystem.InstallFileSystemAccess(new RetryImpersonatedFileSystemAccess(FileSystem.FileSystemAccess, impersonator));

      sessionCallback = CreateCallbackProxy<IWorkerSessionCallback>(null);
    }

    protected override void OnSessionClosing() {
      // Setting null detaches every event handler from the current worker and calls
      // OnDisconnectWorker, without attaching anything new.
      Worker = null;
    }

    protected internal override bool SupportSnapshot {
      // A snapshot is offered only while a worker is assigned and its state reports working.
      get { return worker != null && worker.WorkerState.IsWorking(); }
    }

    protected internal override void SaveSnapShot(System.IO.Stream stream) {
      ArgumentChecker.CheckNotNull(stream, Catalogue.ENGINE__SESSION__SNAPSHOT__STREAM);
      // The base data must be written first, because RestoreSnapShot reads the base data first and
      // then the worker state from the same stream.
      base.SaveSnapShot(stream);
      Worker.SaveState(stream);
    }

    protected internal override void RestoreSnapShot(Stream stream) {
      // Reads the base session data first, leaving the stream positioned at the worker state
      // written by SaveSnapShot.
      base.RestoreSnapShot(stream);

      if (Worker == null) {
        // CreateWorker returns null here, so a plain WorkerSession restores no worker and does not
        // run one unless a subclass overrides it.
        Worker = CreateWorker();
      }

      if (Worker != null) {
        Worker.RestoreState(stream);
        // RunWorker requires the session to be in Init, otherwise its state check fails.
        RunWorker();
      }
    }

    protected virtual IWorker CreateWorker() {
      // Subclasses return the worker that RestoreSnapShot should rebuild. Null skips worker
      // restore and run.
      return null;
    }

    /// <value>
    /// A <see cref="IWorkerSessionCallback"/>
    /// </value>
    public IWorkerSessionCallback WorkerSessionCallback {
      get { return sessionCallback; }
    }

    protected Impersonator Impersonator {
      get { return impersonator; }
    }

    protected FileSystem FileSystem {
      get { return fileSystem; }
    }

    /// <summary>
    /// Call this function to start execution of Worker process asynchronously.
    /// <para>
    /// Once this function is called, the session state will be changed to <see cref="SessionState.Executing"/>.
    /// When the Worker process terminates, this session is closed.
    /// </para>
    /// </summary>
    protected void RunWorker() {
      // Precondition: a worker must already have been assigned via the Worker property, and the
      // session must still be in Init.
      ArgumentChecker.CheckNotNull(worker, Catalogue.ENGINE__SERVICE__DEFINITION__SESSION__NO_WORKER_INSTANCE);
      ArgumentChecker.CheckTrueState(SessionState.IsInState(SessionState.Init),
                                     Catalogue.ENGINE__SERVICE__SESSION__ILLEGAL_STATE_TO_RUN);

      // Executing is set before the worker starts, so the completion callback always sees a
      // session that has left Init.
      using (ChangeSessionState(SessionState.Executing)) {
        worker.RunAsync(false, delegate(IWorker terminatedWorker, bool result) {
          // Terminated is set before the subclass hook and before Close(false), so both see the
          // final state.
          using (ChangeSessionState(SessionState.Terminated)) {
            OnWorkerTerminated(terminatedWorker);
            // Close session after terminating Worker process
            Close(false);
          }
        });
      }
    }

    protected IWorker Worker {
      get { return worker; }
      // Detaches the old worker before assigning the new one, so the old worker's events stop
      // reaching this session's client callback.
      set {
        if (worker != null) {
          // sessionInfo not valid anymore
          Name = null;

          // disconnect callbacks from old Worker instance
          worker.ErrorProtocol.ErrorEntryAdded -= WorkerSessionCallback.RecordErrorEntry;
          worker.CancelEnabled.StateChanged -= WorkerCancelEnabledStateChanged;
          worker.State.StateChanged -= WorkerStateChanged;
          
          OnDisconnectWorker(worker);
        }

        worker = value;

        if (worker != null) {
          Name = worker.Name;      // reset sessionInfo

          // connect callbacks with new Worker instance
          worker.ErrorProtocol.ErrorEntryAdded += WorkerSessionCallback.RecordErrorEntry;
          worker.CancelEnabled.StateChanged += WorkerCancelEnabledStateChanged;
          worker.State.StateChanged += WorkerStateChanged;

          OnConnectWorker(worker);
        }
      }
    }

    private void WorkerStateChanged(IState<WorkerState> state) {
      // A snapshot is requested before the client is notified, on every worker state change.
      RequestSnapShot();
      WorkerSessionCallback.WorkerStateChanged(state.Value);
    }

    public WorkerState WorkerState {
      // Without a worker, this reports default(WorkerState) rather than failing.
      get { return worker != null ? worker.WorkerState : default(WorkerState); }
    }

    public IProgress Progress {
      // A copy, as in QuerySessionInfo: the live progress is not serializable for the client.
      get { return worker != null ? new DefaultProgress(worker.ProgressCalculator.Progress) : null; }
    }

    public T QueryWorkerStatus<T>() where T : WorkerStatus {
      // A null status passes through as null. A status of another type makes the cast throw
      // InvalidCastException.
      return (T) QueryWorkerStatus();
    }

    public WorkerStatus QueryWorkerStatus() {
      return worker != null ? worker.QueryStatusInfo<WorkerStatus>() : null;
    }

    public bool CancelEnabled {
      get { return worker != null && worker.CancelEnabled.Value; }
    }

    public void PauseExecution(string stopReason) {
      lock (this) {
        // Pause is a no-op unless the session is Executing. The lock covers only this check, not
        // the flag update below.
        if (!SessionState.IsInState(SessionState.Executing)) {
          return;
        }
      }

      if (worker != null) {
        // Pausing is only requested through the worker's PauseRequested state.
        worker.PauseRequested.SetValue(true);
      }
    }

    public void ResumeExecution() {
      lock (this) {
        if (!SessionState.IsInState(SessionState.Executing)) {
          return;
        }
      }

      if (worker != null) {
        // Clears the same PauseRequested flag that PauseExecution sets.
        worker.PauseRequested.SetValue(false);        
      }
    }

    public virtual void Abort(string abortReason) {
      lock (this) {
        // Abort forwards the reason to the worker only while Executing. The check and the call run
        // under one lock.
        if (SessionState.IsInState(SessionState.Executing) && worker != null) {
          worker.Abort(abortReason);
        }
      }
    }

    public override void QuerySessionInfo(SessionInfoTO sessionInfoTO) {
      lock (this) {
        if (worker == null) {
          // With no worker, the client still receives a WorkerSessionInfoTO, holding a default
          // state and an empty progress.
          sessionInfoTO.ExtraInfo = new WorkerSessionInfoTO {WorkerState = default(WorkerState), Progress = new DefaultProgress()};
        } else {
          sessionInfoTO.ExtraInfo = new WorkerSessionInfoTO {WorkerState = WorkerState, Progress = new DefaultProgress(Progress)};
        }
      }
    }

    // ReSharper disable UnusedParameter.Global
    protected virtual void OnWorkerTerminated(IWorker worker) {}

    protected virtual void OnConnectWorker(IWorker worker) {}
    protected virtual void OnDisconnectWorker(IWorker worker) {}

    private void WorkerCancelEnabledStateChanged(IBooleanState state) {
      WorkerSessionCallback.CancelEnabledChanged(state.Value);
    }

    protected override string ToStringExtra() {
      // Appended to the base ToString output as ", worker=…".
      return string.Format(", worker={0}", worker == null ? Catalogue.ENGINE__SERVICE__OBJECT_STRING__NO_WORKER_TYPE : worker.ToString());
    }
    // ReSharper restore UnusedParameter.Global
  }
}
