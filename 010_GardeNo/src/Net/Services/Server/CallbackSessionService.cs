using System;
using System.ServiceModel;

using GardeNo.Component;
using GardeNo.Utilities;

namespace GardeNo.Net.Services.Server {
	[ComponentPart]
	[ServiceBehavior(
		InstanceContextMode = InstanceContextMode.Single,
		ConcurrencyMode = ConcurrencyMode.Multiple,
		UseSynchronizationContext = false,
		IncludeExceptionDetailInFaults = true
		)]
	public class CallbackSessionService : SessionService<ICallbackSessionClientCallback, object>, ICallbackSessionService {
		#region [CallbackSessionService] ctor 
		public CallbackSessionService()
			: base() {
		}

		#endregion
		#region [SessionService] methods 

		/// <summary>
		/// Override this method to discriminate client callbacks from each other.
		/// </summary>
		/// <returns>returns the calling client's callback</returns>
		protected override ICallbackSessionClientCallback ExtractCallback(string sessionId) {
			return OperationContext.Current.GetCallbackChannel<ICallbackSessionClientCallback>();
		}

		/// <summary>
		/// Override this method to manage all resources that are allocated for a session.
		/// </summary>
		/// <param name="sessionId">the session ID to be initialized</param>
		protected override void OnSessionOpened(string sessionId, ICallbackSessionClientCallback callback, object sessionStoreObject) {
			// let the actual service implementation set up its data
			base.OnSessionOpened(sessionId, callback, sessionStoreObject);

			// notify other clients
			foreach (ICallbackSessionClientCallback c in this.GetAllSessionCallbacks(delegate(string s) { return !s.Equals(sessionId); })) {
				try { c.OnSessionOpened(sessionId); } catch { }
			}
		}

		/// <summary>
		/// Override this method to manage all resources that are allocated for a session.
		/// </summary>
		/// <param name="sessionId">the session ID to be initialized</param>
		protected override void OnSessionDisposed(string sessionId, ICallbackSessionClientCallback callback, object sessionStoreObject) {
			string sId = sessionId;

			// let the actual service implementation dispose all its data
			base.OnSessionDisposed(sId, callback, sessionStoreObject);

			// notify other client
			foreach (ICallbackSessionClientCallback c in this.GetAllSessionCallbacks(delegate(string s) { return !s.Equals(sId); })) {
				try { c.OnSessionDisposed(sId); } catch { }
			}
		}

		#endregion
		#region [ICallbackSessionService] Members 

		/// <summary>
		/// Will announce a new target type to all remote clients (except the client that opened the specified session).
		/// </summary>
		/// <param name="owningSessionId">the session id of the owning service</param>
		/// <param name="targetTypeName">the targettype to announce</param>
			public void TargetTypeAdded(string owningSessionId, string targetTypeName) {
			// check args
			ArgumentChecker.CheckNotNull(owningSessionId, nameof(owningSessionId));
			ArgumentChecker.CheckNotNull(targetTypeName, nameof(targetTypeName));

			foreach (ICallbackSessionClientCallback c in this.GetAllSessionCallbacks(delegate(string s) { return !s.Equals(owningSessionId); })) {
				try { c.TargetTypeAdded(owningSessionId, targetTypeName); } catch { }
			}
		}

		public bool HasTargetType(string sessionId, string targetTypeName) {
			// check args
			ArgumentChecker.CheckNotNull(sessionId, nameof(sessionId));
			ArgumentChecker.CheckNotNull(targetTypeName, nameof(targetTypeName));

			try {
				ICallbackSessionClientCallback callback = this.GetSessionCallback(sessionId);
				if (callback == null) return false;
				return callback.HasTargetType(targetTypeName);
			}
			catch (FaultException<ExceptionFault> ex) {
				throw ex.Detail.Exception;
			}
		}

		public byte[] CallMethod(string sessionId, string targetTypeName, string methodName, byte[][] parameters) {
			// check args
			ArgumentChecker.CheckNotNull(sessionId, nameof(sessionId));
			ArgumentChecker.CheckNotNull(targetTypeName, nameof(targetTypeName));
			ArgumentChecker.CheckNotNull(methodName, nameof(methodName));

			try {
				ICallbackSessionClientCallback callback = this.GetSessionCallback(sessionId);
				if (callback == null) throw new System.ArgumentException(String.Format("Cannot invoke method, as no callback is available for session {0}", sessionId));
				return callback.CallMethod(targetTypeName, methodName, parameters);
			}
			catch (FaultException<ExceptionFault> ex) {
				throw ex.Detail.Exception;
			}
		}

		public byte[] GetObject(string objectId) {
			// check args
			ArgumentChecker.CheckNotNull(objectId, nameof(objectId));
			int idx = objectId.LastIndexOf('#');
			ArgumentChecker.CheckTrue(idx > 0, "The object ID must contain a #, followe by the local object id");
			string sessionId = objectId.Substring(0, idx);

			// retrieve callback - if session is still open...
			ICallbackSessionClientCallback callback = this.GetSessionCallback(sessionId);
			if (callback == null) return null;
			try {
				// request object from client
				return callback.GetObject(objectId);
			}
			catch {
				return null;
			}
		}

		public void PropertyChanged(string owningSessionId, string objectId, string propertyName, byte[] propertyValue) {
			// check args
			ArgumentChecker.CheckNotNull(owningSessionId, nameof(owningSessionId));
			ArgumentChecker.CheckNotNull(propertyName, nameof(propertyName));

			// notify others
			foreach (ICallbackSessionClientCallback c in this.GetAllSessionCallbacks(delegate(string s) { return !s.Equals(owningSessionId); })) {
				try { c.PropertyChanged(objectId, propertyName, propertyValue); } catch { }
			}
		}

		#endregion

	}
}
