namespace GardeNo.HardlinkBackup.Engine.Service.Client
{
	using System;
	using System.Diagnostics;
	using System.Reflection;
	using System.ServiceModel;
	using System.Threading.Tasks;
	using DataSources;
	using GardeNo.Logging;
	using GardeNo.Net;
	using GardeNo.Net.Services;
	using GardeNo.Utilities;

	/// <summary>
	/// Client instance for the remote session
	/// </summary>
	public class SessionClient<TSession> : IDisposable, ISession, ISessionClient, ISessionCallback where TSession : class, ISession
	{
		#region Fields

		/// <summary>
		/// Service instance of the session
		/// </summary>
		private ISessionService sessionService;

		/// <summary>
		/// Callback instance given to the session service
		/// </summary>
		private readonly SessionServiceCallback serviceCallback;

		/// <summary>
		/// Identifier of the session
		/// </summary>
		private string sessionId;

		/// <summary>
		/// Interface to the session
		/// </summary>
		private TSession serverSession;

		/// <summary>
		/// Identifier of the client instance
		/// </summary>
		private readonly string clientId;

		/// <summary>
		/// Backup value of the client process id
		/// </summary>
		private int clientProcessId;

		/// <summary>
		/// Backup value of the user name
		/// </summary>
		private string userName;

		/// <summary>
		/// Backup value of the session state
		/// </summary>
		private SessionState sessionState;

		/// <summary>
		/// Value, if the client is connected to the session
		/// </summary>
		private bool isConnected;

		/// <summary>
		/// Exception, if failed to connect or the session just is disconnected unplanned
		/// </summary>
		private Exception disconnectException;

		/// <summary>
		/// Dispatch action
		/// </summary>
		private DispatchDelegate dispatchAction;

		/// <summary>
		/// Reconnect action
		/// </summary>
		private Func<bool> reconnectAction;

		#endregion

		#region Call back implementation

		/// <summary>
		/// SessionServiceCallback implementation
		/// </summary>
		[CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false, IncludeExceptionDetailInFaults = true)]
		private sealed class SessionServiceCallback : ISessionServiceCallback
		{
			#region Fields

			/// <summary>
			/// Raw session client
			/// </summary>
			private readonly SessionClient<TSession> sessionClient;

			#endregion

			#region Construction

			/// <summary>
			/// Constructor with session client
			/// </summary>
			public SessionServiceCallback(SessionClient<TSession> sessionClient)
			{
				ArgumentChecker.CheckNotNull(sessionClient, "sessionClient");
				this.sessionClient = sessionClient;
			}

			#endregion

			#region ISessionServiceCallback

			/// <summary>
			/// Gets the client identifier.
			/// </summary>
			public string GetClientId()
			{
				return sessionClient.ClientId;
			}

			/// <summary>
			/// Changes the state of the session
			/// </summary>
			public void SessionStateChanged(SessionState newSessionState)
			{
				if (sessionClient.sessionService == null)
				{
					return;
				}

				sessionClient.sessionState = newSessionState;
				sessionClient.FireSessionStateChanged(newSessionState);
			}

			/// <summary>
			/// Notifies of changed property values.
			/// </summary>
			/// <param name="propertyName">Name of the property.</param>
			public void PropertyChanged(string propertyName)
			{
				sessionClient.OnSessionPropertyChanged(propertyName);
			}

			/// <summary>
			/// Calls the method of a local session and returns the result
			/// </summary>
			/// <param name="sessionId">Identifier of the session</param>
			/// <param name="fullTypeName">Full name of the session type</param>
			/// <param name="methodName">Name of the method to call</param>
			/// <param name="serializedParameters">Serialized input parameters</param>
			/// <returns>Serialized return value</returns>
			public byte[] CallMethod(string sessionId, string fullTypeName, string methodName, byte[][] serializedParameters)
			{
				return SerializeCallHelper.CallLocalMethod(sessionClient, sessionId, fullTypeName, methodName,
					serializedParameters);
			}

			/// <summary>
			/// Calls the action of a local session
			/// </summary>
			/// <param name="sessionId">Identifier of the session</param>
			/// <param name="fullTypeName">Full name of the session type</param>
			/// <param name="methodName">Name of the method to call</param>
			/// <param name="serializedParameters">Serialized input parameters</param>
			public void CallActionMethod(string sessionId, string fullTypeName, string methodName, byte[][] serializedParameters)
 			{
				SerializeCallHelper.CallLocalMethod(sessionClient, sessionId, fullTypeName, methodName,
					serializedParameters);
 			}

 			#endregion
		}

