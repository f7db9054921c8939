/*
 * Records what makes up a named component: an ordered list of part types, plus a map from each
 * lookup type to the part types that answer for it. AddComponentPart checks a candidate type and
 * appends it. It then indexes the type under its marked interfaces, optionally under their
 * super-interfaces, and under its marked classes, starting with the type itself.
 * GetImplementationsFor and GetUniqueImplementationFor answer lookups from that map.
 * ComponentInstance and ComponentManager use these results to create and wire parts. Changes and
 * the interface snapshot lock on this object.
 */
using System;
using System.Collections.Generic;
using System.Text;
using GardeNo.Utilities;

namespace GardeNo.Component
{
	/// <summary>
	/// Represents a component that wraps an implementation of a PoPEAA Gateway and
	/// the types that provide the interface implemented by the Gateway.
	/// <para/>
	/// For more information see Composite entry in the PoPEAA.
	/// </summary>
	public class ComponentDefinition
	{
		/// <summary>
		/// Never null, because the constructor rejects a null id.
		/// </summary>
		private readonly string id;
		/// <summary>
		/// Maps a lookup type to its implementing parts in registration order. Each addition swaps
		/// in a new array one element longer, so an array handed out earlier is never extended.
		/// </summary>
		private readonly Dictionary<Type, Type[]> managedImplementations = new Dictionary<Type, Type[]>();
		/// <summary>
		/// Kept in insertion order and without duplicates, because AddComponentPart returns early
		/// for a type that is already present.
		/// </summary>
		private readonly List<Type> componentParts = new List<Type>();

		internal ComponentDefinition(string id)
		{
			ArgumentChecker.CheckNotNull(id, "id");
			this.id = id;
		}

		/// <summary>
		/// The id that represents the component.
		/// </summary>
		public string Id
		{
			get { return id; }
		}

		/// <summary>
		/// Returns the types in the component that implement the specified queryType.
		/// </summary>
		/// <param name="queryType">Type of the service type that is used for querying the implemented services.</param>
		/// <returns>An array of the types in the component that implement the specified service interface type.</returns>
		public Type[] GetImplementationsFor(Type queryType)
		{
			ArgumentChecker.CheckNotNull(queryType, "queryType");

			if (managedImplementations.ContainsKey(queryType))
			{
				Type[] result = managedImplementations[queryType];

				if (result != null)
					return result;
				if (componentParts.Contains(queryType))
					return new Type[] { queryType };
			}

			// An unregistered query type gives an empty array, not null, so callers can iterate
			// without checking.
			return Type.EmptyTypes;
		}

		public Type GetUniqueImplementationFor(Type queryType)
		{
			ArgumentChecker.CheckNotNull(queryType, "queryType");

			if (managedImplementations.ContainsKey(queryType))
			{
				Type[] result = managedImplementations[queryType];

				if (result != null)
				{
					if (result.Length == 1)
						return result[0];
					return null;
				}
				if (componentParts.Contains(queryType))
					return queryType;
			}
			else
			{
				// A part type that has no map entry is still found by its own type.
				if (componentParts.Contains(queryType))
					return queryType;
			}

			return null;
		}

		/// <summary>
		/// Returns all types that are used to instantiate the component.
		/// </summary>
		public Type[] ComponentParts
		{
			// List.ToArray returns a new array, so callers iterate a snapshot that later additions
			// do not change.
			get { return componentParts.ToArray(); }
		}

		/// <summary>
		/// Returns all interfaces registered
		/// </summary>
		public Type[] ServiceInterfaces
		{
			get
			{
				// Copies the keys under the same lock that additions take, so the count and the
				// contents come from one consistent state.
				lock (this)
				{
					Type[] result = new Type[managedImplementations.Keys.Count];
					int i = 0;

					foreach (Type key in managedImplementations.Keys)
					{
						result[i] = key;

						++i;
					}

					return result;
				}
			}
		}

		/// <summary>
		/// Adds a component part Type to the Component.
		/// Types of the component parts and their registered
		/// <see cref="GardeNo.Component.ServiceInterfaceAttribute"/>'s are used to instantiate the component.
		/// </summary>
		/// <param name="typeName">The component part to add</param>
		public void AddComponentPart(string typeName)
		{
			ArgumentChecker.CheckNotNull(typeName, "typeName");

			// Passing true makes GetType throw when the name does not resolve in that assembly,
			// instead of returning null.
			AddComponentPart(AssemblyHelper.GetAssembly().GetType(typeName, true));
		}

