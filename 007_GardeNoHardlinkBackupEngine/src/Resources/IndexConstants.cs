namespace GardeNo.HardlinkBackup.Engine
{
    /// <summary>
    /// XML names of the file index (Workers/Index/FileIndexReaderWriter), declared by the embedded
    /// fileindex.dtd; names as in Workers/Index/FileIndexBase.
    /// </summary>
    public static class ConfigConstants
    {
        public const string INDEX_ROOTNODE_NAME = "fileindex";
        public const string INDEX_DTD_ID = "-//GardeNo//DTD File Index//EN";
        public const string INDEX_DTD_FILENAME = "fileindex.dtd";
        public const string INDEX_YES = "true"; // read back by XmlReader.GetAttributeAsBool

        public const string INDEX_ATTRIBUTENAME_VERSION = "version";
        public const string INDEX_ATTRIBUTENAME_DATE = "creationDate";
        public const string INDEX_ATTRIBUTENAME_NAME = "name";
        public const string INDEX_ATTRIBUTENAME_EXTENDED = "extended";
        public const string INDEX_ATTRIBUTENAME_LENGTH = "length";
        public const string INDEX_ATTRIBUTENAME_SHA512 = "checksum";
        public const string INDEX_ATTRIBUTENAME_ALTERNATIVEDATASTREAMNAMES = "streams";
        public const string INDEX_ATTRIBUTENAME_SECURITYDESCRIPTOR = "security";
        public const string INDEX_ATTRIBUTENAME_LINKTARGET = "target";
        public const string INDEX_ATTRIBUTENAME_UNCHECK = "unchecked";
        public const string INDEX_ATTRIBUTENAME_WINDOWSATTRIBUTES = "attributes";
        public const string INDEX_ATTRIBUTENAME_MODIFICATIONTIME = "changed";
        public const string INDEX_ATTRIBUTENAME_CREATIONTIME = "created";

        // Stream names are joined by the separator; the escape character itself is doubled and a
        // separator inside a name is escaped: "a,b\c" -> "a\,b\\c".
        public const string INDEX_ALTERNATIVEDATASTREAMNAMES_SEP_SEP = ",";
        public const string INDEX_ALTERNATIVEDATASTREAMNAMES_SEP_ESCAPE = "\\";
        public const string INDEX_ALTERNATIVEDATASTREAMNAMES_SEP1_ESCAPE = "\\\\";
        public const string INDEX_ALTERNATIVEDATASTREAMNAMES_SEP2_ESCAPE = "\\,";
    }

    public static class IndexConstants
    {
        /// <summary>Name of the index file inside a backup set.</summary>
        public const string INDEX_FILE_NAME = "index.hbi";

        /// <summary>Suffix of an index being assembled before it replaces the old one.</summary>
        public const string NEW_INDEX = ".new";
    }

    public static class ResourceNames
    {
        /// <summary>
        /// The index DTD; FileIndexReaderWriter gives it to LocalRessourceXmlResolver as namespace
        /// and as alias target, so the manifest name is this name twice (see the .csproj).
        /// </summary>
        public const string INDEX_DTD_RESNAME = "fileindex.dtd";
    }
}
