using System;
using System.Xml.Serialization;

namespace GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;

#region Enums

[Serializable]
public enum BackupMode {
    Hardlink,
    LinkScript,
    Move,
    Mirror,
    DataStore,
    // Names of the version 2 files and readers (XmlIgnore: no duplicate values for XmlSerializer)
    [XmlIgnore] HardLink = Hardlink,
    [XmlIgnore] NoLink = Move,
    // Names used by the main program (006)
    [XmlIgnore] Normal = Hardlink,
    [XmlIgnore] NORMAL = Hardlink,
    [XmlIgnore] Sync = Mirror
}

[Serializable]
public enum IndexMode {
    UseAndCreateIndex,
    UseAndCreateCachedIndex,
    CreateIndexOnly,
    UseNoIndex
}

[Serializable]
public enum VerifyMode {
    None,
    VerifyLinkedFiles,
    VerifyLinkedTargetFiles
}

[Serializable]
public enum MoveDetectionMode {
    Off,
    MovedOnly,
    MovedAndRenamed,
    // Names used by the main program (006)
    [XmlIgnore] None = Off
}

[Serializable]
public enum SchedulingMode {
    None,
    TimeSchedule,
    DriveDetection,
    // Names used by the main program (006)
    [XmlIgnore] USBDEVICE = DriveDetection
}

[Serializable]
public enum TriggerType {
    Once,
    Hourly,
    Daily,
    Weekly,
    Monthly
}

[Serializable]
public enum NotificationMode {
    None,
    ShowSummary,
    SendMail,
    // Names used by the main program (006)
    [XmlIgnore] Mail = SendMail
}

[Serializable]
public enum NotificationCause {
    Always,
    OnlyIfErrorsOccured,
    OnlyIfFailed
}

[Serializable]
public enum BackupFinishAction {
    Nothing,
    Close,
    LogOff,
    Shutdown,
    Hibernate,
    Standby,
    // Names used by the main program (006)
    [XmlIgnore] None = Nothing,
    [XmlIgnore] CloseApplication = Close,
    [XmlIgnore] ExitApplication = Close,
    [XmlIgnore] LogOffUser = LogOff,
    [XmlIgnore] ShutDownComputer = Shutdown,
    [XmlIgnore] HibernateComputer = Hibernate,
    [XmlIgnore] SuspendComputer = Standby
}

#endregion
