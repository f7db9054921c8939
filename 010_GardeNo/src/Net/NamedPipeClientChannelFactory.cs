/*
 * Creates WCF client channel factories for local services over named pipes. Endpoint addresses are
 * built the same way as the server host factory builds its URIs, so a client and a server with the
 * same SessionId and service interface meet at one pipe address. Each factory gets the shared
 * client logging behaviour; opening and closing the factory is left to the caller.
 */
namespace GardeNo.Net
{
  using System;
  using System.Diagnostics.CodeAnalysis;
  using System.ServiceModel;
  using GardeNo.Logging;
  using GardeNo.Utilities;

  public class NamedPipeClientChannelFactory : IClientChannelFactory
  {
    /// <summary>
    /// Null means no session segment in the address.
    /// </summary>
    readonly string sessionIdentifier;

    public NamedPipeClientChannelFactory(string sessionId = null)
    {
      sessionIdentifier = sessionId;
    }

    /// <summary>
    /// One instance is shared by every factory this class creates.
    /// </summary>
    public static readonly ClientLoggingBehaviour CLIENT_LOGGING_BEHAVIOUR = new ClientLoggingBehaviour(LogLevel.Message);
    public string SessionId
    {
      get { return sessionIdentifier; }
    }

    public bool IsValidServiceInterface(Type type)
    {
      return WcfServiceHelper.IsValidServiceInterface(type);
    }
    [SuppressMessage("Microsoft.Design", "CA1004:GenericMethodsShouldProvideTypeParameter", Justification = "TServiceType denotes a .NET class type.")]
    public ChannelFactory<TServiceType> CreateChannelFactory<TServiceType>(object callbackinstance = null)
    {
      var serviceType = typeof(TServiceType);
      ArgumentChecker.CheckNotNull(serviceType, "ServiceType");
      // The interface check runs before any binding or factory is built, so an invalid type fails
      // without creating a factory.
      ArgumentChecker.CheckTrue(IsValidServiceInterface(serviceType), string.Format("ServiceType '{0}' is not a valid service type.", serviceType.FullName));
      ChannelFactory<TServiceType> factory;
      // The maximum receive timeout keeps idle channels from timing out on the client side.
      var binding = new NetNamedPipeBinding()
      {
        ReceiveTimeout = TimeSpan.MaxValue
      };
      // A callback object selects a duplex factory whose InstanceContext receives the server's
      // callbacks; without one, a plain one-way factory is made.
      if ( callbackinstance != null )
      {
        factory = new DuplexChannelFactory<TServiceType>(new InstanceContext(callbackinstance), binding, GetEndpointAddress(serviceType));
      }
      else
      {
        factory = new ChannelFactory<TServiceType>(binding, GetEndpointAddress(serviceType));
      }
      factory.Endpoint.Behaviors.Add(CLIENT_LOGGING_BEHAVIOUR);
      return factory;
    }
    public EndpointAddress GetEndpointAddress(Type serviceType)
    {
      ArgumentChecker.CheckNotNull(serviceType, "ServiceType");
      ArgumentChecker.CheckTrue(IsValidServiceInterface(serviceType), string.Format("ServiceType '{0}' is not a valid service type.", serviceType.FullName));
      return new EndpointAddress("net.pipe://localhost/" + ( SessionId == null ? string.Empty : SessionId + @"/" ) + serviceType.FullName);
    }
  }
}
