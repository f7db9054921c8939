/*
 * Resolves type names against a set of registered assemblies, with namespace shortcuts similar to
 * C# using directives. Assemblies are kept by full name, and each shortcut namespace maps to one
 * assembly, which AddUsing also registers. A lookup first tries every shortcut: it prefixes the
 * shortcut's namespace to the name and searches only that assembly. It then tries the name
 * unchanged in every registered assembly and returns the first hit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace GardeNo.Utilities
{
    /// <summary>
    /// A class to find a type based on a name.
    /// The type name can have a C#-using-like syntax: foo.bar.MyClass
    /// When using plugins and the 'using' feature: the plugins will be checked searching for a type that has a namespace 'foo.bar' and type name 'MyClass'.
    ///  it then adds a 'using' to that namespace for that assembly/plugin.
    /// Before adding a using, the type must be loaded and findable.
    /// </summary>
    public class TypeForName
    {
        /// <summary>
        /// Keyed by Assembly.FullName, so the same assembly registered twice occupies one entry.
        /// </summary>
        private readonly IDictionary<String, Assembly> loadedAssemblies = new Dictionary<String, Assembly>();
        /// <summary>
        /// Maps a namespace to the single assembly searched for it; registering the namespace again
        /// replaces the assembly.
        /// </summary>
        private readonly IDictionary<String, Assembly> namespaceUsings = new Dictionary<String, Assembly>();

        /// <summary>
        /// Constructor.
        /// Initializes the type name parser with the current, calling and entry assemblies.
        /// </summary>
        public TypeForName()
        {
            // The assembly we are currently in
            AddAssembly(GetType().Assembly);

            // The calling assembly
            AddAssembly(Assembly.GetCallingAssembly());

            // GetEntryAssembly can return null, for example when managed code runs inside an
            // unmanaged host, so it is added only when present.
            if (Assembly.GetEntryAssembly() != null)
                AddAssembly(Assembly.GetEntryAssembly());

        }

        /// <summary>
        /// Finds a type.
        /// </summary>
        /// <param name="typeName">The name of the type to find.</param>
        /// <param name="type">The type that was found or null.</param>
        /// <returns>true if the type was found.</returns>
        public Boolean TryGetTypeForName(String typeName, out Type type)
        {
            type = GetTypeForNamePrivate(typeName);
            return type != null;
        }

        /// <summary>
        /// Finds a type.
        /// </summary>
        /// <param name="typeName">The name of the type to find.</param>
        /// <returns>The type that was found for the type name.</returns>
        /// <exception cref="TypeLoadException">Thrown when the type could not be found.</exception>
        public Type GetTypeForName(String typeName)
        {
            Type type = GetTypeForNamePrivate(typeName);
            if (type == null)
                throw new TypeLoadException("Type '" + typeName + "' could not be found.");
            return type;
        }

        Type GetTypeForNamePrivate(String typeName)
        {
            ArgumentChecker.CheckNotNull(typeName, "typeName");

            KeyValuePair<String, Assembly>[] usings;
            Assembly[] assemblies;
            lock (this)
            {
                usings = namespaceUsings.ToArray();
                assemblies = loadedAssemblies.Values.ToArray();
            }

            // Shortcuts are tried before plain names: with a using for Foo.Bar, the name MyClass
            // is looked up as Foo.Bar.MyClass in that namespace's assembly, and that match wins
            // over any other candidate.
            foreach (KeyValuePair<String, Assembly> kvp in usings)
            {
                Type t;
                if (TryTypeFromAssembly(FinalTypeName(kvp.Key, typeName), kvp.Value, out t))
                    return t;
            }

            // Fallback: the name as given, which must then be namespace-qualified, is tried in
            // every registered assembly.
            foreach (Assembly assembly in assemblies)
            {
                Type t;
                if (TryTypeFromAssembly(typeName, assembly, out t))
                    return t;
            }

            return null;
        }

        static Boolean TryTypeFromAssembly(String typeName, Assembly assembly, out Type type)
        {
            ArgumentChecker.CheckNotNull(typeName, "typeName");
            ArgumentChecker.CheckNotNull(assembly, "assembly");

            // This Assembly.GetType overload returns null rather than throwing when the name is
            // unknown, which lets the callers move on to the next candidate.
            type = assembly.GetType(typeName);
            return type != null;
        }

        /// <summary>
        /// Joins namespace and name with exactly one dot: Foo.Bar with MyClass and Foo.Bar. with
        /// MyClass both give Foo.Bar.MyClass; if either side is empty, the other side is returned
        /// unchanged.
        /// </summary>
        static String FinalTypeName(String namespaceName, String typeName)
        {
            if (String.IsNullOrEmpty(namespaceName))
                return typeName;
            if (String.IsNullOrEmpty(typeName))
                return namespaceName;

            if (namespaceName.EndsWith(".", StringComparison.InvariantCulture))
                return namespaceName + typeName; // namespace already ends with '.'
            return namespaceName + "." + typeName;
        }

        /// <summary>
        /// Adds an assembly to be searched is performed on for types.
        /// </summary>
        public void AddAssembly(Assembly assembly)
        {
            ArgumentChecker.CheckNotNull(assembly, "assembly");
            lock (this)
            {
                if (!loadedAssemblies.ContainsKey(assembly.FullName))
                    loadedAssemblies.Add(assembly.FullName, assembly);
                else // override existing
                    loadedAssemblies[assembly.FullName] = assembly;
            }
        }

        /// <summary>
        /// Adds a 'using' to a namespace for all assemblies so it is only necessary to specify the namespace-subname in the type name.
        /// </summary>
        /// <param name="namespaceName">The namespace of the using.</param>
        /// <returns>True if the using was added.</returns>
        public Boolean AddUsing(String namespaceName)
        {
            ArgumentChecker.CheckNotNull(namespaceName, "namespaceName");
            lock (this)
            {
                // find a type with that namespace
                foreach (Assembly assembly in loadedAssemblies.Values)
                {
                    // Matches a type in exactly that namespace, or a type whose full name equals
                    // the argument; in the second case the using that gets registered is the
                    // type's own namespace, so passing Foo.Bar.MyClass adds Foo.Bar. An exception
                    // from GetTypes propagates to the caller.
                    Type t = assembly.GetTypes().FirstOrDefault(type => (type.Namespace != null && type.Namespace.Equals(namespaceName)) || type.FullName.Equals(namespaceName));
                    if (t != null)
                    {
                        // Calls the two-argument overload while still holding the same lock;
                        // Monitor locks are reentrant, so this does not deadlock.
                        AddUsing(t.Namespace, assembly);
                        return true;
                    }
                }
            }
            return false;
        }


        /// <summary>
        /// Adds a 'using' to a namespace for a given assembly so it is only necessary to specify the namespace-subname in the type name.
        /// </summary>
        /// <param name="namespaceName">The namespace of the using.</param>
        /// <param name="assembly">The assembly to search types from.</param>
        public void AddUsing(String namespaceName, Assembly assembly)
        {
            ArgumentChecker.CheckNotNull(assembly, "assembly");

            // A null namespace is ignored silently, whereas a null assembly is rejected above.
            if (namespaceName == null)
                return;

            lock (this)
            {
                // Registering the assembly here also makes it available to unqualified lookups.
                AddAssembly(assembly);
                if (namespaceUsings.ContainsKey(namespaceName))
                    namespaceUsings[namespaceName] = assembly; // replace assembly
                else
                    namespaceUsings.Add(namespaceName, assembly); // new assembly
            }
        }
    }
}
