/*
 * Keeps one WCF service host alive for a single service contract and implementation object.
 * Whenever the host faults, or closes without a stop request, it builds a new host through the
 * supplied IServiceHostFactory and opens it again. The constructor only builds the host: Start
 * opens it, and Stop detaches the event handlers before closing, so a requested shutdown is never
 * taken for a failure. The shared state is the m_stopped flag and the m_serviceHost reference, and
 * every change to them happens under a lock on this instance. Dispose and Close both lead into
 * Stop, and Dispose also disposes the implementation when it is disposable.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using GardeNo.Utilities;
using GardeNo.Logging;

namespace GardeNo.Net
{
	/// <summary>
	///     A single service server instance.
	/// </summary>
	public class SingleServiceServer : IDisposable, ICloseable
	{
		#region Private Members

		private readonly Type m_serviceType;
		/// <summary>
		/// The object that all calls are routed to. It is handed to the factory on every rebuild,
		/// so a restarted host keeps serving the same instance and its state.
		/// </summary>
		private readonly object m_serviceImplementation;
		private readonly IServiceHostFactory m_serviceHostFactory;
		private ServiceHost m_serviceHost;

		/// <summary>
		/// Set by Stop and cleared by InitializeServiceHost and Start. OnHostClosed reads it to
		/// tell a requested shutdown from an unexpected close.
		/// </summary>
		private bool m_stopped;

		#endregion

		#region Constructors, Destructors, Singleton accessors

		/// <summary>
		///     Construct a new single service server instance.
		/// </summary>
		/// <param name="serviceType">the type of the service.</param>
		/// <param name="serviceHostFactory">the associated service host factory containing all WCF communication settings.</param>
		/// <param name="serviceImplementation">the actual service object.</param>
		public SingleServiceServer(Type serviceType, IServiceHostFactory serviceHostFactory, object serviceImplementation)
		{
			ArgumentChecker.CheckNotNull(serviceType, "serviceType");
			ArgumentChecker.CheckNotNull(serviceImplementation, "serviceImplementation");
			ArgumentChecker.CheckNotNull(serviceHostFactory, "serviceHostFactory");

			m_serviceType = serviceType;
			m_serviceImplementation = serviceImplementation;
			m_serviceHostFactory = serviceHostFactory;

			// The host is created but not opened here, so callers must still call Start before the
			// service accepts connections.
			InitializeServiceHost();
		}

		/// <inheritdoc />
		~SingleServiceServer()
		{
			Dispose();
		}

		/// <inheritdoc />
		public void Dispose()
		{
			Close();
			// Close runs first, so the host stops dispatching to the implementation before the
			// implementation is disposed.
			if (m_serviceImplementation is IDisposable)
				((IDisposable) m_serviceImplementation).Dispose();
		}

		/// <inheritdoc />
		public void Close()
		{
			Stop();
		}

		#endregion

		#region Properties

		/// <summary>
		///     Gets the service host factory.
		/// </summary>
		public IServiceHostFactory ServiceHostFactory
		{
			get { return m_serviceHostFactory; }
		}

		/// <summary>
		///     Gets the address of the service.
		/// </summary>
		public string ServiceAddress
		{
			// Asked from the factory on every read, so the address always follows the factory's
			// URI scheme and never depends on whether a host currently exists.
			get { return m_serviceHostFactory.GetServiceUri(m_serviceType).ToString(); }
		}

		/// <summary>
		///     Get the service implementation.
		/// </summary>
		public object ServiceImplementationAsObject
		{
			get { return m_serviceImplementation; }
		}

		#endregion

		#region Service Helpers

		/// <summary>
		///     create a new, initialized WCF service.
		/// </summary>
		private void InitializeServiceHost()
		{
			// Monitor locks are reentrant, so Start can call this while it already holds the same
			// lock.
			lock (this)
			{
				if (m_serviceHost != null)
				{
					// Handlers are detached before the old host is aborted, so aborting it cannot
					// trigger another restart through OnHostClosed or OnHostFaulted.
					m_serviceHost.Faulted -= OnHostFaulted;
					m_serviceHost.Closed -= OnHostClosed;
					m_serviceHost.Closing -= OnHostClosing;
					try
					{
						m_serviceHost.Abort();
					}
					catch
					{
						// Silent fail for aborting
					}
				}

				m_stopped = false;
				// A new host is needed each time because a WCF communication object that has
				// closed or faulted cannot be opened again.
				m_serviceHost = m_serviceHostFactory.CreateServiceHost(m_serviceType, m_serviceImplementation);
				m_serviceHost.Faulted += OnHostFaulted;
				m_serviceHost.Closed += OnHostClosed;
				m_serviceHost.Closing += OnHostClosing;
			}
		}

		/// <summary>
		///     notify that the WCF server is closing.
		/// </summary>
		/// <param name="sender">the sender.</param>
		/// <param name="e">the original parameters.</param>
		private void OnHostClosing(object sender, EventArgs e)
		{
			Logger.Warn("Closing WCF Service Host {host}", this);
		}

		/// <summary>
		///     handler to request reinitialization.
		/// </summary>
		/// <param name="sender">the sender.</param>
		/// <param name="e">the original parameters.</param>
		private void OnHostClosed(object sender, EventArgs e)
		{
			// Stop removes this handler before it closes the host, so this branch handles closes
			// that Stop did not request.
			if (!m_stopped)
			{
				Logger.Warn("Closed WCF Service Host unexpectedly, trying to restart it.");
				InitializeServiceHost();
				Start();
			}
		}

		/// <summary>
		///     handler to request reinitialization.
		/// </summary>
		/// <param name="sender">the sender.</param>
		/// <param name="e">the original parameters.</param>
		private void OnHostFaulted(object sender, EventArgs e)
		{
			lock (this)
			{
				if (m_stopped)
					return;
				Logger.Error("Faulted WCF Service Host {host}, trying to reinitialize.", this);
				// If the Start call fails, m_serviceHost is left null, and the next call to Start
				// builds a new host.
				InitializeServiceHost();
				Start();
			}
		}

		#endregion

		#region Start and Stop host

		/// <summary>
		///     Start the server.
		/// </summary>
		public void Start()
		{
			lock (this)
			{
				m_stopped = false;
				// The field is null after Stop or after a failed Open, so a later Start always
				// works on a new host.
				if (m_serviceHost == null)
				{
					InitializeServiceHost();
				}
				try
				{
					m_serviceHost.Open();
				}
				catch (Exception e)
				{
					Logger.Exception(e, "Failed to open WCF Service {host}", this);
					if (m_serviceHost != null)
					{
						m_serviceHost.Abort();
						m_serviceHost = null;
					}
					throw;
				}
			}
		}

		/// <summary>
		///     Stop the WCF server.
		/// </summary>
		public void Stop()
		{
			lock (this)
			{
				m_stopped = true;
				if (m_serviceHost != null)
				{
					// The field is cleared before Close is called, so inside the lock no other
					// method can see a host that is being shut down.
					var serviceHost = m_serviceHost;
					m_serviceHost = null;

					serviceHost.Faulted -= OnHostFaulted;
					serviceHost.Closed -= OnHostClosed;
					serviceHost.Closing -= OnHostClosing;

					serviceHost.Close();
				}
			}
		}

		#endregion

		/// <inheritdoc />
		public override string ToString()
		{
			return String.Format("{0} {1}", GetType().Name, ServiceAddress);
		}
	}

	/// <summary>
	///     A single service server instance providing 
	///     a statically typed access to the service 
	///     implementation.
	/// </summary>
	/// <typeparam name="TServiceType">the service type.</typeparam>
	public class SingleServiceServer<TServiceType> : SingleServiceServer
	{
		/// <summary>
		///     Construct a new WCF service for the given service type.
		/// </summary>
		/// <param name="serviceHostFactory">the service host factory for the service type.</param>
		/// <param name="serviceImplementation">the service implementation.</param>
		public SingleServiceServer(IServiceHostFactory serviceHostFactory, TServiceType serviceImplementation)
			: base(typeof (TServiceType), serviceHostFactory, serviceImplementation)
		{
		}

		/// <inheritdoc />
		~SingleServiceServer()
		{
			Dispose();
		}

		/// <summary>
		///     Gets the service implementation.
		/// </summary>
		public TServiceType ServiceImplementation
		{
			// The cast holds for objects passed through this class's constructor, which accepts
			// only a TServiceType.
			get { return (TServiceType) ServiceImplementationAsObject; }
		}
	}
}
