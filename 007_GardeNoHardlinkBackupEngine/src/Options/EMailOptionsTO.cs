/*
 * Carries SMTP settings as values backed by property definitions, serializable either as XML
 * attributes on an email element or as a data contract. The password is held only in encrypted
 * form: SMTPPassword encrypts on set and decrypts on get through StringUtilities, and only the
 * encrypted text is serialized. Toggling SMTPSSL also moves the port between 25 and 587, but only
 * when the port is on the standard value for the other mode. IsEMailEnabled reports whether enough
 * is set for sending to be considered configured.
 */
using System;
using System.Xml.Serialization;

using GardeNo.Transfer;
using GardeNo.Utilities;
using System.Text;
using System.IO;
using System.Runtime.Serialization;

namespace GardeNo.HardlinkBackup.Engine.Options {
    /// <summary>
    /// Transfer object containing e-mail configuration.
    /// </summary>
    [Serializable, DataContract, XmlRoot(ElementName = "email")]
    public class EMailOptionsTO : AbstractDeepTO, IEquatable<EMailOptionsTO> {
        /// <summary>
        /// Server, user and address were tagged with an AllNotNull validator and the encrypted
        /// password with OnlyHexChars; PropertyDefinition has no validators, so the tags are left out.
        /// </summary>
        public static readonly PropertyDefinition SMTP_SERVER_PROPERTY          = PropertyDefinition.Register<string, EMailOptionsTO>($"{nameof(SMTPServer)}", null);
        /// <summary>
        /// Port 25 is the default, which matches SMTPSSL defaulting to false; the SMTPSSL setter
        /// relies on this pairing.
        /// </summary>
        public static readonly PropertyDefinition SMTP_PORT_PROPERTY            = PropertyDefinition.Register<int, EMailOptionsTO>($"{nameof(SMTPPort)}", 25);
        public static readonly PropertyDefinition SMTPSSL_PROPERTY              = PropertyDefinition.Register<bool, EMailOptionsTO>($"{nameof(SMTPSSL)}", false);
        public static readonly PropertyDefinition SMTP_USER_PROPERTY            = PropertyDefinition.Register<string, EMailOptionsTO>($"{nameof(SMTPUser)}", null);
        public static readonly PropertyDefinition E_MAIL_ADDRESS_PROPERTY       = PropertyDefinition.Register<string, EMailOptionsTO>($"{nameof(EMailAddress)}", null);
        public static readonly PropertyDefinition SMTP_PASSWORD_ENCRYPTED_PROPERTY = PropertyDefinition.Register<string, EMailOptionsTO>($"{nameof(SMTPPasswordEncrypted)}", null);

        [XmlAttribute(nameof(SMTPServer)), DataMember]
        public string SMTPServer {
            get => GetPropertyValue<string>(SMTP_SERVER_PROPERTY);
            set => SetPropertyValue(SMTP_SERVER_PROPERTY, value);
        }

        [XmlAttribute(nameof(SMTPPort)), DataMember]
        public int SMTPPort {
            get => GetPropertyValue<int>(SMTP_PORT_PROPERTY);
            set => SetPropertyValue(SMTP_PORT_PROPERTY, value);
        }

        [XmlAttribute(nameof(SMTPSSL)), DataMember]
        public bool SMTPSSL {
            get => GetPropertyValue<bool>(SMTPSSL_PROPERTY);
            set {
                // The comparison is made before storing, because after SetPropertyValue the getter
                // would already return the new value.
                bool changed = SMTPSSL != value;
                SetPropertyValue(SMTPSSL_PROPERTY, value);
                // Assigning the value the property already has leaves the port untouched.
                if (!changed) {
                    return;
                }
                // Only the standard ports are swapped. With SSL off and port 25, turning SSL on
                // gives 587, and turning it off again gives 25. A custom port such as 465 stays as
                // it is in both directions.
                if (value) {
                    if (SMTPPort == 25) {
                        SMTPPort = 587;
                    }
                }
                else {
                    if (SMTPPort == 587) {
                        SMTPPort = 25;
                    }
                }
            }
        }

        [XmlAttribute(nameof(SMTPUser)), DataMember]
        public string SMTPUser {
            get => GetPropertyValue<string>(SMTP_USER_PROPERTY);
            set => SetPropertyValue(SMTP_USER_PROPERTY, value);
        }

        [XmlAttribute(nameof(EMailAddress)), DataMember]
        public string EMailAddress {
            get => GetPropertyValue<string>(E_MAIL_ADDRESS_PROPERTY);
            set => SetPropertyValue(E_MAIL_ADDRESS_PROPERTY, value);
        }

        [XmlIgnore]
        public string SMTPPassword {
            // This property stores nothing itself: reads and writes go through
            // SMTPPasswordEncrypted, so plain text never enters the property store or the XML.
            get => StringUtilities.DecryptString(SMTPPasswordEncrypted, false);
            set => SMTPPasswordEncrypted = StringUtilities.EncryptString(value, false);
        }

        /// <summary>
        /// The XML attribute is named SMTPPassword even though it holds the encrypted text.
        /// </summary>
        [XmlAttribute(nameof(SMTPPassword)), DataMember]
        public string SMTPPasswordEncrypted {
            get => GetPropertyValue<string>(SMTP_PASSWORD_ENCRYPTED_PROPERTY);
            set => SetPropertyValue(SMTP_PASSWORD_ENCRYPTED_PROPERTY, value);
        }

        [XmlIgnore]
        public bool IsEMailEnabled => !string.IsNullOrEmpty(SMTPServer) && !string.IsNullOrEmpty(EMailAddress);

        #region IEquatable

        public bool Equals(EMailOptionsTO other) {
            return base.Equals(other);
        }
        #endregion

        /// <summary>
        /// Renders the object as XML with root email, where each property not marked XmlIgnore
        /// becomes an attribute.
        /// </summary>
        public override string ToString() {
            StringBuilder output = new StringBuilder();
            using (TextWriter tw = new StringWriter(output)) {
                XmlSerializer s = new XmlSerializer(typeof(EMailOptionsTO));
                s.Serialize(tw, this);
            }
            return output.ToString();
        }
    }
}
