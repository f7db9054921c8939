#region

using System;
using System.Diagnostics;

#endregion

namespace GardeNo.Annotations
{
    /// <summary>
    /// XAML attribute. Indicates the property of some <see cref="T:System.Windows.Controls.ItemsControl"/> class.
    /// This property is collection of a class type with PropertyChanged events support.
    /// All xaml bindings with an item source of this collection have a Source autocompletion.
    /// </summary>
    /// <example><code>
    /// [ItemsControl]
    /// public partial class ItemsControlDemo : Window
    /// {
    ///   public ItemsControlDemo()
    ///   {
    ///     ItemCollection = new ObservableCollection&lt;string&gt;();
    ///     InitializeComponent();
    ///   }
    /// 
    ///   [ItemsSource] <font color="green">// "BooleanToVisibilityConverter" not underlined, since "Visibility" is binded with the Items.</font>
    ///   public ObservableCollection&lt;string&gt; ItemCollection { get; private set; }
    /// }
    /// </code>
    /// <para><i>Xaml:</i></para>
    /// <code>
    /// &lt;Window x:Class="ReSharperTest.ItemsControlTest"&gt;
    ///   &lt;TextBlock Name="TextBlock" Text="Sample" Visibility="Collapsed"/&gt; <font color="green">// "TextBlock" is underlined</font>
    ///   &lt;ItemsControl ItemsSource="{Binding ItemCollection}"&gt;
    ///     &lt;ItemsControl.ItemTemplate&gt;
    ///       &lt;DataTemplate&gt;
    ///         &lt;Grid&gt;
    ///           &lt;InkPresenter Visibility="{Binding Converter={StaticResource BooleanToVisibilityConverter}}"/&gt; <font color="green">// "InkPresenter" underlined</font>
    ///           &lt;TextBox Text="{Binding Path=Length, Mode=OneTime}" /&gt; <font color="green">// "Length" underlined, "Mode" not underlined</font>
    ///           &lt;ItemsControl ItemsSource="{Binding DataContext.ItemCollection}"&gt;
    ///             &lt;ItemsControl.ItemTemplate&gt;
    ///               &lt;DataTemplate&gt;
    ///                 &lt;TextBlock Text="{Binding Length, Mode=OneTime}"
    ///                            Visibility="{Binding DataContext.Visibility, ElementName=TextBlock}"/&gt; <font color="green">// "Length" underlined, "TextBlock" is not underlined</font>
    ///               &lt;/DataTemplate&gt;
    ///             &lt;/ItemsControl.ItemTemplate&gt;
    ///           &lt;/ItemsControl&gt;
    ///         &lt;/Grid&gt;
    ///       &lt;/DataTemplate&gt;
    ///     &lt;/ItemsControl.ItemTemplate&gt;
    ///   &lt;/ItemsControl&gt;
    /// &lt;/Window&gt;
    /// </code>
    /// </example>
    [Conditional("JETBRAINS_ANNOTATIONS")]
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class XamlItemBindingOfItemsControlAttribute : Attribute
    {
    }
}
