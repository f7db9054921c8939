/*
 * Declares a service registry. The locator looks services up by generic type or by Type, either
 * one at a time or as arrays, and the manager adds registering and unregistering.
 */
using System;

namespace GardeNo.Utilities {
    /// <summary>Gives access to registered services.</summary>
    public interface IServiceLocator {
        bool HasService<TServiceType>();
        TServiceType GetService<TServiceType>();
        bool HasService(Type type);
        object GetService(Type type);
        TServiceType[] GetServices<TServiceType>();
        object[] GetServices(Type type);
    }

    /// <summary>Service locator that allows registering and unregistering services.</summary>
    public interface IServiceManager : IServiceLocator {
        void RegisterService<TServiceType>(TServiceType serviceImplementation);
        void RegisterService(Type serviceType, object serviceImplementation);
        /// <summary>
        /// Unregisters by the given implementation. The variant below needs no type argument.
        /// </summary>
        void UnregisterRegisterService<TServiceType>(TServiceType serviceImplementation);
        void UnregisterRegisterServiceImplementation(object serviceImplementation);
    }
}
