using System;
using GardeNo.Net;

namespace GardeNo.HardlinkBackup.Engine.FileVariant
{
    /// <summary>
    /// Crop is zero, so it is the default when nothing is set.
    /// </summary>
    [Serializable]
    public enum LinkTraversalBehaviour
    {
        /// <summary>
        /// Do not traverse softlinks and junctions and do not go above filesystem root, stop 
        /// walking a removed filesystem path at first occurance of a soft-link item.
        /// </summary>
        Crop = 0,

        /// <summary>
        /// Traverse softlinks and junctions and go above filesystem root (unrolling the tree at 
        /// that point) even for not removed filesystem paths.
        /// </summary>
        Unroll = 1,

        /// <summary>
        /// Traverse softlinks and junctions and go above filesystem root (unrolling the tree at 
        /// that point) but only for removed filesystem paths.
        /// </summary>
        Splice = 2,
    }

}
