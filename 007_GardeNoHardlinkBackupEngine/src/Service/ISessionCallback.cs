namespace GardeNo.HardlinkBackup.Engine.Service;

/// <summary>
/// Marks the callback interfaces a session client offers to its server session.
/// </summary>
public interface ISessionCallback {
}
