/*
 * Client-side worker session that adds a cancel permission, an error protocol and an observable
 * cancel-enabled state to the session contracts.
 */
using GardeNo.States;
using GardeNo.Worker.Error;

namespace GardeNo.HardlinkBackup.Engine.Service.Client;

public interface IWorkerSessionClient : ISessionClient, ISession, IWorkerSession {
    bool PermissionCancelBackup { get; }

    ErrorProtocol ErrorProtocol { get; }
    
    IBooleanState CancelEnabledBooleanState { get; }
}
