/*
 * Classifies a shred as single, shared, duplicate or both. SharedDuplicate (3) has the same
 * numeric value as Shared | Duplicate (1 | 2).
 */
using System;
using System.Runtime.Serialization;
using GardeNo.Net;

namespace GardeNo.HardlinkBackup.Engine.FileShreds
{
    [Serializable]
    [DataContract]
    public enum ShredOrigin
    {
        Single = 0,
        Shared = 1,
        Duplicate = 2,
        SharedDuplicate = 3,
    }
}
