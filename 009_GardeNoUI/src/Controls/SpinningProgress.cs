/*
 * Draws eight dots on a fixed 40 by 40 canvas that the Viewbox scales to the control's size, and
 * spins the canvas a full turn each second while the control is visible.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace GardeNo.UI.Controls
{
    /// <summary>
    /// A busy indicator: a ring of dots that turns once a second while the control is visible.
    /// </summary>
    public class SpinningProgress : Viewbox
    {
        private const int DOT_COUNT = 8;

        public SpinningProgress()
        {
            var canvas = new Canvas { Width = 40, Height = 40, RenderTransformOrigin = new Point(0.5, 0.5) };
            for (int i = 0; i < DOT_COUNT; i++)
            {
                double angle = 2 * Math.PI * i / DOT_COUNT;
                var dot = new Ellipse { Width = 8, Height = 8, Fill = Brushes.SteelBlue, Opacity = (i + 1.0) / DOT_COUNT };
                // Each 8-wide dot is centred on a radius-15 circle around (20, 20): dot 0 gets
                // left 31 and top 16, so it spans 31 to 39, with opacity 1/8 rising to 1 at dot 7.
                Canvas.SetLeft(dot, 16 + 15 * Math.Cos(angle));
                Canvas.SetTop(dot, 16 + 15 * Math.Sin(angle));
                canvas.Children.Add(dot);
            }
            var rotation = new RotateTransform();
            canvas.RenderTransform = rotation;
            Child = canvas;
            var turn = new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(1))) { RepeatBehavior = RepeatBehavior.Forever };
            // Passing null on hiding removes the animation, so the angle falls back to its base
            // value 0 and no clock runs for a hidden spinner.
            IsVisibleChanged += (s, e) => rotation.BeginAnimation(RotateTransform.AngleProperty, IsVisible ? turn : null);
        }
    }
}
