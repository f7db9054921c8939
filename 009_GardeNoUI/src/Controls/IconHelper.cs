/*
 * Registers an attached Brush property that any dependency object can carry, defaulting to a black
 * solid brush, with the static Get/Set pair WPF expects for attached properties.
 */
using System.Windows;
using System.Windows.Media;

namespace GardeNo.UI.Controls
{
  public static class IconHelper {
    public static readonly DependencyProperty IconBrushProperty = DependencyProperty.RegisterAttached("IconBrush", typeof(Brush), typeof(IconHelper), new FrameworkPropertyMetadata(new SolidColorBrush(Colors.Black)));

    public static Brush GetIconBrush(DependencyObject d) => (Brush) d.GetValue(IconHelper.IconBrushProperty);

    public static void SetIconBrush(DependencyObject d, Brush value) => d.SetValue(IconHelper.IconBrushProperty, value);
  }
}
