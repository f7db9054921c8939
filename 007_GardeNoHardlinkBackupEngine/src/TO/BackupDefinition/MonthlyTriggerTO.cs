/*
 * Holds a monthly schedule as two unsigned bitmasks kept by the property-definition base. Months
 * uses bits 0 to 11 for January to December. DaysInMonthMask uses bits 0 to 30 for days 1 to 31
 * and bit 31 for the last day of the month. The per-month flags, AllMonths, the day array, the
 * last-day flag and the partial-merge wrapper all read or rewrite these two masks, so every view
 * agrees with the "months" and "days" attributes that are serialized. Interval and equality come
 * from RepeatTriggerTO.
 */
using System;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using GardeNo.Transfer;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.Engine.TO.BackupDefinition
{
	/// <summary>
	/// Shares the "trigger" XML root with RepeatTriggerTO; inside a schedule, the element name is
	/// chosen by SchedulingTO.Trigger.
	/// </summary>
	[Serializable]
	[DataContract]
	[XmlRoot("trigger")]
	/// <summary>
	/// A monthly trigger.
	/// </summary>
	public class MonthlyTriggerTO: RepeatTriggerTO, IEquatable<MonthlyTriggerTO>
	{
		public MonthlyTriggerTO()
		{
		}


		/// <summary>Field property definition</summary>
		public static readonly PropertyDefinition MONTHS_PROPERTY = PropertyDefinition.Register<uint, MonthlyTriggerTO>("Months", 0, "is-january", "is-february", "is-march", "is-april", "is-may", "is-june", "is-july", "is-august", "is-september", "is-december", "is-november", "is-october", "all-months");
		/// <summary>Field property definition</summary>
		public static readonly PropertyDefinition DAYS_IN_MONTH_MASK_PROPERTY = PropertyDefinition.Register<uint, MonthlyTriggerTO>("DaysInMonthMask", 0, "days-in-month", "last-day-in-month"); 


		#region Properties
		/// <summary>
		/// Raw month bits, e.g. 5 (bits 0 and 2) means January and March; 0 is the registered
		/// default.
		/// </summary>
		[DataMember]
		[XmlAttribute("months")]
		public uint Months
		{
			get
			{
				return GetPropertyValue<uint>(MONTHS_PROPERTY);
			}
			set
			{
				SetPropertyValue(MONTHS_PROPERTY, value);
			}
		}

		/// <summary>
		/// Raw day bits plus the last-day bit; 0 (the default) selects no day.
		/// </summary>
		[DataMember]
		[XmlAttribute("days")]
		public uint DaysInMonthMask
		{
			get
			{
				return GetPropertyValue<uint>(DAYS_IN_MONTH_MASK_PROPERTY);
			}
			set
			{
				SetPropertyValue(DAYS_IN_MONTH_MASK_PROPERTY, value);
			}
		}
		#endregion

		// quick access:

		[XmlIgnore]
		public int[] DaysInMonth
		{
			// Bits 0 to 30 are the days 1 to 31; bit 31 (last day) never appears among the
			// returned positions.
			get
			{
				// The positions are offset by one, so a mask of 0x80000005 yields days 1 and 3;
				// the last-day bit is dropped by the mask first.
				return BitUtilities.BitMaskToPositions(DaysInMonthMask & 2147483647u, 1);
			}
			set
			{
				// Keeps only bit 31 (LastDayInMonth) of the old mask; the days are rebuilt from the
				// positions.
				uint dirtyDaysInMonthMask = DaysInMonthMask & 2147483648u;
				// The offset of -1 turns day numbers back into bit indexes, e.g. days 1 and 31
				// give 0x40000001, and OR-ing in the saved bit keeps LastDayInMonth.
				DaysInMonthMask = (uint)(BitUtilities.PositionsToBitMask(value, -1)) | dirtyDaysInMonthMask;
			}
		}

		[XmlIgnore]
		public bool LastDayInMonth
		{
			get
			{
				// Reads and writes only bit 31, so the chosen day numbers are left as they are.
				return BitUtilities.IsBitSet(DaysInMonthMask, 31);
			}
			set
			{
				DaysInMonthMask = BitUtilities.SetBit(DaysInMonthMask, 31, value);
			}
		}
		
		[XmlIgnore]
		public ParameterValue<uint, uint> DaysInMonthPartial
		{
			get
			{
				// Pairs the whole mask with the day bits 0 to 30 (days 1 to 31) for a partial merge.
				return new ParameterValue<uint, uint>(DaysInMonthMask, 2147483647u);
			}
			set
			{
				// A null value is ignored and the current mask is kept.
				if (value != null)
				{
					DaysInMonthMask = BitUtilities.MergeBits(DaysInMonthMask, value.Parameter, value.Value);
				}
			}
		}

		[XmlIgnore]
		public bool? AllMonths
		{
			get
			{
				// 4095 is 0xFFF, all twelve month bits; any other non-zero mask, e.g. 4094 without
				// January, gives null for a partial selection.
				if (Months == 4095u)
				{
					return true;
				}
				if (Months == 0)
				{
					return false;
				}
				return null;
			}
			set
			{
				// Null leaves Months unchanged; true or false replaces the whole mask, which also
				// clears any bit above 11.
				if (value.HasValue)
				{
					Months = value.Value ? 4095u : 0u;
				}
			}
		}


		/// <summary>
		/// Each month flag reads or flips one bit of Months, from January at bit 0 to December at
		/// bit 11, and leaves the other bits as they are.
		/// </summary>
		[XmlIgnore]
		public bool IsJanuary
		{
			get
			{
				return BitUtilities.IsBitSet(Months, 0);
			}
			set
			{
				Months = BitUtilities.SetBit(Months, 0, value);
			}
		}

		[XmlIgnore]
		public bool IsFebruary
		{
			get
			{
				return BitUtilities.IsBitSet(Months, 1);
			}
			set
			{
				Months = BitUtilities.SetBit(Months, 1, value);
			}
		}

		[XmlIgnore]
		public bool IsMarch
		{
			get
			{
				return BitUtilities.IsBitSet(Months, 2);
			}
			set
			{
				Months = BitUtilities.SetBit(Months, 2, value);
			}
		}

		[XmlIgnore]
		public bool IsApril
		{
			get
			{
				return BitUtilities.IsBitSet(Months, 3);
			}
			set
			{
				Months = BitUtilities.SetBit(Months, 3, value);
			}
		}

		[XmlIgnore]
		public bool IsMay
		{
			get
			{
				return BitUtilities.IsBitSet(Months, 4);
			}
			set
			{
				Months = BitUtilities.SetBit(Months, 4, value);
			}
		}

		[XmlIgnore]
		public bool IsJune
		{
			get
			{
				return BitUtilities.IsBitSet(Months, 5);
			}
			set
			{
				Months = BitUtilities.SetBit(Months, 5, value);
			}
		}

		[XmlIgnore]
		public bool IsJuly
		{
			get
			{
				return BitUtilities.IsBitSet(Months, 6);
			}
			set
			{
				Months = BitUtilities.SetBit(Months, 6, value);
			}
		}

		[XmlIgnore]
		public bool IsAugust
		{
			get
			{
				return BitUtilities.IsBitSet(Months, 7);
			}
			set
			{
				Months = BitUtilities.SetBit(Months, 7, value);
			}
		}

		[XmlIgnore]
		public bool IsSeptember
		{
			get
			{
				return BitUtilities.IsBitSet(Months, 8);
			}
			set
			{
				Months = BitUtilities.SetBit(Months, 8, value);
			}
		}

		[XmlIgnore]
		public bool IsOctober
		{
			get
			{
				return BitUtilities.IsBitSet(Months, 9);
			}
			set
			{
				Months = BitUtilities.SetBit(Months, 9, value);
			}
		}

		[XmlIgnore]
		public bool IsNovember
		{
			get
			{
				return BitUtilities.IsBitSet(Months, 10);
			}
			set
			{
				Months = BitUtilities.SetBit(Months, 10, value);
			}
		}

		[XmlIgnore]
		public bool IsDecember
		{
			get
			{
				return BitUtilities.IsBitSet(Months, 11);
			}
			set
			{
				Months = BitUtilities.SetBit(Months, 11, value);
			}
		}


		#region IEquatable<MonthlyTriggerTO> Member

		/// <summary>
		/// The RepeatTriggerTO overload is the closer match, so this resolves there and then to the
		/// deep base's Equals(object).
		/// </summary>
		public bool Equals(MonthlyTriggerTO other)
		{
			return base.Equals(other);
		}

		#endregion
	}
}
