using System;
using System.Xml.Serialization;

namespace GardeNo.HardlinkBackup.Engine.TO;

#region Enums

[Serializable]
public enum BackupStatus {
    Created,
    InProgress,
    Completed,
    Modified,
    Failed,
    // Names of the version 2 files and readers (XmlIgnore: no duplicate values for XmlSerializer)
    [XmlIgnore] Finished = Completed,
    [XmlIgnore] Broken = Failed,
    // a completed set whose errors are in its summary (BackupMessageHelper: COMPLETEDWITHERRORS)
    [XmlIgnore] CompletedWithErrors = Completed
}

[Serializable]
public enum BackupSetManagingMode {
    Auto,
    Manual,
    Delete,
    [XmlIgnore] Automatic = Auto
}

#endregion
