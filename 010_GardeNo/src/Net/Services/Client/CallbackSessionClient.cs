/*
 * Client side of a callback session service. It registers local target objects by type, lets other
 * sessions call methods on them by name, and shares AbstractTO objects whose property changes are
 * pushed to the server. The constructor hands itself to the factory as the callback and then opens
 * the session through Init. Arguments, results and property values travel as BinaryFormatter byte
 * arrays, and the explicit ICallbackSessionClientCallback members receive the server's calls and
 * turn those bytes back into objects. Shared objects sit in ShareContainer entries keyed by object
 * id, and each entry suppresses echoing changes that came from the server.
 */
using GardeNo.Component;
using GardeNo.Strings.Message;
using GardeNo.Transfer;
using GardeNo.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.ServiceModel;

namespace GardeNo.Net.Services.Client
{
	/// <summary>
	/// ConcurrencyMode.Multiple lets callbacks run concurrently, so both dictionaries are only
	/// touched under a lock. UseSynchronizationContext = false keeps callbacks off the creating
	/// thread's synchronization context.
	/// </summary>
	[CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false, IncludeExceptionDetailInFaults = true)]
	[ComponentPart]
	public class CallbackSessionClient : AbstractSessionServiceClient<ICallbackSessionService>, ICallbackSessionClientCallback, ICallbackSessionClient
	{
		public static readonly TimeSpan DEFAULT_SESSION_TIMEOUT = TimeSpan.FromSeconds(30);

		public event Action<string> SessionOpened;
		public event Action<string> SessionClosed;

		public event Action<string, Type> TargetTypeAdded;

		public CallbackSessionClient(Func<ICallbackSessionClientCallback, IServiceHolder<ICallbackSessionService>> serviceFactory)
			: this(serviceFactory, DEFAULT_SESSION_TIMEOUT)
		{
		}

		public CallbackSessionClient(Func<ICallbackSessionClientCallback, IServiceHolder<ICallbackSessionService>> serviceFactory, TimeSpan sessionTimeout)
			: base(sessionTimeout)
		{
			// The factory receives this instance as the callback before Init opens the session, so
			// server calls are routed back to this client.
			this.Init(serviceFactory(this));
		}


		/// <summary>
		/// Holds one target per registered type, guarded by locking the dictionary itself.
		/// </summary>
		private readonly Dictionary<Type, Object> targetsByTypeDict = new Dictionary<Type, Object>();

		public void AddTarget<TTarget>(TTarget target)
		{
			ArgumentChecker.CheckNotNull(target, Messages.TARGET_NULL);

			Type targetType = typeof(TTarget);

			lock (this.targetsByTypeDict)
			{
				// The key is typeof(TTarget), not target.GetType(), so a target added as an
				// interface is found only by that interface. Adding the same type twice throws
				// from Dictionary.Add, before the server is told.
				this.targetsByTypeDict.Add(targetType, target);
			}

			// Peers identify the type by its assembly-qualified name and resolve it with
			// Type.GetType in HasTargetType and CallMethod.
			this.ServiceHolder.Service.TargetTypeAdded(this.SessionId, targetType.AssemblyQualifiedName);
		}

		public string[] GetAllActiveSessionIds()
		{
			try
			{
				return this.ServiceHolder.Service.GetAllActiveSessionIds();
			}
			catch
			{
				// Any failure, such as an unreachable service, is reported as no active sessions.
				return new String[0];
			}
		}

		public TTarget GetTarget<TTarget>()
		{
			return (TTarget)this.GetTarget(typeof(TTarget));
		}

		public Object GetTarget(Type targetType)
		{
			Object target = null;

			lock (this.targetsByTypeDict)
			{
				if (this.targetsByTypeDict.TryGetValue(targetType, out target))
				{
					return target;
				}
			}
			return null;
		}

		// Shared Objects ---------------------------------------

		public String AddSharedObject(AbstractTO sharedObject)
		{
			// The id is the session id, "#", and a GUID in "N" format, which is 32 hex digits
			// without dashes. Ids made by different sessions therefore cannot collide.
			return this.AddSharedObject(this.SessionId + "#" + Guid.NewGuid().ToString("N"), sharedObject);
		}

		private String AddSharedObject(String objectId, AbstractTO sharedObject)
		{
			ArgumentChecker.CheckNotNull(objectId, Messages.KEY_NULL);
			ArgumentChecker.CheckNotNull(sharedObject, Messages.SHARED_OBJECT_NULL);

			// The instance lock guards sharedDataByObjectId, while targetsByTypeDict has its own
			// lock.
			lock (this)
			{
				CallbackSessionClient.ShareContainer entry = new CallbackSessionClient.ShareContainer(this, objectId);
				entry.SetSharedObject(sharedObject);
				// Dictionary.Add throws on a duplicate id, which is why GetSharedObject checks
				// again before calling this method.
				this.sharedDataByObjectId.Add(objectId, entry);
			}

			return objectId;
		}

		public void RemoveSharedObject(String objectId)
		{
			lock (this)
			{
				CallbackSessionClient.ShareContainer container;
				if (this.sharedDataByObjectId.TryGetValue(objectId, out container))
				{
					this.sharedDataByObjectId.Remove(objectId);
					container.Dispose();
				}
			}
		}

		public AbstractTO GetSharedObject(String objectId)
		{
			ArgumentChecker.CheckNotNull(objectId, Messages.KEY_NULL);

			CallbackSessionClient.ShareContainer container;
			lock (this)
			{
				if (this.sharedDataByObjectId.TryGetValue(objectId, out container))
				{
					return container.GetSharedObject();
				}
			}

			// On a local miss, the object is fetched from the server outside the lock, so the
			// remote call does not block other users of the dictionary. Null or empty bytes become
			// null.
			AbstractTO sharedObj = (AbstractTO)BytesToObject(this.ServiceHolder.Service.GetObject(objectId));

			if (sharedObj != null)
			{
				lock (this)
				{
					// Another thread may have stored the same id while the fetch ran. Returning
					// its object keeps one container per id and keeps Add from throwing.
					if (this.sharedDataByObjectId.TryGetValue(objectId, out container))
					{
						return container.GetSharedObject();
					}
					this.AddSharedObject(objectId, sharedObj);
					return sharedObj;
				}
			}

			return null;
		}

		public T GetSharedObject<T>(String objectId) where T : AbstractTO
		{
			return (T)this.GetSharedObject(objectId);
		}

		/// <summary>
		/// Maps object ids to their containers and is accessed only under lock(this).
		/// </summary>
		private readonly Dictionary<string, ShareContainer> sharedDataByObjectId = new Dictionary<string, CallbackSessionClient.ShareContainer>();

		private void OnPropertyChanged(CallbackSessionClient.ShareContainer container, String propertyName, Object propertyValue)
		{
			// Only the property name and its serialized value are sent. A null value becomes an
			// empty array, which the receiver turns back into null.
			this.ServiceHolder.Service.PropertyChanged(this.SessionId, container.GetObjectId(), propertyName, ObjectToBytes(propertyValue));
		}

		private static byte[] ObjectToBytes(Object obj)
		{
			if (obj == null)
			{
				// An empty array stands for null, and BytesToObject maps both null and empty input
				// back to null.
				return new byte[0];
			}

			MemoryStream ms = new MemoryStream();
			BinaryFormatter bf = new BinaryFormatter();
			bf.Serialize(ms, obj);
			return ms.ToArray();
		}

		private static Object BytesToObject(byte[] data)
		{
			if (data == null || data.Length < 1)
			{
				return null;
			}

			MemoryStream ms = new MemoryStream(data);
			BinaryFormatter bf = new BinaryFormatter();
			return bf.Deserialize(ms);
		}

		// Remote call api

		public object CallRemoteMethod(String sessionId, Type targetType, String methodName, object[] parameters)
		{
			ArgumentChecker.CheckNotNull(targetType, Messages.TARGET_NULL);
			ArgumentChecker.CheckNotNull(methodName, Messages.METHOD_NAME_NULL);

			// Each parameter is serialized on its own. A null parameters array gives a zero-length
			// outer array, so the remote side invokes with no arguments.
			byte[][] paramData = new byte[parameters == null ? 0 : parameters.Length][];

			if (parameters != null)
			{
				for (int i = 0; i < parameters.Length; i++)
				{
					paramData[i] = ObjectToBytes(parameters[i]);
				}
			}

			try
			{
				string targetId = targetType.AssemblyQualifiedName;
				byte[] result = null;

				// Die sessionId wird nur mitgegeben, wenn ich ganz bewusst nur einem User den Request abschicken will
				if (sessionId == null)
				{
					// Rufe alle Sessions an die das Type unterstützen
					foreach (String sessionObjId in this.ServiceHolder.Service.GetAllActiveSessionIds())
					{
						if (this.ServiceHolder.Service.HasTargetType(sessionObjId, targetId))
						{
							result = this.ServiceHolder.Service.CallMethod(sessionObjId, targetId, methodName, paramData);
						}
					}
				}
				else
				{
					result = this.ServiceHolder.Service.CallMethod(sessionId, targetId, methodName, paramData);
				}

				return BytesToObject(result);
			}
			catch (FaultException<ExceptionFault> fault)
			{
				// The exception carried in the fault detail is rethrown, so callers see the remote
				// exception itself rather than the fault wrapper.
				throw fault.Detail.Exception;
			}
		}

		public bool HasRemoteInterface<TTarget>(string sessionId)
		{
			ArgumentChecker.CheckNotNull(sessionId, Messages.KEY_NULL);

			try
			{
				String remoteInterfaceId = typeof(TTarget).AssemblyQualifiedName;

				return this.ServiceHolder.Service.HasTargetType(sessionId, remoteInterfaceId);
			}
			catch
			{
				// Any error, including a failed service call, is reported as false.
				return false;
			}
		}

		/// <summary>
		/// Erstellt einen Proxy zu einer einzelnen Session.
		/// </summary>
		/// <param name="sessionId">Ziel-Session</param>
		public TProxy CreateRemoteProxy<TProxy>(string sessionId)
		{
			Type targetType = typeof(TProxy);

			CallbackSessionClient.RemoteInvocationHandler handler = new CallbackSessionClient.RemoteInvocationHandler(this, sessionId, targetType);

			return (TProxy)ProxyFactory.GetInstance().Create(handler, targetType, true);
		}

		/// <summary>
		/// Erstellt ein Array aller aktuellen (am Server seite) verfügbaren
		/// Proxies
		/// </summary>
		public TProxy[] CreateRemoteProxies<TProxy>()
		{
			List<TProxy> proxies = new List<TProxy>();

			String interfaceId = typeof(TProxy).AssemblyQualifiedName;

			foreach (String sessionId in this.ServiceHolder.Service.GetAllActiveSessionIds())
			{
				// Only sessions that report the interface get a proxy. If creating one fails, that
				// session is skipped rather than failing the whole array.
				if (this.ServiceHolder.Service.HasTargetType(sessionId, interfaceId))
				{
					try
					{
						proxies.Add(this.CreateRemoteProxy<TProxy>(sessionId));
					}
					catch
					{
						// Can't find interface in target
					}
				}
			}

			return proxies.ToArray();
		}

		/// <summary>
		/// Erstellt einen Proxy output Typen. Bei einem Methoden Aufruf wird
		/// die Methode bei allen Sessions aufgerufen welche dieses Output 
		/// unterstützen!
		/// </summary>
		public TProxy CreateBroadcastRemoteProxy<TProxy>()
		{
			Type targetType = typeof(TProxy);

			// A null session id makes every proxy call go through the broadcast path of
			// CallRemoteMethod.
			CallbackSessionClient.RemoteInvocationHandler handler = new CallbackSessionClient.RemoteInvocationHandler(this, null, targetType);

			return (TProxy)ProxyFactory.GetInstance().Create(handler, targetType);
		}

		#region Event dispatcher

		protected virtual void OnSessionOpened(string sessionId)
		{
			// The delegate is copied to a local first, so an unsubscribe between the null check
			// and the call cannot lead to invoking null.
			Action<string> observable = this.SessionOpened;
			if (observable != null)
			{
				observable(sessionId);
			}
		}

		protected virtual void OnSessionDisposed(string sessionId)
		{
			Action<string> observable = this.SessionClosed;
			if (observable != null)
			{
				observable(sessionId);
			}
		}

		#endregion

		#region ICallbackSessionClientCallback Member

		void ICallbackSessionClientCallback.OnSessionOpened(string sessionId)
		{
			this.OnSessionOpened(sessionId);
		}

		void ICallbackSessionClientCallback.OnSessionDisposed(string sessionId)
		{
			this.OnSessionDisposed(sessionId);
		}

		void ICallbackSessionClientCallback.TargetTypeAdded(string sessionId, string targetTypeIdentifier)
		{
			// Does nothing without subscribers. Types that Type.GetType cannot resolve locally
			// return null and are silently dropped.
			if (this.TargetTypeAdded != null)
			{
				Type targetType = Type.GetType(targetTypeIdentifier, false);
				if (targetType == null)
				{
					// Client does not support this target
					return;
				}

				this.TargetTypeAdded(sessionId, targetType);
			}
		}

		bool ICallbackSessionClientCallback.HasTargetType(String targetId)
		{
			ArgumentChecker.CheckNotNull(targetId, Messages.KEY_NULL);

			// throwOnError is false here, so an unknown type answers false instead of throwing.
			Type targetType = Type.GetType(targetId, false);

			if (targetType == null)
			{
				// Type not found
				return false;
			}

			// Check whether this client has that type registered
			return this.GetTarget(targetType) != null;
		}

		byte[] ICallbackSessionClientCallback.CallMethod(String targetId, String methodName, byte[][] paramData)
		{
			ArgumentChecker.CheckNotNull(targetId, Messages.KEY_NULL);
			ArgumentChecker.CheckNotNull(methodName, Messages.METHOD_NAME_NULL);

			// Convert parameter array
			Object[] parameters = new object[paramData.Length];

			for (int i = 0; i < parameters.Length; i++)
			{
				parameters[i] = BytesToObject(paramData[i]);
			}

			// Search class:
			Type targetType = Type.GetType(targetId, true);

			// Get instance
			Object target = this.GetTarget(targetType);

			if (target == null)
			{
				throw new InvalidOperationException("No target registered for type " + targetId);
			}

			// Invoke method:
			return ObjectToBytes(targetType.InvokeMember(methodName, BindingFlags.InvokeMethod, null, target, parameters));
		}

		public byte[] GetObject(string objectId)
		{
			lock (this)
			{
				ShareContainer container;
				if (this.sharedDataByObjectId.TryGetValue(objectId, out container))
				{
					// This serves the server's fetch for GetSharedObject on other clients. An
					// unknown id returns null, and the caller reads that as a missing object.
					return ObjectToBytes(container.GetSharedObject());
				}
				return null;
			}
		}

		public void PropertyChanged(string objectId, String propertyName, byte[] propertyValue)
		{
			CallbackSessionClient.ShareContainer container = null;

			lock (this)
			{
				// Changes for unknown ids are ignored. The container is updated after leaving the
				// lock.
				if (!this.sharedDataByObjectId.TryGetValue(objectId, out container))
				{
					return;
				}
			}

			if (container != null)
			{
				// SetProperty raises the isUpdating flag, so the PropertyChanged it causes is not
				// sent back to the server.
				container.SetProperty(propertyName, BytesToObject(propertyValue));
			}
		}

		#endregion ICallbackSessionClientCallback

		#region Remote Procedure Proxy

		/// <summary>
		/// Wird für Proxys beim verteilen verwendet.
		/// </summary>
		private sealed class RemoteInvocationHandler : IProxyInvocationHandler
		{
			/// <summary>
			/// The handler forwards every proxy call to CallRemoteMethod with this session id, and
			/// a null id means broadcast.
			/// </summary>
			private readonly string sessionId;
			private readonly CallbackSessionClient sharedDataClient;
			private readonly Type targetType;

			public RemoteInvocationHandler(CallbackSessionClient sharedDataClient, string sessionId, Type targetType)
			{
				ArgumentChecker.CheckNotNull(sharedDataClient, Messages.SHARED_DATA_CLIENT_NULL);
				ArgumentChecker.CheckNotNull(targetType, Messages.TARGET_TYPE_NULL);

				this.sessionId = sessionId;
				this.sharedDataClient = sharedDataClient;
				this.targetType = targetType;
			}

			public object Invoke(object proxy, MethodInfo method, object[] parameters)
			{
				// Only the method name is passed on, so overloads are told apart on the remote
				// side purely by argument types.
				return this.sharedDataClient.CallRemoteMethod(this.sessionId, this.targetType, method.Name, parameters);
			}
		}

		#endregion Remote Procedure Proxy


		/// <summary>
		/// Wird verwendet als Abstraktionsschicht für kommunikation mit dem Sharing Server.
		/// F&#252;r alle Objekte die am Client verteilt werden.
		/// </summary>
		private sealed class ShareContainer : IDisposable
		{
			private readonly CallbackSessionClient sharedDataClient;

			private readonly string objectId;

			/// <summary>
			/// True only while a server change is being applied. The handler checks it to avoid
			/// echoing that change back.
			/// </summary>
			private bool isUpdating;

			private AbstractTO sharedObject;

			public ShareContainer(CallbackSessionClient sharedDataClient, string objectId)
			{
				ArgumentChecker.CheckNotNull(sharedDataClient, Messages.SHARED_DATA_CLIENT_NULL);
				ArgumentChecker.CheckNotNull(objectId, Messages.OBJECT_ID_NULL);

				this.sharedDataClient = sharedDataClient;
				this.objectId = objectId;
			}

			#region IDisposable Member

			public void Dispose()
			{
				this.SetSharedObject(null);
			}

			#endregion IDisposable Member

			public string GetObjectId()
			{
				return this.objectId;
			}

			public AbstractTO GetSharedObject()
			{
				return this.sharedObject;
			}

			/// <summary>
			/// The old object is unsubscribed before the new one is subscribed, so only the current
			/// object reports changes. Passing null, as Dispose does, just detaches.
			/// </summary>
			public void SetSharedObject(AbstractTO sharedObject)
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

				// The event args carry only the property name, so the current value is read from
				// the object through PropertyHelper.
				this.sharedDataClient.OnPropertyChanged(this, e.PropertyName, PropertyHelper.GetProperty(this.GetSharedObject(), e.PropertyName, false));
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
