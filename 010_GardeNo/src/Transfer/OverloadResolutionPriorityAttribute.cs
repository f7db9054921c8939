namespace System.Runtime.CompilerServices
{
	/// <summary>Compiler attribute (C# 13) that net48 lacks; used by PropertyDefinition.Register.</summary>
	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Property, Inherited = false)]
	internal sealed class OverloadResolutionPriorityAttribute : Attribute
	{
		public OverloadResolutionPriorityAttribute(int priority) => Priority = priority;
		public int Priority { get; }
	}
}
