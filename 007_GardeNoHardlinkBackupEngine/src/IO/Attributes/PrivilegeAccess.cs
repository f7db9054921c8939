// ReSharper disable InconsistentNaming

namespace GardeNo.HardlinkBackup.Engine.IO.Attributes
{
    /// <summary>
    /// Read and Write correspond to the backup and restore privileges noted.
    /// </summary>
    public enum PrivilegeAccess
    {
        None = 0,
        Read,       // SeBackupPrivilege
        Write,      // SeRestorePrivilege
    }
}
