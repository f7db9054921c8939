/*
 * Names the kind of operation a session last ran, if any.
 */
using System;

namespace GardeNo.HardlinkBackup.Engine.TO
{
    [Serializable]
    public enum BackupOperation
    {
        None,
        Backup,
        Restore
    }
}
