using System;
using System.ServiceModel;

namespace GardeNo.Net {
    /// <summary>Creates channel factories for service interfaces.</summary>
    public interface IClientChannelFactory {
        bool IsValidServiceInterface(Type type);
        ChannelFactory<TServiceType> CreateChannelFactory<TServiceType>(object callbackinstance = null);
        EndpointAddress GetEndpointAddress(Type serviceType);
    }

    /// <summary>Holds a service instance.</summary>
    public interface IServiceHolder<out TServiceType> {
        TServiceType Service { get; }
        /// <summary>Raised when the channel to the service faults (the tray exits on it).</summary>
        event Action ChannelFaulted;
    }

    /// <summary>Creates service hosts for service interfaces.</summary>
    public interface IServiceHostFactory {
        bool IsValidServiceInterface(Type type);
        ServiceHost CreateServiceHost(Type serviceType, object implementation);
        Uri GetServiceUri(Type serviceType);
    }

    public delegate TServiceType ServiceFactoryDelegate<out TServiceType>(object callback);
}
