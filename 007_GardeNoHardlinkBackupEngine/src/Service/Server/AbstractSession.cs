/*
 * Server-side base session that holds identity (type, id, client process, user, name) and a
 * lifecycle state, and relays state and property changes to attached client callbacks through a
 * callback broker. State changes go through ChangeSessionState. It swaps the state under the
 * instance lock and returns a disposable that notifies clients when disposed, so work done inside
 * the using block finishes before clients hear of the new state. Closing waits on the session
 * service's monitor for up to FINISHED_SESSION_ALIVE_TIMEOUT unless Dispose pulses it earlier. It
 * then moves to Disposing, runs OnSessionClosing and asks the service to close the session by id.
 */
#region

using System;
using System.IO;
using System.Threading.Tasks;
using GardeNo.Logging;
using GardeNo.Utilities;

#endregion

namespace GardeNo.HardlinkBackup.Engine.Service.Server {
  public abstract class AbstractSession : ISession {
    /// <summary>
    /// Lists the parameter types of the protected constructor in order, so subclass constructors
    /// matching it take the same five arguments.
    /// </summary>
    public static readonly Type[] CONSTRUCTOR_SIGNATURE = new[] {
      typeof (Type), typeof (string),
      typeof (int), typeof (string),
      typeof (ISessionServiceService)
    };

    public static readonly TimeSpan FINISHED_SESSION_ALIVE_TIMEOUT = TimeSpan.FromMinutes(5);

    private readonly SessionServiceClientCallback _callbackBroker = new SessionServiceClientCallback();
    private readonly int _clientProcessId;
    private readonly string _sessionId;
    private readonly ISessionServiceService _sessionService;
    private readonly Type _sessionType;
    private readonly string _userName;
    private string _name;
    private SessionState _sessionState;

    protected AbstractSession(Type sessionType, string sessionId, int clientProcessId, string userName,
                              ISessionServiceService sessionService) {
      ArgumentChecker.CheckNotNull(sessionType, @"sessionType");
      ArgumentChecker.CheckNotNull(sessionId, @"sessionId");
      ArgumentChecker.CheckNotNull(userName, @"userName");
      ArgumentChecker.CheckNotNull(sessionService, @"sessionService");
      // sessionType must be an interface deriving from ISession that this instance implements. For
      // example, passing a class type, or an interface this object does not implement, throws
      // here.
      ArgumentChecker.CheckTrue(typeof (ISession).IsAssignableFrom(sessionType), @"sessionType must extend ISession");
      ArgumentChecker.CheckTrue(sessionType.IsInterface, @"sessionType must be an interface");
      ArgumentChecker.CheckTrue(sessionType.IsInstanceOfType(this), @"this must implement sessionType");

      _sessionType = sessionType;
      _sessionId = sessionId;
      _sessionService = sessionService;
      _clientProcessId = clientProcessId;
      _userName = userName;

      // Every session begins in Init, which AbstractDeamonSession.Start requires.
      _sessionState = SessionState.Init;
    }

    #region ISession Members

    /// <summary>
    /// Pulses every waiter on the service object. Any close waiting on it stops early, including
    /// closes of other sessions that use the same service object.
    /// </summary>
    public void Dispose() {
      lock (_sessionService) {
        System.Threading.Monitor.PulseAll(_sessionService);
      }
    }

    #endregion

    protected IServiceLocator LocalSessionsServiceLocator {
      get { return _sessionService; }
    }

    /// <summary>
    /// By default closing runs on a thread of its own (not a pool thread) after a wait, so clients
    /// can still read the final state.
    /// </summary>
    protected void Close(bool forceImmediately = false) {
      if (forceImmediately) {
        DoClose(true);
      }
      else {
        // LongRunning asks for a dedicated thread because the close may block for minutes in the
        // monitor wait.
        Task.Factory.StartNew(CloseAsync, TaskCreationOptions.LongRunning);
      }
    }

    private void CloseAsync() {
      DoClose();
    }

