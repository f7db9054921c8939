namespace GardeNo.HardlinkBackup.Engine.TO
{
    /// <summary>
    ///     <para>
    ///         Starting backups can be triggered automatically by using the task scheduler of the operation system.
    ///     </para>
    /// </summary>
    [System.Serializable]
    public enum SchedulingMode
    {
        /// <summary>
        /// Scheduling is turned off. Only manual start of process, as usual.
        /// </summary>
        None,

        /// <summary>
        /// Time of day or multiple times of day are used in conjunction with days of week to launch the process.
        /// </summary>
        TimeSchedule,

        /// <summary>
        /// Insertion of storage disks triggers launching backups.
        /// </summary>
        DriveDetection,
    }
}
