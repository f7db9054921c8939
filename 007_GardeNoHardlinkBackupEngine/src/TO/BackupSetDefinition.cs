using System;

namespace GardeNo.HardlinkBackup.Engine.TO;

#region Enums

[Serializable]
public enum BackupStatus {
    Created,
    InProgress,
    Completed,
    Modified,
    Failed
}

[Serializable]
public enum BackupSetManagingMode {
    Auto,
    Manual,
    Delete
}

#endregion
