using System;

namespace GardeNo.HardlinkBackup.Engine.Service
{
    /// <summary>
    /// State of a backup or restore session as the service reports it to its clients.
    /// </summary>
    [Serializable]
    public enum BackupSessionState
    {
        Init,
        Executing,
        Finished,
        Failed
    }
}
