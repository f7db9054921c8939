/*
 * Keeps a client-side connection to one server session of type TSession through an ISessionService
 * proxy, and carries calls in both directions. A subclass first gets a session id from the
 * constructor, from CreateAndConnect or from ConnectDeamon, and then calls Connect, which checks
 * the server's session type, registers this user and process, and reads the user, process id and
 * state back. Outgoing calls go through generated proxies whose RemoteInvocationHandler serializes
 * each method call into CallMethod or CallActionMethod. Server callbacks arrive at
 * CallbackInternalService, which updates sessionState and forwards property changes and calls to
 * this client. Events are raised through Dispatch, and transport failures go through
 * TryReconnectToService for one retry.
 */
using System;
using System.ServiceModel;
using GardeNo.Logging;
using GardeNo.Net;
using GardeNo.Net.Services;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.Engine.Service.Client
{
    public abstract class AbstractSessionClient<TSession> : ISessionClient, ISessionCallback
    {
        /// <summary>
        /// Null until a session is created, looked up or passed in; Connect requires it set,
        /// CreateAndConnect requires it null.
        /// </summary>
        private string sessionId;
        /// <summary>
        /// 32 hex digits with no dashes ("N" format), fixed for the object's lifetime and handed to
        /// the server through the callback's GetClientId.
        /// </summary>
        private readonly string clientId;
        private readonly CallbackInternalService callbackService;
        /// <summary>
        /// Set to null by Dispose; IsConnected and the callback's SessionStateChanged both treat
        /// null as torn down.
        /// </summary>
        private ISessionService proxy;
        private int clientProcessId;
        private string userName;
        /// <summary>
        /// Written from the server in ConnectToServerSession and by server callbacks, and reset to
        /// Init when a connect fails.
        /// </summary>
        private SessionState sessionState;
        /// <summary>
        /// Written only under lock(this) in Connect and Disconnect, but read without a lock through
        /// IsConnected.
        /// </summary>
        private bool isConnected;
        private Exception disconnectException;
        /// <summary>
        /// Built on the first ServerSession read and reused afterwards.
        /// </summary>
        private TSession sessionServiceProxy;
        /// <summary>
        /// When set to null, Dispatch runs handlers synchronously on the calling thread instead.
        /// </summary>
        private DispatchDelegate dispatchAction;
        /// <summary>
        /// Should return true once the underlying service connection is restored; while null,
        /// TryReconnectToService always reports failure.
        /// </summary>
        private Func<bool> reconnectAction;

        public event Action<ISession, SessionState> SessionStateChanged;
        public event Action<ISession> SessionConnected;
        public event Action<ISession, Exception> SessionDisconnected;

        protected AbstractSessionClient(ServiceFactoryDelegate<ISessionService> sessionServiceFactory,
            string sessionId = null)
        {
            ArgumentChecker.CheckNotNull(sessionServiceFactory, "sessionServiceFactory");

            // The callback object must exist before the factory runs, because the factory receives
            // it to carry server-to-client calls.
            callbackService = new CallbackInternalService(this);
            proxy = sessionServiceFactory(callbackService);
            this.sessionId = sessionId;
            clientId = Guid.NewGuid().ToString("N");
            // The default runs every handler on a new task, so raising an event doesn't wait for
            // handlers and their exceptions don't reach the raiser.
            dispatchAction = (delg, parameters) => System.Threading.Tasks.Task.Factory.StartNew(() => delg.DynamicInvoke(parameters));
        }

        ~AbstractSessionClient()
        {
            Dispose();
        }

        public void Dispose()
        {
            // Disconnect(false) also tells the server to drop the session; nulling proxy
            // afterwards keeps IsConnected false for good and makes later state callbacks no-ops.
            if (proxy != null)
            {
                Disconnect(false);
            }

            proxy = null;
            SessionStateChanged = null;
        }

        public string ClientId
        {
            get { return clientId; }
        }

        public DispatchDelegate DispatchAction
        {
            get { return dispatchAction; }
            set { dispatchAction = value; }
        }

        public Func<bool> ReconnectAction
        {
            get { return reconnectAction; }
            set { reconnectAction = value; }
        }

        public Exception DisconnectException
        {
            get { return disconnectException; }
        }

        /// <summary>
        /// Creates a remote proxy for the session service.
        /// </summary>
        public TProxy CreateRemoteProxy<TProxy>(string targetPropertyName = null)
        {
            var serviceType = typeof(TProxy);
            // Every call on the returned TProxy reaches RemoteInvocationHandler.Invoke;
            // targetPropertyName, when given, is sent with each call as the target property path.
            var invocationHandler = new RemoteInvocationHandler(this, targetPropertyName);
            return (TProxy)ProxyFactory.GetInstance().Create(invocationHandler, serviceType, true);
        }

        protected ISessionService SessionService
        {
            get { return proxy; }
        }

        protected TSession ServerSession
        {
            get
            {
                if (sessionServiceProxy == null)
                {
                    sessionServiceProxy = CreateRemoteProxy<TSession>();
                }

                return sessionServiceProxy;
            }
        }

        private void RaiseSessionStateChanged(SessionState state)
        {
            // The subclass hook runs synchronously before any handler is dispatched, so it sees
            // the new state first.
            OnSessionStateChanged(state);

            // Copied to a local so a handler removed between the null check and the dispatch
            // doesn't cause a null call.
            var sessionStateChangedEvent = SessionStateChanged;
            if (sessionStateChangedEvent != null)
            {
                Dispatch(delg => sessionStateChangedEvent(this, delg), state);
            }
        }

        /// <summary>
        /// Indicates if the client is connected to the server session.
        /// </summary>
        protected bool IsConnected
        {
            // note that access is unlocked on purpose to enable lock-free read access; outside
            // this class, this property should only be read, never written, but doesn't require locking
            // ReSharper disable InconsistentlySynchronizedField
            get { return isConnected && proxy != null; }
            // ReSharper restore InconsistentlySynchronizedField
        }

        protected void CheckConnected()
        {
            // Checked before every proxied remote call, so calls made while disconnected fail
            // locally instead of reaching the server.
            ArgumentChecker.CheckTrueState(IsConnected, "Session currently not connected");
        }

        /// <summary>
        /// Creates a new session on the server and connect to it.
        /// </summary>
        protected bool CreateAndConnect()
        {
            ArgumentChecker.CheckTrueState(sessionId == null, "This connect method cannot be used when a session id is associated ({0})", sessionId);

            try
            {
                // A FaultException means the server refused and is logged as failure; a
                // CommunicationException means the transport failed, so the creation is retried
                // once after a reconnect.
                CreateNewSessionOnServer();
            }
            catch (FaultException<ExceptionFault> e)
            {
                Logger.Exception(e.Detail.Exception, "Error creating session on server for session type {0} and user {1}", SessionType.FullName, Environment.UserName);
                return false;
            }
            catch (CommunicationException)
            {
                if (!TryReconnectToService(CreateNewSessionOnServer))
                {
                    return false;
                }
            }

            return Connect();
        }

        /// <summary>
        /// Reuses the session id the server reports for this session type, or creates one if there
        /// is none; unlike CreateAndConnect, any existing sessionId is overwritten.
        /// </summary>
        protected bool ConnectDeamon()
        {
            try
            {
                CheckAvailableDeamonSessionOnServer();
            }
            catch (FaultException<ExceptionFault> e)
            {
                Logger.Exception(e.Detail.Exception, "Error creating session on server for session type {0} and user {1}", SessionType.FullName, Environment.UserName);
                return false;
            }
            catch (CommunicationException)
            {
                if (!TryReconnectToService(CheckAvailableDeamonSessionOnServer))
                {
                    return false;
                }
            }

            return Connect();
        }

        private void CheckAvailableDeamonSessionOnServer()
        {
            sessionId = SessionService.GetDeamonSessionId(TypeName.Create(SessionType));
            if (sessionId == null)
            {
                CreateNewSessionOnServer();
            }
        }

        private void CreateNewSessionOnServer()
        {
            // The server records the session type, the current Windows user name and this
            // process's OS id.
            sessionId = SessionService.CreateSession(TypeName.Create(SessionType), Environment.UserName, System.Diagnostics.Process.GetCurrentProcess().Id);
        }

        protected bool Connect()
        {
            ArgumentChecker.CheckTrueState(sessionId != null, "This connect method cannot be used when no session id is associated");

            // Serializes Connect and Disconnect so the flag and the server calls can't interleave.
            lock (this)
            {
                if (IsConnected)
                {
                    // An already connected client returns true without raising the connect events
                    // again.
                    return true;
                }

                try
                {
                    // Set before the server calls so that OnSessionConnecting and any proxy calls
                    // it makes pass CheckConnected.
                    isConnected = true;
                    ConnectToServerSession();
                }
                catch (FaultException<ExceptionFault> e)
                {
                    Logger.Exception(e.Detail.Exception, "Error connecting to server session {0}", sessionId);
                    isConnected = false;
                    sessionState = SessionState.Init;
                    return false;

                }
                catch (CommunicationException)
                {
                    // The whole connect sequence is retried once after a reconnect; on failure the
                    // client falls back to the disconnected Init state.
                    if (!TryReconnectToService(ConnectToServerSession))
                    {
                        isConnected = false;
                        sessionState = SessionState.Init;
                        return false;
                    }
                }
                catch
                {
                    // Any other failure restores the disconnected state and propagates unchanged.
                    isConnected = false;
                    sessionState = SessionState.Init;
                    throw;
                }

                disconnectException = null;
            }

            // Events are raised outside the lock, first Connected, then the state read from the
            // server.
            var connectedEvent = SessionConnected;
            if (connectedEvent != null)
            {
                Dispatch(() => connectedEvent(this));
            }

            RaiseSessionStateChanged(sessionState);

            return true;
        }

        private void ConnectToServerSession()
        {
            // The server's registered type must equal typeof(TSession); a mismatch is reported
            // through ArgumentChecker.Fail before the session is joined.
            var sessionType = SessionService.GetSessionType(sessionId).Type;
            if (SessionType != sessionType)
            {
                ArgumentChecker.Fail("Session type of client {0} does not match with session type on server {1}", SessionType.FullName, sessionType.FullName);
            }

            // Join first, then read back user, process id and state, so the values reflect the
            // session as joined.
            SessionService.ConnectSession(sessionId, Environment.UserName, System.Diagnostics.Process.GetCurrentProcess().Id);

            userName = SessionService.GetUserName(sessionId);
            clientProcessId = SessionService.GetClientProcessId(sessionId);
            sessionState = SessionService.GetSessionState(sessionId);

            OnSessionConnecting();
        }

        /// <summary>
        /// offline true skips telling the server, as used when the connection has already failed;
        /// failedException is stored and handed to SessionDisconnected.
        /// </summary>
        protected void Disconnect(bool offline = false, Exception failedException = null)
        {
            lock (this)
            {
                if (!IsConnected)
                {
                    // A second call finds the flag cleared and does nothing, so disconnect events
                    // fire once per connection.
                    return;
                }

                isConnected = false;
                disconnectException = failedException;
            }

            // Runs after the flag is cleared, so proxy calls made from the hook fail
            // CheckConnected.
            OnSessionDisconnecting();

            try
            {
                if (!offline)
                {
                    proxy.DisconnectSession(sessionId);
                }
            }
            catch (Exception e)
            {
                // Failures here are only logged; the disconnected event still fires.
                Logger.Exception(LogLevel.Error, e, "Error on disconnecting session {0}", sessionId);
            }

            var disconnectEvent = SessionDisconnected;
            if (disconnectEvent != null)
            {
                Dispatch(ex => disconnectEvent(this, ex), failedException);
            }
        }

        private void OnSessionDisconnect(Exception disconnectException)
        {
            SessionDisconnected(this, disconnectException);
        }

        /// <summary>
        /// Returns true only if reconnectAction exists, returns true, and executeOnSuccess, when
        /// given, finishes without throwing; with a null reconnectAction the result is false, and
        /// with a successful reconnect but a throwing retry it is also false.
        /// </summary>
        protected bool TryReconnectToService(Action executeOnSuccess = null)
        {
            var success = false;

            try
            {
                if (reconnectAction != null)
                {
                    success = reconnectAction();
                }
            }
            catch
            {
                // handle this case as when reconnection could not be established
            }

            if (success && executeOnSuccess != null)
            {
                try
                {
                    executeOnSuccess();
                }
                catch
                {
                    success = false;
                }
            }

            return success;
        }

        /// <summary>
        /// Called inside Connect's lock after user, process id and state have been read from the
        /// server.
        /// </summary>
        protected virtual void OnSessionConnecting()
        {
        }

        protected virtual void OnSessionDisconnecting()
        {
        }

        protected virtual void OnSessionStateChanged(SessionState sessionState)
        {
        }

        /// <summary>
        /// Called on the callback thread with the property path the server reports; there is no
        /// connection check on that path.
        /// </summary>
        protected virtual void OnSessionPropertyChanged(string propertyName)
        {
        }

        protected void Dispatch(Action delg)
        {
            // The overloads pack their arguments into an object array so all of them take the
            // DynamicInvoke route below.
            Dispatch(delg, new object[0]);
        }

        protected void Dispatch<T>(Action<T> delg, T parameter)
        {
            Dispatch((Delegate)delg, new object[] { parameter });
        }

        protected void Dispatch<T1, T2>(Action<T1, T2> delg, T1 parameter1, T2 parameter2)
        {
            Dispatch((Delegate)delg, new object[] { parameter1, parameter2 });
        }

        protected void Dispatch<T1, T2, T3>(Action<T1, T2, T3> delg, T1 parameter1, T2 parameter2, T3 parameter3)
        {
            Dispatch((Delegate)delg, new object[] { parameter1, parameter2, parameter3 });
        }

        protected void Dispatch(Delegate delg, params object[] parameters)
        {
            if (dispatchAction != null)
            {
                dispatchAction(delg, parameters);
            }
            else
            {
                // Without a dispatcher the handler runs inline; DynamicInvoke wraps a handler
                // exception in a TargetInvocationException.
                delg.DynamicInvoke(parameters);
            }
        }

        #region ISession Members

        public string SessionId
        {
            get { return sessionId; }
        }

        public Type SessionType
        {
            get { return typeof(TSession); }
        }

        public SessionState SessionState
        {
            get { return sessionState; }
        }

        /// <summary>
        /// Asks the server on each read; a server fault rethrows the server-side exception, while
        /// any other failure is retried once after a reconnect, and if that fails the client
        /// disconnects offline and returns null.
        /// </summary>
        public string Name
        {
            get
            {
                try
                {
                    return proxy.GetUserName(sessionId);
                }
                catch (FaultException<ExceptionFault> e)
                {
                    throw e.Detail.Exception;
                }
                catch (Exception e)
                {
                    string name = null;
                    if (!TryReconnectToService(() => name = proxy.GetUserName(sessionId)))
                    {
                        Disconnect(true, e);
                    }

                    return name;
                }
            }
        }

        public int ClientProcessId
        {
            get { return clientProcessId; }
        }

        public string UserName
        {
            get { return userName; }
        }

        public override string ToString()
        {
            var extra = ToStringExtra();
            // For example "x" becomes ", x", while null or empty adds nothing.
            extra = (string.IsNullOrEmpty(extra) ? string.Empty : ", " + extra);

            // Produces "{type} {clientId}, {sessionType} {sessionId} {state}{extra}" with a
            // trailing space.
            return string.Format("{0} {1}, {2} {3} {4}{5} ", GetType().Name, ClientId, SessionType, SessionId, SessionState, extra);
        }

        protected virtual string ToStringExtra()
        {
            return null;
        }

        #endregion

        private sealed class RemoteInvocationHandler : IProxyInvocationHandler
        {
            private readonly AbstractSessionClient<TSession> client;
            private readonly string targetPropertyPath;
            public RemoteInvocationHandler(AbstractSessionClient<TSession> client, string targetPropertyPath)
            {
                ArgumentChecker.CheckNotNull(client, "client");
                this.client = client;
                this.targetPropertyPath = targetPropertyPath;
            }

            /// <summary>
            /// Server faults are rethrown as their inner exception; transport failures rerun the
            /// same call once after a reconnect, and if that fails the client disconnects offline
            /// and the original exception is rethrown.
            /// </summary>
            public object Invoke(object proxy, System.Reflection.MethodInfo method, object[] args)
            {
                try
                {
                    return InvokeInnerRemoteCall(proxy, method, args);
                }
                catch (FaultException<ExceptionFault> e)
                {
                    throw e.Detail.Exception;
                }
                catch (CommunicationException e)
                {
                    object reconnectionResult = null;
                    if (!client.TryReconnectToService(() => reconnectionResult = InvokeInnerRemoteCall(proxy, method, args)))
                    {
                        client.Disconnect(true, e);
                        throw;
                    }

                    return reconnectionResult;
                }
            }

            private object InvokeInnerRemoteCall(object proxy, System.Reflection.MethodInfo method, object[] args)
            {
                client.CheckConnected();
                // Void methods marked FireAndForget go through CallActionMethod and yield null;
                // every other call goes through CallMethod, whose result comes back through
                // SerializeCallHelper.
                if (method.ReturnType == typeof(void) && System.Attribute.GetCustomAttribute(method, typeof(FireAndForgetAttribute), true) != null)
                {
                    return SerializeCallHelper.CallRemoteMethod((typeName, methodName, argBytes) =>
                        {
                            client.proxy.CallActionMethod(client.sessionId, targetPropertyPath, typeName, methodName, argBytes);
                            return null;
                        }, method, args);
                }
                return SerializeCallHelper.CallRemoteMethod((typeName, methodName, argBytes) => client.proxy.CallMethod(client.sessionId, targetPropertyPath, typeName, methodName, argBytes), method, args);
            }
        }

        /// <summary>
        /// With Multiple concurrency and no synchronization context, server callbacks can run
        /// concurrently on service threads rather than on the thread that created the client;
        /// exception details are returned in faults.
        /// </summary>
        [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false, IncludeExceptionDetailInFaults = true)]
        private sealed class CallbackInternalService : ISessionServiceCallback
        {
            private readonly AbstractSessionClient<TSession> client;

            public CallbackInternalService(AbstractSessionClient<TSession> client)
            {
                ArgumentChecker.CheckNotNull(client, "client");
                this.client = client;
            }

            public string GetClientId()
            {
                return client.ClientId;
            }

            public void SessionStateChanged(SessionState sessionState)
            {
                // After Dispose, state callbacks are ignored.
                if (client.proxy == null)
                {
                    return;
                }

                // Stored before raising, so handlers that read SessionState see the new value.
                client.sessionState = sessionState;
                client.RaiseSessionStateChanged(sessionState);
            }

            public void PropertyChanged(string propertyPath)
            {
                client.OnSessionPropertyChanged(propertyPath);
            }

            public byte[] CallMethod(string typeName, string methodName, string targetPropertyPath, byte[][] argBytes)
            {
                // Runs a call the server requested against this client object; the action variant
                // below discards the result.
                return SerializeCallHelper.CallLocalMethod(client, typeName, methodName, targetPropertyPath, argBytes);
            }

            public void CallActionMethod(string typeName, string methodName, string targetPropertyPath, byte[][] argBytes)
            {
                SerializeCallHelper.CallLocalMethod(client, typeName, methodName, targetPropertyPath, argBytes);
            }
        }
    }
}
