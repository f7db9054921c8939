using System;

namespace GardeNo.Component
{
    /// <summary>
    /// Use this attribute for marking a property as a required service.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class RequireServiceAttribute : Attribute
    {
    }
}
