using System;

namespace GardeNo.HardlinkBackup.Engine.Service.Client;

// The events, DispatchAction and ReconnectAction are declared in ISessionClient.Events.cs.
public partial interface ISessionClient : IDisposable, ISession
{
    string ClientId { get; }

    Exception DisconnectException { get; }
}
