using System;

namespace GardeNo.Component
{
    /// <summary>
    /// Use this attribute for marking a property as a required component part.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class RequireComponentPartAttribute : Attribute
    {
    }
}
