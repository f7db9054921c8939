/*
 * Builds classes at run time that implement given interfaces by forwarding every call to an
 * IProxyInvocationHandler. Create looks up a generated type in a cache keyed by the target type's
 * full name plus "Proxy". Only on a miss does CreateProxyType emit a new sealed class, with a
 * field for the handler and a constructor that fills it. AddInterfaceMethods emits one method per
 * interface method and recurses into base interfaces; each body packs its arguments into an object
 * array, fetches its MethodInfo from MetaDataFactory by interface name and position, calls the
 * handler's Invoke and unboxes the result. MetaDataFactory is the static cache read both when the
 * code is emitted and when it is called, so the positions built into the code index the same array
 * at call time.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading;

namespace GardeNo.Utilities
{
	/// <summary>
	/// A factory class for dynamically creating proxies for objects.<br/>
	/// This factory is based upon code available on http://www.codeproject.com/dotnet/CSProxyCreation.asp.<br/>
	/// This class is a singleton class. The instance of this class can be gotten with the getInstance() method.
	/// <h2>Added Functionality Compared to Original:</h2>
	/// <ul>
	/// <li>Checks if a type is already added.</li>
	/// <li>Can handle interfaces that are derived from other interfaces.</li>
	/// <li>Added interface methods caching, which prevents time consuming lookups each time it is invoked.</li>
	/// </ul>
	/// </summary>
	public class ProxyFactory	{
		/// <summary>
		/// Generated types are stored by name; a type is emitted once per name and reused for every
		/// later proxy, whatever handler each proxy carries.
		/// </summary>
		private readonly Hashtable proxiesByType = Hashtable.Synchronized(new Hashtable());

		private static ProxyFactory theInstance;

		private static readonly object SyncRoot = new Object();

		/// <summary>
		/// Maps a primitive return type to the load-indirect op code that reads the unboxed value;
		/// only the types added in the static constructor have an entry.
		/// </summary>
		private static readonly Hashtable opCodes = new Hashtable();

		static ProxyFactory()
		{
			opCodes.Add(typeof (Boolean), OpCodes.Ldind_I1);
			opCodes.Add(typeof (Int16), OpCodes.Ldind_I2);
			opCodes.Add(typeof (Int32), OpCodes.Ldind_I4);
			opCodes.Add(typeof (Int64), OpCodes.Ldind_I8);
			opCodes.Add(typeof (Double), OpCodes.Ldind_R8);
			opCodes.Add(typeof (Single), OpCodes.Ldind_R4);
			opCodes.Add(typeof (UInt16), OpCodes.Ldind_U2);
			opCodes.Add(typeof (UInt32), OpCodes.Ldind_U4);
			opCodes.Add(typeof (Byte), OpCodes.Ldind_U1);
			opCodes.Add(typeof (SByte), OpCodes.Ldind_I1);
			opCodes.Add(typeof (Char), OpCodes.Ldind_U2);
			opCodes.Add(typeof (UInt64), OpCodes.Ldind_I8);
		}

		private ProxyFactory() {
		}

		/// <summary>
		/// Returns the singleton instance of this class.
		/// </summary>
		/// <returns>the singleton instance of this class.</returns>
		public static ProxyFactory GetInstance() {
			// Double-checked creation: the unlocked test skips the lock once the instance exists,
			// and CreateInstance tests again inside the lock so that two racing callers still end
			// up with one instance.
			if (theInstance == null) {
				CreateInstance();
			}
			return theInstance;
		}

		private static void CreateInstance() {
			lock (SyncRoot) {
				if (theInstance == null) {
					theInstance = new ProxyFactory();
				}
			}
		}

		/// <summary>
		/// Creates a proxy for the specified interface or derived from the specified interface.
		/// </summary>
		/// <param name="handler">The handler that intercepts the invocation of methods on the proxy.</param>
		/// <param name="objType">The interface that the proxy must implement or the class that the proxy must derive from.</param>
		/// <param name="isObjInterface">Indicates whether or not the specified type is an interface.</param>
		/// <returns>The proxy object.</returns>
		public Object Create(IProxyInvocationHandler handler, Type objType, Boolean isObjInterface) {
			// Try to get the type from the already generated types.
			string typeName = objType.FullName + "Proxy";
			// The type name decides reuse on its own; for example "My.IService" is cached as
			// "My.IServiceProxy".
			var resultType = (Type) proxiesByType[typeName];

			// if the type wasn't already created, generate it now
			if (resultType == null) {
				// With isObjInterface the given type itself is implemented; otherwise the proxy
				// implements the interfaces that objType reports through GetInterfaces, and for an
				// interface that list holds only its base interfaces.
				if (isObjInterface) {
					resultType = CreateProxyType(handler, new[] {objType}, typeName);
				}
				else {
					resultType = CreateProxyType(handler, objType.GetInterfaces(), typeName);
				}
				proxiesByType[typeName] = resultType;
			}

			// create the proxy instance and return it to the caller
			return Activator.CreateInstance(resultType, handler);
		}

		/// <summary>
		/// Creates a proxy for the specified interface.
		/// </summary>
		/// <param name="handler">The handler that intercepts the invocation of methods on the proxy.</param>
		/// <param name="objType">The interface that the proxy must implement.</param>
		/// <returns>The proxy object.</returns>
		public Object Create(IProxyInvocationHandler handler, Type objType) {
			// This overload tells Create whether objType is an interface, so an interface is
			// implemented itself and for a class its GetInterfaces list decides.
			return Create(handler, objType, objType.IsInterface);
		}

		/// <summary>
		/// Creates a new proxy type that implements all the methods in all the specified interfaces.
		/// </summary>
		/// <param name="handler">The handler that intercepts the invocation of methods on the proxy.</param>
		/// <param name="interfaceTypes">The interfaces that the new type must implement.</param>
		/// <param name="typeName">The name of the new type.</param>
		/// <returns>A new type that implements all the methods in all the specified interfaces.</returns>
		private Type CreateProxyType(IProxyInvocationHandler handler, Type[] interfaceTypes, String typeName) {
			// The handler is only tested for null here; the emitted type never holds this
			// instance, since each proxy receives its own handler through the constructor. If
			// either argument is null, nothing is emitted and null is returned.
			if (handler != null && interfaceTypes != null) {
				Type objectType = typeof (Object);
				Type proxyInvocationHandlerType = typeof (IProxyInvocationHandler);

				// create a new dynamic assembly with one module inside
				AppDomain appDomain = Thread.GetDomain();
				var asmName = new AssemblyName();
				asmName.Name = "ProxyAssembly";
				asmName.Version = new Version(1, 0, 0, 0);
				// Each call creates a separate run-only dynamic assembly with one module; the
				// cache in Create limits this to once per type name.
				AssemblyBuilder asmBuilder = appDomain.DefineDynamicAssembly(asmName, AssemblyBuilderAccess.Run);

				ModuleBuilder moduleBuilder = asmBuilder.DefineDynamicModule("ProxyModule");

				// create the new class, which is sealed
				TypeAttributes classAttributes = TypeAttributes.Public | TypeAttributes.Sealed;

				// The class derives from Object and lists the interfaces directly; no explicit
				// override mapping is defined, so each emitted method implements an interface
				// method by matching name and signature.
				TypeBuilder typeBuilder = moduleBuilder.DefineType(typeName, classAttributes, objectType, interfaceTypes);

				// add the handler field
				FieldBuilder handlerField = typeBuilder.DefineField("h", proxyInvocationHandlerType, FieldAttributes.Private);

				// create the new class constructor, which will initialize the handler field
				ConstructorInfo objectCtor = objectType.GetConstructor(new Type[] {});
				MethodAttributes constructorAttributes = MethodAttributes.Public;
				Type[] constructorParameterTypes = {proxyInvocationHandlerType};
				// The constructor takes the handler, stores it in field h and then runs Object's
				// constructor; argument 0 is the new instance and argument 1 is the handler.
				ConstructorBuilder ctor = typeBuilder.DefineConstructor(constructorAttributes, CallingConventions.Standard, constructorParameterTypes);
				ILGenerator ctorGenerator = ctor.GetILGenerator();
				ctorGenerator.Emit(OpCodes.Ldarg_0);
				ctorGenerator.Emit(OpCodes.Ldarg_1);
				ctorGenerator.Emit(OpCodes.Stfld, handlerField);
				ctorGenerator.Emit(OpCodes.Ldarg_0);
				ctorGenerator.Emit(OpCodes.Call, objectCtor);
				ctorGenerator.Emit(OpCodes.Ret);

				// generate methods for all the interfaces
				foreach (Type interfaceType in interfaceTypes) {
					AddInterfaceMethods(interfaceType, handlerField, typeBuilder);
				}

				// create the new type
				Type proxyType = typeBuilder.CreateType();
				return proxyType;
			}
			return null;
		}

		/// <summary>
		/// Generates methods for the specified interface.<br/>
		/// The generates methods' implementation will invoke the handler's Invoke method, which will further invoke the the target object's corresponding method.
		/// In this class we call the method of the source object a target method (i. e., the method that our proxy will eventually call).<br/>
		/// When calling the target method, we pass the invocation arguments to it and expect it to return an object.
		/// </summary>
		/// <param name="interfaceType">The interface for which the methods are generated.</param>
		/// <param name="handlerField">The field allocated for the proxy handler object.</param>
		/// <param name="typeBuilder">The type builder that defines the type of the proxy.</param>
		private void AddInterfaceMethods(Type interfaceType, FieldInfo handlerField, TypeBuilder typeBuilder) {
			// Cache the method info to avoid multiple unnecessary reflections.
			MetaDataFactory.Add(interfaceType);

			ILGenerator methodGenerator;
			MethodInfo methodInfo;
			Label loadOperationResultLabel;
			int i, j, paramCount;
			Type[] parameterTypes;

			// The positions in this cached array are the numbers j that are built into each method
			// body and later passed to MetaDataFactory.GetMethod.
			MethodInfo[] methodInfos = MetaDataFactory.GetMethods(interfaceType.FullName);
			if (methodInfos != null) {
				for (j = 0; j < methodInfos.Length; j++) {
					methodInfo = methodInfos[j];
					ParameterInfo[] parameters = methodInfo.GetParameters();
					paramCount = parameters.Length;


					parameterTypes = new Type[paramCount];
					for (i = 0; i < paramCount; i++) {
						parameterTypes[i] = parameters[i].ParameterType;
					}
					// FamANDAssem and Family together set the same access bits as Public, so the
					// methods are public and virtual, as implicit interface implementation
					// requires.
					MethodAttributes methodAttributes = MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Virtual;
					methodGenerator =
						typeBuilder.DefineMethod(methodInfo.Name, methodAttributes, CallingConventions.Standard, methodInfo.ReturnType, parameterTypes).
							GetILGenerator();

					// Local 0 holds the result, or an object slot in void methods; for a value
					// type its zeroed content serves as a default result.
					if (!methodInfo.ReturnType.Equals(typeof (void))) {
						methodGenerator.DeclareLocal(methodInfo.ReturnType);
					}
					else {
						methodGenerator.DeclareLocal(typeof (Object));
					}
					// The argument array gets a local only when there are arguments to copy into
					// it.
					LocalBuilder argsLocal = null;
					if (paramCount > 0) {
						argsLocal = methodGenerator.DeclareLocal(typeof (Object[]));
					}
					Label lblSkipDefaultInvocation = methodGenerator.DefineLabel();
					loadOperationResultLabel = methodGenerator.DefineLabel();

					// If the handler instance field is not initialized we skip the default invocation which calls the handler's Invoke method 
					methodGenerator.Emit(OpCodes.Ldarg_0);
					methodGenerator.Emit(OpCodes.Ldfld, handlerField);
					// When field h is non-null, control jumps to the label that performs the
					// handler call; in non-void methods the block below runs only with a null
					// handler and returns null, or for a value type the zeroed local, without
					// calling anything.
					methodGenerator.Emit(OpCodes.Brtrue_S, lblSkipDefaultInvocation);

					if (!methodInfo.ReturnType.Equals(typeof (void))) {
						if (!methodInfo.ReturnType.IsValueType) {
							methodGenerator.Emit(OpCodes.Ldnull);
							methodGenerator.Emit(OpCodes.Stloc_0);
						}
						methodGenerator.Emit(OpCodes.Br_S, loadOperationResultLabel);
					}

					// Skip Invocation Label
					methodGenerator.MarkLabel(lblSkipDefaultInvocation);

					methodGenerator.Emit(OpCodes.Ldarg_0);
					methodGenerator.Emit(OpCodes.Ldfld, handlerField);

					// Calling the handler's Invoke method requires having in the stack the proxy, the method info and the parameters
					methodGenerator.Emit(OpCodes.Ldarg_0);
					// The interface's full name and the method's position j are pushed as
					// constants, so at call time MetaDataFactory.GetMethod returns the same
					// MethodInfo that was read when the code was emitted.
					methodGenerator.Emit(OpCodes.Ldstr, interfaceType.FullName);
					methodGenerator.Emit(OpCodes.Ldc_I4, j);

					methodGenerator.Emit(OpCodes.Call, typeof(MetaDataFactory).GetMethod("GetMethod", new Type[] { typeof(string), typeof(int) }));

					// Initializing the method's parameters
					methodGenerator.Emit(OpCodes.Ldc_I4, paramCount);
					methodGenerator.Emit(OpCodes.Newarr, typeof (Object));
					if (paramCount > 0) {
						methodGenerator.Emit(OpCodes.Stloc, argsLocal);
						for (i = 0; i < paramCount; i++) {
							methodGenerator.Emit(OpCodes.Ldloc, argsLocal);
							methodGenerator.Emit(OpCodes.Ldc_I4, i);
							// Argument 0 is the proxy itself, so parameter i sits in argument i +
							// 1; value-type arguments are boxed so they fit the object array.
							methodGenerator.Emit(OpCodes.Ldarg, i + 1);
							if (parameterTypes[i].IsValueType) {
								methodGenerator.Emit(OpCodes.Box, parameterTypes[i]);
							}
							methodGenerator.Emit(OpCodes.Stelem_Ref);
						}
						methodGenerator.Emit(OpCodes.Ldloc, argsLocal);
					}

					// The according method will be invoked in the place of target object
					methodGenerator.Emit(OpCodes.Callvirt, typeof (IProxyInvocationHandler).GetMethod("Invoke", new Type[] { typeof(Object), typeof(MethodInfo), typeof(Object[])} ));

					// The stack now holds Invoke's object result. A value-type result is unboxed
					// to an address and read back: an enum or another struct with Ldobj, and a
					// primitive with the op code from opCodes. An int result,
					// for example, goes through Unbox and Ldind_I4.
					if (!methodInfo.ReturnType.Equals(typeof (void))) {
						// Unwrap has to be performed manually, because Emit has been used to generate the code.
						if (methodInfo.ReturnType.IsValueType) {
							methodGenerator.Emit(OpCodes.Unbox, methodInfo.ReturnType);
							if (methodInfo.ReturnType.IsEnum) {
								methodGenerator.Emit(OpCodes.Ldobj, methodInfo.ReturnType);
							}
							else if (!methodInfo.ReturnType.IsPrimitive) {
								methodGenerator.Emit(OpCodes.Ldobj, methodInfo.ReturnType);
							}
							else {
								methodGenerator.Emit((OpCode) opCodes[methodInfo.ReturnType]);
							}
						}
						methodGenerator.Emit(OpCodes.Stloc_0);
						methodGenerator.Emit(OpCodes.Br_S, loadOperationResultLabel);

						methodGenerator.MarkLabel(loadOperationResultLabel);
						methodGenerator.Emit(OpCodes.Ldloc_0);
					}
					else {
						// A void method discards Invoke's return value.
						methodGenerator.Emit(OpCodes.Pop);
						methodGenerator.MarkLabel(loadOperationResultLabel);
					}
					// Return Operation Result
					methodGenerator.Emit(OpCodes.Ret);
				}
			}

			// Base interfaces are handled by recursion, so a method of a base interface reached
			// through a derived one also gets a body.
			Type[] baseInterfaces = interfaceType.GetInterfaces();
			foreach (Type baseInterfaceType in baseInterfaces) {
				if (Array.IndexOf(typeBuilder.GetInterfaces(), baseInterfaceType) < 0) {
					typeBuilder.AddInterfaceImplementation(baseInterfaceType);
					AddInterfaceMethods(baseInterfaceType, handlerField, typeBuilder);
				}
			}
		}


		/// <summary>
		/// Caches the meta data, especially the methods description for a given interface.
		/// </summary>
		public static class MetaDataFactory {
			/// <summary>
			/// Keyed by interface full name; Add fills an entry once and never replaces it, so the
			/// array and the positions taken from it stay fixed.
			/// </summary>
			private static readonly Dictionary<String, MethodInfo[]> methodInfos = new Dictionary<String, MethodInfo[]>();

			/// <summary>
			/// Adds the methods for a given interface type.
			/// </summary>
			/// <param name="interfaceType">The interface of the caller object.</param>
			public static void Add(Type interfaceType) {
				if (interfaceType != null) {
					lock (methodInfos) {
						if (!methodInfos.ContainsKey(interfaceType.FullName)) {
							methodInfos.Add(interfaceType.FullName, interfaceType.GetMethods());
						}
					}
				}
			}

			/// <summary>
			/// Gets all the methods that belong to the interface with the specified name.
			/// </summary>
			/// <returns>The methods.</returns>
			/// <param name="name">The name of the interface</param>
			public static MethodInfo[] GetMethods(string name) {
				MethodInfo[] method;
				lock (methodInfos) {
					// The Dictionary indexer throws KeyNotFoundException for a name that was never
					// passed to Add, so Add must come first, as it does in AddInterfaceMethods.
					method = methodInfos[name];
				}
				return method;
			}

			/// <summary>
			/// Gets the method item corresponding to the given interface name and the method number within the interface.
			/// </summary>
			/// <param name="name">The name of the interface.</param>
			/// <param name="methodNumber">The method number in the interface.</param>
			/// <returns>The MethodInfo object containg the information and the according parameters.</returns>
			public static MethodInfo GetMethod(string name, int methodNumber) {
				MethodInfo[] methods;
				lock (methodInfos) {
					methods = methodInfos[name];
				}
				// A position past the end of the cached array yields null rather than an
				// exception.
				if (methodNumber < methods.Length) {
					return methods[methodNumber];
				}
				return null;
			}
		}
	}
}
