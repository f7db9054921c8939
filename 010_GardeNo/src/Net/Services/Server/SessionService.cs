/*
 * Keeps a table of client sessions keyed by a generated ID, each holding a callback, a store
 * object, a last-access time and an idle timeout. OpenSession creates the entry, gets the callback
 * from the ExtractCallback hook, then runs OnSessionOpened and raises SessionOpened outside the
 * lock. Accessors first run CleanUpSessions, so expired sessions are disposed when the next call
 * arrives. DisposeSession removes the entry under lock, then runs OnSessionDisposed and raises
 * SessionDisposed.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Linq;

using GardeNo.Component;
using GardeNo.Utilities;

namespace GardeNo.Net.Services.Server {
	[ServiceBehavior(
		InstanceContextMode = InstanceContextMode.Single,
		ConcurrencyMode = ConcurrencyMode.Multiple,
		UseSynchronizationContext = false,
		IncludeExceptionDetailInFaults = true
		)]
	public class SessionService<TCallbackType, TStoreType> : ISessionService {

		#region [SessionService] members 
		/// <summary>
		/// Every read and write of this dictionary happens inside lock (this).
		/// </summary>
		private readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
		#endregion
		#region [SessionService] Events 
		/// <summary>
		/// The second argument is the session's callback, not its store object.
		/// </summary>
		public event Action<string, object> SessionOpened;

		public event Action<string, object> SessionDisposed;

		#endregion
		#region [SessionService] public methods 

		/// <summary>
		/// Override this method to discriminate client callbacks from each other.
		/// </summary>
		/// <returns>returns the calling client's callback</returns>
		protected virtual TCallbackType ExtractCallback(string sessionId) {
			// The base hook yields the default value, so a session opened without an override has
			// no callback.
			return default(TCallbackType);
		}

		/// <summary>
		/// Override this method to manage all resources that are allocated for a session.
		/// </summary>
		/// <param name="sessionId">the session ID to be initialized</param>
		/// <param name="sessionStoreObject">sessionStoreObject</param>
		protected virtual void OnSessionOpened(string sessionId, TCallbackType callback, TStoreType sessionStoreObject) {
		}

		/// <summary>
		/// Override this method to manage all resources that are allocated for a session.
		/// </summary>
		/// <param name="sessionId">the session ID to be initialized</param>
		/// <param name="sessionStoreObject">the session's store object</param>
		protected virtual void OnSessionDisposed(string sessionId, TCallbackType callback, TStoreType sessionStoreObject) {
		}

		protected TCallbackType GetSessionCallback(string sessionId) {
			// check arguments
			ArgumentChecker.CheckNotNull(sessionId, nameof(sessionId));
			// Expired sessions are disposed before the lookup, so an ID past its timeout yields
			// the default callback.
			this.CleanUpSessions();

			lock (this) {
				Session session = null;
				if (this.sessions.TryGetValue(sessionId, out session)) {
					return session.Callback;
				}
				return default(TCallbackType);
			}
		}

		/// <summary>
		/// A null selector returns every callback. The selector receives each session ID; for
		/// example, !s.Equals(id) leaves out the caller's own session.
		/// </summary>
		protected TCallbackType[] GetAllSessionCallbacks(Predicate<string> sessionSelector = null) {
			this.CleanUpSessions();

			lock (this) {
				if (sessionSelector == null)
					return this.sessions.Select(s => s.Value.Callback).ToArray();
				else
					return this.sessions.Where(s => sessionSelector(s.Value.SessionId)).Select(s => s.Value.Callback).ToArray();
			}
		}

		protected TStoreType GetSessionObject(string sessionId) {
			// check arguments
			ArgumentChecker.CheckNotNull(sessionId, nameof(sessionId));
			this.CleanUpSessions();

			lock (this) {
				Session session = null;
				if (this.sessions.TryGetValue(sessionId, out session)) {
					return session.SessionStoreObject;
				}
			}
			// Callers can treat this default result as a sign that the session is unknown or
			// expired.
			return default(TStoreType);
		}

		/// <summary>
		/// An unknown ID returns false and does not create a session.
		/// </summary>
		protected bool SetSessionObject(string sessionId, TStoreType sessionStoreObject) {
			// check arguments
			ArgumentChecker.CheckNotNull(sessionId, nameof(sessionId));
			this.CleanUpSessions();

			lock (this) {
				Session session = null;
				if (this.sessions.TryGetValue(sessionId, out session)) {
					session.SessionStoreObject = sessionStoreObject;
					return true;
				}
			}
			return false;
		}

		public string OpenSession(TimeSpan timeout) {
			// register new session for client
			string sessionId = null;
			Session session = null;
			lock (this) {

				// create new session ID
				sessionId = Guid.NewGuid().ToString("N");
				Session s = new Session();
				s.SessionId = sessionId;
				s.LastAccess = DateTime.Now;
				s.SessionTimeout = timeout;
				s.Callback = this.ExtractCallback(sessionId);
				session = s;
				this.sessions.Add(sessionId, session);


			}
			// notify subclasses and event listeners
			this.OnSessionOpened(sessionId, session.Callback, session.SessionStoreObject);
			// The hook and the event run after the lock is released. At this point the store
			// object is still the default, so subclasses set their own through SetSessionObject.
			if (this.SessionOpened != null) this.SessionOpened(sessionId, session.Callback);

			// clean up other sessions
			this.CleanUpSessions();
			return sessionId;
		}

		/// <exception cref="ArgumentNullException">if the session ID is null</exception>
		public void TouchSession(string sessionId) {
			// An unknown ID is silently ignored.
			ArgumentChecker.CheckNotNull(sessionId, nameof(sessionId));
			lock (this) {
				Session session = null;
				if (this.sessions.TryGetValue(sessionId, out session)) {
					// This restarts the idle window; with a five-minute timeout, a session touched
					// at 10:00 stays active until just after 10:05.
					session.LastAccess = DateTime.Now;
				}
			}
			this.CleanUpSessions();
		}

		protected void CleanUpSessions() {
			Session[] candidates = null;
			lock (this) {
				// Candidates are collected under lock and disposed after it is released. Re-entry
				// through DisposeSession ends because a session that is already removed is found
				// missing and skipped.
				candidates = this.sessions.Values.Where(s => !s.IsActive()).ToArray();
			}
			foreach (Session session in candidates) {
				this.DisposeSession(session.SessionId);
			}
		}

		public void DisposeSession(string sessionId) {
			// check arguments
			ArgumentChecker.CheckNotNull(sessionId, nameof(sessionId));

			// remove session object from registry
			Session session = null;
			lock (this) {
				// Removal comes first, so a repeated dispose finds nothing and fires no hooks a
				// second time.
				if (this.sessions.TryGetValue(sessionId, out session)) {
					this.sessions.Remove(sessionId);
				}
			}

			// notify subclasses and event listeners
			if (session != null) {
				// The hook receives the last store object directly, because GetSessionObject would
				// now return the default for this ID.
				this.OnSessionDisposed(sessionId, session.Callback, session.SessionStoreObject);
				if (this.SessionDisposed != null) this.SessionDisposed(sessionId, session.Callback);
			}

			// clean up other sessions
			this.CleanUpSessions();
		}

		public string[] GetAllActiveSessionIds() {
			lock (this) {
				// Expired sessions that have not been cleaned up are left out here but not
				// disposed.
				return this.sessions.Values.Where(s => s.IsActive()).Select(s => s.SessionId).ToArray();
			}
		}

		#endregion
		#region inner classes 

		private class Session {
			#region [Session] members 
			private string sessionId;
			private DateTime lastAccess;
			private TimeSpan sessionTimeout;
			private TCallbackType callback;
			private TStoreType sessionStoreObject;
			#endregion
			#region [Session] properties 
			public string SessionId { get { return this.sessionId; } set { this.sessionId = value; } }

			public DateTime LastAccess { get { return this.lastAccess; } set { this.lastAccess = value; } }

			public TimeSpan SessionTimeout { get { return this.sessionTimeout; } set { this.sessionTimeout = value; } }

			public TCallbackType Callback { get { return this.callback; } set { this.callback = value; } }

			public TStoreType SessionStoreObject { get { return this.sessionStoreObject; } set { this.sessionStoreObject = value; } }

			#endregion
			#region [Session] methods 
			public bool IsActive() {
				// A session stays active while the time since LastAccess is at most
				// SessionTimeout, and an exactly equal span counts as active.
				return
					DateTime.Now.Subtract(this.LastAccess).CompareTo(this.SessionTimeout) <= 0;
			}
			#endregion
		}

		#endregion
	}
}
