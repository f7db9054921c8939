/*
 * Plugs a fault-converting error handler into WCF services from configuration. The element returns
 * itself as the service behavior and adds one shared handler to every channel dispatcher. At
 * validation it rejects any service whose operations declare no faults.
 */
using System;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace GardeNo.Net
{
    public class ErrorHandlerExtension : BehaviorExtensionElement, IServiceBehavior
    {
        #region implementation
        private IErrorHandler CreateInstance()
        {
            return FaultExceptionErrorHandler.StaticInstance;
        }

        protected override object CreateBehavior()
        {
            // The configuration element doubles as the behavior, so BehaviorType must report this
            // same type.
            return this; 
        }

        void IServiceBehavior.AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        void IServiceBehavior.ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            IErrorHandler handler = CreateInstance();
            // The same handler instance goes to every dispatcher, and each dispatcher is cast to
            // ChannelDispatcher, which throws InvalidCastException for any other dispatcher type.
            foreach (ChannelDispatcherBase cdb in serviceHostBase.ChannelDispatchers)
            {
                ((ChannelDispatcher)cdb).ErrorHandlers.Add(handler);
            }
        }

        void IServiceBehavior.Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            // Metadata exchange endpoints, matched by both contract name and namespace, are
            // exempt; any other operation without a declared fault contract makes validation
            // throw, so the host fails to open.
            foreach (ServiceEndpoint se in serviceDescription.Endpoints)
            {
                if (false == (se.Contract.Name.Equals("IMetadataExchange") && se.Contract.Namespace.Equals("http://schemas.microsoft.com/2006/04/mex")))
                {
                    foreach (OperationDescription opDescription in se.Contract.Operations)
                    {
                        if (opDescription.Faults.Count == 0)
                        {
                            throw new InvalidOperationException("Faults are not set for operation");
                        }
                    }

                }
            }
        }
        #endregion implementation

        public override Type BehaviorType
        {
            get
            {
                return this.GetType();
            }
        }
    }
}
