namespace GardeNo.HardlinkBackup.Engine.Service.Client
{
    using System;

    /// <summary>
    /// Client for the session to perform actions with the session
    /// </summary>
    public partial interface ISessionClient
    {
        /// <summary>
        /// Fired, if the state of the session changed
        /// </summary>
        event Action<ISession, SessionState> SessionStateChanged;

        /// <summary>
        /// Fired, if the client is connected to the session
        /// </summary>
        event Action<ISession> SessionConnected;

        /// <summary>
        /// Fired, if the client was disconnected from the session (normal or unplanned disconnection)
        /// </summary>
        event Action<ISession, Exception> SessionDisconnected;

        /// <summary>
        /// Dispatch action used to dispatch the delegate call, default is to call in thread pool
        /// </summary>
        DispatchDelegate DispatchAction { get; set; }

        /// <summary>
        /// Action to try reconnect to service, default is null
        /// </summary>
        Func<bool> ReconnectAction { get; set; }

        /// <summary>
        /// Creates a remote proxy for the session interface
        /// </summary>
        TProxy CreateRemoteProxy<TProxy>(string targetPropertyName = null);
    }
}
