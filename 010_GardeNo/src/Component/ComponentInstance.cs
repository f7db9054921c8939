/*
 * Creates one object for each part type of a definition, using its parameterless constructor.
 * UpdateDependencies then fills marked writable properties on every part: with the unique matching
 * part, with all matching parts, or with a service taken from this component or from a locator.
 * After that it calls Init on parts that implement IInitializable. All objects exist before any
 * wiring, and Init runs only once every property is set. Dispose disposes the parts and empties
 * the map, and the indexer resolves a type to its unique part's object.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using GardeNo.Utilities;

namespace GardeNo.Component
{
	/// <summary>
	/// Runtime instance of a <see cref="GardeNo.Component.ComponentDefinition"/>.
	/// </summary>
	public class ComponentInstance : IDisposable
	{
		private readonly ComponentDefinition componentDefinition;
		/// <summary>
		/// Holds one object per part type, keyed by the part type.
		/// </summary>
		private Dictionary<Type, object> componentTypeToInstanceMap = new Dictionary<Type, object>();

		internal ComponentInstance(ComponentDefinition definition)
		{
			ArgumentChecker.CheckNotNull(definition, "definition");

			componentDefinition = definition;

			// AddComponentPart only accepts types that have a public parameterless constructor, so
			// GetConstructor finds one here.
			foreach (Type type in definition.ComponentParts)
				componentTypeToInstanceMap[type] = type.GetConstructor(Type.EmptyTypes).Invoke(new object[0]);
		}

		internal void UpdateDependencies(IServiceLocator locator)
		{
			ArgumentChecker.CheckNotNull(locator, "locator");

			int i;
			Type[] defs;

			lock (this)
			{
				Type[] componentParts = componentDefinition.ComponentParts;

				foreach (Type type in componentParts)
				{
					// Static and non-public properties are included. For a static property,
					// SetValue ignores the target object.
					PropertyInfo[] properties =
						type.GetProperties(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic);

					foreach (PropertyInfo propertyInfo in properties)
					{
						if (propertyInfo.CanWrite)
						{
							if (propertyInfo.GetCustomAttributes(typeof (RequireComponentPartAttribute), true).Length > 0)
							{
								// The property is assigned only when exactly one part matches its
								// type. Otherwise it keeps whatever value the part gave it.
								Type uniqueRequiredType = componentDefinition.GetUniqueImplementationFor(propertyInfo.PropertyType);

								if (uniqueRequiredType != null)
									propertyInfo.SetValue(componentTypeToInstanceMap[type],
									                      componentTypeToInstanceMap[uniqueRequiredType], null);
							}
							else
							{
								// This branch applies only to array-typed properties. The elements
								// follow the definition's registration order, and when no part
								// matches, the property gets a zero-length array.
								if (propertyInfo.GetCustomAttributes(typeof (RequireAllComponentPartsAttribute), true).Length > 0 &&
								    propertyInfo.PropertyType.IsArray)
								{
									Type elementType = propertyInfo.PropertyType.GetElementType();
									defs = componentDefinition.GetImplementationsFor(elementType);

									if (defs != null)
									{
										Array requiredInstances = Array.CreateInstance(elementType, defs.Length);
										for (i = 0; i < defs.Length; ++i)
											requiredInstances.SetValue(componentTypeToInstanceMap[defs[i]], i);

										propertyInfo.SetValue(componentTypeToInstanceMap[type], requiredInstances, null);
									}
								}
								else
								{
									// A part of this same component wins over the locator. When
									// the component has no unique match, the value comes from
									// locator.GetService, which in ComponentManager throws when no
									// component serves the type.
									if (propertyInfo.GetCustomAttributes(typeof (RequireServiceAttribute), true).Length > 0)
									{
										if (this[propertyInfo.PropertyType] == null)
											propertyInfo.SetValue(componentTypeToInstanceMap[type],
											                      locator.GetService(propertyInfo.PropertyType), null);
										else
											propertyInfo.SetValue(componentTypeToInstanceMap[type], this[propertyInfo.PropertyType], null);
									}
								}
							}
						}
					}
				}

				// Init runs in part order, only after every part of the component has been wired.
				foreach (Type componentPart in componentParts)
				{
					IInitializable initializable = componentTypeToInstanceMap[componentPart] as IInitializable;

					if (initializable != null)
						initializable.Init();
				}
			}
		}

		public void Dispose()
		{
			lock (this)
			{
				// Parts are disposed in registration order. After Clear, a lookup through the
				// indexer that finds a unique part type throws KeyNotFoundException.
				foreach (Type componentType in componentDefinition.ComponentParts)
				{
					IDisposable disposable = componentTypeToInstanceMap[componentType] as IDisposable;

					if (disposable != null)
						disposable.Dispose();
				}

				componentTypeToInstanceMap.Clear();
			}
		}

		/// <summary>
		/// Returns the instance that implements the specified service interface type.
		/// </summary>
		/// <typeparam name="T">The type of the service interface the requested instance needs to implement.</typeparam>
		/// <returns>The instance that implements the specified service interface type.</returns>
		public T GetImplementation<T>()
		{
			// Returns null for a reference type T when there is no unique implementation. For a
			// value type T, unboxing that null throws.
			return (T) this[typeof (T)];
		}

		/// <summary>
		/// The component definition that represents the component managed by this instance.
		/// </summary>
		public ComponentDefinition ComponentDefinition
		{
			get { return componentDefinition; }
		}

		/// <summary>
		/// Returns the instance that uniquely implements the specified type, or null if there is none.
		/// </summary>
		public object this[Type queryType]
		{
			get
			{
				lock (this)
				{
					Type uniqueImplementation = componentDefinition.GetUniqueImplementationFor(queryType);

					if (uniqueImplementation == null)
						return null;
					return componentTypeToInstanceMap[uniqueImplementation];
				}
			}
		}

		/// <summary>
		/// Lists each part object's own ToString output, separated by commas.
		/// </summary>
		public override string ToString()
		{
			StringBuilder result = new StringBuilder();
			bool first = true;

			result.Append(GetType().Name + "(Id='");
			result.Append(componentDefinition.Id);
			result.Append("',ComponentTypeToComponentInstanceMap=[");

			foreach (KeyValuePair<Type, object> entry in componentTypeToInstanceMap)
			{
				if (first)
					first = false;
				else
					result.Append(',');

				result.Append(entry.Value);
			}

			result.Append("])");

			return result.ToString();
		}
	}
}
