/*
 * Creates WCF service hosts that publish one service interface over a local named pipe. The host
 * is built around a given implementation object, gets one endpoint whose URI uses the same pattern
 * as the client factory's addresses, and gets the shared fault handler and server logging
 * behaviour. The returned host is not opened; the caller opens and closes it.
 */
namespace GardeNo.Net
{
  using System;
  using System.Diagnostics.CodeAnalysis;
  using System.ServiceModel;
  using GardeNo.Logging;
  using GardeNo.Utilities;

  public class NamedPipeServiceHostFactory : IServiceHostFactory
  {
    readonly string sessionIdentifier;

    public NamedPipeServiceHostFactory(string sessionId = null)
    {
      sessionIdentifier = sessionId;
    }

    /// <summary>
    /// One instance is shared by every host this factory creates.
    /// </summary>
    public static readonly ServerLoggingBehavior SERVER_LOGGING_BEHAVIOR = new ServerLoggingBehavior(LogLevel.Message);
    public string SessionId
    {
      get { return sessionIdentifier; }
    }

    public bool IsValidServiceInterface(Type type)
    {
      return WcfServiceHelper.IsValidServiceInterface(type);
    }
    [SuppressMessage("Microsoft.Design", "CA1004:GenericMethodsShouldProvideTypeParameter", Justification = "TServiceType denotes a .NET class type.")]
    public ServiceHost CreateServiceHost(Type serviceType, object implementation)
    {
      // Arguments are checked in order: both not null, then the implementation really implements
      // serviceType, then serviceType is a valid service interface; the first failed check stops
      // the call.
      ArgumentChecker.CheckNotNull(serviceType, "ServiceType");
      ArgumentChecker.CheckNotNull(implementation, "implementation");
      ArgumentChecker.CheckTrue(serviceType.IsInstanceOfType(implementation), string.Format("instance type '{0}' is not a valid instance of service type '{1}'.", implementation.GetType().FullName, serviceType.FullName));
      ArgumentChecker.CheckTrue(IsValidServiceInterface(serviceType), string.Format("ServiceType '{0}' is not a valid service type.", serviceType.FullName));
      // Passing an object makes WCF use that one instance for all calls.
      var host = new ServiceHost(implementation);
      var binding = new NetNamedPipeBinding();
      // The maximum receive timeout keeps idle client sessions from being closed by the server.
      binding.ReceiveTimeout = TimeSpan.MaxValue;
      host.AddServiceEndpoint(serviceType, binding, GetServiceUri(serviceType));
      // Added to the description before the host opens, so its ApplyDispatchBehavior runs at open
      // and turns exceptions into ExceptionFault replies.
      host.Description.Behaviors.Add(FaultExceptionErrorHandler.StaticInstance);
      host.Description.Behaviors.Add(SERVER_LOGGING_BEHAVIOR);
      return host;
    }

    public Uri GetServiceUri(Type serviceType)
    {
      ArgumentChecker.CheckNotNull(serviceType, "ServiceType");
      ArgumentChecker.CheckTrue(IsValidServiceInterface(serviceType), string.Format("ServiceType '{0}' is not a valid service type.", serviceType.FullName));
      return new Uri("net.pipe://localhost/" + ( SessionId == null ? string.Empty : SessionId + @"/" ) + serviceType.FullName);
    }
  }
}
