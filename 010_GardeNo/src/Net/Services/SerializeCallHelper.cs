using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.ServiceModel;

using GardeNo.Utilities;
using GardeNo.Utilities.Serialization;

namespace GardeNo.Net.Services {
	/// <summary>
	/// This class provides methods to call other methods remotely
	/// by serializing objects and invoking methods dynamically.
	/// </summary>
	public static class SerializeCallHelper {
		#region types 
		/// <summary>
		/// Represents a delegate that allows to invoke a method remotely.
		/// </summary>
		/// <param name="targetType">an identifier for the class the method belongs to; note that this parameters needs to be
		/// meaningful to the actual <see cref="CallLocalMethod"/> implementation.</param>
		/// <param name="methodName">the name of the method that needs to be called</param>
		/// <param name="parameters">a <see cref="byte"/> array representing the serialized first parameter, etc...</param>
		/// <returns>a byte array that represents a serialized version of the return value, if the method invocation finished successfully.</returns>
		public delegate byte[] CallMethodDelegate(string targetType, string methodName, byte[][] parameters);
		#endregion

		#region members 
		private static readonly object[] EMPTY_ARGS = new object[0];
		#endregion

		#region methods 

		#region CallMethod
		/// <summary>
		/// This method serializes the specified parameters, passes them to the specified <see cref="CallMethodDelegate"/>
		/// delegate, deserializes the result and return is as an object.
		/// </summary>
		/// <param name="callMethod">the delegate that is used to call the remote method.</param>
		/// <param name="method">the <see cref="MethodInfo"/> object that fully describes the computer's method, including <see cref="Type"/>, parameters, attributes, ...</param>
		/// <param name="parameters">an array of parameter objects that need to be serialized before invoking the method remotely.</param>
		/// <returns>an object that represents the return value.</returns>
		public static object CallRemoteMethod(CallMethodDelegate callMethod, MethodInfo method, object[] parameters) {
			// check args
			ArgumentChecker.CheckNotNull(method, nameof(method));
			ArgumentChecker.CheckNotNull(method.DeclaringType, nameof(method.DeclaringType));

			// serialize all parameters
			byte[][] serializedParameters = new byte[((parameters == null) ? 0 : parameters.Length)][];
			if (parameters != null) {
				for (int i = 0; i < parameters.Length; i++) {
					serializedParameters[i] = SerializeCallHelper.SerializeObject(parameters[i]);
				}
			}
			try {
				return SerializeCallHelper.DeserializeObject(callMethod(method.DeclaringType.AssemblyQualifiedName, method.Name, serializedParameters));
			}
			catch (FaultException<ExceptionFault> ex) {
				throw ex.Detail.Exception;
			}
		}
		#endregion

		#region CallLocalMethod 
		/// <summary>
		/// This method resolves the specified method, de-serializes the specified parameters and invokes the method.
		/// </summary>
		///	<param name="target">the method's "this" object; if this is <c>null</c>, targetPropertyName must not be null</param>
		/// <param name="targetPropertyName">the field or property containing the actual object to invoke the method on; may only be null if targetObject is not.</param>
		/// <param name="targetType">the full type name of the class that the method belongs to</param>
		/// <param name="methodName">the methodName to be invoked</param>
		/// <param name="parameters">the serialized byte-array parameters to be passed to the method invocation</param>
		/// <returns>a serialized version of the methods return value.</returns>
		public static byte[] CallLocalMethod(object target, string targetPropertyName, string targetType, string methodName, byte[][] parameters) {
			// check args
			ArgumentChecker.CheckNotNull(target, nameof(target));
			ArgumentChecker.CheckNotNull(targetType, nameof(targetType));
			ArgumentChecker.CheckNotNull(methodName, nameof(methodName));

			// deserialize the parameters
			object[] args = new object[parameters.Length];
			for (int i = 0; i < args.Length; i++) {
				try { args[i] = DeserializeObject(parameters[i]); } catch (Exception ex) { throw new ArgumentException("parameter " + i + " could not be deserialized", nameof(parameters), ex); }
			}

			// resolve the type and the object (if needed)
			Type type = Type.GetType(targetType, true);
			if (targetPropertyName != null) {
				target = target.GetType().GetProperty(targetPropertyName, BindingFlags.Static | BindingFlags.NonPublic).GetValue(target, EMPTY_ARGS);
			}

			// invoke the method and serialize its result
			return SerializeCallHelper.SerializeObject(type.InvokeMember(methodName, BindingFlags.InvokeMethod, null, target, args));
		}
		#endregion
		#region DeserializeObject 

		public static object DeserializeObject(byte[] data) {
			if (data == null || data.Length < 1) return null;
			MemoryStream stream = new MemoryStream(data);
			BinaryFormatter fmt = new BinaryFormatter();
			fmt.AssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple;
			fmt.Binder = new ExceptionSerializationBinder();
			return fmt.Deserialize(stream);
		}
		#endregion

		#region SerializeObject 
		/// <exception cref="ArgumentException">if the specified object is not serializable</exception>
		public static byte[] SerializeObject(object obj) {
			if (obj == null) return new byte[] { };
			MemoryStream ms = new MemoryStream();
			BinaryFormatter fmt = new BinaryFormatter();
			fmt.AssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple;
			fmt.Binder = new ExceptionSerializationBinder();
			fmt.Serialize(ms, obj);
			return ms.ToArray();
		}
		#endregion

		#endregion

	}
}
