using System;
using System.Runtime.Serialization;

namespace GardeNo.HardlinkBackup.Engine.Service;

/// <summary>
/// A backup definition that has a task in the scheduler, with the task's next run.
/// </summary>
[DataContract]
[Serializable]
public class ScheduledBackupTO {
    public ScheduledBackupTO() { }

    public ScheduledBackupTO(string fileName) {
        FileName = fileName;
    }

    [DataMember]
    public string FileName { get; set; }

    [DataMember]
    public DateTime NextExecutionTime { get; set; }
}
