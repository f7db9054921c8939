/*
 * Converts GDI+ images into WPF BitmapSource objects. The Image overload copies its input into a
 * Bitmap and passes it to the Bitmap overload. That overload goes through a GDI HBITMAP handle and
 * frees the handle afterwards.
 */
namespace GardeNo.UI.Utilities {
    using System;
    using System.Drawing;
    using System.Windows;
    using System.ComponentModel;
    using System.Windows.Media.Imaging;
    using System.Windows.Interop;
    using System.Runtime.InteropServices;


    public static class BitmapSourceExtension {
        [DllImport("gdi32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DeleteObject(IntPtr hObject);
        /// ---------------------------------------------------------------------
        public static BitmapSource ToBitmapSource(this Image source) {
            // Copies the image into a new Bitmap, because GetHbitmap is defined on Bitmap and not
            // on Image.
            Bitmap bitmap = new Bitmap(source);
            BitmapSource result = ToBitmapSource(bitmap);
            // The temporary copy can be disposed once the conversion has finished.
            bitmap.Dispose();
            return result;
        }
        /// ---------------------------------------------------------------------
        public static BitmapSource ToBitmapSource(this Bitmap source) {
            BitmapSource bitmapSource = null;

            // GetHbitmap creates a GDI bitmap handle; it is released once the conversion is done.
            IntPtr bitmapHandle = source.GetHbitmap();
            try {
                bitmapSource = Imaging.CreateBitmapSourceFromHBitmap(
                    bitmapHandle, IntPtr.Zero, Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions()
                );
            }
            catch (Win32Exception) {
                // A Win32Exception from the conversion gives a null result instead of propagating,
                // so callers must handle null.
                bitmapSource = null;
            }
            finally {
                // Because it sits in finally, the handle is deleted both after a successful
                // conversion and after a failure.
                DeleteObject(bitmapHandle);
            }
            return bitmapSource;
        }
    }
}
