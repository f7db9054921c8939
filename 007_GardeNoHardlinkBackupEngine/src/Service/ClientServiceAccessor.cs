/*
 * Gives the client process one shared way to reach the backup engine's remote services. Initialize
 * must run first. It stores the settings and picks a TCP or named-pipe channel factory, and every
 * service client is then built on that factory. The hardlink backup service and the scheduling
 * service are created on first access, then cached under one lock and reused until CloseServices
 * closes and clears them. The session services are created new on every call and are not cached.
 */
#region Using Directives

using System;

using GardeNo.Net;
using GardeNo.Net.Services;
using GardeNo.Utilities;

#endregion

namespace GardeNo.HardlinkBackup.Engine.Service
{
    public static class ClientServiceAccessor
    {
        #region Fields

        /// <summary>
        /// This lock guards the settings, the factory and both cached clients, so concurrent
        /// callers never build two clients of the same kind.
        /// </summary>
        private static readonly object _syncRoot = new Object ();

        private static ServiceCommunicationSettingsTO _commSettings = null;
        private static IClientChannelFactory _clientChannelFactory = null;

        private static SingleServiceClient<IHardlinkBackupService> _hardlinkBackupServiceClient = null;
        private static SingleServiceClient<ISchedulingService> _schedulingServiceClient = null;

        #endregion

        #region Methods

        /// <summary>
        /// This must be called before any service is used, because every service path goes through
        /// ClientChannelFactory. Calling it again replaces the factory, but clients that are
        /// already cached keep the old one until CloseServices clears them.
        /// </summary>
        public static void Initialize(ServiceCommunicationSettingsTO commSettings)
        {
            lock (_syncRoot)
            {
				_commSettings = commSettings;
                if (commSettings.UseTcp)
                    _clientChannelFactory = new TcpClientChannelFactory (commSettings.UsedTcpPort);
                else
                    _clientChannelFactory = new NamedPipeClientChannelFactory (null);
            }
        }

		/// <summary>
		/// After the cached clients are set to null, the next HardlinkBackupService or
		/// SchedulingService access builds new ones. Session clients are not tracked here and are
		/// not closed.
		/// </summary>
		public static void CloseServices()
		{
			lock (_syncRoot)
			{
				if (_hardlinkBackupServiceClient != null)
				{
					_hardlinkBackupServiceClient.Close ();
					_hardlinkBackupServiceClient = null;
				}

				if (_schedulingServiceClient != null)
				{
					_schedulingServiceClient.Close ();
					_schedulingServiceClient = null;
				}
			}
		}

        /// <summary>
        /// Throws an IllegalStateException until Initialize has run. The Create methods read this
        /// before _commSettings, so they fail with this exception rather than a null reference.
        /// </summary>
        public static IClientChannelFactory ClientChannelFactory
        {
            get
            {
                if (_clientChannelFactory == null)
                    throw new IllegalStateException ("ClientChannelFactory not initialized");

                return _clientChannelFactory;
            }
        }


        public static IHardlinkBackupService HardlinkBackupService
        {
            get
            {
                lock (_syncRoot)
                {
                    if (_hardlinkBackupServiceClient == null)
                    {
                        // The client is built once and reused. Every caller gets the same Service
                        // until CloseServices runs.
                        _hardlinkBackupServiceClient = new SingleServiceClient<IHardlinkBackupService> (ClientChannelFactory, null);
						_hardlinkBackupServiceClient.OperationTimeout = _commSettings.CommunicationTimeout;
                    }

                    return _hardlinkBackupServiceClient.Service;
                }
			}
        }

        /// <summary>
        /// A new client is built on every call, with the callback for server-to-client messages.
        /// Only the service proxy is returned, so the accessor holds no reference to close it
        /// later.
        /// </summary>
        public static IHardlinkBackupSessionService CreateHardlinkBackupSessionService(IHardlinkSessionClient callback)
        {
            ArgumentChecker.CheckNotNull (callback, "callback");

            SingleServiceClient<IHardlinkBackupSessionService> client = new SingleServiceClient<IHardlinkBackupSessionService> (
                ClientChannelFactory, callback);

			client.OperationTimeout = _commSettings.CommunicationTimeout;

            return client.Service;
        }

        public static ISchedulingService SchedulingService
        {
            get
            {
                lock (_syncRoot)
                {
                    if (_schedulingServiceClient == null)
					{
                        _schedulingServiceClient = new SingleServiceClient<ISchedulingService> (ClientChannelFactory, null);
						_schedulingServiceClient.OperationTimeout = _commSettings.CommunicationTimeout;
					}

                    return _schedulingServiceClient.Service;
                }
            }
        }

        /// <summary>
        /// Unlike CreateHardlinkBackupSessionService, this returns the whole client, so the caller
        /// owns it and can close it.
        /// </summary>
        public static SingleServiceClient<ICallbackSessionService> CreateCallbackSessionService(ICallbackSessionClientCallback callback)
        {
            ArgumentChecker.CheckNotNull(callback, "callback");

            SingleServiceClient<ICallbackSessionService> client = new SingleServiceClient<ICallbackSessionService>(
                ClientChannelFactory, callback);

            client.OperationTimeout = _commSettings.CommunicationTimeout;

            return client;
        }
        #endregion
    }
}