		#endregion

		#region Serialization

		/// <summary>
		/// Serializable version of the session with remote call capabilities
		/// </summary>
		private sealed class RemoteSession : IProxyInvocationHandler
		{
			#region Fields

			/// <summary>
			/// Raw session client
			/// </summary>
			private readonly SessionClient<TSession> sessionClient;

			/// <summary>
			/// Target peroperty name
			/// </summary>
			private readonly string targetPropertyName;

			#endregion

			#region Construction

			/// <summary>
			/// Constructor with values
			/// </summary>
			public RemoteSession(SessionClient<TSession> sessionClient, string targetPropertyName)
			{
				ArgumentChecker.CheckNotNull(sessionClient, "sessionClient");
				this.sessionClient = sessionClient;
				this.targetPropertyName = targetPropertyName;
			}

			#endregion

			#region IProxyInvocationHandler

			/// <summary>
			/// Processes a method invocation from the proxy
			/// </summary>
			/// <param name="proxy">Instance of the proxy</param>
			/// <param name="method">Method desriptor of the invocation</param>
			/// <param name="args">Parameters of the invocation</param>
			/// <returns>Returns the result of the method (must match with return type of <paramref name="method"/>)</returns>
			/// <remarks>By throwing an exception within the invocation, the exception would be thrown to the caller of the proxy</remarks>
			public object Invoke(object proxy, MethodInfo method, object[] args)
			{
				try
				{
					return InvokeHelper(proxy, method, args);
				}
				catch (FaultException<ExceptionFault> ex)
				{
					// user exception
					throw ex.Detail.Exception;
				}
				catch (CommunicationException ex)
				{
					// try to reconnect, includes also TimeoutException
					object result = null;
					Exception userException = null;
					if (!sessionClient.TryReconnectToService(() =>
						{
							try
							{
								result = this.InvokeHelper(proxy, method, args);
							}
							catch (FaultException<ExceptionFault> fault)
							{
								userException = fault.Detail.Exception;
							}
						}))
					{
						sessionClient.Disconnect(true, ex);
						throw;
					}
					if (userException != null)
					{
						throw userException;
					}
					return result;
				}
			}

			#endregion

			#region Help methods

			/// <summary>
			/// Invokes the method on the remote server session
			/// </summary>
			private object InvokeHelper(object proxy, MethodInfo method, object[] args)
			{
				sessionClient.CheckConnected();
				var isAction = (method.ReturnType == typeof(void) &&
				                Attribute.GetCustomAttribute(method, typeof(FireAndForgetAttribute), true) != null);
				if (isAction)
				{
					return SerializeCallHelper.CallRemoteMethod(CallRemoteActionMethod, method, args);
				}
				else
				{
					return SerializeCallHelper.CallRemoteMethod(CallRemoteMethod, method, args);
				}
			}

			/// <summary>
			/// Calls the action method of a remote session
			/// </summary>
			/// <param name="fullTypeName">Full name of the session type</param>
			/// <param name="methodName">Name of the method to call</param>
			/// <param name="serializedParameters">Serialized input parameters</param>
			/// <returns>Always null</returns>
			private byte[] CallRemoteActionMethod(string fullTypeName, string methodName, byte[][] serializedParameters)
			{
				sessionClient.sessionService.CallActionMethod(sessionClient.sessionId, targetPropertyName, fullTypeName,methodName, serializedParameters);
				return null;
			}

			/// <summary>
			/// Calls the method of a remote session and returns the result
			/// </summary>
			/// <param name="fullTypeName">Full name of the session type</param>
			/// <param name="methodName">Name of the method to call</param>
			/// <param name="serializedParameters">Serialized input parameters</param>
			/// <returns>Serialized return value</returns>
			private byte[] CallRemoteMethod(string fullTypeName, string methodName, byte[][] serializedParameters)
			{
				return sessionClient.sessionService.CallMethod(sessionClient.sessionId, targetPropertyName, fullTypeName,
					methodName, serializedParameters);
			}

			#endregion
		}

        #endregion

        #region Evnets

        /// <summary>
        /// Fired, if the state of the session changed
        /// </summary>
        public event Action<ISession, SessionState> SessionStateChanged;

		/// <summary>
		/// Fired, if the client is connected to the session
		/// </summary>
		public event Action<ISession> SessionConnected;

		/// <summary>
		/// Fired, if the client was disconnected from the session (normal or unplanned disconnection)
		/// </summary>
		public event Action<ISession, Exception> SessionDisconnected;

        #endregion

        #region Construction

