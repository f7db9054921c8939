/*
 * Serializable execution mode: normal, or with deletions serialized.
 */
using System;
using GardeNo.Net;

namespace GardeNo.HardlinkBackup.Engine.Options
{
    [Serializable]
    public enum ParallelExecutionMode
    {
        Normal = 0,
        SerializeDeletion = 1,
    }
}
