using System;
using System.Xml.Serialization;

namespace GardeNo.HardlinkBackup.Engine.Service;

[Serializable]
public enum SessionState {
    Init,
    Executing,
    Terminated,
    Disposing,
    // Names used by the main program (006)
    [XmlIgnore] None = Init,
    [XmlIgnore] Ready = Init,
    [XmlIgnore] Running = Executing,
    [XmlIgnore] Active = Executing,
    [XmlIgnore] Backup = Executing,
    [XmlIgnore] Finished = Terminated,
    [XmlIgnore] LockedInUse = Disposing
}