        /// <summary>
        /// Constructor, if a sessionId is given, the session must already exists (else use <see cref="CreateAndConnect"/> instead)
        /// </summary>
        /// <remarks>
        /// Only one client can connect at a time to the session
        /// </remarks>
        protected SessionClient(ServiceFactoryDelegate<ISessionService> sessionServiceFactory, string sessionId = null)
		{
            ArgumentChecker.CheckNotNull(sessionServiceFactory, "sessionServiceFactory");
            serviceCallback = new SessionServiceCallback(this);
            sessionService = sessionServiceFactory(serviceCallback);
			this.sessionId = sessionId;
			clientId = Guid.NewGuid().ToString("N");
            dispatchAction = (d, p) => Task.Factory.StartNew(() => d.DynamicInvoke(p));
        }

        #endregion

		#region Dispose

		/// <summary>
		/// Destructor
		/// </summary>
        ~SessionClient()
        {
            // the remote channel may already be finalized, so only release local references
            sessionService = null;
            SessionStateChanged = null;
        }

		/// <summary>
		/// IDisposable implementation
		/// </summary>
        public void Dispose()
        {
            if (sessionService != null)
            {
                Disconnect();
            }

            sessionService = null;
            SessionStateChanged = null;
        }

        #endregion

       #region ISessionClient

        /// <summary>
		/// Identifier of the client instance
		/// </summary>
		public string ClientId
		{
			get { return clientId; }
		}

        /// <summary>
        /// Access to the dispatch action delegate
        /// </summary>
        public DispatchDelegate DispatchAction
        {
            get { return dispatchAction; }
            set { dispatchAction = value; }
        }

        /// <summary>
        /// Action to try reconnect to service, default is null
        /// </summary>
        public Func<bool> ReconnectAction
        {
            get { return reconnectAction; }
            set { reconnectAction = value; }
        }

        #endregion

		#region IDisconnected

		/// <summary>
		/// Property to check the reason of why the session failed, if is not connected
		/// </summary>
		public Exception DisconnectException
		{
			get
			{
				return disconnectException;
			}
		}

		/// <summary>
		/// Help method to create a remote proxy for a given type and name of its target property name (if not null)
		/// </summary>
		/// <remarks>
		/// Throws FaultException(DataTransferObject) if a user exception is thrown.
		/// Throws CommunicationException if any communication socket/channel has thrown an exception.
		/// Throws SecurityAccessDeniedException if the session is created by the service and the process id of the client process is not equal to the origin.
		/// </remarks>
		public TProxy CreateRemoteProxy<TProxy>(string targetPropertyName = null)
		{
			// get type information
			Type sourceType = typeof(TProxy);

			// create proxy instance
            IProxyInvocationHandler invocationHandler = new RemoteSession(this, targetPropertyName);
            return (TProxy)ProxyFactory.GetInstance().Create(invocationHandler, sourceType, true);
		}

        #endregion

		#region Protected methods

		/// <summary>
		/// Access to the session service
		/// </summary>
		protected ISessionService SessionService
		{
			get
			{
				return sessionService;
			}
		}

		/// <summary>
		/// The remote server session
		/// </summary>
		protected TSession ServerSession
		{
			get
			{
				if (serverSession == null)
				{
					// instantiate a new remote session
					serverSession = CreateRemoteProxy<TSession>();
				}

				return serverSession;
			}
		}

        /// <summary>
        /// Signals the changed session state and fires the event
        /// </summary>
        private void FireSessionStateChanged(SessionState newSessionState)
        {
            // singal the internal state
            OnSessionStateChanged(newSessionState);

            // fire event
            var handler = SessionStateChanged;
            if (handler != null)
            {
                Dispatch<SessionState>(state => handler(this, state), newSessionState);
            }
        }

        /// <summary>
        /// Value, if the client is connected to the session
        /// </summary>
        protected bool IsConnected
        {
            get { return isConnected && sessionService != null; }
        }

		/// <summary>
		/// Check, if exception should be thrown if not connected
		/// </summary>
		protected void CheckConnected()
		{
            ArgumentChecker.CheckTrueState(IsConnected, "Client is not connected");
		}

		/// <summary>
		/// Create and connect to a new session
		/// </summary>
        protected bool CreateAndConnect()
        {
            ArgumentChecker.CheckTrueState(sessionId == null, "Session with ID '{0}' already exists, don't create again", sessionId);

			// create a new remote session
			try
			{
			    CreateRemoteSession();
            }
            catch (FaultException<ExceptionFault> ex)
            {
				// error on creation of session
                Logger.Exception(ex.Detail.Exception, "Session of type '{0}' for user '{1}' could not be created", SessionType.FullName, Environment.UserName);
				return false;
			}
            catch (CommunicationException)
            {
                // try to reconnect, includes also TimeoutException
				if (!TryReconnectToService(CreateRemoteSession))
				{
                    return false;
				}
            }

			// connect
			return Connect();
		}

