using GardeNo.Utilities;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace GardeNo.HardlinkBackup.Engine.Compatibility.Version1.x.Engine {

    /// <summary>
    /// Contains informations about a previous backup operation.
    /// </summary>
    [Serializable()]
    [XmlRoot("backupset")]
    public class BackupSetInfo {

        /// <summary>Filename for storing this xml object.</summary>
        public const string BACKUPSETINFO_FILENAME = "backupset.hbs";

        /// <summary>
        /// Gets or sets the backup set format version.
        /// </summary>
        [XmlAttribute("version")]
        public string Version { get; set; }

        [XmlElement("backupdate")]
        public DateTime BackupDate { get; set; }

        [XmlElement("backupname")]
        public string BackupName { get; set; }

        [XmlElement("linkmode")]
        public BackupOptions.LinkModeEnum LinkMode { get; set; }


        /// <summary>
        /// Creates a new instance. Only for serialization.
        /// </summary>
        public BackupSetInfo() {
            var asmversion = AssemblyHelper.AssemblyVersion;
            Version = string.Format("{0}.{1}", asmversion.Major, asmversion.Minor);
            BackupDate = DateTime.Now;
        }

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="backupname">Name of the backup.</param>
        [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
        public BackupSetInfo(String backupname = null)
            : this() {
            BackupName = backupname;
        }

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        public BackupSetInfo(String backupname, DateTime backupDate)
            : this() {
            this.BackupName = backupname;
            this.BackupDate = backupDate;
        }

        /// <summary>
        /// Write this backup set info as XML to the given directory.
        /// </summary>
        /// <param name="dirPath">Directory where to write to.</param>
        public void WriteToDirectory(String dirPath) {
            ArgumentChecker.CheckNotNull(dirPath, "dirPath");
            if (!Directory.Exists(dirPath)) {
                if (File.Exists(dirPath)) {
                    throw new ArgumentException(string.Format("The given path {0} must point to an directory.", dirPath));
                }
                else {
                    try {
                        Directory.CreateDirectory(dirPath);
                    }
                    catch {
                        throw new ArgumentException(string.Format("Cannot create directory {0}.", dirPath));
                    }
                }
            }

            using (TextWriter w = new StreamWriter(Path.Combine(dirPath, BACKUPSETINFO_FILENAME), false, Encoding.UTF8)) {
                XmlSerializer ser = new XmlSerializer(typeof(BackupSetInfo));
                ser.Serialize(w, this);
                w.Close();
            }
        }

        /// <summary>
        /// Reads the XML file created by <see cref="WriteToDirectory"/> in the given backup set directory.
        /// </summary>
        /// <param name="dirPath">Directory to read from.</param>
        /// <returns>Information about the backup task stored in the given directory or <code>null</code> if
        /// the directory does not contain valid data.</returns>
        public static BackupSetInfo ReadFromDirectory(string dirPath) {
            ArgumentChecker.CheckNotNull(dirPath, "dirPath");
            string xmlfile = Path.Combine(dirPath, BACKUPSETINFO_FILENAME);
            if (!Directory.Exists(dirPath) || !File.Exists(xmlfile)) {
                return null;
            }

            using (TextReader w = new StreamReader(xmlfile)) {
                try {
                    XmlSerializer ser = new XmlSerializer(typeof(BackupSetInfo));
                    BackupSetInfo info = (BackupSetInfo)ser.Deserialize(w);
                    w.Close();
                    return info;
                }
                catch {
                    return null;
                }
            }
        }

    }
}
