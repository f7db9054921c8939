/*
 * Maps each service type to the implementation objects registered for it, locking on the locator
 * instance around every map access. Registration checks that the object is an instance of the type
 * and, by default, that the type is an interface, then adds it to that type's entry. Lookups
 * return every implementation, or for GetService exactly one. Unregistering removes an object from
 * one or all entries and drops entries left empty. It disposes the object when a type it was
 * removed from is assignable to IDisposable, and Dispose applies this to every registered object.
 */
using GardeNo.Utilities.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GardeNo.Utilities {
   public class ServiceLocator : IServiceManager, IServiceLocator, IDisposable {
      #region Service Entry
      /// <summary>
      /// One service type with its implementations; it derives from Taggable so GetServiceTaggable
      /// can return it directly.
      /// </summary>
      private sealed class ServiceEntry : Taggable {
         private readonly Type m_serviceType;
         /// <summary>
         /// Starts empty, and each change stores the array returned by the Add or Remove extension.
         /// </summary>
         private Object[] m_serviceImplementations = new Object[0];

         public ServiceEntry(Type serviceType) {
            ArgumentChecker.CheckNotNull(serviceType, nameof(serviceType));
            this.m_serviceType = serviceType;
         }

         public ServiceEntry(Type serviceType, Object implementation)
            : this(serviceType) {
            this.AddServiceImplementation(implementation);
         }

         public Type ServiceType {
            get { return this.m_serviceType; }
         }

         public Object[] ServiceImplementations {
            get { return this.m_serviceImplementations; }
         }

         public bool IsEmpty() {
            return (this.m_serviceImplementations == null) || (this.m_serviceImplementations.Length < 1);
         }

         public void AddServiceImplementation(Object serviceImplementation) {
            ArgumentChecker.CheckNotNull(serviceImplementation, nameof(serviceImplementation));

            if (!this.m_serviceType.IsInstanceOfType(serviceImplementation))
               ArgumentChecker.Fail("Object implementation {0} is not an instance of serviceType {1}.", serviceImplementation, this.m_serviceType.FullName);

            // An object already present is ignored, so registering the same instance twice under
            // one type keeps a single copy.
            if (this.m_serviceImplementations.FindIndexOf(serviceImplementation) < 0)
               this.m_serviceImplementations = this.m_serviceImplementations.Add(serviceImplementation);
         }

         /// <summary>
         /// Returns false when the object is not present, which lets callers skip disposal.
         /// </summary>
         public bool RemoveServiceImplementation(object serviceImplementation) {
            int index = this.m_serviceImplementations.FindIndexOf(serviceImplementation);
            if (index >= 0) {
               this.m_serviceImplementations = this.m_serviceImplementations.Remove(index);
               return true;
            }

            return false;
         }
      }
      #endregion Service Entry

      private readonly Dictionary<Type, ServiceEntry> m_serviceMap = new Dictionary<Type, ServiceEntry>();
      /// <summary>
      /// One shared zero-length array returned for every unregistered type.
      /// </summary>
      private static readonly object[] EmptyServicesArray = new object[0];

      #region Constructor and disposal
      public ServiceLocator() {
      }

      public void Dispose() {
         lock (this) {
            // Values are copied to a list because unregistering removes entries from the map
            // during the loop.
            var entries = this.m_serviceMap.Values.ToList();
            // An object registered under several types is unregistered once; that call already
            // removes it from every entry.
            var disposedSet = new HashSet<Object>();
            foreach (var entry in entries) {
               foreach (var obj in entry.ServiceImplementations) {
                  if (!disposedSet.Contains(obj)) {
                     UnregisterRegisterServiceImplementation(obj);
                     disposedSet.Add(obj);
                  }
               }
            }
         }
      }
      #endregion Constructor and disposal

      #region IServiceLocator implementation
      #region Register service
      /// <summary>
      /// Uses the static type argument TServiceType, not the runtime type of the implementation.
      /// </summary>
      public void RegisterService<TServiceType>(TServiceType serviceImplementation) {
         this.RegisterService(typeof(TServiceType), serviceImplementation);
      }

      public void RegisterService(Type serviceType, Object serviceImplementation) {
         ArgumentChecker.CheckNotNull(serviceType, nameof(serviceType));
         ArgumentChecker.CheckNotNull(serviceImplementation, nameof(serviceImplementation));

         if (!serviceType.IsInstanceOfType(serviceImplementation))
            ArgumentChecker.Fail("Object implementation {0} is not an instance of serviceType {1}.", serviceImplementation, serviceType.FullName);

         // Virtual hook; the default rejects any serviceType that is not an interface.
         this.CheckServicePreconditions(serviceType, serviceImplementation);

         lock (this) {
            ServiceEntry entry = null;
            // The first registration for a type creates its entry; later ones append to it.
            if (this.m_serviceMap.TryGetValue(serviceType, out entry))
               entry.AddServiceImplementation(serviceImplementation);
            else
               this.m_serviceMap.Add(serviceType, new ServiceEntry(serviceType, serviceImplementation));
         }
      }

      protected virtual void CheckServicePreconditions(Type serviceType, object implementation) {
         if (!serviceType.IsInterface)
            throw new ArgumentException("serviceType must be an interface.");
      }

      #endregion Register service
      #region Unregister service
      /// <summary>
      /// Removes the given implementation of the service.
      /// If the service type is disposable, the removed implementation is disposed.
      /// </summary>
      /// <typeparam name="TServiceType">The service interface.</typeparam>
      /// <param name="serviceImplementation">The implementation to remove.</param>
      public void UnregisterRegisterService<TServiceType>(TServiceType serviceImplementation) {
         ArgumentChecker.CheckNotNull(serviceImplementation, nameof(serviceImplementation));

         lock (this) {
            Type serviceType = typeof(TServiceType);
            ServiceEntry entry = null;
            if (this.m_serviceMap.TryGetValue(serviceType, out entry)) {
               if (entry.RemoveServiceImplementation(serviceImplementation)) {
                  // Disposal depends only on TServiceType being IDisposable-assignable, and
                  // happens only when the object was actually removed.
                  if (typeof(IDisposable).IsAssignableFrom(typeof(TServiceType)))
                     ((IDisposable)serviceImplementation).Dispose();
               }
               // An empty entry is dropped so HasService returns false afterwards.
               if (entry.IsEmpty())
                  this.m_serviceMap.Remove(serviceType);
            }
         }
      }

      public void UnregisterRegisterServiceImplementation(object serviceImplementation) {
         ArgumentChecker.CheckNotNull(serviceImplementation, nameof(serviceImplementation));

         lock (this) {
            bool disposable = false;
            // Iterates a snapshot because empty entries are removed from the map inside the loop.
            foreach (var entry in this.m_serviceMap.Values.ToArray()) {
               if (entry.RemoveServiceImplementation(serviceImplementation)) {
                  if (entry.IsEmpty())
                     this.m_serviceMap.Remove(entry.ServiceType);
                  // Example: an object under a plain interface and under an interface assignable
                  // to IDisposable is removed from both and disposed once.
                  disposable = disposable || typeof(IDisposable).IsAssignableFrom(entry.ServiceType);
               }
            }

            if (disposable)
               ((IDisposable)serviceImplementation).Dispose();
         }
      }
      #endregion Unregister service
      #region Services
      public bool HasService<TServiceType>() {
         return this.HasService(typeof(TServiceType));
      }

      /// <summary>
      /// Throws from GetService unless exactly one implementation is registered.
      /// </summary>
      public TServiceType GetService<TServiceType>() {
         return (TServiceType)this.GetService(typeof(TServiceType));
      }

      public bool HasService(Type type) {
         ArgumentChecker.CheckNotNull(type, nameof(type));
         lock (this)
            return this.m_serviceMap.ContainsKey(type);
      }

      public Type[] AllServiceTypes {
         get {
            // Returns a copy of the keys taken under the lock.
            lock (this)
               return m_serviceMap.Keys.ToArray();
         }
      }

      public object GetService(Type type) {
         ArgumentChecker.CheckNotNull(type, nameof(type));

         var services = this.GetServices(type);
         // With zero implementations the "none" ArgumentException is thrown; with two or more, the
         // "more than one" one.
         if (services.Length == 1)
            return services[0];
         if (services.Length < 1) throw new ArgumentException(string.Format("none implementation for service {0}", type.FullName));
         else throw new ArgumentException(String.Format("more than one implementation for serivce {0}", type.FullName));
      }

      public TServiceType[] GetServices<TServiceType>() {
         var services = GetServices(typeof(TServiceType));
         // Builds a new typed array by casting each stored object.
         var ret = new TServiceType[services.Length];
         for (int i = 0; i < services.Length; i++)
            ret[i] = (TServiceType)services[i];
         return ret;
      }

      public object[] GetServices(Type type) {
         ArgumentChecker.CheckNotNull(type, nameof(type));
         lock (this) {
            ServiceEntry entry = null;

            if (this.m_serviceMap.TryGetValue(type, out entry))
               return entry.ServiceImplementations;
            return EmptyServicesArray;
         }
      }
      #endregion Services
      #endregion IServiceLocator implementation

      #region Taggable
      public ITaggable GetServiceTaggable<TServiceType>() {
         return this.GetServiceTaggable(typeof(TServiceType));
      }

      public ITaggable GetServiceTaggable(Type type) {
         ArgumentChecker.CheckNotNull(type, nameof(type));

         lock (this) {
            ServiceEntry entry = null;

            if (this.m_serviceMap.TryGetValue(type, out entry))
               return entry;

            // Unlike GetServices, an unregistered type throws here rather than returning an empty
            // result.
            throw new ArgumentException(String.Format("Service for {0} is not registered.", type.FullName));
         }
      }
      #endregion Taggable
   }
}
