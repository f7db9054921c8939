using System.Resources;

namespace GardeNo.Utilities
{
	/// <summary>Texts of ByteUnitConverter (Strings.resx): the format "{0} {1}" and the unit names keyed by their identifiers.</summary>
	internal static class Strings
	{
		static ResourceManager resourceManager;

		internal static ResourceManager ResourceManager => resourceManager ?? (resourceManager = new ResourceManager("GardeNo.Utilities.Strings", typeof(Strings).Assembly));

		internal static string ByteUnitFormat => ResourceManager.GetString(nameof(ByteUnitFormat));
	}

	/// <summary>Texts of the library's own exceptions.</summary>
	public static class DefaultResources
	{
		public const string NotSupportedOperation = "The operation is not supported.";
		public const string OperationHasBeenAborted = "The operation has been aborted.";
		/// <summary>The licensor's DSA public key (XML). It is not part of this source, so every signature check fails.</summary>
		public const string PUBLIC_KEY = "";
	}

	/// <summary>Names and parameter keys of the progress tasks of a version bundle download.</summary>
	public static class Langstrings
	{
		public const string P_DOWNLOADING_VERSION_BUNDLE = nameof(P_DOWNLOADING_VERSION_BUNDLE);
		public const string P_DOWNLOADING_PART = nameof(P_DOWNLOADING_PART);
		public const string PK_FROM = nameof(PK_FROM);
		public const string PK_TO = nameof(PK_TO);
		public const string PK_URL = nameof(PK_URL);
		public const string PK_FILEPATH = nameof(PK_FILEPATH);
	}

	/// <summary>Brackets of the parameter part of a StringParameters text: "Message${Param1=Value1,...}".</summary>
	public static class ComSettings
	{
		public const string StringParameterPara1 = "${";
		public const string StringParameterPara2 = "}";
	}
}

namespace GardeNo.Utilities.Properties
{
	/// <summary>Texts of PropertyHelper's exceptions.</summary>
	internal static class Resources
	{
		internal const string PropertyUtilities_PathFailedOnNullValue = "The property path '{0}' cannot be followed on a null value.";
		internal const string PropertyUtilities_PathFailedOnNullProperty = "The property '{0}' cannot be reached: property '{1}' of {2} is null.";
		internal const string PropertyUtilities_PropertyNotExisting = "The property '{0}' does not exist on type {1}.";
	}
}
