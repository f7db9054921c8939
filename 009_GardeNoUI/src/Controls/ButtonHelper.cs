/*
 * Defines a content control whose default style is looked up by its own type and which carries the
 * state and brushes a button look needs. Two plain flags cover pressed and hover rendering. The
 * hover brush, pressed brush and an integer corner radius are registered as attached properties,
 * so they can also be set on other elements, and changing any of them invalidates that element's
 * rendering. Only the hover brush has a computed fallback, which is taken from a solid background.
 */
using GardeNo.UI.Utilities;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GardeNo.UI.Controls
{
    public class ButtonHelper : ContentControl
    {
        /// <summary>
        /// Ordinary dependency flag with default false; nothing in this class writes it, so a
        /// template or caller decides when the pressed look applies.
        /// </summary>
        public static readonly DependencyProperty RenderPressedProperty =
            DependencyProperty.Register("RenderPressed", typeof(bool), typeof(ButtonHelper), new UIPropertyMetadata(false));

        /// <summary>
        /// Same as RenderPressed, for the hover look.
        /// </summary>
        public static readonly DependencyProperty RenderMouseOverProperty =
            DependencyProperty.Register("RenderMouseOver", typeof(bool), typeof(ButtonHelper), new UIPropertyMetadata(false));

        /// <summary>
        /// Attached, so the hover brush can be set on any element; the default null is what makes
        /// the CLR getter below fall back to the background.
        /// </summary>
        public static readonly DependencyProperty MouseOverBackgroundProperty =
            DependencyProperty.RegisterAttached("MouseOverBackground", typeof(Brush), typeof(ButtonHelper),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty MousePressedBackgroundProperty =
            DependencyProperty.RegisterAttached("MousePressedBackground", typeof(Brush), typeof(ButtonHelper),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Holds a single whole number rather than a per-corner CornerRadius structure.
        /// </summary>
        public static readonly DependencyProperty CornerRadiusProperty =
             DependencyProperty.RegisterAttached("CornerRadius", typeof(int), typeof(ButtonHelper),
             new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender));

        static ButtonHelper()
        {
            // Makes WPF look up the default style keyed by the ButtonHelper type instead of the
            // ContentControl one, so the look comes from a theme style for this type.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ButtonHelper), new FrameworkPropertyMetadata(typeof(ButtonHelper)));
        }

        public bool RenderPressed
        {
            get { return (bool)GetValue(RenderPressedProperty); }
            set { SetValue(RenderPressedProperty, value); }
        }

        public bool RenderMouseOver
        {
            get { return (bool)GetValue(RenderMouseOverProperty); }
            set { SetValue(RenderMouseOverProperty, value); }
        }


        public static void SetMouseOverBackground(DependencyObject element, Brush value)
        {
            element.SetValue(MouseOverBackgroundProperty, value);
        }

        public static Brush GetMouseOverBackground(DependencyObject element)
        {
            return (Brush)element.GetValue(MouseOverBackgroundProperty);
        }

        public Brush MouseOverBackground
        {
            get
            {
                // WPF bindings and style triggers read the dependency property directly, so the
                // fallback below is seen only by code that calls this CLR getter.
                var result = (Brush)GetValue(MouseOverBackgroundProperty);
                // The fallback applies only to a solid background: its colour is passed with white
                // and 0.5 to Lerp and wrapped in a new brush on every read. Any other background
                // type leaves the result null.
                if (result == null && Background is SolidColorBrush)
                {
                    result = new SolidColorBrush(((SolidColorBrush)Background).Color.Lerp(Colors.White, 0.5f));
                }
                return result;
            }
            set
            {
                SetValue(MouseOverBackgroundProperty, value);
            }
        }

        public static void SetMousePressedBackground(DependencyObject element, Brush value)
        {
            element.SetValue(MousePressedBackgroundProperty, value);
        }

        public static Brush GetMousePressedBackground(DependencyObject element)
        {
            return (Brush)element.GetValue(MousePressedBackgroundProperty);
        }

        public static void SetCornerRadius(DependencyObject element, int value)
        {
            element.SetValue(CornerRadiusProperty, value);
        }

        public Brush MousePressedBackground
        {
            get { return (Brush)GetValue(MousePressedBackgroundProperty); }
            set
            {
                SetValue(MousePressedBackgroundProperty, value);
            }
        }

        public static int GetCornerRadius(DependencyObject element)
        {
            return (int)element.GetValue(CornerRadiusProperty);
        }


        public int CornerRadius
        {
            get { return (int)GetValue(CornerRadiusProperty); }
            set { SetValue(CornerRadiusProperty, value); }
        }

    }


}
