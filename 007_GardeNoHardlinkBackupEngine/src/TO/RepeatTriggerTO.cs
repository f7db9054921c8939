using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using GardeNo.Transfer;

namespace GardeNo.HardlinkBackup.Engine.TO {
    /// <summary> A trigger that schedules the task to run repeatedly </summary>
    [Serializable]
    [XmlRoot(ElementName = "trigger")]
    [DataContract]
    public class RepeatTriggerTO : AbstractDeepTO, IEquatable<RepeatTriggerTO> {
        /// <summary> Repeat period interval </summary>
        public static readonly PropertyDefinition INTERVAL_PROPERTY =
            PropertyDefinition.Register<int, RepeatTriggerTO>(nameof(Interval), 1);

        /// <summary> Repeat period interval </summary>
        [XmlAttribute(AttributeName = "interval")]
        [DataMember]
        public int Interval {
            get => GetPropertyValue<int>(INTERVAL_PROPERTY);
            set => SetPropertyValue(INTERVAL_PROPERTY, value);
        }

        #region IEquatable

        /// <inheritdoc />
        public bool Equals(RepeatTriggerTO other) {
            return base.Equals((object)other);
        }

        #endregion IEquatable
    }
}
