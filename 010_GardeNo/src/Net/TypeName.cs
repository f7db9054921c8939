/*
 * Wraps a Type as its assembly-qualified name string, so the type can cross WCF data contracts,
 * binary serialization and XML, and turns that string back into a Type on demand. Instances can be
 * made only through the Create methods, which check the type for null.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using GardeNo.Utilities;

namespace GardeNo.Net
{
	/// <summary>
	///     An type that also serializes a fully qualified 
	///     assembly type name.
	/// </summary>
	[Serializable]
	[DataContract]
    [XmlRoot(ElementName = "Type")]
	public class TypeName
	{
		/// <summary>
		/// The only state of the class. As a DataMember it is what travels in a data contract, and
		/// it is set once in the constructor.
		/// </summary>
		[DataMember] private readonly string fullTypeName;

		/// <summary>
		///     Construct a new serializable type.
		/// </summary>
		/// <param name="type">the type instance.</param>
		private TypeName(Type type)
		{
			ArgumentChecker.CheckNotNull(type, "type");
			fullTypeName = type.AssemblyQualifiedName;
		}

		/// <summary>
		///     Gets the assembly qualified name of type
		///     in the form: [FULLNAMESPACE][.SUBNAMESPACES].[TYPENAME], [ASSEMBLYNAME]
		/// </summary>
		/// <remarks>
		///     The format is a comma separated list of fully qualified 
		///     type names:
		///     System.Int32mscorlib, Version=2.0.3600.0, Culture=neutral, PublicKeyToken=b77a5c561934e089
		/// </remarks>
		[XmlAttribute("fullname")]
		public string AssemblyQualifiedName
		{
			get { return fullTypeName; }
		}

		/// <summary>
		///     Gets the type name without assembly qualification.
		/// </summary>
		[XmlIgnore]
		public string FullName
		{
			get
			{
				// Cuts the name at its first comma outside generic argument brackets. For example, System.Int32, mscorlib,
				// Version=... yields System.Int32, and a name without a comma is returned whole.
				var index = -1;
				var depth = 0;
				for (var i = 0; i < fullTypeName.Length && index < 0; i++)
				{
					if (fullTypeName[i] == '[')
					{
						depth++;
					}
					else if (fullTypeName[i] == ']')
					{
						depth--;
					}
					else if (fullTypeName[i] == ',' && depth == 0)
					{
						index = i;
					}
				}
				if (index < 0)
				{
					return fullTypeName;
				}
				return fullTypeName.Substring(0, index);
			}
		}

		/// <summary>
		///     Gets the Type-Instance of the type name.
		/// </summary>
		public Type Type
		{
			// The name is resolved on every read, and passing true makes this throw when the type
			// cannot be loaded instead of returning null.
			get { return Type.GetType(fullTypeName, true); }
		}

		/// <summary>
		///     Construct a new serializable type by TYPE
		/// </summary>
		/// <typeparam name="T">the type of the type</typeparam>
		/// <returns>the type instance</returns>
		public static TypeName Create<T>()
		{
			return new TypeName(typeof (T));
		}


		/// <summary>
		///     Construct a new serializable type.
		/// </summary>
		/// <param name="type">the type.</param>
		/// <returns>the type instance.</returns>
		public static TypeName Create(Type type)
		{
			return new TypeName(type);
		}
	}
}
