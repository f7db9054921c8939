/*
 * Builds, at run time, a public class that implements a given interface by forwarding each
 * interface property, method and event to a wrapped object. That object's type only needs members
 * with matching signatures; it does not have to implement the interface. MakeProxy first checks
 * the fit through LooksLike, which compares signature strings gathered recursively over interfaces
 * and base types. CreateProxy then takes the proxy type from the proxyTypes cache, or emits it
 * with BuildProxyType, and instantiates it around the object. Every emitted type lives in the
 * single dynamic module created by the static constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

using GardeNo.Utilities.Extensions;

namespace GardeNo.Utilities
{
  /// <summary>
  /// This provides the capability to build proxies of types implementing interfaces, generating a complete new type implementing the
  /// interfaces which points to the implementation.
  /// </summary>
  public static class DynamicProxy
  {
    private static readonly AssemblyName     assemblyName     = null;
    private static readonly AssemblyBuilder  assemblyBuilder  = null;
    private static readonly ModuleBuilder    moduleBuilder    = null;
    /// <summary>
    /// Maps names built in CreateProxy to emitted proxy types, so each implementation/interface
    /// pair is emitted once and reused afterwards.
    /// </summary>
    private static readonly Dictionary<string, System.Type> proxyTypes = new Dictionary<string, System.Type>();

    static DynamicProxy()
    {
      assemblyName = new AssemblyName { Name = $"{typeof(DynamicProxy).Namespace}+DynClasses" };
      // AssemblyBuilderAccess.Run makes the emitted assembly executable in memory but not savable.
      assemblyBuilder = AppDomain.CurrentDomain.DefineDynamicAssembly(assemblyName, AssemblyBuilderAccess.Run);
      moduleBuilder = assemblyBuilder.DefineDynamicModule($"{typeof(DynamicProxy).Namespace}+DynClasses");
    }

    private static IEnumerable<PropertyInfo> GetAllProperties(System.Type type)
    {
      // GetProperties on an interface returns only its own members, so inherited interfaces are
      // walked recursively; Union drops entries the default comparer considers equal.
      IEnumerable<PropertyInfo> declared = type.GetProperties().Union(type.GetInterfaces().SelectMany(t => GetAllProperties(t)));
      IEnumerable<PropertyInfo> inherited = type.BaseType != null ? GetAllProperties(type.BaseType) : new PropertyInfo[0];
      return declared.Union(inherited);
    }

    private static IEnumerable<MethodInfo> GetAllMethods(System.Type type)
    {
      IEnumerable<MethodInfo> declared = type.GetMethods().Union(type.GetInterfaces().SelectMany(t => GetAllMethods(t)));
      IEnumerable<MethodInfo> inherited = type.BaseType != null ? GetAllMethods(type.BaseType) : new MethodInfo[0];
      // IsSpecialName removes property accessors and event add/remove methods, which
      // BuildProperties and BuildEvents emit themselves; keeping them here would define those
      // accessors a second time.
      return declared.Union(inherited).Where(m => !m.IsSpecialName);
    }

    private static IEnumerable<EventInfo> GetAllEvents(System.Type type)
    {
      IEnumerable<EventInfo> declared = type.GetEvents().Union(type.GetInterfaces().SelectMany(t => GetAllEvents(t)));
      IEnumerable<EventInfo> inherited = type.BaseType != null ? GetAllEvents(type.BaseType) : new EventInfo[0];
      return declared.Union(inherited);
    }

    /// <summary>
    /// This tells whether the implementation of an object adheres to the interface given via the type parameter passed.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="obj"></param>
    /// <returns></returns>
    public static bool LooksLike<T>(this object obj)
    {
      System.Type t = typeof(T);
      if (!t.IsInterface)
      {
        throw new ArgumentException("only interfaces can be used for proxy creation");
      }

      if (obj == null)
      {
        throw new ArgumentNullException();
      }

      System.Type type = obj.GetType();

      // Checks run methods, then properties, then events, and stop at the first mismatch.
      return MethodsMatch(t, type) && PropertiesMatch(t, type) && EventsMatch(t, type);
    }

    private static bool MethodsMatch(System.Type interfaceType, System.Type implementationType)
    {
      // MethodInfo.ToString renders return type, name and parameter types, e.g. "Int32
      // Count(System.String)", so types and names must match exactly while parameter names are
      // ignored.
      string[] required = GetAllMethods(interfaceType).Select(m => m.ToString()).Distinct().ToArray();
      string[] available = GetAllMethods(implementationType).Select(m => m.ToString()).Distinct().ToArray();
      return required.All(s => available.Contains(s));
    }

    private static bool PropertiesMatch(System.Type interfaceType, System.Type implementationType)
    {
      string[] required = GetAllProperties(interfaceType).Select(s => s.ToString()).Distinct().ToArray();
      string[] available = GetAllProperties(implementationType).Select(m => m.ToString()).Distinct().ToArray();
      // PropertyInfo.ToString gives only "Type Name", which is the same for read-only and
      // read-write properties, so each writable interface property also needs a public setter on
      // the implementation, found by name, type and index types.
      return required.All(t => available.Contains(t))
        && GetAllProperties(interfaceType).Where(p => p.CanWrite).All(p => implementationType.GetProperty(p.Name, p.PropertyType, p.GetIndexParameters().Select(i => i.ParameterType).ToArray())?.GetSetMethod() != null);
    }

    private static bool EventsMatch(System.Type interfaceType, System.Type implementationType)
    {
      string[] required = GetAllEvents(interfaceType).Select(s => s.ToString()).Distinct().ToArray();
      string[] available = GetAllEvents(implementationType).Select(m => m.ToString()).Distinct().ToArray();
      // Event strings are "HandlerType Name", so only name and delegate type are compared.
      return required.All(available.Contains);
    }

    /// <summary>
    /// This method builds a proxy, pointing to an implementation, adhering to an interface given by the type parameter passed.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="obj"></param>
    /// <returns></returns>
    public static T MakeProxy<T>(this object obj)
    {
      System.Type t = typeof(T);
      if (!t.IsInterface)
      {
        throw new ArgumentException("only interfaces can be used for proxy creation");
      }

      if (obj == null)
      {
        throw new ArgumentNullException();
      }

      // LooksLike repeats the interface and null checks and throws the same way for those cases.
      if (!LooksLike<T>(obj))
      {
        throw new ArgumentException("obj has to fit interface T");
      }

      return CreateProxy<T>(t, obj);
    }

    private static T CreateProxy<T>(System.Type interfaceType, object implementation)
    {
      System.Type implementationType = implementation.GetType();
      string typeName = $"{GetTypeName(implementationType)}_{GetTypeName(interfaceType)}";
      // Activator picks the single-argument constructor emitted by BuildConstructor, passing the
      // wrapped object.
      return (T)Activator.CreateInstance(proxyTypes.ContainsKey(typeName) ? proxyTypes[typeName] : BuildProxyType(interfaceType, implementationType, typeName), implementation);
    }

    private static string GetTypeName(System.Type type)
    {
      string arguments = String.Join(", ", type.GetGenericArguments().Select(t => GetTypeName(t)).ToArray());
      // Nested types are prefixed with their declaring type and '$'; generic parameters are
      // excluded because their DeclaringType is set but they get a namespace-style name. For a
      // class Foo in GardeNo.Utilities this yields "GardeNo$Utilities.Foo", and List<int> becomes
      // "System$Collections$Generic.List`1, System$.Int32".
      string name = @type.DeclaringType != null && !@type.IsGenericParameter ? $"{GetTypeName(@type.DeclaringType)}${@type.Name}" : $"{@type.Namespace?.Replace('.', '$')}.{@type.Name}";

      return $"{name}{(String.IsNullOrEmpty(arguments) ? String.Empty : ", " + arguments)}";
    }

    private static System.Type BuildProxyType(System.Type interfaceType, System.Type implementationType, string typeName)
    {
      TypeBuilder typeBuilder = moduleBuilder.DefineType(typeName, TypeAttributes.Public, typeof(object), new [] { interfaceType });
      typeBuilder.AddInterfaceImplementation(interfaceType);
      // The field is typed as the concrete implementation type, so the emitted calls target its
      // members directly.
      FieldBuilder field = typeBuilder.DefineField($"_{implementationType.Name}", implementationType, FieldAttributes.Private);

      // All members must be defined before CreateType below; the type cannot be changed
      // afterwards.
      BuildConstructor(typeBuilder, field, implementationType);
      BuildProperties(typeBuilder, field, interfaceType, implementationType);
      BuildMethods(typeBuilder, field, interfaceType, implementationType);
      BuildEvents(typeBuilder, field, interfaceType, implementationType);

      System.Type t = typeBuilder.CreateType();

      // Dictionary.Add throws on an existing key; it is reached only when CreateProxy found no
      // cached entry.
      proxyTypes.Add(typeName, t);

      return t;
    }

    private static void BuildConstructor(TypeBuilder typeBuilder, FieldBuilder field, System.Type implementationType)
    {
      ConstructorBuilder constructor = typeBuilder.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, new [] { implementationType });
      ILGenerator g = constructor.GetILGenerator();
      // Loads this and the constructor argument, then stores the argument in the field that every
      // forwarding member reads.
      g.Emit(OpCodes.Ldarg_0);
      g.Emit(OpCodes.Ldarg_1);
      g.Emit(OpCodes.Stfld, field);
      g.Emit(OpCodes.Ret);
    }

    private static void BuildProperties(TypeBuilder typeBuilder, FieldBuilder field, System.Type interfaceType, System.Type implementationType)
    {
      foreach (PropertyInfo property in GetAllProperties(interfaceType))
      {
        // Index parameter types are non-empty only for indexers and are part of both the lookup
        // and the accessor signatures.
        System.Type[] indexTypes = property.GetIndexParameters().Select(p => p.ParameterType).ToArray();
        PropertyBuilder propertyBuilder = typeBuilder.DefineProperty(property.Name, PropertyAttributes.None, property.PropertyType, indexTypes);
        PropertyInfo target = implementationType.GetProperty(property.Name, property.PropertyType, indexTypes);
        if (property.CanRead)
        {
          // Family combined with FamANDAssem equals MethodAttributes.Public, and Virtual is needed
          // for the accessor to serve as the interface accessor, which is matched by name and
          // signature.
          MethodBuilder getter = typeBuilder.DefineMethod("get_" + propertyBuilder.Name, MethodAttributes.Family | MethodAttributes.FamANDAssem | MethodAttributes.HideBySig | MethodAttributes.Virtual, property.PropertyType, indexTypes);
          ILGenerator   h   = getter.GetILGenerator();
          h.Emit(OpCodes.Ldarg_0);
          h.Emit(OpCodes.Ldfld, field);
          for (int     index = 0; index < indexTypes.Length; index++)
          {
            // Argument 0 is this, so index arguments start at 1; an indexer with two index
            // parameters pushes arguments 1 and 2.
            h.Emit(OpCodes.Ldarg_S, (byte) (index + 1));
          }

          // The wrapped object from the field is the receiver; the getter's result stays on the
          // stack and is returned.
          h.Emit(OpCodes.Callvirt, target.GetGetMethod());
          h.Emit(OpCodes.Ret);
          propertyBuilder.SetGetMethod(getter);
        }

        // Read-only interface properties get no setter on the proxy.
        if (!property.CanWrite)
        {
          continue;
        }

        MethodBuilder setter = typeBuilder.DefineMethod("set_" + propertyBuilder.Name, MethodAttributes.Family | MethodAttributes.FamANDAssem | MethodAttributes.HideBySig | MethodAttributes.Virtual, null, indexTypes.Concat(new [] { property.PropertyType }).ToArray());
        ILGenerator   g   = setter.GetILGenerator();
        g.Emit(OpCodes.Ldarg_0);
        g.Emit(OpCodes.Ldfld, field);
        // The bound is one higher than the index count because the setter's last argument is the
        // value; with one index parameter this pushes arguments 1 and 2.
        for (int     index = 0; index < indexTypes.Length + 1; index++)
        {
          g.Emit(OpCodes.Ldarg_S, (byte) (index + 1));
        }

        g.Emit(OpCodes.Callvirt, target.GetSetMethod());
        g.Emit(OpCodes.Ret);
        propertyBuilder.SetSetMethod(setter);
      }
    }

    private static void BuildMethods(TypeBuilder typeBuilder, FieldBuilder field, System.Type interfaceType, System.Type implementationType)
    {
      foreach (MethodInfo method in GetAllMethods(interfaceType))
      {
        System.Type[] parameterTypes = method.GetParameters().Select(p => p.ParameterType).ToArray();
        // Uses the same public-virtual attribute combination as the accessors, without HideBySig.
        MethodBuilder methodBuilder = typeBuilder.DefineMethod(method.Name, MethodAttributes.Family | MethodAttributes.FamANDAssem | MethodAttributes.Virtual, method.ReturnType, parameterTypes);
        // Resolves the public implementation method by name and exact parameter types.
        MethodInfo target = implementationType.GetMethod(method.Name, parameterTypes);
        ILGenerator g = methodBuilder.GetILGenerator();
        g.Emit(OpCodes.Ldarg_0);
        g.Emit(OpCodes.Ldfld, field);
        for (int index = 0; index < parameterTypes.Length; index++)
        {
          g.Emit(OpCodes.Ldarg_S, (byte) (index + 1));
        }

        // For a void target nothing is left on the stack; otherwise its return value is returned
        // unchanged.
        g.Emit(OpCodes.Callvirt, target);
        g.Emit(OpCodes.Ret);
        // Explicitly binds the emitted method to the interface method rather than relying on name
        // matching.
        typeBuilder.DefineMethodOverride(methodBuilder, method);
      }
    }

    private static void BuildEvents(TypeBuilder typeBuilder, FieldBuilder field, System.Type interfaceType, System.Type implementationType)
    {
      foreach (EventInfo eventInfo in GetAllEvents(interfaceType))
      {
        // The implementation event is looked up by name alone, relying on EventsMatch having
        // checked the handler type.
        EventInfo target = implementationType.GetEvent(eventInfo.Name);
        EventBuilder eventBuilder = typeBuilder.DefineEvent(eventInfo.Name, EventAttributes.None, eventInfo.EventHandlerType);
        MethodInfo addMethod = target.GetAddMethod();
        // The emitted accessor reuses the implementation accessor's name, typically "add_" plus
        // the event name, and takes one handler argument.
        MethodBuilder addBuilder = typeBuilder.DefineMethod(addMethod.Name, MethodAttributes.Family | MethodAttributes.FamANDAssem | MethodAttributes.HideBySig | MethodAttributes.Virtual, null, new [] { eventInfo.EventHandlerType });
        ILGenerator addGenerator = addBuilder.GetILGenerator();
        addGenerator.Emit(OpCodes.Ldarg_0);
        addGenerator.Emit(OpCodes.Ldfld, field);
        addGenerator.Emit(OpCodes.Ldarg_1);
        // Forwards the handler to the wrapped object, so subscriptions end up on the
        // implementation's own event and are raised from there.
        addGenerator.Emit(OpCodes.Callvirt, addMethod);
        addGenerator.Emit(OpCodes.Ret);
        eventBuilder.SetAddOnMethod(addBuilder);
        MethodInfo removeMethod = target.GetRemoveMethod();
        MethodBuilder removeBuilder = typeBuilder.DefineMethod(removeMethod.Name, MethodAttributes.Family | MethodAttributes.FamANDAssem | MethodAttributes.HideBySig | MethodAttributes.Virtual, null, new [] { eventInfo.EventHandlerType });
        ILGenerator removeGenerator = removeBuilder.GetILGenerator();
        removeGenerator.Emit(OpCodes.Ldarg_0);
        removeGenerator.Emit(OpCodes.Ldfld, field);
        removeGenerator.Emit(OpCodes.Ldarg_1);
        // Removal mirrors add, forwarding the same handler to the implementation's remove
        // accessor.
        removeGenerator.Emit(OpCodes.Callvirt, removeMethod);
        removeGenerator.Emit(OpCodes.Ret);
        eventBuilder.SetRemoveOnMethod(removeBuilder);
      }
    }
  }
}