		/// <summary>
		/// Adds a component part Type to the Component.
		/// Types of the component parts and their registered
		/// <see cref="GardeNo.Component.ServiceInterfaceAttribute"/>'s are used to instantiate the component.
		/// </summary>
		/// <param name="type">The component part to add.</param>
		public void AddComponentPart(Type type)
		{
			ArgumentChecker.CheckNotNull(type, "type");

			// A repeated part is ignored, so its type is never appended twice to any map entry.
			if (componentParts.Contains(type))
				return;

			// All three checks run before anything is stored, so a rejected type leaves the
			// definition unchanged.
			if (type.IsInterface || type.IsAbstract)
				throw new ArgumentException("A component part must be a non-abstract type.");
			if (type.GetConstructor(Type.EmptyTypes) == null)
				throw new ArgumentException("A component part must provide a parameterless constructor.");
			if (type.GetCustomAttributes(typeof (ComponentPartAttribute), true).Length == 0)
				throw new ArgumentException(
					"A component part must be flagged with the attribute GardeNo.Components.ComponentPartAttribute.");
			lock (this)
			{
				if (componentParts.Contains(type))
					return;

				componentParts.Add(type);

				Type baseType;

				foreach (Type implemented in type.GetInterfaces())
				{
					// Only interfaces that carry ServiceInterfaceAttribute or
					// ComponentPartAttribute become lookup keys. Any other interface the part
					// implements is not indexed.
					if (implemented.GetCustomAttributes(typeof (ServiceInterfaceAttribute), true).Length > 0 ||
					    implemented.GetCustomAttributes(typeof (ComponentPartAttribute), true).Length > 0)
					{
						ServiceInterfaceAttribute[] serviceInterfaceAttribute =
							(ServiceInterfaceAttribute[]) implemented.GetCustomAttributes(typeof (ServiceInterfaceAttribute), true);

						AddImplementingTypeAndChildren(implemented, type);

						// When the marked interface asks for it, the part is also indexed under
						// every interface that this interface reports through GetInterfaces.
						if (serviceInterfaceAttribute.Length > 0 && serviceInterfaceAttribute[0].RegisterSuperTypes)
						{
							foreach (Type superInterface in implemented.GetInterfaces())
							{
								AddImplementingTypeAndChildren(superInterface, type);
							}
						}
					}
				}

				// Walks from the part's own class up its base classes and stops before object. The
				// part itself always passes the attribute test, because the check at the start
				// made the same inherited lookup, so every part is indexed under its own type.
				for (baseType = type;
				     baseType != null && !baseType.Equals(typeof (object));
				     baseType = baseType.BaseType)
				{
					if (baseType.GetCustomAttributes(typeof (ComponentPartAttribute), true).Length > 0)
						AddImplementingTypeAndChildren(baseType, type);
				}
			}
		}

		/// <summary>
		/// Appends componentType to the array stored for managedType. For example, [A] becomes a
		/// new array [A, B], and a key seen for the first time gets [componentType]. The lock is
		/// re-entrant, so the calls from inside AddComponentPart's lock do not block.
		/// </summary>
		private void AddImplementingTypeAndChildren(Type managedType, Type componentType)
		{
			lock (this)
			{
				if (managedImplementations.ContainsKey(managedType))
				{
					Type[] implementorsOfManagedType = managedImplementations[managedType];
					Type[] extendedImplementors = new Type[implementorsOfManagedType.Length + 1];

					Array.Copy(implementorsOfManagedType, extendedImplementors, implementorsOfManagedType.Length);
					extendedImplementors[implementorsOfManagedType.Length] = componentType;
					managedImplementations[managedType] = extendedImplementors;
				}
				else
					managedImplementations[managedType] = new Type[] {componentType};
			}
		}

		/// <summary>
		/// Produces Name(Id='x',ManagedTypes=[...],ComponentParts=[...]), listing short type names
		/// separated by commas.
		/// </summary>
		public override string ToString()
		{
			StringBuilder result = new StringBuilder();
			bool first = true;

			result.Append(GetType().Name + "(Id='");
			result.Append(id);
			result.Append("',ManagedTypes=[");

			foreach (KeyValuePair<Type, Type[]> entry in managedImplementations)
			{
				if (first)
					first = false;
				else
					result.Append(',');

				result.Append(entry.Key.Name);
			}

			result.Append("],ComponentParts=[");
			first = true;

			foreach (Type type in componentParts)
			{
				if (first)
					first = false;
				else
					result.Append(',');

				result.Append(type.Name);
			}

			result.Append("])");

			return result.ToString();
		}
	}
}
