namespace GardeNo.HardlinkBackup.Engine.FileVariant
{
    /// <summary>
    /// Range used by the statistics queries.
    /// </summary>
    public enum FileCountRange
    {
        /// <summary>
        /// Count files directly below this directory only.
        /// </summary>
        Direct,
        /// <summary>
        /// Count files below this directory and subdirectories.
        /// </summary>
        Subdirectory,
        /// <summary>
        /// Count files below this directory and subdirectories only if filter does not apply.
        /// <para/>
        /// WARNING! if any subdirectory has applied filter, subdirectories of that directory are not considered!
        /// </summary>
        All,
        /// <summary>
        /// The files counted by DirInfo: the same as <see cref="All"/>.
        /// </summary>
        VisibleFiles = All,
    }
}
