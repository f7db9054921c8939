using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GardeNo.UI.Utilities
{
    /// <summary>
    /// Shows an image greyed out and back in colour (used by MouseOverColoredImage).
    /// </summary>
    public static class ImageExtension
    {
        private static readonly DependencyProperty ColoredSourceProperty =
            DependencyProperty.RegisterAttached("ColoredSource", typeof(ImageSource), typeof(ImageExtension));

        /// <summary>Replaces the Source by a grey copy and keeps the coloured one for UndoGreyOut.</summary>
        public static void GreyOut(this Image image)
        {
            // A new Source set while greyed out replaces the kept coloured one.
            if (!(image.Source is BitmapSource source) || (source is FormatConvertedBitmap grey && grey.Source == image.GetValue(ColoredSourceProperty))) return;
            image.SetValue(ColoredSourceProperty, source);
            image.Source = new FormatConvertedBitmap(source, PixelFormats.Gray32Float, null, 0);
        }

        /// <summary>Puts back the coloured Source that GreyOut kept.</summary>
        public static void UndoGreyOut(this Image image)
        {
            if (image.GetValue(ColoredSourceProperty) is ImageSource colored)
            {
                image.ClearValue(ColoredSourceProperty);
                image.Source = colored;
            }
        }
    }

    /// <summary>Copies text elements.</summary>
    public static class TextElementExtension
    {
        /// <summary>A copy of the run with its text and properties, made through XAML.</summary>
        public static Run Clone(this Run run) => (Run)XamlReader.Parse(XamlWriter.Save(run));
    }
}
