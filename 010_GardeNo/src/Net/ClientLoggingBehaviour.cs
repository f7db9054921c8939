/*
 * Times client-side WCF calls by acting as both message and parameter inspector on an endpoint.
 * BeforeCall restarts a per-thread timing logger, AfterCall logs it under the operation name, and
 * AfterReceiveReply logs it for empty or fault replies. Each call's before and after hooks must
 * therefore run on the same thread to share one timer.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Threading;
using GardeNo.Logging;

namespace GardeNo.Net
{
    public class ClientLoggingBehaviour : IClientMessageInspector, IParameterInspector, IEndpointBehavior
    {
        /// <summary>
        /// One timing logger per thread, since a single behaviour instance serves every operation
        /// and every concurrent call.
        /// </summary>
        private readonly ThreadLocal<ITimingLogger> _timer;

        private readonly LogLevel _logLevel;

        public ClientLoggingBehaviour() : this(LogLevel.Info)
        {
        }

        public ClientLoggingBehaviour(LogLevel logLevel)
        {
            _logLevel = logLevel;
            // Each thread's logger is created lazily on first access and cancelled before it is
            // handed out.
            _timer = new ThreadLocal<ITimingLogger>(() =>
            {
                ITimingLogger logger = Logger.LogTiming(logLevel, null);
                logger.Cancel();
                return logger;
            });
        }

        public object BeforeSendRequest(ref Message request, IClientChannel channel)
        {
            return null;
        }

        public void AfterReceiveReply(ref Message reply, object correlationState)
        {
            if (reply.IsEmpty)
            {
                _timer.Value.Log();
                return;
            }
            if (reply.IsFault && Logger.IsEnabled(_logLevel))
            {
                _timer.Value.Log();
            }
        }

        public object BeforeCall(string operationName, object[] inputs)
        {
            if (Logger.IsEnabled(_logLevel))
            {
                var timingLogger = _timer.Value;
                Logger.Log(_logLevel, "Call {0}", operationName);
                // With composite formatting the doubled braces survive as a slot, so operation
                // 'GetUser' gives the pattern 'GetUser {0}'.
                timingLogger.Restart("{0} {{0}}", operationName);
            }
            return null;
        }

        public void AfterCall(string operationName, object[] outputs, object returnValue, object correlationState)
        {
            // Runs without a level check, and setting the message here names this operation even
            // when BeforeCall skipped Restart.
            var timingLogger = _timer.Value;
            timingLogger.SetMessage("{0} {{0}}", operationName);
            timingLogger.Log();
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            clientRuntime.MessageInspectors.Add(this);
            foreach (var operation in clientRuntime.Operations)
            {
                operation.ParameterInspectors.Add(this);
            }
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }
    }
}
