namespace GardeNo.HardlinkBackup.Engine.TO
{
    public partial class BackupSetHbsTO
    {
        // XML names of backupset.hbs (root and children as the version 2 files name them)
        public const string XML_ELEMENT = "backupset";
        public const string XML_ATTRIBUTE_NAMESPACE = "xmlns";
        public const string XML_ELEMENT_ID = "id";
        public const string XML_ELEMENT_DATE = "date";
        public const string XML_ELEMENT_NAME = "name";
        public const string XML_ELEMENT_MODE = "mode";
        public const string XML_ELEMENT_STATUS = "status";
        public const string XML_ELEMENT_MANAGE = "manage";
        public const string XML_ELEMENT_DIRECTORY = "directory";
        public const string XML_ELEMENT_LOGFILE = "logfile";
        public const string XML_ELEMENT_SUMMARY = "summary";
        public const string XML_ELEMENT_DEFINITION = "definition";

        /// <summary>Guid.ToString format of the id: 32 digits separated by hyphens.</summary>
        public const string XML_STRING_FORMAT_GUID = "D";
    }
}