        /// <summary>
        /// Creates the remote session
        /// </summary>
        private void CreateRemoteSession()
        {
            sessionId = SessionService.CreateSession(TypeName.Create(SessionType), Environment.UserName, Process.GetCurrentProcess().Id);
        }

        /// <summary>
        /// Connect to the session
        /// </summary>
        protected bool Connect()
        {
            ArgumentChecker.CheckTrueState(sessionId != null, "Session has not been created, connect nevertheless");
           
            // try to connect to the session
            lock (this)
            {
	            if (IsConnected)
	            {
	                // already connected -> ok
	                return true;
	            }

                try
                {
                    isConnected = true;
                    ConnectRemoteSession();
                }
                catch (FaultException<ExceptionFault> ex)
                {
                    // error on creation of session
                    Logger.Exception(ex.Detail.Exception, "Session with ID '{0}' could not be connected", sessionId);
                    isConnected = false;
                    sessionState = SessionState.Init;
                    return false;
                }
                catch (CommunicationException)
                {
                    // try to reconnect, includes also TimeoutException
                    if (!TryReconnectToService(ConnectRemoteSession))
                    {
                        isConnected = false;
                        sessionState = SessionState.Init;
                        return false;
                    }
                }
                catch (Exception)
                {
                    isConnected = false;
                    sessionState = SessionState.Init;
                    throw;
                }

                disconnectException = null;
            }

			// fire event
			var connectedHandler = SessionConnected;
			if (connectedHandler != null)
			{
				Dispatch(() => connectedHandler(this));
			}

            // send current state to user
            FireSessionStateChanged(sessionState);

            return true;
        }


        /// <summary>
        /// Connect to the remote session
        /// </summary>
        private void ConnectRemoteSession()
        {
            // check type of session of service
            Type serviceSessionType = SessionService.GetSessionType(sessionId).Type;
            if (SessionType != serviceSessionType)
            {
                ArgumentChecker.Fail("The session type '{0}' requested by client is not match to service session type '{1}'", SessionType.FullName, serviceSessionType.FullName);
            }

            SessionService.ConnectSession(sessionId, Environment.UserName, Process.GetCurrentProcess().Id);

            // get server infos, also checks, if the session is started by the correct user (e.g. impersonated client)
            userName = SessionService.GetUserName(sessionId);
            clientProcessId = SessionService.GetClientProcessId(sessionId);

            // get the session state of the session
            sessionState = SessionService.GetSessionState(sessionId);

            // fire before connecting
            OnSessionConnecting();
        }

		/// <summary>
		/// Do disconect from the server
		/// </summary>
		/// <param name="offline">If true, the session is already deleted by the server, so don't disconnect</param>
		protected void Disconnect(bool offline = false, Exception failedException = null)
		{
            lock (this)
            {
                if (!IsConnected)
                {
                    return;
                }

                isConnected = false;
                disconnectException = failedException;
            }

			// fire before disconnecting
			OnSessionDisconnecting();

			// disconnect from session
			try
			{
				if (!offline)
				{
					sessionService.DisconnectSession(sessionId);
				}
			}
			catch (Exception ex)
			{
				Logger.Exception(LogLevel.Debug, ex, "Session '{0}' could not be disconnected", sessionId);
			}

            // fire event
            var disconnectedHandler = SessionDisconnected;
            if (disconnectedHandler != null)
            {
                Dispatch<Exception>(reason => disconnectedHandler(this, reason), failedException);
            }
        }

        /// <summary>
        /// Check, how to reconnect to service
        /// </summary>
        protected bool TryReconnectToService(Action executeOnSuccess = null)
	    {
            bool reconnect = false;
            try
            {
                if (reconnectAction != null)
                {
                    reconnect = reconnectAction();
                }
            }
            catch
            {
            }

	        if (reconnect && executeOnSuccess != null)
	        {
	            try
	            {
	                executeOnSuccess();
	            }
	            catch
	            {
	                reconnect = false;
	            }
	        }

	        return reconnect;
	    }

		/// <summary>
		/// Called before connecting to the service
		/// </summary>
		protected virtual void OnSessionConnecting()
		{
		}

