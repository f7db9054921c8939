namespace GardeNo.HardlinkBackup.Engine.Workers
{
	/// <summary>Names of the index files in a backup set.</summary>
	public static class IndexConstants
	{
		public const string INDEX_FILE_NAME = Index.FileIndexReaderWriter.DEFAULT_INDEX_FILENAME;
		/// <summary>Suffix of an index file while it is assembled.</summary>
		public const string NEW_INDEX = ".new";
	}

	/// <summary>Element and attribute names of the index XML (see fileindex.dtd).</summary>
	public static class ConfigConstants
	{
		public const string INDEX_ROOTNODE_NAME = "fileindex";
		public const string INDEX_DTD_ID = "-//FileIndex//DTD 1.0//EN";
		public const string INDEX_DTD_FILENAME = "fileindex.dtd";
		public const string INDEX_ATTRIBUTENAME_VERSION = "version";
		public const string INDEX_ATTRIBUTENAME_DATE = "creationDate";
		public const string INDEX_ATTRIBUTENAME_NAME = "name";
		public const string INDEX_ATTRIBUTENAME_EXTENDED = "extended";
		public const string INDEX_ATTRIBUTENAME_LENGTH = "length";
		public const string INDEX_ATTRIBUTENAME_SHA512 = "sha512";
		public const string INDEX_ATTRIBUTENAME_ALTERNATIVEDATASTREAMNAMES = "streams";
		public const string INDEX_ATTRIBUTENAME_SECURITYDESCRIPTOR = "security";
		public const string INDEX_ATTRIBUTENAME_LINKTARGET = "target";
		public const string INDEX_ATTRIBUTENAME_UNCHECK = "unchecked";
		public const string INDEX_ATTRIBUTENAME_WINDOWSATTRIBUTES = "attributes";
		public const string INDEX_ATTRIBUTENAME_MODIFICATIONTIME = "modified";
		public const string INDEX_ATTRIBUTENAME_CREATIONTIME = "created";
		public const string INDEX_YES = "true";
		/// <summary>Stream names are joined by SEP_SEP; a literal separator or escape is escaped with SEP_ESCAPE.</summary>
		public const string INDEX_ALTERNATIVEDATASTREAMNAMES_SEP_SEP = ",";
		public const string INDEX_ALTERNATIVEDATASTREAMNAMES_SEP_ESCAPE = "\\";
		public const string INDEX_ALTERNATIVEDATASTREAMNAMES_SEP1_ESCAPE = "\\\\";
		public const string INDEX_ALTERNATIVEDATASTREAMNAMES_SEP2_ESCAPE = "\\,";
	}

	/// <summary>Manifest names of embedded resources.</summary>
	public static class ResourceNames
	{
		public const string INDEX_DTD_RESNAME = "GardeNo.HardlinkBackup.Engine.Workers.Index.fileindex.dtd";
	}
}

namespace System.Diagnostics.CodeAnalysis
{
	// The nullability annotations FileIndexReaderWriter uses; .NET Framework 4.8 lacks them.
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.Property)]
	internal sealed class DisallowNullAttribute : Attribute { }

	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.ReturnValue)]
	internal sealed class MaybeNullAttribute : Attribute { }
}
