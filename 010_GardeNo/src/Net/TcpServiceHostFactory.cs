/*
 * Creates WCF service hosts that expose one contract over net.tcp at localhost on a port per contract
 * (WcfServiceHelper.GetServicePort), under a path equal to the contract's full type name. CreateServiceHost checks that the
 * implementation fits the contract and builds a NetTcpBinding with either certificate transport
 * security or none. It then applies the size limits, adds the endpoint from GetServiceUri and
 * makes sure a throttling behavior exists. Security is turned on only by the constructor that
 * takes certificate store settings, and those settings locate the server certificate each time a
 * host is built. SingleServiceServer calls CreateServiceHost again on every restart, so all
 * settings here also apply to rebuilt hosts.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Security;
using System.Security.Cryptography.X509Certificates;
using GardeNo.Utilities;
using GardeNo.Logging;

namespace GardeNo.Net
{
	/// <summary>
	///     A service host factory that generates WCF service hosts configured 
	///     to the WCF services.
	/// </summary>
	public class TcpServiceHostFactory : IServiceHostFactory
	{
		// create standard server logging behaviour as static instance

		/// <summary>
		///     Gets the server logging behavior to log all WCF messages
		///     that are sent or received.
		/// </summary>
		public static readonly ServerLoggingBehavior SERVER_LOGGING_BEHAVIOR =
			new ServerLoggingBehavior(LogLevel.Trace, null);

		/// <summary>
		/// These four fields keep their defaults when the port-only constructor is used, which
		/// leaves m_certSearchName null and SecurityEnabled false.
		/// </summary>
		private readonly StoreLocation m_certStoreLocation;
		private readonly StoreName m_certStoreName;
		private readonly X509FindType m_certFindType;
		private readonly string m_certSearchName;
		private readonly int m_portNumber;

		private bool m_securityAuditEnabled;
		/// <summary>
		/// 512 MiB by default. It is applied to the message size, the buffer pool and every reader
		/// quota of the binding.
		/// </summary>
		private int m_maxMessageSize = 8*1024*1024*64; // in bytes

		/// <summary>
		///     Construct a TCP service host factory without security settings.
		/// </summary>
		/// <param name="servicePort">The port number on which the WCF services are listening.</param>
		public TcpServiceHostFactory(int servicePort)
		{
			ArgumentChecker.CheckRange(servicePort, 0, 65536, "servicePort");
			m_portNumber = servicePort;
		}

		/// <summary>
		///     Construct a TCP service host factory that creates service hosts with the given certificate store 
		///     settings (cert store name, store location and the name of the signing service host).
		/// </summary>
		/// <param name="servicePort">The port number on which the WCF services are listening.</param>
		/// <param name="storeLocation">The certificate store location which is e.g. CurrentUser or LocalMachine.</param>
		/// <param name="storeName">The certificate store name which can be any special container.</param>
		/// <param name="findType">The search option to be used when searching the certificate.</param>
		/// <param name="searchName">The options parameter specifically
		///		defines the certificates to search for, based on the X509FindType. 
		///		For example, if X509FindType is FindBySubjectName, this parameter might be «MyCert».
		///		Another example is if X509FindType is FindByThumbprint, this parameter is a string that
		///		represents the hexadecimal value of the thumbprint.
		///		If you want to set the X509FindType to FindByThumbprint, 
		///		remember to remove any left-to-right mark (LRM) or
		///		right-to-left mark (RLM) characters that are not typically visible, but might have been
		///		inserted when copying and pasting a thumbprint from the certificate UI.
		///	</param>
		public TcpServiceHostFactory(int servicePort, StoreLocation storeLocation,
			StoreName storeName, X509FindType findType, string searchName)
			: this(servicePort)
		{
			// A null name is rejected here, but an empty name passes and leaves SecurityEnabled
			// false, so the resulting hosts run without transport security.
			ArgumentChecker.CheckNotNull(searchName, "searchName");
			m_certStoreLocation = storeLocation;
			m_certStoreName = storeName;
			m_certFindType = findType;
			m_certSearchName = searchName;
		}

		/// <summary>
		///     Gets the service port.
		/// </summary>
		public int ServicePort
		{
			get { return m_portNumber; }
		}

		/// <summary>
		/// Gets or sets a regex filter to filter out log entries in the server logging
		/// if the regex evaluates to true. The regex is only evaluated on logging messages sent from
		/// server to client and not the prior received ones, which are logged automatically.
		/// To filter the received logging use the client filtering. 
		/// </summary>
		public string ServerLoggingFilterOutRegex
		{
			// The behavior is a static field shared by every factory, so setting the filter
			// through one instance changes it for all of them.
			get { return SERVER_LOGGING_BEHAVIOR.FilterOutRegex; }
            set { SERVER_LOGGING_BEHAVIOR.FilterOutRegex = value; }
		}

		/// <summary>
		///     Gets whether the service host uses security features.
		/// </summary>
		public bool SecurityEnabled
		{
			get { return !String.IsNullOrEmpty(m_certSearchName); }
		}

		/// <summary>
		///     Gets or sets whether the security audit should be enabled.
		/// </summary>
		public bool SecurityAuditEnabled
		{
			get { return m_securityAuditEnabled; }
			set { m_securityAuditEnabled = value; }
		}


        /// <summary>
        ///     Gets or sets the maximum size of a message sent or received.
        /// </summary>
        public int MaxMessageSize
        {
            get { return m_maxMessageSize; }
            set { m_maxMessageSize = value; }
        }

        /// <summary>
        ///     Checks whether the type is a valid service interface.
        /// </summary>
        /// <param name="type">the type.</param>
        /// <returns>true, if type is a valid WCF service interface.</returns>
        public bool IsValidServiceInterface(Type type)
        {
            return WcfServiceHelper.IsValidServiceInterface(type);
        }

		/// <summary>
		///     construct a fully configured WCF service host.
		/// </summary>
		/// <param name="serviceType">the WCF service type.</param>
		/// <param name="implementation">the service implementation.</param>
		/// <returns>the service host.</returns>
		public ServiceHost CreateServiceHost(Type serviceType, object implementation)
		{
			ArgumentChecker.CheckNotNull(serviceType, "serviceType");
			ArgumentChecker.CheckNotNull(implementation, "implementation");
			// Checks that the object implements the contract interface before any WCF objects are
			// created, so a mismatch fails with a clear message instead of inside WCF.
			ArgumentChecker.CheckTrue(serviceType.IsInstanceOfType(implementation),
				String.Format("The implementation type '{0}' is not compatible with the service type '{1}'",
				implementation.GetType().FullName, serviceType.FullName));
			ArgumentChecker.CheckTrue(IsValidServiceInterface(serviceType),
				String.Format("'{0}' is not a valid service type", serviceType.FullName));

			NetTcpBinding serviceBinding = null;

			// Passing an object rather than a type makes the host send every call to this one
			// instance.
			var serviceHost = new ServiceHost(implementation);
			serviceHost.Description.Behaviors.Add(FaultExceptionErrorHandler.StaticInstance);
			if (SecurityEnabled)
			{
				serviceBinding = new NetTcpBinding();
				serviceBinding.Security.Mode = SecurityMode.Transport;
				serviceBinding.Security.Transport.ClientCredentialType = TcpClientCredentialType.None;
				// The certificate is located in the given store by the find type and search value,
				// and it authenticates the server and secures the TCP transport.
				serviceHost.Credentials.ServiceCertificate.SetCertificate(m_certStoreLocation, m_certStoreName, m_certFindType, m_certSearchName);
				serviceHost.Credentials.IssuedTokenAuthentication.AllowUntrustedRsaIssuers = true;

				// Auditing is added only when security is on, and it records only failed service
				// authorization and failed message authentication.
				if (m_securityAuditEnabled)
				{
					serviceHost.Description.Behaviors.Add(new ServiceSecurityAuditBehavior
					{
						ServiceAuthorizationAuditLevel = AuditLevel.Failure,
						MessageAuthenticationAuditLevel = AuditLevel.Failure
					});
				}
			}
			else
			{
				serviceBinding = new NetTcpBinding(SecurityMode.None);
			}

			// These values must mirror the client side in TcpClientChannelFactory. The receive
			// timeout is infinite so idle sessions stay open, and every size limit uses the same
			// MaxMessageSize.
			serviceBinding.ReceiveTimeout = TimeSpan.MaxValue;
			serviceBinding.MaxReceivedMessageSize = m_maxMessageSize;
			serviceBinding.MaxBufferPoolSize = m_maxMessageSize;
			serviceBinding.ReaderQuotas.MaxArrayLength = m_maxMessageSize;
			serviceBinding.ReaderQuotas.MaxBytesPerRead = m_maxMessageSize;
			serviceBinding.ReaderQuotas.MaxStringContentLength = m_maxMessageSize;

			// The address comes from GetServiceUri, so the contract's full type name becomes the
			// URI path that clients have to use.
			serviceHost.AddServiceEndpoint(serviceType, serviceBinding, GetServiceUri(serviceType));

			// A throttling behavior that is already present, for instance from configuration, is
			// kept as it is. Only when none exists are concurrent calls and sessions each raised
			// to 100.
			var throttle = serviceHost.Description.Behaviors.Find<ServiceThrottlingBehavior>();
			if (throttle == null)
			{
				throttle = new ServiceThrottlingBehavior();
				// this change is essential to test big WCF scenarios like converting many files at once
				throttle.MaxConcurrentCalls = 100;
				throttle.MaxConcurrentSessions = 100;
				serviceHost.Description.Behaviors.Add(throttle);
			}

			return serviceHost;
		}

		/// <summary>
		///     Gets the URI for the service type excluding a service address.
		/// </summary>
		/// <param name="serviceType">The service type.</param>
		/// <returns>The service URI.</returns>
		public Uri GetServiceUri(Type serviceType)
		{
			ArgumentChecker.CheckNotNull(serviceType, "serviceType");
			ArgumentChecker.CheckTrue(IsValidServiceInterface(serviceType),
				String.Format("'{0}' is not a valid service type", serviceType.FullName));

			return new Uri(String.Format("net.tcp://localhost:{1}/{0}", serviceType.FullName, WcfServiceHelper.GetServicePort(m_portNumber, serviceType)));
		}
	}
}
