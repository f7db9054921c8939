namespace GardeNo.HardlinkBackup.Engine.TO
{
    /// <summary>
    ///     <para>
    ///         Detection of files and folders that have been moved or renamed since a former backup.
    ///     </para>
    /// </summary>
    [System.Serializable]
    public enum MoveDetectionMode
    {
        Off,

        MovedOnly,

        /// <summary>
        ///     <para>
        ///         Moves folders.
        ///     </para>
        /// </summary>
        MovedAndRenamed,
    }
}
