/*
 * Builds WCF channel factories that reach services over net.tcp at a given address and port, where
 * each contract is served at a path equal to its full type name. CreateChannelFactory checks the
 * contract and picks a duplex factory when the contract declares a callback. It then configures a
 * NetTcpBinding whose security and size limits follow this instance's settings, and
 * GetEndpointAddress supplies the target URI. Transport security is on exactly when a service
 * identity was given, and the same identity is attached to the endpoint address so that the server
 * certificate is checked against it.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Security;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using GardeNo.Utilities;
using GardeNo.Logging;

namespace GardeNo.Net
{
	/// <summary>
	///     A client channel factory for TCP/Net connections.
	/// </summary>
	public class TcpClientChannelFactory : IClientChannelFactory
	{
		/// <summary>
		///     Gets the logging client behavior to log all WCF messages
		///     that are sent or received.
		/// </summary>
		public static readonly ClientLoggingBehaviour CLIENT_LOGGING_BEHAVIOUR =
			new ClientLoggingBehaviour(LogLevel.Notify);

		private readonly IPAddress m_ipAddress;
		private readonly int m_servicePort;

		/// <summary>
		/// Also acts as the security switch: a non-null value turns on transport security in the
		/// binding and adds an identity to the endpoint address.
		/// </summary>
		private readonly string m_serviceIdentity;

		/// <summary>
		/// 8 MiB times 64 gives 536,870,912 bytes (512 MiB), which fits in an int and is applied to
		/// the message size and every reader quota.
		/// </summary>
		private int m_maxMessageSize = 8*1024*1024*64;

		/// <summary>
		///     Construct a TCP client channel factory for the given non-static service port, certificate store 
		///     settings (cert store name, store location and the name of the cert to be used), remote 
		///     service address and optional service identity.
		/// </summary>
		/// <param name="ipAddress">The IPV4 address of the service. If null, the local host (127.0.0.1) is taken.</param>
		/// <param name="servicePort">The port number on which the WCF services are listening.</param>
		/// <param name="serviceIdentity">The expected service identity.</param>
		public TcpClientChannelFactory(IPAddress ipAddress, int servicePort, string serviceIdentity)
		{
			ArgumentChecker.CheckRange(servicePort, 0, 65536, "servicePort");
			m_ipAddress = ipAddress;
			m_servicePort = servicePort;
			m_serviceIdentity = serviceIdentity;
		}

		/// <summary>
		///     Construct a TCP client channel factory for the given service port, and with localhost as host, 
		///     and no security settings.
		/// </summary>
		/// <param name="servicePort">The port number on which the WCF services are listening.</param>
		public TcpClientChannelFactory(int servicePort)
			: this(null, servicePort, null)
		{
		}

		/// <summary>
		///     Construct a TCP client channel factory for the given service port, service address and no security 
		///     settings.
		/// </summary>
		/// <param name="ipAddress">The IPV4 address of the service. If null, the local host (127.0.0.1) is taken.</param>
		/// <param name="servicePort">The port number on which the WCF services are listening.</param>
		public TcpClientChannelFactory(IPAddress ipAddress, int servicePort)
			: this(ipAddress, servicePort, null)
		{
		}

		/// <summary>
		///     Gets the service port.
		/// </summary>
		public int ServicePort
		{
			get { return m_servicePort; }
		}

		/// <summary>
		///     Gets whether the channel factory uses security features.
		/// </summary>
		public bool SecurityEnabled
		{
			get { return m_serviceIdentity != null; }
		}

		/// <summary>
		///     Gets or sets the maximum size of a message sent or received.
		/// </summary>
		public int MaxMessageSize
		{
			get { return m_maxMessageSize; }
			set { m_maxMessageSize = value; }
		}

		/// <inheritdoc />
		public bool IsValidServiceInterface(Type type)
		{
			return WcfServiceHelper.IsValidServiceInterface(type);
		}

		/// <summary>
		///     Gets a channel factory for a specified type.
		/// </summary>
		/// <typeparam name="TServiceType">The service type.</typeparam>
		/// <param name="callbackinstance">The callback object.</param>
		/// <returns>The channel factory.</returns>
		public ChannelFactory<TServiceType> CreateChannelFactory<TServiceType>(object callbackinstance = null)
		{
			var serviceType = typeof (TServiceType);

			ArgumentChecker.CheckTrue(IsValidServiceInterface(serviceType),
				String.Format("{0} is no valid service interface", serviceType.FullName));

			// Verify whether the channel requires a callback
            bool haveCallBack = WcfServiceHelper.HasCallBack(serviceType);
			// A contract with a callback cannot work without an object to receive the calls, so
			// this fails before any binding is built.
			if (callbackinstance == null && haveCallBack)
			{
				throw new Exception("Callback needed but not provided.");
			}

		    // An infinite receive timeout keeps an idle session open, instead of letting WCF drop
		    // it after its default inactivity period.
		    var binding = new NetTcpBinding {ReceiveTimeout = TimeSpan.MaxValue};
		    var endpointAddress = GetEndpointAddress(serviceType);

		    if (SecurityEnabled)
		    {
		        binding.Security.Mode = SecurityMode.Transport;
		        // The transport is secured and the server authenticated by its certificate, while
		        // the client presents no credential of its own.
		        binding.Security.Transport.ClientCredentialType = TcpClientCredentialType.None;
		    }
		    else
		    {
		        binding.Security.Mode = SecurityMode.None;
		    }

            // Setup channel size
            binding.MaxReceivedMessageSize = m_maxMessageSize;
            // The reader quotas get the same limit as MaxReceivedMessageSize, so large arrays and
            // strings are not rejected by the smaller default quotas before the message limit is
            // reached.
            binding.ReaderQuotas.MaxArrayLength = m_maxMessageSize;
            binding.ReaderQuotas.MaxBytesPerRead = m_maxMessageSize;
            binding.ReaderQuotas.MaxStringContentLength = m_maxMessageSize;

            ChannelFactory<TServiceType> factory;
			// When a callback instance is passed for a contract without a callback, the plain
			// factory is used and the instance is ignored.
			if (callbackinstance != null && haveCallBack)
			{
				factory = new DuplexChannelFactory<TServiceType>(new InstanceContext(callbackinstance), binding, endpointAddress);
			}
			else
			{
				factory = new ChannelFactory<TServiceType>(binding, endpointAddress);
			}

			if (SecurityEnabled)
			{
				// PeerTrust accepts the server certificate only if it is present in the Trusted
				// People store, so the service certificate has to be installed there on the client
				// machine.
				factory.Credentials.ServiceCertificate.Authentication.CertificateValidationMode = X509CertificateValidationMode.PeerTrust;
			}

			return factory;
		}

	    /// <summary>
		///     Gets the complete endpoint address that points to the WCF service that 
		///     serves the given interface.
		/// </summary>
		/// <param name="serviceType">the WCF service type.</param>
		/// <returns>the endpoint address.</returns>
		public EndpointAddress GetEndpointAddress(Type serviceType)
		{
			ArgumentChecker.CheckNotNull(serviceType, "serviceType");
			ArgumentChecker.CheckTrue(IsValidServiceInterface(serviceType),
				String.Format("{0} is no valid service interface", serviceType.FullName));

			string endpointUri = null;
			int port = WcfServiceHelper.GetServicePort(m_servicePort, serviceType);
			if (m_ipAddress != null && m_ipAddress.AddressFamily == AddressFamily.InterNetworkV6)
			{
				endpointUri = "net.tcp://[" + m_ipAddress.ToString() + "]:" + port + "/" + serviceType.FullName;
			}
			else
			{
				endpointUri = "net.tcp://" + (m_ipAddress == null ? "localhost" : m_ipAddress.ToString()) + ":" + port + "/" +
							  serviceType.FullName;
			}
			var url = new Uri(endpointUri);
			if (m_serviceIdentity != null)
			{
				// The DNS identity names what the server certificate must match, so a different
				// certificate name makes authentication fail when the channel opens.
				return new EndpointAddress(url, EndpointIdentity.CreateDnsIdentity(m_serviceIdentity));
			}
			return new EndpointAddress(url);
		}
	}
}
