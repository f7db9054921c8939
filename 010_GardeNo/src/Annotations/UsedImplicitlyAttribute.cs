/*
 * Declares two marker attributes that hold data and do nothing else: UsedImplicitlyAttribute keeps
 * a use-kind flag and a target flag, and ValueProviderAttribute keeps a name. Both carry
 * Conditional("JETBRAINS_ANNOTATIONS"), so the compiler emits their applications into metadata
 * only where that symbol is defined at the place they are applied.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using JetBrains.Annotations;

namespace GardeNo.Annotations
{
	#region Annotation definitions

	/// <summary>
	/// Should be used on attributes and causes ReSharper to not mark symbols marked with such attributes
	/// as unused (as well as by other usage inspections)
	/// </summary>
	[AttributeUsage(AttributeTargets.All)]
	[Conditional("JETBRAINS_ANNOTATIONS")]
	public sealed class UsedImplicitlyAttribute : Attribute
	{
		/// <summary>
		/// Uses Default for both flags by delegating to the two-argument constructor, which is the
		/// only one that assigns the properties.
		/// </summary>
		public UsedImplicitlyAttribute()
			: this(ImplicitUseKindFlags.Default, ImplicitUseTargetFlags.Default) { }

		/// <summary>
		/// Keeps the given use-kind flags and sets the target flags to Default.
		/// </summary>
		public UsedImplicitlyAttribute([NotNull] ImplicitUseKindFlags useKindFlags)
			: this(useKindFlags, ImplicitUseTargetFlags.Default) { }

		/// <summary>
		/// Keeps the given target flags and sets the use-kind flags to Default.
		/// </summary>
		public UsedImplicitlyAttribute([NotNull] ImplicitUseTargetFlags targetFlags)
			: this(ImplicitUseKindFlags.Default, targetFlags) { }

		public UsedImplicitlyAttribute([NotNull] ImplicitUseKindFlags useKindFlags, [NotNull] ImplicitUseTargetFlags targetFlags)
		{
			UseKindFlags = useKindFlags;
			TargetFlags = targetFlags;
		}

		/// <summary>
		/// The private setters mean both flag values are fixed once the constructor has run.
		/// </summary>
		[UsedImplicitly]
		public ImplicitUseKindFlags UseKindFlags { get; private set; }

		[UsedImplicitly]
		public ImplicitUseTargetFlags TargetFlags { get; private set; }
	}

	/// <summary>
	/// That will specify value provider for some method parameter. <br/>
	/// Value provider provides list of possible values for parameter depending on context<br/>
	/// <example>
	/// <code>
	/// [AssertionMethod]
	///	void AssertStringToken        ([NotNull, AssertionCondition(AssertionConditionType.ENUMERATOR_IS_NOT_EMPTY)]
	///	                           [ValueProvider("tokens")] string token)
	///
	/// <br/>...<br/>
	/// public SetValueProviders()
	///	{
	///		Attributes.SetParameterAttribute("AssertStringToken", 0, "tokens",
	///	                                   Attributes.Collection(Attributes.Pair("Token", "value1"), Attributes.Pair("Token", "value2"),
	///			                                                 Attributes.Pair("Token", "value3")));
	///		Attributes.SetParameterAttribute("AssertDoesNotStartWith", 0, "opLikeTokens", Attributes.Collection(Attributes.Pair("OperatorLikeToken", "min"),
	///		                                                                                                    Attributes.Pair("OperatorLikeToken", "max")));
	///	}
	/// </code>
	/// </example>
	/// </summary>
	[AttributeUsage(AttributeTargets.Parameter | AttributeTargets.Field | AttributeTargets.Property), Conditional("JETBRAINS_ANNOTATIONS")]
	public sealed class ValueProviderAttribute : Attribute
	{
		/// <summary>
		/// The name is stored exactly as given, and nothing here checks it against null.
		/// </summary>
		public ValueProviderAttribute([NotNull] string name)
		{
			Name = name;
		}

		[NotNull]
		public string Name { get; private set; }
	}

	#endregion
}
