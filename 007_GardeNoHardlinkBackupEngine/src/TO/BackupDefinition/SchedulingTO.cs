/*
 * Describes how and when a backup definition runs under the task scheduler: mode, start time,
 * account, start conditions, trigger and the global backup settings, all stored through the
 * property-definition base. Some properties are derived: IsScheduled comes from SchedulingMode,
 * Password is a decrypting view of PasswordEncrypted, and StartOnlyIfComputerIsIdle comes from
 * StartIdleMinutes. Setting TriggerType creates a Trigger object of the matching subclass.
 * Equality counts only the scheduling fields, and only when the schedule is active.
 */
using System;
using GardeNo.Utilities;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using GardeNo.Transfer;
using GardeNo.HardlinkBackup.Engine.Options;

namespace GardeNo.HardlinkBackup.Engine.TO.BackupDefinition
{
	/// <summary>
	/// The KnownType attributes let data-contract serialization accept the weekly and monthly
	/// subclasses in the Trigger member.
	/// </summary>
	[XmlRoot("taskDefinition")]
	[DataContract]
	[KnownType(typeof(RepeatTriggerTO))]
	[KnownType(typeof(WeeklyTriggerTO))]
	[KnownType(typeof(MonthlyTriggerTO))]
	[Serializable]
	public class SchedulingTO : AbstractDeepTO, IEquatable<SchedulingTO>
	{
		public SchedulingTO()
		{
		}

		/// <summary>Extension of the backup definition files a schedule runs.</summary>
		public const string DEFAULT_EXTENSION = "." + BackupDefinitionTO.DEFAULT_FILENAME_EXTENSION;

		/// <summary>Extension of the task scheduler's task (plan) files.</summary>
		public const string PLAN_EXTENSION = ".job";


		#region Properties
		/// <summary>Field property definition</summary>
		public static readonly PropertyDefinition IS_SCHEDULED_PROPERTY = PropertyDefinition.Register<bool, SchedulingTO>("IsScheduled", false);
		/// <summary>Field property definition</summary>
		public static readonly PropertyDefinition SCHEDULING_MODE_PROPERTY = PropertyDefinition.Register<SchedulingMode, SchedulingTO>("SchedulingMode", SchedulingMode.None);
		/// <summary>Field property definition</summary>
		public static readonly PropertyDefinition START_TIME_PROPERTY = PropertyDefinition.Register<DateTime, SchedulingTO>("StartTime", () => DateTime.Now);
		/// <summary>Field property definition</summary>
		public static readonly PropertyDefinition USER_NAME_PROPERTY = PropertyDefinition.Register<string, SchedulingTO>("UserName", () => Environment.UserName);
		/// <summary>Field property definition</summary>
		public static readonly PropertyDefinition PASSWORD_ENCRYPTED_PROPERTY = PropertyDefinition.Register<string, SchedulingTO>("PasswordEncrypted", (string)null, "password");
		/// <summary>Field property definition</summary>
		public static readonly PropertyDefinition START_ONLY_IF_USER_IS_LOGGED_ON_PROPERTY = PropertyDefinition.Register<bool, SchedulingTO>("StartOnlyIfUserIsLoggedOn", false);
		/// <summary>Field property definition</summary>
		public static readonly PropertyDefinition START_IDLE_MINUTES_PROPERTY = PropertyDefinition.Register<int, SchedulingTO>("StartIdleMinutes", 0, "start-only-if-computer-is-idle"); 
		/// <summary>Field property definition</summary>
		public static readonly PropertyDefinition START_ONLY_ON_MAINS_OPERATION_PROPERTY = PropertyDefinition.Register<bool, SchedulingTO>("StartOnlyOnMainsOperation", false);
		/// <summary>Field property definition</summary>
		public static readonly PropertyDefinition ALLOW_REACTIVATION_PROPERTY = PropertyDefinition.Register<bool, SchedulingTO>("AllowReactivation", true);
		/// <summary>Field property definition</summary>
		public static readonly PropertyDefinition START_WHEN_AVAILABLE_PROPERTY = PropertyDefinition.Register<bool, SchedulingTO>("StartWhenAvailable", true);
		/// <summary>Field property definition</summary>
		public static readonly PropertyDefinition TRIGGER_TYPE_PROPERTY = PropertyDefinition.Register<TriggerType, SchedulingTO>("TriggerType", TriggerType.Once);
		/// <summary>Field property definition</summary>
		public static readonly PropertyDefinition TRIGGER_PROPERTY = PropertyDefinition.Register<RepeatTriggerTO, SchedulingTO>("Trigger", (RepeatTriggerTO)null);
		/// <summary>Field property definition</summary>
		public static readonly PropertyDefinition BACKUP_SETTINGS_PROPERTY = PropertyDefinition.Register<BackupSettingsTO, SchedulingTO>("BackupSettings", (BackupSettingsTO)null);

