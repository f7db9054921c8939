using System;

namespace GardeNo.Component
{
    /// <summary>
    /// Use this attribute for marking a class or interface as a ComponentPart (can be used for Reflection based discovering on assemblies).
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface, Inherited = true)]
    public class ComponentPartAttribute : Attribute
    {
    }
}
