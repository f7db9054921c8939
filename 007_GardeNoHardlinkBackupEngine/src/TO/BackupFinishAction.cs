namespace GardeNo.HardlinkBackup.Engine.TO
{
    /// <summary>
    /// Actions triggered after the backup process is finalized and all work is safely completed.
    /// Do not choose destructive actions unless you are sure of wanting to follow through with it.
    /// </summary>
    [System.Serializable]
    public enum BackupFinishAction
    {
        /// <summary>
        /// Leave behind graphical progress indicator after process is finalized. Close the application manually.
        /// </summary>
        Nothing,

        /// <summary>
        /// After the backup process is finalized and all work is safely completed, close the graphical process indicator automatically. 
        /// </summary>
        Close,

        LogOff,

        /// <summary>
        /// After the backup process is finalized and all work is safely completed, shutdown the personal computer.
        /// </summary>
        Shutdown,

        /// <summary>
        /// After the backup process is finalized and all work is safely completed, hibernate the personal computer.
        /// This writes all contents of the memory to the storage disk and removes the power to all parts of the personal computer.
        /// When switched back on again, the contents is resumed, so you continue exactly where you left off.
        /// </summary>
        Hibernate,

        /// <summary>
        /// After the backup process is finalized and all work is safely completed, put the personal computer in standby mode.
        /// This turns all parts of the personal computer, except the memory, off, which power is still needed to retain its contents.
        /// </summary>
        Standby,
    }
}
