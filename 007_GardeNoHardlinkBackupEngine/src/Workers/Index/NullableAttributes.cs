namespace System.Diagnostics.CodeAnalysis
{
	// The nullability annotations FileIndexReaderWriter uses; .NET Framework 4.8 lacks them.
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.Property)]
	internal sealed class DisallowNullAttribute : Attribute { }

	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.ReturnValue)]
	internal sealed class MaybeNullAttribute : Attribute { }
}
