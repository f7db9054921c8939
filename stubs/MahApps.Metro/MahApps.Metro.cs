// Stand-in for MahApps.Metro: MetroWindow, WindowCommands, MetroContentControl, AppBarButton, ToggleSwitch and
// TextboxHelper.SetWatermark, built on plain WPF controls without the Metro look.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    /// <summary>A window that shows its <see cref="RightWindowCommands"/> in a bar above the content.</summary>
    public class MetroWindow : Window
    {
        public static readonly DependencyProperty RightWindowCommandsProperty =
            DependencyProperty.Register("RightWindowCommands", typeof(WindowCommands), typeof(MetroWindow));

        public WindowCommands RightWindowCommands
        {
            get { return (WindowCommands)GetValue(RightWindowCommandsProperty); }
            set { SetValue(RightWindowCommandsProperty, value); }
        }

        public MetroWindow()
        {
            var dock = new FrameworkElementFactory(typeof(DockPanel));
            var commands = new FrameworkElementFactory(typeof(ContentPresenter));
            commands.SetValue(DockPanel.DockProperty, Dock.Top);
            commands.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Right);
            commands.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(RightWindowCommandsProperty));
            dock.AppendChild(commands);
            var decorator = new FrameworkElementFactory(typeof(AdornerDecorator));
            decorator.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            dock.AppendChild(decorator);
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
            border.AppendChild(dock);
            Template = new ControlTemplate(typeof(MetroWindow)) { VisualTree = border };
        }
    }

    /// <summary>The buttons of a window's command bar, laid out in a row.</summary>
    public class WindowCommands : ItemsControl
    {
        public WindowCommands()
        {
            ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(StackPanel)));
            ItemsPanel.VisualTree.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        }
    }

    public class MetroContentControl : ContentControl { }

    public class AppBarButton : Button { }

    /// <summary>An on/off switch: a check box.</summary>
    public class ToggleSwitch : CheckBox { }

    public static class TextboxHelper
    {
        public static readonly DependencyProperty WatermarkProperty =
            DependencyProperty.RegisterAttached("Watermark", typeof(string), typeof(TextboxHelper),
                new PropertyMetadata(null, (d, e) => ((FrameworkElement)d).ToolTip = e.NewValue));

        /// <summary>Sets the hint shown for an empty text box (here as its tool tip).</summary>
        public static void SetWatermark(DependencyObject obj, string value) => obj.SetValue(WatermarkProperty, value);

        public static string GetWatermark(DependencyObject obj) => (string)obj.GetValue(WatermarkProperty);
    }
}