		[DataMember]
		[XmlAttribute("schedulingMode")]
		public SchedulingMode SchedulingMode
		{
			get
			{
				return GetPropertyValue<SchedulingMode>(SCHEDULING_MODE_PROPERTY);
			}
			set
			{
				SetPropertyValue(SCHEDULING_MODE_PROPERTY, value);
			}
		}

		/// <summary>
		/// Computed from SchedulingMode alone, so it is not serialized and has no setter.
		/// </summary>
		[XmlIgnore]
		public bool IsScheduled
		{
			get
			{
				return SchedulingMode == SchedulingMode.TimeSchedule;
			}
		}

		[DataMember]
		[XmlAttribute("startTime")]
		public DateTime StartTime
		{
			get
			{
				return GetPropertyValue<DateTime>(START_TIME_PROPERTY);
			}
			set
			{
				SetPropertyValue(START_TIME_PROPERTY, value);
			}
		}

		/// <summary>
		/// Defaults to the current Environment.UserName when no value is stored.
		/// </summary>
		[DataMember]
		[XmlAttribute("user")]
		public string UserName
		{
			get
			{
				return GetPropertyValue<string>(USER_NAME_PROPERTY);
			}
			set
			{
				SetPropertyValue(USER_NAME_PROPERTY, value);
			}
		}

		/// <summary>
		/// Decrypts on every read and encrypts on every write; only the encrypted text is
		/// serialized, as the "password" attribute.
		/// </summary>
		[XmlIgnore]
		public string Password
		{
			get
			{
				return GardeNo.Utilities.StringUtilities.DecryptString(PasswordEncrypted, false);
			}
			set
			{
				PasswordEncrypted = StringUtilities.EncryptString(value, false);
			}
		}
		[DataMember]
		[XmlAttribute("password")]
		public string PasswordEncrypted
		{
			get
			{
				return GetPropertyValue<string>(PASSWORD_ENCRYPTED_PROPERTY);
			}
			set
			{
				SetPropertyValue(PASSWORD_ENCRYPTED_PROPERTY, value);
			}
		}

		[DataMember]
		[XmlAttribute("mustBeLoggedOn")]
		public bool StartOnlyIfUserIsLoggedOn
		{
			get
			{
				return GetPropertyValue<bool>(START_ONLY_IF_USER_IS_LOGGED_ON_PROPERTY);
			}
			set
			{
				SetPropertyValue(START_ONLY_IF_USER_IS_LOGGED_ON_PROPERTY, value);
			}
		}

		/// <summary>
		/// Derived from StartIdleMinutes. Setting true keeps an existing positive value, e.g. 10
		/// stays 10, or else uses 1; setting false stores 0.
		/// </summary>
		[XmlIgnore]
		public bool StartOnlyIfComputerIsIdle
		{
			get
			{
				return StartIdleMinutes > 0;
			}
			set
			{
				if (value)
				{
					StartIdleMinutes = StartIdleMinutes > 0 ? StartIdleMinutes : 1;
				}
				else
				{
					StartIdleMinutes = 0;
				}
			}
		}

		[DataMember]
		[XmlAttribute("idle")]
		public int StartIdleMinutes
		{
			get
			{
				return GetPropertyValue<int>(START_IDLE_MINUTES_PROPERTY);
			}
			set
			{
				// The range 0 to int.MaxValue is checked before the value is stored.
				ArgumentChecker.CheckRange(value, 0, int.MaxValue, "StartIdleMinutes");
				SetPropertyValue(START_IDLE_MINUTES_PROPERTY, value);
			}
		}

