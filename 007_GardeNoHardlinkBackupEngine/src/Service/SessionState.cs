/*
 * Lifecycle states of a session, sent to clients through SessionStateChanged callbacks.
 */
using System;

namespace GardeNo.HardlinkBackup.Engine.Service;

[Serializable]
public enum SessionState {
    Init,
    Executing,
    Terminated,
    Disposing
}
