/*
 * Holds a monthly repeat schedule as two unsigned masks: one bit per month in Months and one bit
 * per day in DaysInMonthMask. Both masks live in registered property slots rather than backing
 * fields. Only the two masks are XML attributes and data members. The day array, partial merge,
 * all-months and per-month views are XML-ignored and are read from or written back into those
 * masks through BitUtilities. Interval and equality come from RepeatTriggerTO.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using GardeNo.Transfer;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.Engine.TO {
    /// <summary> Trigger task period in months </summary>
    [Serializable]
    [XmlRoot(ElementName = "trigger")]
    [DataContract]
    public class MonthlyTriggerTO : RepeatTriggerTO, IEquatable<MonthlyTriggerTO> {
        /// <summary> Months mask </summary>
        public static readonly PropertyDefinition MONTHS_PROPERTY =
            PropertyDefinition.Register<uint, MonthlyTriggerTO>(nameof(Months), default, nameof(Months),
                nameof(IsJanuary), nameof(IsFebruary), nameof(IsMarch), nameof(IsApril), nameof(IsMay), nameof(IsJune),
                nameof(IsJuly), nameof(IsAugust), nameof(IsSeptember), nameof(IsOctober), nameof(IsNovember),
                nameof(IsDecember));

        /// <summary> Days in month mask </summary>
        public static readonly PropertyDefinition DAYS_IN_MONTH_MASK_PROPERTY =
            PropertyDefinition.Register<uint, MonthlyTriggerTO>(nameof(DaysInMonthMask), default, nameof(DaysInMonthMask),
                nameof(DaysInMonth));

        /// <summary> Months mask </summary>
        [XmlAttribute(AttributeName = "months")]
        [DataMember]
        public uint Months {
            // Reads the stored mask through the property store; an unset slot falls back to the
            // registered default of zero.
            get => GetPropertyValue<uint>(MONTHS_PROPERTY);
            // Every month view below writes through this setter, so each change replaces the whole
            // mask in one call.
            set => SetPropertyValue(MONTHS_PROPERTY, value);
        }

        /// <summary> Days in month mask </summary>
        [XmlAttribute(AttributeName = "days")]
        [DataMember]
        public uint DaysInMonthMask {
            // A day mask of zero, the registered default, selects no day.
            get => GetPropertyValue<uint>(DAYS_IN_MONTH_MASK_PROPERTY);
            set => SetPropertyValue(DAYS_IN_MONTH_MASK_PROPERTY, value);
        }

        /// <summary> Days in month as an array of day numbers </summary>
        [XmlIgnore]
        public int[] DaysInMonth { get => BitUtilities.BitMaskToPositions(DaysInMonthMask, 1); 
            // The getter passes an offset of 1 and this setter passes -1, so the two convert in
            // opposite directions between bit positions and day numbers. The cast picks the
            // IEnumerable<int> overload, and the result is narrowed to uint.
            set => DaysInMonthMask = (uint)BitUtilities.PositionsToBitMask((IEnumerable<int>)value, -1); }
        
        /// <summary> Days in month mask together with a mask of the bits to change </summary>
        [XmlIgnore]
        public ParameterValue<uint, uint> DaysInMonthPartial { get => new ParameterValue<uint, uint>(DaysInMonthMask, 0x7FFFFFFF); 
            // A null assignment leaves the mask unchanged. Otherwise the current mask is merged
            // with the pair's Parameter and Value. The getter pairs the mask with 0x7FFFFFFF,
            // whose low 31 bits are set.
            set { if (value != null) DaysInMonthMask = BitUtilities.MergeBits(DaysInMonthMask, value.Parameter, value.Value); } }

        #region Properties

        /// <summary>
        /// Three states: true only when all twelve low bits (0xFFF) are set, false when the mask is
        /// zero, null for any mix. For example, Months = 0x005 (January and March) reads as null.
        /// Assigning null changes nothing, and assigning true or false overwrites any per-month
        /// choices.
        /// </summary>
        [XmlIgnore]
        public bool? AllMonths { get => Months == 0xFFF ? (bool?)true : Months == 0 ? (bool?)false : default;
            set { if (value.HasValue) Months = value.Value ? (uint)0xFFF : 0; } }
        
        /// <summary>
        /// Month flags map bit 0 to January through bit 11 to December. Each one reads or rewrites
        /// a single bit of Months and keeps the others.
        /// </summary>
        [XmlIgnore]
        public bool IsJanuary { get => BitUtilities.IsBitSet(Months, 0); set => Months = BitUtilities.SetBit(Months, 0, value); }

        [XmlIgnore]
        public bool IsFebruary { get => BitUtilities.IsBitSet(Months, 1); set => Months = BitUtilities.SetBit(Months, 1, value); }
        
        [XmlIgnore]
        public bool IsMarch { get => BitUtilities.IsBitSet(Months, 2); set => Months = BitUtilities.SetBit(Months, 2, value); }
        
        [XmlIgnore]
        public bool IsApril { get => BitUtilities.IsBitSet(Months, 3); set => Months = BitUtilities.SetBit(Months, 3, value); }
        
        [XmlIgnore]
        public bool IsMay { get => BitUtilities.IsBitSet(Months, 4); set => Months = BitUtilities.SetBit(Months, 4, value); }
        
        /// <summary>
        /// June is bit 5, so setting it on an empty mask gives Months = 0x20.
        /// </summary>
        [XmlIgnore]
        public bool IsJune { get => BitUtilities.IsBitSet(Months, 5); set => Months = BitUtilities.SetBit(Months, 5, value); }
        
        [XmlIgnore]
        public bool IsJuly { get => BitUtilities.IsBitSet(Months, 6); set => Months = BitUtilities.SetBit(Months, 6, value); }
        
        [XmlIgnore]
        public bool IsAugust { get => BitUtilities.IsBitSet(Months, 7); set => Months = BitUtilities.SetBit(Months, 7, value); }

        [XmlIgnore]
        public bool IsSeptember { get => BitUtilities.IsBitSet(Months, 8); set => Months = BitUtilities.SetBit(Months, 8, value); }
        
        [XmlIgnore]
        public bool IsOctober { get => BitUtilities.IsBitSet(Months, 9); set => Months = BitUtilities.SetBit(Months, 9, value); }
        
        [XmlIgnore]
        public bool IsNovember { get => BitUtilities.IsBitSet(Months, 10); set => Months = BitUtilities.SetBit(Months, 10, value); }
        
        /// <summary>
        /// December is bit 11, the highest bit that AllMonths checks in 0xFFF.
        /// </summary>
        [XmlIgnore]
        public bool IsDecember { get => BitUtilities.IsBitSet(Months, 11); set => Months = BitUtilities.SetBit(Months, 11, value); }
        #endregion Properties

        #region IEquatable


        /// <inheritdoc />
        public bool Equals(MonthlyTriggerTO other) {
            // Overload resolution picks RepeatTriggerTO.Equals(RepeatTriggerTO), which in turn
            // calls the object overload of AbstractDeepTO, so no month-specific comparison is done
            // here.
            return base.Equals(other);
        }
        #endregion IEquatable
    }
}
