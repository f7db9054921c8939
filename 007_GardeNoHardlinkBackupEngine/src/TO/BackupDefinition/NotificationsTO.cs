/*
 * Describes when a backup notification goes out and where it goes: a mode, a cause, To and Cc
 * recipient lists, and an e-mail subject and message, all stored through the property-definition
 * base. The recipient arrays are data-contract members, but XML sees them only through the
 * matching string properties, which join the list on write and split, trim and filter it on read.
 * ToString renders the whole object with XmlSerializer, so its text follows the XML attributes
 * declared here.
 */
using System;
using System.Collections.Generic;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using GardeNo.Transfer.EventsAndExceptions;
using GardeNo.Transfer;

namespace GardeNo.HardlinkBackup.Engine.TO.BackupDefinition
{
	[Serializable]
	[DataContract]
	[XmlRoot("notification")]
	/// <summary>
	/// Contains information distribution behavior after backup (success, errors, manual...)
	/// and what to do by notification (e-mail, ...).
	/// </summary>
	public class NotificationsTO: AbstractDeepTO, IEquatable<NotificationsTO>
	{
		public NotificationsTO()
		{
		}

		/// <summary>
		/// One zero-length array is the default for both recipient lists; with no elements, nothing
		/// can be written into it through either list.
		/// </summary>
		private static readonly string[] emptyStringArray = new string[] { };


		#region Properties
		/// <summary>Field property definition</summary>
		public static readonly PropertyDefinition NOTIFICATION_MODE_PROPERTY = PropertyDefinition.Register<NotificationMode, NotificationsTO>("NotificationMode", NotificationMode.None);
		/// <summary>Field property definition</summary>
		public static readonly PropertyDefinition NOTIFICATION_CAUSE_PROPERTY = PropertyDefinition.Register<NotificationCause, NotificationsTO>("NotificationCause", NotificationCause.Always);
		/// <summary>Field property definition</summary>
		public static readonly PropertyDefinition NOTIFICATION_E_MAIL_TO_PROPERTY = PropertyDefinition.Register<string[], NotificationsTO>("NotificationEMailTo", emptyStringArray, "notification-e-mail-to-as-string");
		/// <summary>Field property definition</summary>
		public static readonly PropertyDefinition NOTIFICATION_E_MAIL_CC_PROPERTY = PropertyDefinition.Register<string[], NotificationsTO>("NotificationEMailCc", emptyStringArray, "notification-e-mail-cc-as-string");
		/// <summary>Field property definition</summary>
		public static readonly PropertyDefinition NOTIFICATION_E_MAIL_SUBJECT_PROPERTY = PropertyDefinition.Register<string, NotificationsTO>("NotificationEMailSubject", (string)null);
		/// <summary>Field property definition</summary>
		public static readonly PropertyDefinition NOTIFICATION_E_MAIL_MESSAGE_PROPERTY = PropertyDefinition.Register<string, NotificationsTO>("NotificationEMailMessage", (string)null);

		/// <summary>
		/// Serialized as the "mode" attribute; the default is NotificationMode.None.
		/// </summary>
		[DataMember]
		[XmlAttribute("mode")]
		public NotificationMode NotificationMode
		{
			get
			{
				return GetPropertyValue<NotificationMode>(NOTIFICATION_MODE_PROPERTY);
			}
			set
			{
				SetPropertyValue(NOTIFICATION_MODE_PROPERTY, value);
			}
		}

		/// <summary>
		/// Serialized as the "cause" attribute; the default is NotificationCause.Always.
		/// </summary>
		[DataMember]
		[XmlAttribute("cause")]
		public NotificationCause NotificationCause
		{
			get
			{
				return GetPropertyValue<NotificationCause>(NOTIFICATION_CAUSE_PROPERTY);
			}
			set
			{
				SetPropertyValue(NOTIFICATION_CAUSE_PROPERTY, value);
			}
		}

		/// <summary>
		/// XML ignores this array; the "to" element goes through NotificationEMailToAsString.
		/// </summary>
		[DataMember]
		[XmlIgnore]
		public string[] NotificationEMailTo
		{
			get
			{
				return GetPropertyValue<string[]>(NOTIFICATION_E_MAIL_TO_PROPERTY);
			}
			set
			{
				SetPropertyValue(NOTIFICATION_E_MAIL_TO_PROPERTY, value);
			}
		}

