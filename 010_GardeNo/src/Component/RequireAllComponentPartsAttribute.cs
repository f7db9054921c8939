using System;

namespace GardeNo.Component
{
    /// <summary>
    /// Use this attribute for marking a set property as a required component part list.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class RequireAllComponentPartsAttribute : Attribute
    {
    }
}
