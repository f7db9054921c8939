/*
 * Keeps a list of e-mail configurations keyed by user name, with the entry named ALL_USERS acting
 * as the default. The list is persisted as XML in a file under
 * BackupSetCache.HardlinkBackupDataDir. Setting options for a user either updates that user's
 * entry or adds a new one, and then immediately writes the whole object through
 * FileSystem.Instance. Lookups fall back from a user's entry to the default entry. Read and Write
 * turn every failure into a new empty object or a false result instead of letting an exception
 * escape.
 */
using GardeNo.IO.FileAccess;
using GardeNo.Transfer;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.HardlinkBackup.Engine.TO;
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Xml.Serialization;

namespace GardeNo.HardlinkBackup.Engine.Options {
    [Serializable, XmlRoot(ElementName = "notificationSettings"), DataContract]
    public class NotificationSettingsTO : AbstractDeepTO {
        /// <summary>
        /// Reserved user key for the default configuration. GetEMailConfiguration also maps a null
        /// or empty user name to this key.
        /// </summary>
        public const string ALL_USERS = "_all";

        public const string SETTINGS_FILENAME = "notifications.set";

        /// <summary>
        /// The default is an empty array, so on a new object the FirstOrDefault lookups below
        /// simply find nothing.
        /// </summary>
        public static readonly PropertyDefinition EMAIL_OPTIONS_PROPERTY = PropertyDefinition.Register<EMailUserOptionsTO[], NotificationSettingsTO>($"{nameof(EMailOptions)}", new EMailUserOptionsTO[0]);

        #region Serializable members
        /// <summary>
        /// Serialized as an emailsettings element that holds one emailsetting element per entry.
        /// </summary>
        [XmlArray(ElementName = "emailsettings"), XmlArrayItem(ElementName = "emailsetting", Type = typeof(EMailUserOptionsTO)), DataMember]
        public EMailUserOptionsTO[] EMailOptions {
            get => GetPropertyValue<EMailUserOptionsTO[]>(EMAIL_OPTIONS_PROPERTY);
            set => SetPropertyValue(EMAIL_OPTIONS_PROPERTY, value);
        }

        /// <summary>
        /// One list entry: a user key, which defaults to ALL_USERS, plus the options that apply to
        /// that user.
        /// </summary>
        [Serializable, XmlRoot(ElementName = "emailuseroptions"), DataContract]
        public class EMailUserOptionsTO : AbstractDeepTO {
            public static readonly PropertyDefinition USER_PROPERTY = PropertyDefinition.Register<string, EMailUserOptionsTO>($"{nameof(User)}", ALL_USERS);
            public static readonly PropertyDefinition OPTIONS_PROPERTY = PropertyDefinition.Register<EMailOptionsTO, EMailUserOptionsTO>($"{nameof(Options)}", () => new EMailOptionsTO());

            [XmlAttribute("user"), DataMember]
            public string User {
                get => GetPropertyValue<string>(USER_PROPERTY);
                set => SetPropertyValue(USER_PROPERTY, value);
            }

            [XmlElement("options"), DataMember]
            public EMailOptionsTO Options {
                get => GetPropertyValue<EMailOptionsTO>(OPTIONS_PROPERTY);
                set => SetPropertyValue(OPTIONS_PROPERTY, value);
            }
        }
        #endregion

        public NotificationSettingsTO() : base() { }

        /// <summary>
        /// Sets the default EMail options as a copy of the specified options.
        /// </summary>
        public bool SetEMailOptionsDefault(EMailOptionsTO options) {
            return SetEMailOptionsForUser(ALL_USERS, options);
        }

        /// <summary>
        /// Sets the EMail options for the specified user as a copy of the specified options.
        /// </summary>
        public bool SetEMailOptionsForUser(string username, EMailOptionsTO options) {
            string u = username;
            ArgumentChecker.CheckNotNull(u, nameof(username));
            ArgumentChecker.CheckNotNull(options, nameof(options));

            // Matching uses string.Equals, which is ordinal and case sensitive, so two names that
            // differ only in case get separate entries.
            var configuration = EMailOptions.FirstOrDefault(e => e.User.Equals(u));
            if (configuration == null) {
                // When the user has no entry yet, a new one is built and the array is replaced
                // with the result of the Add extension.
                EMailOptions = EMailOptions.Add(new EMailUserOptionsTO() { User = u, Options = options }, -1);
            }
            else {
                // An existing entry keeps its place in the list; only its options are replaced.
                configuration.Options = options;
            }
            // The return value only reports whether saving succeeded. The change made in memory
            // remains even when Write returns false.
            return Write(FileSystem.Instance);
        }

