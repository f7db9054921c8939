using System;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GardeNo.UI;
using GardeNo.Utilities;
using GardeNo.Win32;
using drawing = System.Drawing;

namespace GardeNo.UI.Utilities
{
    /// <summary>
    /// Contains WPF Control Extensions.
    /// </summary>
    public static class ControlExtension
    {
        #region Methods



        /// <summary>
        /// Gets the handle of the visual.
        /// </summary>
        /// <param name="visual">The visual.</param>
        /// <returns></returns>
        public static IntPtr GetHandle(this Visual visual)
        {
            ArgumentChecker.CheckNotNull(visual, nameof(visual));

            // A visual that is not yet shown, or that is hosted by something other than an
            // HwndSource, gives IntPtr.Zero.
            var source = PresentationSource.FromVisual(visual) as HwndSource;
            if (source != null)
            {
                return source.Handle;
            }

            return IntPtr.Zero;
        }



        /// <summary>
        /// Inserts a text at the current caret position.
        /// </summary>
        /// <param name="textBox">The text box.</param>
        /// <param name="text">The text to insert.</param>
        public static void InsertTextAtCursorPosition(this TextBox textBox, string text)
        {
            ArgumentChecker.CheckNotNull(textBox, nameof(textBox));
            ArgumentChecker.CheckNotNull(text, nameof(text));

            var cursorPosition = textBox.CaretIndex;
            // CaretIndex is read before Text is replaced, because setting Text can reset the
            // caret.
            textBox.Text = textBox.Text.Insert(cursorPosition, text);
            // The caret is placed after the inserted text. Example: caret at 3 and inserting "ab"
            // puts it at 5.
            textBox.CaretIndex = cursorPosition + text.Length;
        }
        #endregion Methods



        #region Extensions



        /// <summary>
        /// Sets the uac shield on the given button.
        /// </summary>
        /// <param name="button">The button.</param>
        /// <param name="showShield">If set to <c>true</c> the shield is shown.</param>
        public static void SetUacShield(this Button button, bool showShield)
        {
            ArgumentChecker.CheckNotNull(button, nameof(button));

            // The shield is added only when showShield is set, on Vista or later and when the
            // process is not elevated. Otherwise the button is left unchanged.
            if (showShield && OSUtilities.IsOSAtLeastVista() && !UacHelper.IsProcessElevated)
            {
                var shieldBitmap = Imaging.CreateBitmapSourceFromHIcon(
                    drawing.SystemIcons.Shield.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());

                var uacImage = new Image();
                uacImage.Source = shieldBitmap;
                uacImage.Stretch = Stretch.Fill;
                uacImage.Width = 16.0;
                uacImage.Height = 16.0;
                uacImage.VerticalAlignment = VerticalAlignment.Center;
                uacImage.Margin = new Thickness(3.0, 0.0, 3.0, 0.0);

                var dockPanel = new DockPanel();
                DockPanel.SetDock(uacImage, Dock.Left);
                dockPanel.Children.Add(uacImage);

                // Existing content is kept next to the shield. A string is wrapped in a TextBlock,
                // and a UIElement is moved into the panel. Any other content type is dropped.
                if (button.Content is string)
                {
                    var label = new TextBlock();
                    label.Text = (string)button.Content;
                    dockPanel.Children.Add(label);
                }
                else if (button.Content is UIElement)
                {
                    // The element leaves the button first, as an element has only one parent.
                    var content = (UIElement)button.Content;
                    button.Content = null;
                    dockPanel.Children.Add(content);
                }

                // Each call wraps the content again, so calling this twice gives two shields.
                // Passing showShield as false does not remove an existing shield.
                button.Content = dockPanel;
            }
        }
        #endregion Extensions
    }
}
