namespace GardeNo.HardlinkBackup.Engine.Service.Server
{
	using System;
	using System.Diagnostics;
	using System.IO;
	using System.Threading;
	using System.Threading.Tasks;
	using GardeNo.Logging;
	using GardeNo.Utilities;

	/// <summary>
	/// Base class for the session implementation
	/// </summary>
	public abstract class Session : IDisposable, ISession
	{
		#region Constants

		/// <summary>
		/// Signiture for the constructor --&gt; type of session, session id, client process id, user name, <see cref="CloseSessionActionDelegate"/>
		/// </summary>
		public static readonly Type[] CONSTRUCTOR_SIGNATURE = new Type[] { typeof(Type), typeof(string), typeof(int), 
			typeof(string), typeof(CloseSessionActionDelegate) };

 		/// <summary>
 		/// Time a session stays alive, if the last connection has ended
 		/// </summary>
		public static readonly TimeSpan FINISHED_SESSION_ALIVE_TIMEOUT = TimeSpan.FromMinutes(5);

 		#endregion

		#region Delegates

		/// <summary>
		/// Action to close the session with the given identifier
		/// </summary>
		public delegate void CloseSessionActionDelegate(string sessionId);

		#endregion

		#region Member variables

		/// <summary>
		/// The session type
		/// </summary>
		private readonly Type sessionType;

		/// <summary>
		/// Session identifier
		/// </summary>
		private readonly string sessionId;

		/// <summary>
		/// Reference to close session action
		/// </summary>
		private readonly CloseSessionActionDelegate closeSessionAction;

		/// <summary>
		/// Helper object to call the callback methods
		/// </summary>
		private readonly SessionServiceClientCallback sessionServiceCallback = new SessionServiceClientCallback();

		/// <summary>
		/// Process id of the client
		/// </summary>
		private readonly int clientProcessId;

		/// <summary>
		/// Name of the session
		/// </summary>
		private string name;

		/// <summary>
		/// User name of the client
		/// </summary>
		private readonly string userName;

		/// <summary>
		/// Current state of the session
		/// </summary>
		private SessionState sessionState;

		/// <summary>
		/// Snapshot action
		/// </summary>
		private Action snapshotAction;

		#endregion

		#region Construction

		/// <summary>
		/// Constructor
		/// </summary>
		public Session(Type sessionType, string sessionId, int clientProcessId, string userName, CloseSessionActionDelegate closeSessionAction)
		{
			ArgumentChecker.CheckNotNull(sessionType, "sessionType");
			ArgumentChecker.CheckNotNull(sessionId, "sessionId");
 			ArgumentChecker.CheckNotNull(userName, "userName");
            ArgumentChecker.CheckNotNull(closeSessionAction, "closeSessionAction");
            ArgumentChecker.CheckTrue(typeof(ISession).IsAssignableFrom(sessionType), "Session must implement ISession");
			ArgumentChecker.CheckTrue(sessionType.IsInterface, "Session type must be an interface");
            ArgumentChecker.CheckTrue(sessionType.IsInstanceOfType(this), "Session must implement the session type");
			this.sessionType = sessionType;
			this.sessionId = sessionId;
			this.closeSessionAction = closeSessionAction;
 			this.clientProcessId = clientProcessId;
 			this.userName = userName;
	
			this.sessionState = SessionState.Init;
		}

		#endregion

		#region Dispose

		/// <summary>
		/// IDisposable implementation
		/// </summary>
        public void Dispose()
        {
            Logger.Debug("Session '{0}' get disposed", SessionId);
            using (ChangeSessionState(SessionState.Disposing))
            {
                try
                {
                    OnSessionClosing();
                }
                catch (Exception e)
                {
                    // ignore errors of a session, but log it
                    Logger.Exception(e, "Failed to close session '{0}'", SessionId);
                }
            }

			// pulse all waits for my disposal
			lock (closeSessionAction)
			{
				Monitor.PulseAll(closeSessionAction);
			}
		}

		/// <summary>
		/// Call close session action
		/// </summary>
		/// <param name="forceImmediately">If set, the session is closed immediately, if is not set, wait a timeout before closing</param>
		protected void Close(bool forceImmediately = false)
		{
			if (forceImmediately)
			{
				CallCloseSessionAction(true);
			}
			else
			{
				Task.Factory.StartNew(ThreadCloseSession);
			}
		}

		/// <summary>
		/// Close session thread
		/// </summary>
		private void ThreadCloseSession()
		{
			CallCloseSessionAction(false);
		}

		/// <summary>
		/// Calls the close session action
		/// </summary>
		private void CallCloseSessionAction(bool forceImmediately)
		{
			// check, if user has said, he would close the session
			lock (this)
			{
				if (SessionState.IsInState(SessionState.Disposing))
				{
					return;
				}
			}

			// wait a given time
			if (!forceImmediately)
			{
				lock (closeSessionAction)
				{
					Monitor.Wait(closeSessionAction, FINISHED_SESSION_ALIVE_TIMEOUT);
				}
			}

			// call parent action
			closeSessionAction(sessionId);
		}

