/*
 * Works out which interfaces of a type count as services, meaning those carrying
 * ServiceInterfaceAttribute, optionally extended by the interfaces they inherit.
 */
#region

using GardeNo.Utilities;
using System;
using System.Collections.Generic;

#endregion

namespace GardeNo.Component
{
    public static class ServiceHelper
    {
        public static IList<Type> GetServices(Type type)
        {
            ArgumentChecker.CheckNotNull(type, "type");

            List<Type> result = new List<Type>();
            Type[] typesToReflect;
            // An interface is checked on its own. For a class, every interface it implements,
            // inherited ones included, is checked.
            if (type.IsInterface)
            {
                typesToReflect = new[] { type };
            }
            else
            {
                typesToReflect = type.GetInterfaces();
            }
            foreach (Type currentType in typesToReflect)
            {
                ServiceInterfaceAttribute[] attributes =
                    (ServiceInterfaceAttribute[])currentType.GetCustomAttributes(
                        typeof(ServiceInterfaceAttribute), true);
                if (attributes.Length > 0)
                {
                    result.Add(currentType);
                    // When the first attribute has RegisterSuperTypes set, every interface the
                    // marked one inherits is added, whether marked or not. Duplicates can result:
                    // if a class implements such an IA and a marked IB, and IA inherits IB, then
                    // IB is listed twice.
                    if ((attributes.Length > 0) && (attributes[0].RegisterSuperTypes))
                    {
                        foreach (Type superInterfaceType in currentType.GetInterfaces())
                        {
                            result.Add(superInterfaceType);
                        }
                    }
                }
            }
            return result;
        }

        public static bool IsServiceInterface(Type type)
        {
            ArgumentChecker.CheckNotNull(type, "type");
            return (type.GetCustomAttributes(typeof(ServiceInterfaceAttribute), true).Length > 0);
        }
    }
}
