using System;

namespace GardeNo.HardlinkBackup.Engine.Service.Client;

public interface ISessionClient : IDisposable, ISession
{
    event Action<ISession, SessionState> SessionStateChanged;
    event Action<ISession> SessionConnected;
    event Action<ISession, Exception> SessionDisconnected;
    
    string ClientId { get; }

    DispatchDelegate DispatchAction { get; set; }

    Func<bool> ReconnectAction { get; set; }
    
    Exception DisconnectException { get; }
}
