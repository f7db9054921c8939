/*
 * When applied to a host, adds itself to every endpoint as both message inspector and parameter
 * inspector. BeforeCall logs the operation name and inputs and restarts a per-thread timing
 * logger; AfterCall then logs the elapsed time with the return value. The thread-static flag
 * carries BeforeCall's skip decision to the later hooks on the same thread.
 */
using GardeNo.Logging;
using GardeNo.Utilities;
using System;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Text.RegularExpressions;
using System.Threading;

namespace GardeNo.Net {
	public class ServerLoggingBehavior : IDispatchMessageInspector, IParameterInspector, IServiceBehavior {
		/// <summary>
		/// True means the current call is not being logged; thread-static because one instance
		/// serves calls on many threads.
		/// </summary>
		[ThreadStatic] private static bool skipLogging;

		private Regex filterOutRegex;
		private readonly ThreadLocal<ITimingLogger> threadLocalTimingLogger;
		private readonly LogLevel logLevel;

		public ServerLoggingBehavior()
			: this(LogLevel.DEBUG, null) { }

		public ServerLoggingBehavior(LogLevel logLevel, string filterOutRegexString = null) {
			this.logLevel = logLevel;
			FilterOutRegex = filterOutRegexString;
			// Each thread gets its own timing logger on first use, cancelled before it is
			// returned; BeforeCall restarts it for each logged call.
			threadLocalTimingLogger = new ThreadLocal<ITimingLogger>(() => {
				ITimingLogger timingLogger = Logger.LogTiming(logLevel, null);
				timingLogger.Cancel();
				return timingLogger;
			});
		}

		/// <summary>
		/// A regular expression object to filter out some unwanted method calls.
		/// If a method name matches this expression, logging is not triggered in BeforeCall and AfterCall.
		/// </summary>
		public string FilterOutRegex {
			get {
				return filterOutRegex == null ? string.Empty : filterOutRegex.ToString();
			}
			set {
				// Null or empty removes the filter, and the getter then reports an empty string;
				// any other value is compiled, and an invalid pattern makes the Regex constructor
				// throw.
				if (string.IsNullOrEmpty(value)) {
					filterOutRegex = null; // no filter, nothing is filtered out.
				} else {
					filterOutRegex = new Regex(value);
				}
			}
		}

		public object AfterReceiveRequest(ref Message request,
			IClientChannel channel,
			InstanceContext instanceContext) {
			return null;
		}

		public void BeforeSendReply(ref Message reply, object correlationState) {
			if (!skipLogging) {
				ITimingLogger timingLogger = threadLocalTimingLogger.Value;
				// A null reply only replaces the pending log text and a fault reply is logged
				// here; other replies are left to AfterCall.
				if (reply == null) {
					timingLogger.SetMessage("Prepared reply messagE: (no message)");
				} else if (reply.IsFault) {
					timingLogger.Log();
				}
			}
		}

		public object BeforeCall(string operationName, object[] inputs) {
			// A null operation name is never filtered out. Example: with filter "^Get", operation
			// "GetStatus" sets the flag to true and nothing is logged for that call.
			if (Logger.IsEnabled(logLevel) && (operationName == null || filterOutRegex == null || !filterOutRegex.IsMatch(operationName))) {
				ITimingLogger timingLogger = threadLocalTimingLogger.Value;
				Logger.Log(logLevel, "Calling service method {0} with {1}", operationName, StringUtilities.ArrayToString(inputs, ", "));
				timingLogger.Restart("Executed service method");
				skipLogging = false;
			} else {
				skipLogging = true;
			}
			return null;
		}

		public void AfterCall(string operationName, object[] outputs, object returnValue, object correlationState) {
			if (!skipLogging) {
				ITimingLogger timingLogger = threadLocalTimingLogger.Value;
				timingLogger.SetMessage("Executed service method {0} (return value: {1})", operationName, returnValue);
				timingLogger.Log();
			}
		}

		void IServiceBehavior.AddBindingParameters(ServiceDescription serviceDescription,
			ServiceHostBase serviceHostBase,
			Collection<ServiceEndpoint> endpoints,
			BindingParameterCollection bindingParameters) { }

		void IServiceBehavior.ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase) {
			// The same instance goes on every endpoint and every operation, so all calls on the
			// host share it, which is why its per-call state is kept per thread.
			foreach (ChannelDispatcherBase channelDispatcherBase in serviceHostBase.ChannelDispatchers) {
				ChannelDispatcher channelDispatcher = (ChannelDispatcher)channelDispatcherBase;
				foreach (EndpointDispatcher endpointDispatcher in channelDispatcher.Endpoints) {
					endpointDispatcher.DispatchRuntime.MessageInspectors.Add(this);
				    foreach (DispatchOperation operation in endpointDispatcher.DispatchRuntime.Operations) {
				        operation.ParameterInspectors.Add(this);
				    }
				}
			}
		}

		void IServiceBehavior.Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase) { }
	}
}
