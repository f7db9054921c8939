using System;
using GardeNo.Net;

namespace GardeNo.HardlinkBackup.Engine.FileVariant
{
    /// <summary>
    /// Result of comparing a file against earlier variants.
    /// </summary>
    [Serializable]
    public enum FileCompareState
    {
        #region Values

        NotExisting,
        Unchanged,
        Reverted,
        New,
        Changed,
        Deleted,
        // How DirInfo classes a file: hard-linked only inside the directory (once or more) or
        // shared with files outside.
        DirectoryInternalHardlink,
        DirectoryInternalHardlinkOrSymlinkTarget,
        External,

        // The names the move detection uses.
        IsNew = New,
        IsOutdated = Changed,
        IsSame = Unchanged

        #endregion //Values
    }

    /// <summary>
    /// Compatibility limits for comparing a variant against the source (see FileType.GetCompatibility).
    /// </summary>
    public static class VariantFlags
    {
        /// <summary>Only files and their hard links count as earlier versions of a file.</summary>
        public const int NewestFile = 1;
    }
}
