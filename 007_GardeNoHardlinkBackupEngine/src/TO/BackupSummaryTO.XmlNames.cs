namespace GardeNo.HardlinkBackup.Engine.TO
{
    public partial class BackupSummaryTO
    {
        // XML names of the summary; a "startTime" attribute tells it from the version 2 layout
        public const string XML_ATTRIBUTE_START_TIME = "startTime";
        public const string XML_ATTRIBUTE_END_TIME = "endTime";
        public const string XML_ELEMENT_BACKUP_ERRORS = "errors";
        public const string XML_ELEMENT_ERROR_ENTRY_WARNING = "warning";
        public const string XML_ELEMENT_ERROR_ENTRY_ERROR = "error";
        public const string XML_ELEMENT_ERROR_ENTRY_FATAL = "fatal";
        public const string XML_ATTRIBUTE_TIME_OCCURRED = "time";
    }
}
