/*
 * Serializable option enums of a backup definition. They cover backup and index modes,
 * verification, move detection, scheduling, triggers, notification, and the action taken after a
 * backup finishes.
 */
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
    // Name used by the main program (006)
    [XmlIgnore] Normal = Hardlink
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
    MovedAndRenamed
}

[Serializable]
public enum SchedulingMode {
    None,
    TimeSchedule,
    DriveDetection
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
    SendMail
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
    Standby
}

#endregion