		[DataMember]
		[XmlAttribute("mainsOperation")]
		public bool StartOnlyOnMainsOperation
		{
			get
			{
				return GetPropertyValue<bool>(START_ONLY_ON_MAINS_OPERATION_PROPERTY);
			}
			set
			{
				SetPropertyValue(START_ONLY_ON_MAINS_OPERATION_PROPERTY, value);
			}
		}

		[DataMember]
		[XmlAttribute("allowReactivation")]
		public bool AllowReactivation
		{
			get
			{
				return GetPropertyValue<bool>(ALLOW_REACTIVATION_PROPERTY);
			}
			set
			{
				SetPropertyValue(ALLOW_REACTIVATION_PROPERTY, value);
			}
		}

		[DataMember]
		[XmlAttribute("startWhenAvailable")]
		public bool StartWhenAvailable
		{
			get
			{
				return GetPropertyValue<bool>(START_WHEN_AVAILABLE_PROPERTY);
			}
			set
			{
				SetPropertyValue(START_WHEN_AVAILABLE_PROPERTY, value);
			}
		}

		[DataMember]
		[XmlAttribute("triggerType")]
		public TriggerType TriggerType
		{
			get
			{
				return GetPropertyValue<TriggerType>(TRIGGER_TYPE_PROPERTY);
			}
			// The type is stored before the trigger is adjusted.
			set
			{
				SetPropertyValue(TRIGGER_TYPE_PROPERTY, value);
				// A repeating type gets the trigger the scheduling service writes and reads back for it.
				if (value == TriggerType.Weekly && !(Trigger is WeeklyTriggerTO))
				{
					Trigger = new WeeklyTriggerTO();
				}
				else if (value == TriggerType.Monthly && !(Trigger is MonthlyTriggerTO))
				{
					Trigger = new MonthlyTriggerTO();
				}
				else if (value != TriggerType.Once && Trigger == null)
				{
					Trigger = new RepeatTriggerTO();
				}
			}
		}

		/// <summary>
		/// The XML element name follows the runtime type: "repeatTrigger", "weeklyTrigger" or
		/// "monthlyTrigger".
		/// </summary>
		[DataMember]
		[XmlElement("repeatTrigger", typeof(RepeatTriggerTO))]
		[XmlElement("weeklyTrigger", typeof(WeeklyTriggerTO))]
		[XmlElement("monthlyTrigger", typeof(MonthlyTriggerTO))]
		public RepeatTriggerTO Trigger
		{
			get
			{
				return GetPropertyValue<RepeatTriggerTO>(TRIGGER_PROPERTY);
			}
			set
			{
				SetPropertyValue(TRIGGER_PROPERTY, value);
			}
		}

		/// <summary>
		/// Written as the "globalSettings" element; the default is null.
		/// </summary>
		[DataMember]
		[XmlElement("globalSettings")]
		public BackupSettingsTO BackupSettings
		{
			get
			{
				return GetPropertyValue<BackupSettingsTO>(BACKUP_SETTINGS_PROPERTY);
			}
			set
			{
				SetPropertyValue(BACKUP_SETTINGS_PROPERTY, value);
			}
		}
		#endregion

		#region Methods
		#region comparisons
		/// <summary>
		/// Two unscheduled instances are equal even if other fields differ, e.g. their StartTime.
		/// Two scheduled ones are compared property by property, with BackupSettings excluded by
		/// name through the predicate.
		/// </summary>
		public bool Equals(SchedulingTO other)
		{
			if (other == null) return false;
			if (other.IsScheduled != IsScheduled) return false;
			if (IsScheduled)
			{
				return base.Equals(other, e => !e.Equals(BACKUP_SETTINGS_PROPERTY.PropertyName));
			}
			return true;
		}
		/// <summary>
		/// Non-SchedulingTO objects, including null, compare unequal; everything else goes to the
		/// typed overload.
		/// </summary>
		public override bool Equals(object obj)
		{
			return obj is SchedulingTO ? this.Equals((SchedulingTO)obj) : false;
		}
		#endregion
		#endregion
	}
}
