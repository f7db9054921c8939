using System;
using System.Collections.Generic;
using System.ServiceModel;

using GardeNo.Transfer;
using GardeNo.Utilities;

namespace GardeNo.Net.Services.Server {
	public class DistributedObjectsServerService : SessionService<IDistributedObjectsClientCallback, ISet<string>>, IDistributedObjectsServerService {
		#region [DistributedObjectsServerService] ctor 
		public DistributedObjectsServerService()
			: base() {
		}

		#endregion
		#region [SessionService] methods 

		/// <summary>
		/// Override this method to discriminate client callbacks from each other.
		/// </summary>
		/// <returns>returns the calling client's callback</returns>
		protected override IDistributedObjectsClientCallback ExtractCallback(string sessionId) {
			return OperationContext.Current.GetCallbackChannel<IDistributedObjectsClientCallback>();
		}

		/// <summary>
		/// Override this method to manage all resources that are allocated for a session.
		/// </summary>
		/// <param name="sessionId">the session ID to be initialized</param>
		protected override void OnSessionOpened(string sessionId, IDistributedObjectsClientCallback callback, ISet<string> sessionStoreObject) {
			// add hashset to session holding all owned objects
			this.SetSessionObject(sessionId, new HashSet<string>());
		}

		/// <summary>
		/// Override this method to manage all resources that are allocated for a session.
		/// </summary>
		/// <param name="sessionId">the session ID to be initialized</param>
		protected override void OnSessionDisposed(string sessionId, IDistributedObjectsClientCallback callback, ISet<string> sessionStoreObject) {
			// clean up all objects, mapping to the specified session; the session is already gone,
			// so UnregisterObject would not find it: the other sessions are notified here
			foreach (string objectId in sessionStoreObject) {
				foreach (IDistributedObjectsClientCallback c in this.GetAllSessionCallbacks(delegate(string s) { return !s.Equals(sessionId); })) {
					try { c.RemovedObject(objectId); } catch { }
				}
			}
		}

		#endregion
		#region [IDistributedObjectsServerService] Members 

		public string RegisterObject(string owningSessionId, AbstractTO distributedObject) {
			string objectId = null;
			objectId = owningSessionId + "#" + Guid.NewGuid().ToString("N");

			// remember that the client that owns the specified session also owns the new object
			ISet<string> ownedObjects = this.GetSessionObject(owningSessionId);
			ArgumentChecker.CheckTrue(ownedObjects != null, "Failed to retrieve object associated with session {0}");
			ownedObjects.Add(objectId);

			// send added message to all other sessions but the owning one
			foreach (IDistributedObjectsClientCallback c in this.GetAllSessionCallbacks(delegate(string s) { return !s.Equals(owningSessionId); })) {
				try { c.AddedObject(objectId, distributedObject); } catch { }
			}

			return objectId;
		}

		public void UnregisterObject(string owningSessionId, string objectId) {
		  // check arguments
			ISet<string> ownedObjects = this.GetSessionObject(owningSessionId);
			ArgumentChecker.CheckTrue(ownedObjects!=null, "Failed to retrieve object associated with session {0}");
			if (!ownedObjects.Contains(objectId)) return;
			ownedObjects.Remove(objectId);

			// notify others
			try {
				foreach (IDistributedObjectsClientCallback c in this.GetAllSessionCallbacks(delegate(string s) { return !s.Equals(owningSessionId); })) {
					try { c.RemovedObject(objectId); } catch { }
				}
			}
			catch {}
		}

		public void PropertyChanged(string owningSessionId, string objectId, string propertyName, object propertyValue) {
			// check args
			ArgumentChecker.CheckNotNull(owningSessionId, nameof(owningSessionId));
			ArgumentChecker.CheckNotNull(propertyName, nameof(propertyName));

			try {
				// notify others
				foreach (IDistributedObjectsClientCallback c in this.GetAllSessionCallbacks(delegate(string s) { return !s.Equals(owningSessionId); })) {
					try { c.PropertyChanged(objectId, propertyName, propertyValue); } catch { }
				}
			}
			catch { }
		}

		public AbstractTO GetObject(string objectId) {
			// check args
			ArgumentChecker.CheckNotNull(objectId, nameof(objectId));
			int idx = objectId.LastIndexOf('#');
			ArgumentChecker.CheckTrue(idx > 0, "The object ID must contain a #, followe by the local object id");
			string sessionId = objectId.Substring(0, idx);

			// verify that the session is still active
			ISet<string> ownedObjects = this.GetSessionObject(sessionId);
			IDistributedObjectsClientCallback callback = this.GetSessionCallback(sessionId);

			// if the session is closed, return without a result
			if (ownedObjects == null || callback == null) return null;

			// request object from the owning client
			try {
				return callback.GetObject(objectId);
			}
			catch { return null; }
		}
		#endregion
	}
}
