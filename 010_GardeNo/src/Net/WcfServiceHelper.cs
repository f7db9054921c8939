/*
 * Inspects a type through reflection to decide whether it can serve as a WCF contract and whether
 * that contract declares a callback. Both the channel factory and the host factory rely on these
 * checks.
 */
using System;
using System.ServiceModel;
using GardeNo.Utilities;
using GardeNo.Logging;

namespace GardeNo.Net
{
	/// <summary>
	///     Utilitiy class for WCF services.
	/// </summary>
	public static class WcfServiceHelper
	{
		/// <summary>
		///     Check if the service type is a valid WCF service type.
		/// </summary>
		/// <param name="serviceType">the service type.</param>
		/// <returns>true, if the service type is a valid WCF service type, else false.</returns>
		public static bool IsValidServiceInterface(Type serviceType)
		{
			ArgumentChecker.CheckNotNull(serviceType, "serviceType");

			// Check if this type is an interface and is annotated with the ServiceContractAttribute
			if (!serviceType.IsInterface)
			{
				return false;
			}

			// Passing true also finds the attribute when it is inherited. Any type that is not an
			// interface, or that lacks ServiceContractAttribute, is rejected.
			if (serviceType.GetCustomAttributes(typeof (ServiceContractAttribute), true).Length == 0)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		///     Check if this service interface has a call back.
		/// </summary>
		/// <param name="serviceType">the WCF service type.</param>
		/// <returns>true, if the type has a callback, else false.</returns>
		public static bool HasCallBack(Type serviceType)
		{
            var attr = Attribute.GetCustomAttribute(serviceType, typeof (ServiceContractAttribute));
            // A type without the attribute reports no callback instead of throwing.
            return attr != null && ((ServiceContractAttribute) attr).CallbackContract != null;
        }

		/// <summary>
		///     Gets the TCP port of a service: the configured port plus 0-999 from a stable hash of the
		///     contract's full name. Mono opens only one endpoint per TCP port in a process, so each
		///     contract gets its own port; host and client factories both call this and so agree.
		/// </summary>
		public static int GetServicePort(int basePort, Type serviceType)
		{
			uint hash = 0;
			foreach (char c in serviceType.FullName)
				hash = unchecked(hash * 31 + c);
			return basePort + (int)(hash % 1000);
		}
	}
}
