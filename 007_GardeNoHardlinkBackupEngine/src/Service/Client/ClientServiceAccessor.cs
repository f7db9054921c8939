/*
 * Holds process-wide client state for talking to the backup service. Initialize chooses a TCP or
 * named-pipe channel factory from the settings, and the service properties then build one shared
 * SingleServiceClient per service on first use, each with the configured operation timeout.
 * Initialize must run first, or ClientChannelFactory throws when any client is created. Session
 * services are not shared: each callback gets its own new client. CloseServices closes the shared
 * backup and scheduling clients and clears them, so the next access builds fresh ones.
 */
using GardeNo.Net;
using GardeNo.Utilities;
using GardeNo.Net.Services;

namespace GardeNo.HardlinkBackup.Engine.Service.Client
{
    /// <summary>
    /// This class helps the service clients to provide a single used service instance.
    /// </summary>
    public static class ClientServiceAccessor
    {
        /// <summary>
        /// Guards creation and closing of all static clients.
        /// </summary>
        private static readonly object syncRoot = new object();

        /// <summary>
        /// Kept for the timeout set on every client created later.
        /// </summary>
        private static ServiceCommunicationSettingsTO commSettings = null;
        private static IClientChannelFactory factory = null;

        private static SingleServiceClient<IHardlinkBackupService> serverService = null;
        private static SingleServiceClient<ISessionManagementService> sessionManagementService = null;
        private static SingleServiceClient<ISchedulingService> schedulingService = null;

        /// <summary>
        /// A later call replaces the factory, but existing shared clients keep the old one until
        /// they are closed.
        /// </summary>
        public static void Initialize(ServiceCommunicationSettingsTO commSettings)
        {
            lock (syncRoot)
            {
                ClientServiceAccessor.commSettings = commSettings;
                // remember to operation timeout on all new proxies
                if (commSettings.UseTcp)
                {
                    // Uses the port from the settings.
                    factory = new TcpClientChannelFactory(commSettings.UsedTcpPort);
                }
                else
                {
                    factory = new NamedPipeClientChannelFactory(null);
                }
            }
        }

        public static void CloseServices()
        {
            lock (syncRoot)
            {
                if (serverService != null)
                {
                    serverService.Close();
                    // Clearing the field makes the next property read build a new client.
                    serverService = null;
                }
                if (schedulingService != null)
                {
                    schedulingService.Close();
                    schedulingService = null;
                }
            }
        }

        public static IClientChannelFactory ClientChannelFactory
        {
            get
            {
                // Fails early with a clear message when Initialize hasn't run.
                if (factory == null)
                {
                    throw new IllegalStateException("Client channel factory not initialized");
                }

                return factory;
            }
        }

        /// <summary>
        /// Gets the shared instance of IHardlinkBackupService.
        /// </summary>
        public static IHardlinkBackupService HardlinkBackupService
        {
            get
            {
                lock (syncRoot)
                {
                    // Created once under the lock; later readers get the same client's Service.
                    if (serverService == null)
                    {
                        serverService = new SingleServiceClient<IHardlinkBackupService>(ClientChannelFactory, null);
                        // The timeout is applied once, when the client is created.
                        serverService.OperationTimeout = commSettings.CommunicationTimeout;
                    }
                    return serverService.Service;
                }
            }
        }

        /// <summary>
        /// Gets the shared instance of ISessionManagementService.
        /// </summary>
        public static ISessionManagementService SessionManagementService
        {
            get
            {
                lock (syncRoot)
                {
                    if (sessionManagementService == null)
                    {
                        sessionManagementService = new SingleServiceClient<ISessionManagementService>(ClientChannelFactory, null);
                        sessionManagementService.OperationTimeout = commSettings.CommunicationTimeout;
                    }
                    return sessionManagementService.Service;
                }
            }
        }

        /// <summary>
        /// Creates a new instance of ISessionService using the given callback.
        /// </summary>
        public static ISessionService CreateSessionService(object callback)
        {
            ArgumentChecker.CheckNotNull(callback, "Callback");
            // Each call builds a new client bound to its own callback, so server callbacks for one
            // session client don't reach another; only the Service is returned.
            return new SingleServiceClient<ISessionService>(ClientChannelFactory, callback) { OperationTimeout = commSettings.CommunicationTimeout }.Service;
        }

        /// <summary>
        /// Gets the shared instance of ISchedulingService.
        /// </summary>
        public static ISchedulingService SchedulingService
        {
            get
            {
                lock (syncRoot)
                {
                    if (schedulingService == null)
                    {
                        schedulingService = new SingleServiceClient<ISchedulingService>(ClientChannelFactory, null);
                        schedulingService.OperationTimeout = commSettings.CommunicationTimeout;
                    }
                    return schedulingService.Service;
                }
            }
        }

        /// <summary>
        /// Creates a new client of ICallbackSessionService using the given callback.
        /// </summary>
        public static SingleServiceClient<ICallbackSessionService> CreateCallbackSessionService(ICallbackSessionClientCallback callback)
        {
            ArgumentChecker.CheckNotNull(callback, "Callback");
            // The whole client is returned and not stored here, so closing it is up to the caller.
            return new SingleServiceClient<ICallbackSessionService>(ClientChannelFactory, callback) { OperationTimeout = commSettings.CommunicationTimeout };
        }
    }
}
