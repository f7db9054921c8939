/*
 * Serializable marking state: unmarked, marked by a rule, or marked.
 */
using System;

namespace GardeNo.HardlinkBackup.Engine.TO;

[Serializable]
public enum MarkMode {
    Unmarked,
    MarkedByRule,
    Marked
}