		/// <summary>
		/// Called before disconnecting from the service
		/// </summary>
		protected virtual void OnSessionDisconnecting()
		{
		}

        /// <summary>
        /// Session state has changed notification
        /// </summary>
        protected virtual void OnSessionStateChanged(SessionState sessionState)
        {
        }

        /// <summary>
        /// Property value has changed notification (default does nothing, derived classes should signal changed property values)
        /// </summary>
        protected virtual void OnSessionPropertyChanged(string propertyName)
        {
        }

        /// <summary>
        /// Dispatch a delegate with a given number of parameters
        /// </summary>
        /// <remarks>
        /// Use <see cref="DispatchAction"/> to access the delegate
        /// </remarks>
        protected void Dispatch(Action delg)
        {
            Dispatch((Delegate)delg, new object[0]);
        }

        /// <summary>
        /// Dispatch a delegate with a given number of parameters
        /// </summary>
        /// <remarks>
        /// Use <see cref="DispatchAction"/> to access the delegate
        /// </remarks>
        protected void Dispatch<T>(Action<T> delg, T parameter)
        {
            Dispatch((Delegate)delg, new object[] { parameter });
        }

        /// <summary>
        /// Dispatch a delegate with a given number of parameters
        /// </summary>
        /// <remarks>
        /// Use <see cref="DispatchAction"/> to access the delegate
        /// </remarks>
        protected void Dispatch<T1, T2>(Action<T1, T2> delg, T1 parameter1, T2 parameter2)
        {
            Dispatch((Delegate)delg, new object[] { parameter1, parameter2 });
        }

        /// <summary>
        /// Dispatch a delegate with a given number of parameters
        /// </summary>
        /// <remarks>
        /// Use <see cref="DispatchAction"/> to access the delegate
        /// </remarks>
        protected void Dispatch<T1, T2, T3>(Action<T1, T2, T3> delg, T1 parameter1, T2 parameter2, T3 parameter3)
        {
            Dispatch((Delegate)delg, new object[] { parameter1, parameter2, parameter3 });
        }

        /// <summary>
        /// Dispatch a delegate with a given number of parameters
        /// </summary>
        /// <remarks>
        /// Use <see cref="DispatchAction"/> to access the delegate
        /// </remarks>
        protected void Dispatch(Delegate delg, params object[] parameters)
        {
            if (dispatchAction != null)
            {
                dispatchAction(delg, parameters);
            }
            else
            {
                delg.DynamicInvoke(parameters);
            }
        }

        #endregion

		#region Properties

		/// <summary>
		/// Identifier of the session
		/// </summary>
	    public string SessionId
	    {
            get { return sessionId; }
		}

        /// <summary>
        /// Type of the session
        /// </summary>
        public Type SessionType
        {
            get { return typeof(TSession); }
        }

        /// <summary>
        /// State of the session
        /// </summary>
        public SessionState SessionState
        {
            get { return sessionState; }
        }

        /// <summary>
        /// Name of the session
        /// </summary>
		public string Name
		{
			get
			{
				try
				{
					return sessionService.GetUserName(sessionId);
				}
				catch (FaultException<ExceptionFault> ex)
				{
					// user exception
					throw ex.Detail.Exception;
				}
				catch (Exception ex)
				{
					// try to reconnect, includes also TimeoutException
					string result = null;
					if (!TryReconnectToService(() => result = sessionService.GetUserName(sessionId)))
					{
						Disconnect(true, ex);
					}
					return result;
				}
			}
		}

		/// <summary>
		/// Process id of the client process
		/// </summary>
		public int ClientProcessId
		{
			get
			{
				return clientProcessId;
			}
		}

		/// <summary>
		/// User name of the client
		/// </summary>
		public string UserName
		{
			get
			{
				return userName;
			}
		}

		#endregion

		#region Overrided methods

		/// <summary>
		/// Display class name with some informations (changes really needed for debugging)
		/// </summary>
		public override string ToString()
		{
            var extra = ToStringExtra();
            extra = String.IsNullOrEmpty(extra) ? String.Empty : ", " + extra;
            return String.Format("{0}: Client={1}, Session={2}, Id={3}, State={4}{5}", GetType().Name, ClientId, SessionType, SessionId, SessionState, extra);
		}

		/// <summary>
		/// Allows for derived class to add additional debug informations about the sesion
		/// </summary>
        protected virtual string ToStringExtra()
        {
            return null;
        }

		private void user_SessionConnected()
		{
			SessionConnected(this);
		}

        private void user_SessionDisconnected(Exception reason)
        {
            SessionDisconnected(this, reason);
        }

		#endregion
	}
}
