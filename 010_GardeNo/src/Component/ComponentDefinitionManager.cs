/*
 * Keeps a registry of component definitions keyed by a string id, filled through
 * CreateComponentDefintion and then queried by type. Creation, both type lookups and
 * ServiceInterfaces hold the instance lock, while the indexer and ToString read the dictionary
 * without it. The type lookups ask each definition for its implementations of the query type and
 * keep those that return a non-empty array.
 */
#region

using GardeNo.Utilities;
using System;
using System.Collections.Generic;
using System.Text;

#endregion

namespace GardeNo.Component
{
    public class ComponentDefinitionManager
    {
        private readonly Dictionary<string, ComponentDefinition> _componentDefinitions =
            new Dictionary<string, ComponentDefinition>();

        public ComponentDefinitionManager()
        {
        }

        /// <returns>null, when component not found</returns>
        public ComponentDefinition this[string id]
        {
            get
            {
                // An unknown id yields null instead of a KeyNotFoundException, so callers must
                // check the result.
                if (_componentDefinitions.ContainsKey(id))
                {
                    return _componentDefinitions[id];
                }
                else
                {
                    return null;
                }
            }
        }


        public ComponentDefinition CreateComponentDefintion(string id)
        {
            ArgumentChecker.CheckNotNull(id, "id");
            // The duplicate check and the Add run under one lock, so two callers cannot both
            // register the same id.
            lock (this)
            {
                if (_componentDefinitions.ContainsKey(id))
                {
                    // A duplicate id is rejected rather than overwritten, so the first definition
                    // for an id stays in place.
                    throw new ArgumentException(string.Format("The ID '{0}' is already existing!", id));
                }
                ComponentDefinition result = new ComponentDefinition(id);
                _componentDefinitions.Add(id, result);
                return result;
            }
        }

        /// <summary>
        /// Returns null both when no definition matches and when more than one does. With three
        /// definitions where the first and third match, the scan stops at the third and returns
        /// null.
        /// </summary>
        public ComponentDefinition GetUniqueImplementingComponentFor(Type queryType)
        {
            ArgumentChecker.CheckNotNull(queryType, "queryType");
            List<ComponentDefinition> results = new List<ComponentDefinition>();
            // Like creation, this enumeration takes the instance lock, so a concurrent create cannot
            // make it throw.
            lock (this)
            {
            foreach (ComponentDefinition definition in _componentDefinitions.Values)
            {
                if (definition.GetImplementationsFor(queryType).Length > 0)
                {
                    results.Add(definition);

                    // A second match already rules out a unique answer, so the remaining
                    // definitions are not scanned.
                    if (results.Count > 1)
                    {
                        return null;
                    }
                }
            }
            }
            if (results.Count == 1)
            {
                return results[0];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Collects every matching definition in the dictionary's enumeration order, and returns an
        /// empty array when none match.
        /// </summary>
        public ComponentDefinition[] GetImplementingComponentsFor(Type queryType)
        {
            ArgumentChecker.CheckNotNull(queryType, "queryType");
            List<ComponentDefinition> results = new List<ComponentDefinition>();
            lock (this)
            {
            foreach (ComponentDefinition definition in _componentDefinitions.Values)
            {
                if (definition.GetImplementationsFor(queryType).Length > 0)
                {
                    results.Add(definition);
                }
            }
            }
            return results.ToArray();
        }

        public Type[] ServiceInterfaces
        {
            get
            {
                lock (this)
                {
                    List<Type> serviceTypes = new List<Type>();
                    foreach (ComponentDefinition definition in _componentDefinitions.Values)
                    {
                        // Interfaces are concatenated as they come, so one offered by two
                        // definitions appears twice.
                        serviceTypes.AddRange(definition.ServiceInterfaces);
                    }
                    return serviceTypes.ToArray();
                }
            }
        }

        public override string ToString()
        {
            StringBuilder result = new StringBuilder();
            bool first = true;
            // GetType().Name puts a subclass's own name in the header. With entries A and B the
            // text is the name and " (" on one line, "A," on the next, then "B)".
            result.AppendLine(GetType().Name + " (");

            foreach (KeyValuePair<string, ComponentDefinition> entry in _componentDefinitions)
            {
                if (first)
                {
                    first = false;
                }
                else
                {
                    result.AppendLine(",");
                }
                result.Append(entry.Value);
            }
            result.Append(")");
            return result.ToString();
        }
    }
}
