/*
 * Serves as a service locator that maps a requested type to component definitions through its
 * ComponentDefinitionManager. It creates each component's instance lazily on first request and
 * caches it by definition id, so every caller shares one instance per component. A static Instance
 * provides a shared default with an empty definition manager. Nested managers are stored by name
 * but are not consulted by any service lookup.
 */
using System;
using System.Collections.Generic;
using GardeNo.Utilities;

namespace GardeNo.Component
{
	public class ComponentManager : IServiceLocator
	{
		private readonly ComponentDefinitionManager componentDefinitionManager;
		private readonly Dictionary<string, ComponentInstance> componentInstances = new Dictionary<string, ComponentInstance>();

		private static readonly ComponentManager instance = new ComponentManager(new ComponentDefinitionManager());
		/// <summary>
		/// Has no lock. The getter throws KeyNotFoundException for an unknown id, so call
		/// ContainsComponentManager first.
		/// </summary>
		private readonly Dictionary<string, ComponentManager> _nestedManagers = new Dictionary<string, ComponentManager>();

		public ComponentManager(ComponentDefinitionManager componentDefinitionManager)
		{
			ArgumentChecker.CheckNotNull(componentDefinitionManager, "componentDefinitionManager");

			this.componentDefinitionManager = componentDefinitionManager;
		}

		public static ComponentManager Instance
		{
			get { return instance; }
		}

		public ComponentDefinitionManager ComponentDefinitionManager
		{
			get { return componentDefinitionManager; }
		}

		public ComponentManager this[string id]
		{
			get
			{
				ArgumentChecker.CheckNotNull(id, "id");
				return _nestedManagers[id];
			}
			set
			{
				ArgumentChecker.CheckNotNull(id, "id");
				_nestedManagers[id] = value;
			}
		}

		public bool ContainsComponentManager(string id)
		{
			ArgumentChecker.CheckNotNull(id, "id");
			return _nestedManagers.ContainsKey(id);
		}

		#region Implementation of IServiceLocator

		/// <summary>
		/// Implementation of the IServiceLocator interface.
		/// </summary>
		public bool HasService<TServiceType>()
		{
			return HasService(typeof (TServiceType));
		}

		public TServiceType GetService<TServiceType>()
		{
			return (TServiceType) GetService(typeof (TServiceType));
		}

		/// <summary>
		/// Checks only that some definition is found. No instance is created.
		/// </summary>
		public bool HasService(Type type)
		{
			return componentDefinitionManager.GetUniqueImplementingComponentFor(type) != null;
		}

		public object GetService(Type type)
		{
			ComponentDefinition definition = componentDefinitionManager.GetUniqueImplementingComponentFor(type);

			if (definition == null)
				throw new ArgumentException(String.Format("No service of type {0} is registered.", type.Name));
			// The component's indexer returns null when that component has zero or several parts
			// for the type, so a found definition can still yield null.
			return getComponentInstance(definition)[type];
		}

		public object[] GetServices(Type type)
		{
			ComponentDefinition[] definitions = componentDefinitionManager.GetImplementingComponentsFor(type);
			List<object> result = new List<object>();

			// Results are ordered by component and then by part registration, and each part is
			// looked up by its own part type.
			foreach (ComponentDefinition definition in definitions)
			{
				ComponentInstance instance = getComponentInstance(definition);

				foreach (Type iType in definition.GetImplementationsFor(type))
				{
					result.Add(instance[iType]);
				}
			}

			return result.ToArray();
		}

		public TServiceType[] GetServices<TServiceType>()
		{
			object[] services = GetServices(typeof (TServiceType));
			TServiceType[] result = new TServiceType[services.Length];

			for (int i = 0; i < services.Length; i++)
			{
				result[i] = (TServiceType) services[i];
			}

			return result;
		}

		#endregion

		/// <summary>
		/// Builds on first use and returns the cached instance afterwards. The instance is cached
		/// before UpdateDependencies, so a RequireService lookup on the same thread that comes back
		/// to this component gets it from the cache through the re-entrant lock instead of
		/// recursing forever. Its parts may not be initialised yet at that point.
		/// </summary>
		private ComponentInstance getComponentInstance(ComponentDefinition componentDefinition)
		{
			ArgumentChecker.CheckNotNull(componentDefinition, "componentDefinition");

			ComponentInstance result = null;

			lock (this)
			{
				if (componentInstances.ContainsKey(componentDefinition.Id))
				{
					result = componentInstances[componentDefinition.Id];
				}
				else
				{
					result = new ComponentInstance(componentDefinition);
					componentInstances[componentDefinition.Id] = result;
					result.UpdateDependencies(this);
				}
			}

			return result;
		}
	}
}
