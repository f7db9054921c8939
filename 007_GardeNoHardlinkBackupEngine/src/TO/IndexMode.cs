namespace GardeNo.HardlinkBackup.Engine.TO
{
    /// <summary>
    ///     <para>
    ///         How to index files.
    ///     </para>
    /// </summary>
    [System.Serializable]
    public enum IndexMode
    {
        UseAndCreateIndex,

        UseAndCreateCachedIndex,

        CreateIndexOnly,

        UseNoIndex,
    }
}
