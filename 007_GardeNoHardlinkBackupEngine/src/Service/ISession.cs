/*
 * Identifying data for any session: its id, runtime type, state, name, client process id and user
 * name.
 */
using System;

namespace GardeNo.HardlinkBackup.Engine.Service
{
    public interface ISession
    {
        string SessionId { get; }
        Type SessionType { get; }
        SessionState SessionState { get; }
        string Name { get; }
        int ClientProcessId { get; }
        string UserName { get; }
    }
}
