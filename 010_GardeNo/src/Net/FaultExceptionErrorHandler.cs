/*
 * WCF service behaviour, shared as one instance, that turns server exceptions into typed faults
 * for clients. When a host applies it, ApplyDispatchBehavior adds this object as an error handler
 * on every channel dispatcher. On an error, WCF calls ProvideFault to build the reply:
 * FaultExceptions pass through as they are, and any other exception is wrapped in an
 * ExceptionFault.
 */
namespace GardeNo.Net
{
  using System;
  using System.Linq;
  using System.ServiceModel;
  using System.ServiceModel.Channels;
  using System.ServiceModel.Description;
  using System.ServiceModel.Dispatcher;

  public class FaultExceptionErrorHandler : IErrorHandler, IServiceBehavior
  {
    private FaultExceptionErrorHandler()
    {
    }


    static readonly FaultExceptionErrorHandler staticInstance = new FaultExceptionErrorHandler();

    public static FaultExceptionErrorHandler StaticInstance
    {
      get { return staticInstance; }
    }

    public bool HandleError(Exception error)
    {
      // Returning true tells WCF the error is handled, so it does not abort the session and
      // instance context.
      return true;
    }

    public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
    {
      {
        // A FaultException already carries its own fault, so the reply WCF built is kept.
        if ( error is FaultException )
        {
          return;
        }
        var ex = new FaultException<ExceptionFault>(new ExceptionFault(error));
        MessageFault msgFault = ex.CreateMessageFault();
        // The fault message uses the caller's message version and the fault's action, so the
        // client can read it as a FaultException<ExceptionFault>.
        // The fault travels under the operation's reply action: Mono's duplex client channel takes
        // only messages with an action of the contract as replies and drops other faults.
        var context = OperationContext.Current;
        var operation = context?.EndpointDispatcher?.DispatchRuntime.Operations.FirstOrDefault(o => o.Action == context.IncomingMessageHeaders.Action);
        fault = Message.CreateMessage(version, msgFault, operation?.ReplyAction ?? ex.Action);
      }
    }


    void IServiceBehavior.AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, System.Collections.ObjectModel.Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
    {
    }

    void IServiceBehavior.ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
    {
      // Registering on every dispatcher covers all endpoints the host has when it opens.
      foreach ( ChannelDispatcherBase disp in serviceHostBase.ChannelDispatchers )
      {
        ((ChannelDispatcher)disp).ErrorHandlers.Add(this);
      }
    }

    void IServiceBehavior.Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
    {
    }
  }
}
