/*
 * Describes when and how a task sends a notification: mode, cause, To and Cc recipient lists,
 * subject and message, each kept in a registered property slot. For XML the recipient arrays are
 * ignored. They travel instead as semicolon-joined strings in the to and cc elements, whose
 * setters split, trim and drop blank entries. The data-contract serializer takes the arrays
 * directly. ToString renders the whole object as XML text.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml.Serialization;
using GardeNo.Transfer;
using GardeNo.Utilities.Extensions;

namespace GardeNo.HardlinkBackup.Engine.TO {
    /// <summary> Cause for the Notification </summary>
    [Serializable]
    [DataContract]
    [XmlRoot(ElementName = "notification")]
    public class NotificationsTO : AbstractDeepTO, IEquatable<NotificationsTO> {
        /// <summary> Notification mode </summary>
        public static readonly PropertyDefinition NOTIFICATION_MODE_PROPERTY =
            PropertyDefinition.Register<NotificationMode, NotificationsTO>(
                nameof(NotificationMode), NotificationMode.None);

        /// <summary> Notification cause </summary>
        public static readonly PropertyDefinition NOTIFICATION_CAUSE_PROPERTY =
            PropertyDefinition.Register<NotificationCause, NotificationsTO>(
                nameof(NotificationCause), NotificationCause.Always);

        /// <summary>
        /// Passed as the registered default of both recipient lists, so the defaults are an empty
        /// array rather than null.
        /// </summary>
        private static readonly string[] emptyStringArray = new string[0];

        /// <summary> Notification e-mail recipient </summary>
        public static readonly PropertyDefinition NOTIFICATION_E_MAIL_TO_PROPERTY =
            PropertyDefinition.Register<string[], NotificationsTO>(nameof(NotificationEMailTo), emptyStringArray, nameof(NotificationEMailToAsString));

        /// <summary> E-Mail CC </summary>
        public static readonly PropertyDefinition NOTIFICATION_E_MAIL_CC_PROPERTY =
            PropertyDefinition.Register<string[], NotificationsTO>(nameof(NotificationEMailCc),
                emptyStringArray, nameof(NotificationEMailCcAsString));
        
        /// <summary> E-Mail subject </summary>
        public static readonly PropertyDefinition NOTIFICATION_E_MAIL_SUBJECT_PROPERTY =
            PropertyDefinition.Register<string, NotificationsTO>(nameof(NotificationEMailSubject), null);
        
        /// <summary> E-Mail message </summary>
        public static readonly PropertyDefinition NOTIFICATION_E_MAIL_MESSAGE_PROPERTY =
            PropertyDefinition.Register<string, NotificationsTO>(nameof(NotificationEMailMessage), null);

        /// <summary> Notification mode </summary>
        [XmlAttribute("mode")]
        [DataMember]
        public NotificationMode NotificationMode {
            get => GetPropertyValue<NotificationMode>(NOTIFICATION_MODE_PROPERTY);
            set => SetPropertyValue(NOTIFICATION_MODE_PROPERTY, value);
        }

        /// <summary> Notification cause </summary>
        [XmlAttribute("cause")]
        [DataMember]
        public NotificationCause NotificationCause {
            get => GetPropertyValue<NotificationCause>(NOTIFICATION_CAUSE_PROPERTY);
            set => SetPropertyValue(NOTIFICATION_CAUSE_PROPERTY, value);
        }

        /// <summary>
        /// Excluded from XML so the recipient list is written once, through
        /// NotificationEMailToAsString.
        /// </summary>
        [XmlIgnore]
        [DataMember]
        public string[] NotificationEMailTo {
            get => GetPropertyValue<string[]>(NOTIFICATION_E_MAIL_TO_PROPERTY);
            set => SetPropertyValue(NOTIFICATION_E_MAIL_TO_PROPERTY, value);
        }

        [XmlElement(ElementName = "to", DataType = "string")]
        public string NotificationEMailToAsString {
            // Joins the To entries with ';', the same separator the setter splits on, so the text
            // round-trips.
            get => ArrayExtension.ToString(NotificationEMailTo, ";", null, null);
            set {
                // A null string yields an empty array and never reaches Split.
                if (value == null)
                    NotificationEMailTo = new string[0];
                else {
                    // Blank and whitespace-only parts are dropped and the rest trimmed. For
                    // example, " alpha ; ;beta" becomes ["alpha", "beta"].
                    var parts = value.Split(';');
                    var addresses = new System.Collections.Generic.List<string>();
                    foreach (var addr in parts)
                        if (!string.IsNullOrWhiteSpace(addr))
                            addresses.Add(addr.Trim());
                    NotificationEMailTo = addresses.ToArray();
                }
            } 
        }

        /// <summary>
        /// Cc follows the same pattern as To: the array is a data member, and XML uses the string
        /// form below.
        /// </summary>
        [DataMember]
        [XmlIgnore]
        public string[] NotificationEMailCc {
            get => GetPropertyValue<string[]>(NOTIFICATION_E_MAIL_CC_PROPERTY);
            set => SetPropertyValue(NOTIFICATION_E_MAIL_CC_PROPERTY, value);
        }

        [XmlElement(ElementName = "cc", DataType = "string")]
        public string NotificationEMailCcAsString {
            // Joins the Cc entries with ';', matching the split in the setter.
            get => ArrayExtension.ToString(NotificationEMailCc, ";", null, null);
            set {
                // A null string leaves Cc as an empty array, not null.
                if (value == null)
                    NotificationEMailCc = new string[0];
                else {
                    // Splits on ';', trims each part and skips empty ones, so trailing or doubled
                    // separators add no entry.
                    var parts = value.Split(';');
                    var addresses = new System.Collections.Generic.List<string>();
                    foreach (var addr in parts)
                        if (!string.IsNullOrWhiteSpace(addr))
                            addresses.Add(addr.Trim());
                    NotificationEMailCc = addresses.ToArray();
                }
            } 
        }

        /// <summary>
        /// Unlike the recipients, subject and message are one property for both serializers; their
        /// registered default is null.
        /// </summary>
        [DataMember]
        [XmlElement(ElementName = "subject", DataType = "string")]
        public string NotificationEMailSubject {
            get => GetPropertyValue<string>(NOTIFICATION_E_MAIL_SUBJECT_PROPERTY);
            set => SetPropertyValue(NOTIFICATION_E_MAIL_SUBJECT_PROPERTY, value);
        }

        [DataMember]
        [XmlElement(ElementName = "message", DataType = "string")]
        public string NotificationEMailMessage {
            get => GetPropertyValue<string>(NOTIFICATION_E_MAIL_MESSAGE_PROPERTY);
            set => SetPropertyValue(NOTIFICATION_E_MAIL_MESSAGE_PROPERTY, value);
        }

        public bool Equals(NotificationsTO other) {
            // Casting to object selects the base Equals(object) overload.
            return base.Equals((object)other);
        }

        public override string ToString() {
            StringBuilder stringBuilder = new StringBuilder();
            // The writer only appends to stringBuilder, which stays readable after the writer is
            // disposed.
            TextWriter textWriter = new StringWriter(stringBuilder);
            try {
                // A new serializer for NotificationsTO is built on every call.
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(NotificationsTO));
                xmlSerializer.Serialize(textWriter, this);
                // Close runs only if serialization succeeds; the finally block disposes the writer
                // on both paths.
                textWriter.Close();
            } finally {
                ((IDisposable)textWriter)?.Dispose();
            }
            // Returns whatever XML was written to the builder.
            return stringBuilder.ToString();
        }
    }
}
