/*
 * Marks an interface as a lookup key for the parts that implement it. RegisterSuperTypes, false by
 * default, also indexes those parts under the interfaces this one inherits.
 */
using System;

namespace GardeNo.Component
{
	/// <summary>
	/// By assigning this attribute to an interface designers can indicate that the interface
	/// is not only the one published by a service but also all its super classes.
	/// <para/>
	/// Currently not all super classes down the inheritance hierarchy are added to the query mappings as super types.
	/// </summary>
	[AttributeUsage(AttributeTargets.Interface, Inherited = true)]
	public class ServiceInterfaceAttribute : Attribute
	{
		private bool registerSuperTypes;

		public ServiceInterfaceAttribute()
		{
			RegisterSuperTypes = false;
		}

		public bool RegisterSuperTypes
		{
			get { return registerSuperTypes; }
			set { registerSuperTypes = value; }
		}
	}
}
