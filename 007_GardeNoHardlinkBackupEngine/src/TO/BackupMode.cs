namespace GardeNo.HardlinkBackup.Engine.TO
{
    [System.Serializable]
    public enum BackupMode
    {
        /// <summary>
        /// Backup files are hardlinked.
        /// </summary>
        Hardlink,

        LinkScript,

        /// <summary>
        /// Moves the resulting file
        /// </summary>
        Move,

        /// <summary>
        /// Mirrors a backup state being identical to the source data in hardlink mode.
        /// </summary>
        Mirror,
    }
}
