namespace GardeNo.HardlinkBackup.Engine.TO
{
    /// <summary>
    ///     <para>
    ///         Some checksums of the backup data may be missing due to force close etc.
    ///         This can be repaired, which is slower than doing checksums while scanning files.
    ///     </para>
    /// </summary>
    [System.Serializable]
    public enum RecalculateChecksumMode
    {
        None,

        MissingChecksums,
    }
}
