#region

using System;
using System.Diagnostics;

#endregion

namespace GardeNo.Annotations
{
    /// <summary>
    /// XAML attribute. Indicates the class is inherited from <see cref="T:System.Windows.Controls.ItemsControl"/>.
    /// </summary>
    [Conditional("JETBRAINS_ANNOTATIONS")]
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class XamlItemsControlAttribute : Attribute
    {
    }
}
