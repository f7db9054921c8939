using System;
using System.Threading;
using GardeNo.Utilities.Extensions;

namespace GardeNo.Utilities
{
	public static class OSUtilities
	{
		/// <summary>True on Windows Vista (NT 6.0) or later; false on other systems (e.g. Mono on Linux).</summary>
		public static bool IsOSAtLeastVista()
		{
			return Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 6;
		}

		/// <summary>The platform name of the running process used for update bundles: "x64" or "x86".</summary>
		public static string PlatformString => Environment.Is64BitProcess ? "x64" : "x86";
	}

	public static class CounterGenerator
	{
		static int counter;

		/// <summary>A process-wide unique number, starting at 1 (0 is never returned).</summary>
		public static int GenerateCounter() => Interlocked.Increment(ref counter);
	}

	public static class Arrays
	{
		/// <summary>True if both arrays are null, or have equal elements in the same order.</summary>
		public static bool Equals<T>(T[] array, T[] compareArray) => array.ArrayEquals(compareArray, false);
	}

	/// <summary>Lets an old-style replace delegate serve as a ReplaceStringVariableDelegate.</summary>
	internal sealed class Proxy
	{
		readonly ReplaceStringVariableDelegateOld replaceStringDelegateOld;

		internal Proxy(ReplaceStringVariableDelegateOld replaceStringDelegateOld)
		{
			this.replaceStringDelegateOld = replaceStringDelegateOld;
		}

		internal string ReplaceStringVariableOldProxy(StringVariable stringVariable, IStringReplacementController controller)
		{
			bool addText = controller.IsAddingText;
			string result = replaceStringDelegateOld(stringVariable, controller.CurrentTargetIndex, ref addText, controller.Context);
			controller.IsAddingText = addText;
			return result;
		}
	}
}