        /// <summary>
        /// Returns the email configuration to be used for the specified user.
        /// </summary>
        /// <param name="username">user whose configuration is looked up; the default configuration is used if no specialized configuration is found</param>
        public EMailOptionsTO GetEMailConfiguration(string username, out bool userSpecific) {
            // A null or empty name is treated as a request for the default entry.
            string s = string.IsNullOrEmpty(username) ? ALL_USERS : username;

            // The user lookup is skipped for the default key, so passing ALL_USERS explicitly also
            // yields userSpecific false.
            EMailUserOptionsTO configuration = s.Equals(ALL_USERS) ? null : EMailOptions.FirstOrDefault(e => e.User.Equals(username));
            if (configuration == null) {
                // Falls back to the default entry, and returns null if that entry is missing too.
                // For example, a user with no entry of their own gets the _all options and
                // userSpecific false.
                configuration = EMailOptions.FirstOrDefault(e => e.User.Equals(ALL_USERS));
                userSpecific = false;
                return configuration?.Options;
            }
            userSpecific = true;
            return configuration.Options;
        }

        public override string ToString() {
            StringBuilder output = new StringBuilder();
            using (TextWriter tw = new StringWriter(output)) {
                XmlSerializer s = new XmlSerializer(typeof(NotificationSettingsTO));
                s.Serialize(tw, this);
                tw.Close();
            }
            return output.ToString();
        }

        public static NotificationSettingsTO Read(IFileAccessBasicRead fileAccess) {
            try {
                // The settings file lies directly in the backup data directory under the fixed
                // name notifications.set.
                string file = PathUtilities.CombinePaths(BackupSetCache.HardlinkBackupDataDir, SETTINGS_FILENAME);
                if (fileAccess.FileExists(file)) {
                    using (TextReader tr = new StreamReader(fileAccess.OpenRead(file))) {
                        XmlSerializer s = new XmlSerializer(typeof(NotificationSettingsTO));
                        return (NotificationSettingsTO)s.Deserialize(tr);
                    }
                }
            }
            catch {
                // Any failure, such as an unreadable file or malformed XML, yields an empty
                // object. The next Write then replaces that file.
                return new NotificationSettingsTO();
            }
            // A missing file also yields an empty object, which has no default entry.
            return new NotificationSettingsTO();
        }

        public bool Write(IFileAccessBasic fileAccess) {
            try {
                string file = PathUtilities.CombinePaths(
                    BackupSetCache.HardlinkBackupDataDir,
                    SETTINGS_FILENAME
                );

                // The data directory must exist before the file can be opened. An existing file at
                // that path is treated as an error.
                string parent = PathUtilities.GetParentPath(file);
                if (!fileAccess.DirectoryExists(parent)) {
                    if (fileAccess.FileExists(parent)) {
                        // This exception and the one below are caught by the outer catch, so a
                        // caller only sees Write return false.
                        throw new ArgumentException(string.Format(Properties.Resources.Engine_ConfigDir_0_IsFileNotDirectory, parent));
                    }
                    else {
                        try {
                            fileAccess.CreateDirectory(parent);
                        }
                        catch {
                            throw new ArgumentException(string.Format(Properties.Resources.Engine_ConfigDir_0_does_not_exist_and_cannot_be_created, parent));
                        }
                    }
                }

                // FileMode.Create replaces any existing file, and the XML is written with UTF-8
                // encoding.
                using (TextWriter tw = new StreamWriter(fileAccess.Open(file, FileMode.Create, System.IO.FileAccess.Write), Encoding.UTF8)) {
                    XmlSerializer s = new XmlSerializer(typeof(NotificationSettingsTO));
                    s.Serialize(tw, this);
                }

                return true;
            }
            catch {
                return false;
            }
        }
    }
}
