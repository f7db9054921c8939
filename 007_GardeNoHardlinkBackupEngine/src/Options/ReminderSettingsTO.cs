/*
 * Holds the list of reminders and persists it as XML in a fixed file inside the hardlink backup
 * data directory. Read loads that file and falls back to an empty settings object when the file is
 * missing or cannot be read or parsed. Write creates the directory if needed and overwrites the
 * file. SetReminder keeps one entry per backup-definition path by dropping matches before
 * appending.
 */
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.IO.FileAccess;
using GardeNo.Transfer;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Xml.Serialization;

namespace GardeNo.HardlinkBackup.Engine.Options
{

    [Serializable, DataContract, XmlRoot(ElementName = "reminderSettings")]
    public class ReminderSettingsTO : AbstractDeepTO
    {
        public const string REMINDER_FILENAME = "reminders.set";

        /// <summary>
        /// Registered with an empty array as its default, so Reminders can be filtered before any
        /// reminder has been set.
        /// </summary>
        public static readonly PropertyDefinition REMINDERS_PROPERTY =
            PropertyDefinition.Register<ReminderTO[], ReminderSettingsTO>("reminders", new ReminderTO[0]);

        [DataMember, XmlArray(ElementName = "reminders"), XmlArrayItem(ElementName = "reminder", Type = typeof(ReminderTO))]
        public ReminderTO[] Reminders
        {
            get { return GetPropertyValue<ReminderTO[]>(REMINDERS_PROPERTY); }
            set { SetPropertyValue(REMINDERS_PROPERTY, value); }
        }

        public void SetReminder(ReminderTO reminder, bool caseSensitivePath = false)
        {
            ArgumentChecker.CheckNotNull(reminder, "reminder");

            // Every existing reminder whose HBDFile matches the new one is removed, and then the
            // new one is appended. By default the match ignores case, so with 'C:\Sets\a.hbd'
            // stored, passing 'c:\sets\A.hbd' replaces it. The result is assigned back through the
            // property rather than changing the array in place.
            Reminders = Reminders.Where(e => !e.HBDFile.Equals(reminder.HBDFile, caseSensitivePath ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase)).ToArray().
                Add(reminder);
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            using (TextWriter oWriter = new StringWriter(sb))
            {
                XmlSerializer oSerializer = new XmlSerializer(typeof(ReminderSettingsTO));
                oSerializer.Serialize(oWriter, this);
                oWriter.Close();
            }
            return sb.ToString();
        }

        public static ReminderSettingsTO Read(IFileAccessBasicRead fileAccess)
        {
            try
            {
                string file = PathUtilities.CombinePaths(BackupSetCache.HardlinkBackupDataDir, REMINDER_FILENAME);
                // A missing file is not an error: callers get an empty settings object, the same
                // as on any exception below.
                if (!fileAccess.FileExists(file)) return new ReminderSettingsTO();

                using (TextReader oReader = new StreamReader(fileAccess.OpenRead(file, System.IO.FileShare.Read)))
                {
                    XmlSerializer oDeserializer = new XmlSerializer(typeof(ReminderSettingsTO));
                    return (ReminderSettingsTO)oDeserializer.Deserialize(oReader);
                }
            }
            catch
            {
                return new ReminderSettingsTO();
            }
        }

        public bool Write(IFileAccessBasic fileAccess)
        {
            try
            {
                string file = PathUtilities.CombinePaths(BackupSetCache.HardlinkBackupDataDir, REMINDER_FILENAME);

                string dataDir = PathUtilities.GetParentPath(file);
                if (!fileAccess.DirectoryExists(dataDir))
                {
                    // A file occupying the directory path, or a failed create, raises
                    // ArgumentException, which the outer catch turns into a false result.
                    if (fileAccess.FileExists(dataDir)) throw new ArgumentException(string.Format("'{0}' is not a directory.", dataDir));

                    try { fileAccess.CreateDirectory(dataDir); }
                    catch { throw new ArgumentException(string.Format("Cannot create directory '{0}'.", dataDir)); }
                }

                // FileMode.Create truncates an existing file, and FileShare.None keeps other
                // readers out while the XML is written as UTF-8.
                using (TextWriter oWriter = new StreamWriter(fileAccess.Open(file, FileMode.Create, System.IO.FileAccess.Write, FileShare.None), Encoding.UTF8))
                {
                    XmlSerializer oSerializer = new XmlSerializer(typeof(ReminderSettingsTO));
                    oSerializer.Serialize(oWriter, this);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
