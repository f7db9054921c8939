/*
 * Extends the repeating trigger with a set of weekdays packed into one integer, Weekdays, which is
 * the only form that is serialized. The seven day properties are excluded from XML and each reads
 * or writes a single bit of that integer. Every setter reads the current Weekdays, changes one bit
 * and writes the whole value back, so setting several days one after another accumulates them
 * rather than replacing earlier choices.
 */
using System;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Serialization;
using GardeNo.Transfer;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.Engine.TO.BackupDefinition
{
    /// <summary>
    /// Once every x weeks at y day for backup set to run.
    /// </summary>
    [Serializable]
    [DataContract]
    [XmlRoot(ElementName = "trigger")]
    public class WeeklyTriggerTO: RepeatTriggerTO, IEquatable<WeeklyTriggerTO>
    {
        /// <summary>
        /// Describes <see cref="Weekdays"/> property.
        /// </summary>
        public static readonly PropertyDefinition WEEKDAYS_PROPERTY = PropertyDefinition.Register<int, WeeklyTriggerTO>("Weekdays", 0,
                    "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday");

        /// <summary>
        /// Registered with 0, so a new trigger starts with no day bit set.
        /// </summary>
        [XmlAttribute("weekdays")]
        [DataMember]
        public int Weekdays
        {
            get { return GetPropertyValue<int>(WEEKDAYS_PROPERTY); }
            set { SetPropertyValue(WEEKDAYS_PROPERTY, value); }
        }

        [XmlIgnore]
        public bool IsMonday
        {
            // Monday through Saturday use bit indexes 1 to 6 and Sunday uses 0, the same numbering
            // as System.DayOfWeek.
            get { return Weekdays.IsBitSet(1); }
            set { Weekdays = Weekdays.SetBit(1, value); }
        }

        [XmlIgnore]
        public bool IsTuesday
        {
            get { return Weekdays.IsBitSet(2); }
            set { Weekdays = Weekdays.SetBit(2, value); }
        }

        [XmlIgnore]
        public bool IsWednesday
        {
            get { return Weekdays.IsBitSet(3); }
            set { Weekdays = Weekdays.SetBit(3, value); }
        }

        [XmlIgnore]
        public bool IsThursday
        {
            get { return Weekdays.IsBitSet(4); }
            set { Weekdays = Weekdays.SetBit(4, value); }
        }

        [XmlIgnore]
        public bool IsFriday
        {
            get { return Weekdays.IsBitSet(5); }
            set { Weekdays = Weekdays.SetBit(5, value); }
        }

        [XmlIgnore]
        public bool IsSaturday
        {
            get { return Weekdays.IsBitSet(6); }
            set { Weekdays = Weekdays.SetBit(6, value); }
        }

        [XmlIgnore]
        public bool IsSunday
        {
            // Sunday takes index 0, not 7, so the seven days fill indexes 0 to 6 with no gap.
            get { return Weekdays.IsBitSet(0); }
            set { Weekdays = Weekdays.SetBit(0, value); }
        }

        public bool Equals(WeeklyTriggerTO other)
        {
            return base.Equals(other);
        }
    }
}