    /// <summary>
    /// Returns early once disposing, so repeated closes do not run the teardown twice. (Not when
    /// terminated: WorkerSession closes its session right after setting Terminated.)
    /// </summary>
    private void DoClose(bool skipWait = false) {
      lock (this) {
        // This first check skips the wait for a session that is already disposing. The second
        // check after the wait, under the lock, stops two concurrent closes from both entering
        // Disposing.
        if (SessionState.IsInState(SessionState.Disposing)) {
          return;
        }
      }
      if (!skipWait) {
        // Monitor.Wait releases the lock while waiting, so Dispose can acquire it and pulse.
        lock (_sessionService) {
          // wait some time for the final end state.
          System.Threading.Monitor.Wait(_sessionService, FINISHED_SESSION_ALIVE_TIMEOUT);
        }
      }
      IDisposable stateChange;
      lock (this) {
        if (SessionState.IsInState(SessionState.Disposing)) {
          return;
        }
        stateChange = ChangeSessionState(SessionState.Disposing);
      }
      Logger.Debug(@"Closing backup session {0}", SessionId);

      // Disposing the state change after OnSessionClosing means clients get the Disposing
      // notification only once the hook has finished.
      using (stateChange) {
        Logger.Debug(@"Invoking callback OnSessionClosing");
        OnSessionClosing();
      }

      // The service is told to close the session only after the hook and the state notification.
      _sessionService.CloseSession(_sessionId);
    }

    protected virtual void OnSessionClosing() {}

    public virtual void QuerySessionInfo(SessionInfoTO sessionInfoTO) {}

    protected void RequestSnapShot() {
      _sessionService.RequestSnapShot();
    }

    protected internal virtual bool SupportSnapshot {
      get { return false; }
    }

    /// <summary>
    /// The base only rejects a null stream; snapshots are not supported unless SupportSnapshot is
    /// overridden.
    /// </summary>
    protected internal virtual void SaveSnapShot(Stream stream) {
      ArgumentChecker.CheckNotNull(stream, @"stream");
    }

    protected internal virtual void RestoreSnapShot(Stream stream) {
      ArgumentChecker.CheckNotNull(stream, @"stream");
    }

    protected IDisposable ChangeSessionState(SessionState newSessionState) {
      SessionState oldState;
      lock (this) {
        oldState = _sessionState;
        _sessionState = newSessionState;
      }
      // The callback is skipped when the state did not change. Otherwise it reports _sessionState
      // as read at dispose time, which can differ from newSessionState if another change happened
      // in between.
      return new DisposeAction(
        () => {
          if (oldState == newSessionState) {
            return;
          }
          _callbackBroker.SessionStateChanged(_sessionState);
        });
    }

    protected void FirePropertyChanged(string propertyName) {
      ArgumentChecker.CheckNotNull(propertyName, @"propertyName");
      _callbackBroker.PropertyChanged(propertyName);
    }

    protected TProxy CreateCallbackProxy<TProxy>(string targetPropertyName = null) {
      return _callbackBroker.CreateCallbackProxy<TProxy>(targetPropertyName);
    }

    /// <summary>
    /// Reflects whether the broker reports a living client callback.
    /// </summary>
    protected bool IsAnyClientConnected {
      get { return _callbackBroker.IsAlive; }
    }

    #region ISession Members

    public string SessionId {
      get { return _sessionId; }
    }

    public Type SessionType {
      get { return _sessionType; }
    }

    public string Name {
      get { return _name; }
      set { _name = value; }
    }

    public SessionState SessionState {
      get {
        lock (this) {
          return _sessionState;
        }
      }
    }

    public int ClientProcessId {
      get { return _clientProcessId; }
    }

    #endregion

    public string UserName {
      get { return _userName; }
    }

    /// <summary>
    /// Attached callbacks receive the state changes, property changes and proxy calls relayed by
    /// the broker until detached.
    /// </summary>
    internal void Attach(ISessionServiceCallback callback) {
      ArgumentChecker.CheckNotNull(callback, @"callback");
      _callbackBroker.AttachCallback(callback);
    }

    internal void Detach(ISessionServiceCallback callback) {
      ArgumentChecker.CheckNotNull(callback, @"callback");
      _callbackBroker.RemoveCallback(callback);
    }

    public override string ToString() {
      string extra = ToStringExtra();
      // Subclass text is appended after a comma, and null or empty text adds nothing. State and
      // user name appear joined by a slash, as in "SessionState=Executing/someuser".
      extra = string.IsNullOrEmpty(extra) ? string.Empty : @", " + extra;
      return string.Format(
        @"{0}(SessionType={1}, SessionId={2}, SessionState={3}/{4}, ClientProcessId={5}, Name={6}{7})",
        GetType().Name,
        SessionType,
        _sessionId,
        _sessionState, _userName,
        _clientProcessId,
        _name, extra);
    }

    protected virtual string ToStringExtra() {
      return null;
    }

    #region Nested type: ISessionServiceService

    public interface ISessionServiceService : IServiceLocator {
      void CloseSession(string sessionId);
      void RequestSnapShot();
    }

    #endregion
  }
}
