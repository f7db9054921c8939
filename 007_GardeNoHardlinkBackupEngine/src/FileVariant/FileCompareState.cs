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
        Deleted

        #endregion //Values
    }
}
