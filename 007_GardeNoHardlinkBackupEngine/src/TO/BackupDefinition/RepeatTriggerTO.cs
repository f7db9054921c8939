/*
 * Base repeat trigger that holds only the Interval, stored through the property-definition base
 * with a default of 1. WeeklyTriggerTO and MonthlyTriggerTO extend it, and SchedulingTO keeps one
 * of them as its Trigger.
 */
using System;
using GardeNo.Transfer;
using GardeNo.Utilities;
using System.Xml.Serialization;
using System.Runtime.Serialization;

namespace GardeNo.HardlinkBackup.Engine.TO.BackupDefinition
{
	[Serializable]
	[DataContract]
	[XmlRoot("trigger")]
	/// <summary>
	/// A repeat (weekly, daily, hourly, ...) trigger.
	/// </summary>
	public class RepeatTriggerTO: AbstractDeepTO, IEquatable<RepeatTriggerTO>
	{
		public RepeatTriggerTO()
		{
		}


		/// <summary>Field property definition</summary>
		public static readonly PropertyDefinition INTERVAL_PROPERTY = PropertyDefinition.Register<int, RepeatTriggerTO>("Interval", 1);


		#region Properties
		/// <summary>
		/// Serialized as the "interval" attribute; a new trigger starts at 1.
		/// </summary>
		[DataMember]
		[XmlAttribute("interval")]
		public int Interval
		{
			get
			{
				return GetPropertyValue<int>(INTERVAL_PROPERTY);
			}
			set
			{
				SetPropertyValue(INTERVAL_PROPERTY, value);
			}
		}
		#endregion

		#region IEquatable<RepeatTriggerTO> Member

		/// <summary>
		/// The cast to object routes to the deep base's Equals(object), and subclass Equals
		/// overloads end up here too.
		/// </summary>
		public bool Equals(RepeatTriggerTO other)
		{
			return base.Equals((object)other);
		}

		#endregion
	}
}
