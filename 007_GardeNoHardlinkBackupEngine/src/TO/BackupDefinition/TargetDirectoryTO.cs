/*
 * Holds one backup target directory for XML and data contracts: Path is written as the element's
 * text and IsRealtive as its "relative" attribute, both kept in property slots of the base class.
 */
using GardeNo.Transfer;
using GardeNo.Utilities;
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace GardeNo.HardlinkBackup.Engine.TO.BackupDefinition
{
    [XmlRoot(ElementName = "target")]
    [DataContract]
    public class TargetDirectoryTO : AbstractDeepTO, IEquatable<TargetDirectoryTO>
    {
        /// <summary>
        /// Describes <see cref="Path"/> property.
        /// </summary>
        public static readonly PropertyDefinition PATH_PROPERTY = PropertyDefinition.Register<string, TargetDirectoryTO>("Path");

        /// <summary>
        /// Describes <see cref="IsRealtive"/> property.
        /// </summary>
        public static readonly PropertyDefinition IS_REALTIVE_PROPERTY = PropertyDefinition.Register<bool, TargetDirectoryTO>("relative");

        public TargetDirectoryTO() { }

        /// <summary>
        /// IsRealtive defaults to false, so a target is only marked relative when the caller passes
        /// true; a null path is rejected by the argument check.
        /// </summary>
        public TargetDirectoryTO(string path, bool isRelative = false)
        {
            ArgumentChecker.CheckNotNull(path, "path");
            Path = path;
            IsRealtive = isRelative;
        }

        [DataMember]
        [XmlText]
        public string Path
        {
            get { return GetPropertyValue<string>(PATH_PROPERTY); }
            set { SetPropertyValue(PATH_PROPERTY, value); }
        }

        [DataMember]
        [XmlAttribute("relative")]
        public bool IsRealtive
        {
            get { return GetPropertyValue<bool>(IS_REALTIVE_PROPERTY); }
            set { SetPropertyValue(IS_REALTIVE_PROPERTY, value); }
        }

        public bool Equals(TargetDirectoryTO other)
        {
            // Equality is delegated to the base class.
            return base.Equals(other);
        }

        public override string ToString()
        {
            // The flag is printed only when true, e.g. "[TargetDirectoryTO Path=D:\Backup,
            // IsRealtive=true]" versus "[TargetDirectoryTO Path=D:\Backup]".
            return String.Format("[{0} Path={1}{2}]", GetType().Name, Path, IsRealtive ? ", IsRealtive=true" : String.Empty);
        }
    }
}
