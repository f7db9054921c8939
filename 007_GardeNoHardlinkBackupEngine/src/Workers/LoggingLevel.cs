/*
 * Serializable logging detail levels, declared from most verbose to most compact.
 */
using System;

namespace GardeNo.HardlinkBackup.Engine.Workers;

[Serializable]
public enum LoggingLevel {
    Verbose,
    Normal,
    Compact
}
