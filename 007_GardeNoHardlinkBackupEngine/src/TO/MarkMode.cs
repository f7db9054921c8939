using System;
using System.Xml.Serialization;

namespace GardeNo.HardlinkBackup.Engine.TO;

[Serializable]
public enum MarkMode {
    Unmarked,
    MarkedByRule,
    Marked,
    // Names used by the main program (006)
    [XmlIgnore] None = Unmarked,
    [XmlIgnore] Rule = MarkedByRule,
    [XmlIgnore] Manual = Marked,
    [XmlIgnore] ExplicitMarked = Marked
}