		[XmlElement(ElementName="to", DataType="string")]
		public string NotificationEMailToAsString
		{
			get
			{
				// Joins the recipients with NotificationSettings.RECEIPIENT_LIST_SEPARATOR through
				// the string-array ToString extension.
				return NotificationEMailTo.ToString(NotificationSettings.RECEIPIENT_LIST_SEPARATOR, null, null);
			}
			set
			{
				if (value != null)
				{
					// The split uses only ';'. Blank entries are dropped and the rest are trimmed,
					// e.g. "a; ;b " becomes ["a", "b"].
					string[] addresses = value.Split(';');
					List<string> trimAddresses = new List<string>();

					for (int i = 0; i < addresses.Length; i++)
					{
						if (!string.IsNullOrWhiteSpace(addresses[i]))
						{
							trimAddresses.Add(addresses[i].Trim());
						}
					}
					NotificationEMailTo = trimAddresses.ToArray();
				}
				else
				{
					// Null input stores an empty array, so reading an XML file without this
					// element never leaves the list null.
					NotificationEMailTo = new string[0];
				}
			}
		}

		/// <summary>
		/// Same split between the array and the XML string form as for the To list, with the "cc"
		/// element.
		/// </summary>
		[DataMember]
		[XmlIgnore]
		public string[] NotificationEMailCc
		{
			get
			{
				return GetPropertyValue<string[]>(NOTIFICATION_E_MAIL_CC_PROPERTY);
			}
			set
			{
				SetPropertyValue(NOTIFICATION_E_MAIL_CC_PROPERTY, value);
			}
		}

		[XmlElement(ElementName = "cc", DataType = "string")]
		public string NotificationEMailCcAsString
		{
			get
			{
				// Joins with the same separator as the To list.
				return NotificationEMailCc.ToString(NotificationSettings.RECEIPIENT_LIST_SEPARATOR, null, null);
			}
			set
			{
				if (value != null)
				{
					// Same parsing as the To setter: split on ';', skip blank entries, trim the
					// rest.
					string[] addresses = value.Split(';');
					List<string> trimAddresses = new List<string>();

					for (int i = 0; i < addresses.Length; i++)
					{
						if (!string.IsNullOrWhiteSpace(addresses[i]))
						{
							trimAddresses.Add(addresses[i].Trim());
						}
					}
					NotificationEMailCc = trimAddresses.ToArray();
				}
				else
				{
					// Null input stores an empty array, as for the To list.
					NotificationEMailCc = new string[0];
				}
			}
		}

		/// <summary>
		/// Subject and message default to null and are written as XML elements, not attributes.
		/// </summary>
		[DataMember]
		[XmlElement(ElementName="subject", DataType="string")]
		public string NotificationEMailSubject
		{
			get
			{
				return GetPropertyValue<string>(NOTIFICATION_E_MAIL_SUBJECT_PROPERTY);
			}
			set
			{
				SetPropertyValue(NOTIFICATION_E_MAIL_SUBJECT_PROPERTY, value);
			}
		}

		[DataMember]
		[XmlElement(ElementName="message", DataType="string")]
		public string NotificationEMailMessage
		{
			get
			{
				return GetPropertyValue<string>(NOTIFICATION_E_MAIL_MESSAGE_PROPERTY);
			}
			set
			{
				SetPropertyValue(NOTIFICATION_E_MAIL_MESSAGE_PROPERTY, value);
			}
		}
		#endregion

		#region IEquatable<NotificationsTO> Member

		/// <summary>
		/// The cast to object picks the Equals(object) overload, so the deep base decides equality.
		/// </summary>
		public bool Equals(NotificationsTO other)
		{
			return base.Equals((object)other);
		}

		#endregion

		#region ToString()
		/// <summary>
		/// A new XmlSerializer is built on each call. The output is the "notification" XML
		/// document, with recipients in their joined string form.
		/// </summary>
		public override string ToString()
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			using (System.IO.TextWriter writer = new System.IO.StringWriter(sb))
			{
				System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(NotificationsTO));
				serializer.Serialize(writer, this);
				writer.Close();
			}
			return sb.ToString();
		}
		#endregion
	}
}
