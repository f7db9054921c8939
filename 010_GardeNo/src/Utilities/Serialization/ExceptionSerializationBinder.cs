/*
 * Resolves serialized type names to types during deserialization and loosens the assembly name
 * step by step when the exact lookup throws. When no type is found, it throws a
 * SerializationException.
 */
using System;
using System.Runtime.Serialization;

namespace GardeNo.Utilities.Serialization
{
	/// <summary>
	/// Deserializes .NET exception objects that may have been serialized on a different version of the .NET runtime and/or system architecture.
	/// </summary>
	public class ExceptionSerializationBinder : SerializationBinder
	{
		/// <summary>
		/// Resolves a .NET exception class from a runtime version and system architecture independent class name.
		/// </summary>
		public override Type BindToType (string assemblyName, string typeName) {

			// first pass: try to lookup the exception class with system version and architecture
			string bindedAssemblyType = typeName + ", " + assemblyName;
			Type type = null;
			try {
				// Each fallback runs only if the lookup before it throws; this first lookup throws
				// when the type is not found, so the fallbacks run.
				type = Type.GetType (bindedAssemblyType, true);
			} catch {
				// second pass: try to lookup the exception class without system version and architecture
				try {
					bindedAssemblyType = typeName + ", " + assemblyName.Substring (0, Math.Min (assemblyName.IndexOf (','), assemblyName.Length));
					type = Type.GetType (bindedAssemblyType, true);
				} catch {
					// third pass: try to lookup the exception class by its type name only
					try {
						// A bare type name is looked up only in the calling assembly and mscorlib.
						type = Type.GetType (typeName);
					} catch { }
				}
			}
			if (type == null) {
				throw new SerializationException (String.Format ("Failed to bind exception: {0}\nfrom: {1}", typeName, assemblyName));
			}
			return type;
		}
	}
}