		/// <summary>
		/// Default implementation (do nothing)
		/// </summary>
		protected virtual void OnSessionClosing()
		{
		}
		#endregion

		#region Handle state information for the proxy service

		/// <summary>
		/// Query all available informations of the session to the client
		/// </summary>
		public virtual void QuerySessionInfo(SessionInfoTO sessionInfoTO)
		{
		}

		#endregion

		#region Snapshot

		/// <summary>
		/// Gets the snapshot action
		/// </summary>
		internal Action SnapshotAction()
		{
			return snapshotAction;
		}

		/// <summary>
		/// Sets the snapshot action
		/// </summary>
		internal void SnapshotAction(Action value)
		{
			snapshotAction = value;
		}

		/// <summary>
		/// Method to call a snapshot save (serialization context)
		/// </summary>
		protected void RequestSnapShot()
		{
			if (snapshotAction != null)
			{
				snapshotAction();
			}
		}

        /// <summary>
        /// Virtual implementation
        /// </summary>
        protected internal virtual bool SupportSnapshot
        {
            get { return false; }
        }

		/// <summary>
		/// Virtual implementation to save
		/// </summary>
        protected internal virtual void SaveSnapShot(Stream stream)
		{
			ArgumentChecker.CheckNotNull(stream, "stream");

		}

		/// <summary>
		/// Virtual implementation to restore
		/// </summary>
		protected internal virtual void RestoreSnapShot(Stream stream)
		{
			ArgumentChecker.CheckNotNull(stream, "stream");
		}

		#endregion

		#region Protected methods

		/// <summary>
		/// Change the state of the session 
		/// </summary>
		/// <remarks>
		/// Use the returned variable in a using (...) block to notify the clients of the changed state at its end
		/// </remarks>
		protected IDisposable ChangeSessionState(SessionState newSessionState)
		{
			// change state inside a locked section
			SessionState oldSessionState;
			lock (this)
			{
				oldSessionState = sessionState;
				sessionState = newSessionState;
			}

			// notify the clients of the changed state after using
			return new DisposeAction(() =>
				{
					if (oldSessionState != newSessionState)
					{
						sessionServiceCallback.SessionStateChanged(sessionState);
					}
				});
		}

		/// <summary>
		/// Notifies of changed properties
		/// </summary>
		/// <param name="propertyName">Name of the property</param>
		protected void FirePropertyChanged(string propertyName)
		{
			ArgumentChecker.CheckNotNull(propertyName, "propertyName");
			sessionServiceCallback.PropertyChanged(propertyName);
		}

		/// <summary>
		/// Implementation of the call backs. A failure will be displayed at server but not forwarded to the caller.
		/// To get the instance of the callback you may use OperationContext.Current.GetCallbackChannel&lt;ISessionCallback&gt;().
		/// </summary>
		protected TProxy CreateCallbackProxy<TProxy>(string targetPropertyName = null)
		{
			return sessionServiceCallback.CreateCallbackProxy<TProxy>(targetPropertyName);
		}

		/// <summary>
		/// Helper method to dectect, if any client is connected
		/// </summary>
		protected bool IsAnyClientConnected
		{
			get
			{
				return sessionServiceCallback.IsAlive;
			}
		}

		#endregion

		#region Methods to be called internal only

		/// <summary>
		/// Session identifier
		/// </summary>
		public string SessionId
		{
			get { return sessionId; }
		}

		/// <summary>
		/// The type of the session
		/// </summary>
		public Type SessionType
		{
			get { return sessionType; }
		}

        /// <summary>
        /// Name of the session
        /// </summary>
        public string Name
        {
            get { return name; }
            set { name = value; }
        }

		/// <summary>
		/// Query the current state of the session
		/// </summary>
		public SessionState SessionState
		{
			get
			{
				lock(this)
				{
					return sessionState;
				}
			}
		}

		/// <summary>
		/// Process id of the client
		/// </summary>
		public int ClientProcessId
		{
			get { return clientProcessId; }
		}

		/// <summary>
		/// User name of the of the client
		/// </summary>
		public string UserName
		{
			get { return userName; }
		}

		/// <summary>
		/// Attach the call back instance of the client session
		/// </summary>
		internal void SessionServiceCallbackAttach(ISessionServiceCallback callback)
		{
			ArgumentChecker.CheckNotNull(callback, "callback");
			sessionServiceCallback.AttachCallback(callback);
		}

		/// <summary>
		/// Remove the call back instance of the client session
		/// </summary>
		internal void SessionServiceCallbackRemove(ISessionServiceCallback callback)
		{
			ArgumentChecker.CheckNotNull(callback, "callback");
			sessionServiceCallback.RemoveCallback(callback);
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
            return String.Format("{0}: Type={1}, Id={2}, State={3}, User={4}, ClientPid={5}, Name={6}{7}", 
				GetType().Name, sessionType, sessionId, sessionState, userName, clientProcessId, name, extra);
		}

		/// <summary>
		/// Allows for derived class to add additional debug informations about the sesion
		/// </summary>
		protected virtual string ToStringExtra()
		{
			return null;
		}

		#endregion
	}
}
