/*
 * Marks methods; it carries no data and does nothing by itself.
 */
using System;

namespace GardeNo.Net
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class FireAndForgetAttribute : Attribute
    {
        public FireAndForgetAttribute()
        {
        }
    }
}
