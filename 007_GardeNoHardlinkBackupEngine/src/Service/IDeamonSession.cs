namespace GardeNo.HardlinkBackup.Engine.Service;

/// <summary>
/// Marks a session the service runs once for everybody (started at registration as the system user).
/// </summary>
public interface IDeamonSession : ISession {
}
