using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;
using Drawing = System.Drawing;
using Media = System.Windows.Media;

namespace GardeNo.UI.Utilities
{
    public static class FrameworkElementExtension
    {
        /// <summary>
        /// Throws if the element has zero actual width or height, for example before layout.
        /// Fractional sizes are truncated to whole pixels.
        /// </summary>
        public static Drawing.Image ToImage(this FrameworkElement frameworkElement)
        {
            // Get control bitmap
            RenderTargetBitmap renderTargetBitmap = new RenderTargetBitmap((int)frameworkElement.ActualWidth, (int)frameworkElement.ActualHeight, 96, 96, PixelFormats.Default);
            renderTargetBitmap.Render(frameworkElement);

            // Set bitmap as Image Source
            Image image = new Image();
            image.Source = renderTargetBitmap;
            image.Stretch = Stretch.None;

            // Image is not drawn without this trick
            image.Measure(new Size((int)frameworkElement.ActualWidth, (int)frameworkElement.ActualHeight));

            image.Arrange(new Rect(new System.Windows.Point(0, 0), image.DesiredSize));
            // At 96 DPI, Width in 96-DPI units equals the pixel width, so a 900-pixel-wide element gives
            // Width 900.
            RenderTargetBitmap bmp = new RenderTargetBitmap((int)renderTargetBitmap.Width, (int)renderTargetBitmap.Height, 96, 96, PixelFormats.Default);
            bmp.Render(image);

            // Add to image stream and return as bitmap
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bmp));
            Stream stream = new MemoryStream();
            encoder.Save(stream);
            // Rewind so decoding reads from the start.
            stream.Position = 0;
            // The stream is left open because System.Drawing needs its source stream for as long
            // as the returned image is used.
            return Drawing.Image.FromStream(stream);
        }
    }
}
