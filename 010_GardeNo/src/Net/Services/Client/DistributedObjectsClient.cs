/*
 * Keeps local copies of objects distributed through a server session. AddObject registers an
 * object with the server and wraps it in a ShareContainer keyed by the id the server returns. The
 * callback members add, remove and update containers as the server reports changes. Local property
 * changes go to the server as plain values rather than bytes, and changes applied from the server
 * are flagged so they are not sent back. The container dictionary is only accessed under
 * lock(this).
 */
using GardeNo.Strings.Message;
using GardeNo.Transfer;
using GardeNo.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GardeNo.Net.Services.Client
{
	public class DistributedObjectsClient : AbstractSessionServiceClient<IDistributedObjectsServerService>, IDistributedObjectsClientCallback, IDistributedObjectsService
	{
		/// <summary>
		/// With the base class halving this, the session is touched every 5 s.
		/// </summary>
		public static readonly TimeSpan TIMEOUT = TimeSpan.FromSeconds(10);

		public DistributedObjectsClient(IServiceHolder<IDistributedObjectsServerService> serviceHolder)
			: base(TIMEOUT)
		{
			this.Init(serviceHolder);
		}


		private readonly Dictionary<String, DistributedObjectsClient.ShareContainer> distributedObjects = new Dictionary<String, ShareContainer>();

		public string AddObject(AbstractTO distributedObject)
		{
			ArgumentChecker.CheckNotNull(distributedObject, Messages.SHARED_OBJECT_NULL);

			// The server assigns the id, and the call runs before taking the lock, so a slow
			// server does not block other dictionary users.
			String objectId = this.ServiceHolder.Service.RegisterObject(this.SessionId, distributedObject);

			lock (this)
			{
				DistributedObjectsClient.ShareContainer entry = new DistributedObjectsClient.ShareContainer(this, objectId);
				entry.SetObject(distributedObject);
				// Dictionary.Add throws if an entry with this id is already present.
				this.distributedObjects.Add(objectId, entry);
			}

			return objectId;
		}

		public void RemoveObject(String objectId)
		{
			lock (this)
			{
				ShareContainer container;
				if (this.distributedObjects.TryGetValue(objectId, out container))
				{
					this.distributedObjects.Remove(objectId);
					container.Dispose();
				}
			}

			// The server is told to unregister the id even when no local entry existed.
			this.ServiceHolder.Service.UnregisterObject(this.SessionId, objectId);
		}

		public AbstractTO GetObject(String objectId)
		{
			lock (this)
			{
				ShareContainer container;
				if (this.distributedObjects.TryGetValue(objectId, out container))
				{
					return container.GetObject();
				}
				return null;
			}
		}

		public T GetObject<T>(String objectId) where T : AbstractTO
		{
			return (T)this.GetObject(objectId);
		}

		public T[] GetAllObjects<T>() where T : AbstractTO
		{
			lock (this)
			{
				// Nicht comprimieren, der Type ist wichtig!
				return this.distributedObjects.Values.Where(e => e.GetObject() is T).Select(e => (T)e.GetObject()).ToArray();
			}
		}

		private void OnPropertyChanged(ShareContainer container, String propertyName, Object propertyValue)
		{
			this.ServiceHolder.Service.PropertyChanged(this.SessionId, container.GetObjectId(), propertyName, propertyValue);
		}

		#region IDistributedObjectsClientCallback Member

		/// <summary>
		/// Gives the server the local copy for an id, or null if this client holds none.
		/// </summary>
		AbstractTO IDistributedObjectsClientCallback.GetObject(String objectId)
		{
			lock (this)
			{
				ShareContainer container;
				if (this.distributedObjects.TryGetValue(objectId, out container))
				{
					return container.GetObject();
				}
				return null;
			}
		}

		void IDistributedObjectsClientCallback.AddedObject(string objectId, AbstractTO distributedObject)
		{
			lock (this)
			{
				DistributedObjectsClient.ShareContainer entry = new DistributedObjectsClient.ShareContainer(this, objectId);
				entry.SetObject(distributedObject);
				// Dictionary.Add throws if the server reports an id that is already held locally.
				this.distributedObjects.Add(objectId, entry);
			}
		}

		void IDistributedObjectsClientCallback.RemovedObject(string objectId)
		{
			lock (this)
			{
				ShareContainer container;
				if (this.distributedObjects.TryGetValue(objectId, out container))
				{
					this.distributedObjects.Remove(objectId);
					// Dispose detaches the change handler, so the removed object stops sending
					// updates.
					container.Dispose();
				}
			}
		}

		void IDistributedObjectsClientCallback.PropertyChanged(string objectId, String propertyName, Object propertyValue)
		{
			DistributedObjectsClient.ShareContainer container = null;

			lock (this)
			{
				if (!this.distributedObjects.TryGetValue(objectId, out container))
				{
					return;
				}
			}

			if (container != null)
			{
				// The update is applied outside the lock. The container's isUpdating flag keeps
				// the resulting change event from going back to the server.
				container.SetProperty(propertyName, propertyValue);
			}
		}

		#endregion IDistributedObjectsClientCallback

		/// <summary>
		/// Wird verwendet als Abstraktionsschicht für kommunikation mit dem Sharing Server.
		/// F&#252;r alle Objekte die am Client verteilt werden.
		/// </summary>
		private sealed class ShareContainer : IDisposable
		{
			private readonly DistributedObjectsClient sharedObjectsClient;

			private readonly string objectId;

			/// <summary>
			/// Set only during SetProperty, so the handler can tell server-applied changes from
			/// local ones.
			/// </summary>
			private bool isUpdating;

			private AbstractTO sharedObject;

			public ShareContainer(DistributedObjectsClient sharedObjectsClient, string objectId)
			{
				ArgumentChecker.CheckNotNull(sharedObjectsClient, Messages.SHARED_DATA_CLIENT_NULL);
				ArgumentChecker.CheckNotNull(objectId, Messages.OBJECT_ID_NULL);

				this.sharedObjectsClient = sharedObjectsClient;
				this.objectId = objectId;
			}

			#region IDisposable Members

			public void Dispose()
			{
				this.SetObject(null);
			}

			#endregion

			public string GetObjectId()
			{
				return this.objectId;
			}

			public AbstractTO GetObject()
			{
				return this.sharedObject;
			}

			/// <summary>
			/// The previous object's handler is removed before the new one is attached, and null
			/// just detaches.
			/// </summary>
			public void SetObject(AbstractTO sharedObject)
			{
				if (this.sharedObject != null)
				{
					this.sharedObject.PropertyChanged -= this.propertyChangedEventHandler;
				}

				this.sharedObject = sharedObject;

				if (this.sharedObject != null)
				{
					this.sharedObject.PropertyChanged += this.propertyChangedEventHandler;
				}
			}

			private void propertyChangedEventHandler(Object sender, System.ComponentModel.PropertyChangedEventArgs e)
			{
				// Änderungen vom Server nicht zurückschicken:
				if (this.isUpdating)
				{
					return;
				}

				// The value is read from the object itself, because the event args hold only the
				// property name.
				this.sharedObjectsClient.OnPropertyChanged(this, e.PropertyName, PropertyHelper.GetProperty(this.GetObject(), e.PropertyName, false));
			}

			public void SetProperty(String propertyName, Object value)
			{
				if (this.sharedObject == null)
				{
					return;
				}

				try
				{
					this.isUpdating = true;
					PropertyHelper.SetProperty(this.sharedObject, propertyName, value);
				}
				catch
				{
				}
				finally
				{
					this.isUpdating = false;
				}
			}
		}
	}
}
