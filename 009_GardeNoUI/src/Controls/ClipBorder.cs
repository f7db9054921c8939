/*
 * Border that clips its single child to a rounded outline built from the border's own corner
 * radius, so content cannot stick out past rounded corners. The clip geometry is rebuilt on every
 * render from the child's render size, the border thickness and the corner radius, and is then
 * assigned to the child's Clip. When the child is replaced, the outgoing child gets back the local
 * Clip it had before it was attached, which the Child setter records.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GardeNo.UI.Controls
{
    public class ClipBorder : Border
    {
        public ClipBorder() : base()
        {
        }

        public override UIElement Child
        {
            get
            {
                return base.Child;
            }
            set
            {
                // The equality check stops a re-assignment of the same child from overwriting the
                // saved clip with the generated one.
                if (Child != value)
                {
                    if ( Child != null)
                    {
                        // Hands the old child back its original local clip in place of the rounded
                        // clip this border put on it.
                        Child.SetValue(UIElement.ClipProperty, mOriginalChildClip);
                    }

                    if (value != null)
                    {
                        // Captures only the local value; ReadLocalValue returns
                        // DependencyProperty.UnsetValue when the child has no local clip, and that
                        // marker is what gets stored.
                        mOriginalChildClip = value.ReadLocalValue(UIElement.ClipProperty);
                    }
                    else
                    {
                        mOriginalChildClip = null;
                    }

                    base.Child = value;
                }
            }
        }


        protected override void OnRender(DrawingContext dc)
        {
            // Refreshing the clip on every render keeps it in step with the child's latest
            // RenderSize and with BorderThickness or CornerRadius changes, both of which re-render
            // a Border.
            OnApplyChildClip();
            base.OnRender(dc);
        }

        /// <summary>
        /// The rectangle starts at 0,0 because Clip is expressed in the child's own coordinates.
        /// </summary>
        protected virtual void OnApplyChildClip()
        {
            var child = this.Child;
            if ( child != null)
            {
                mVisualClip = GetRoundRectangle(new Rect(Child.RenderSize), BorderThickness, CornerRadius);
                child.Clip = mVisualClip;
            }
        }

        /// <summary>
        /// Builds a closed figure from four corner arcs joined by straight edges, where each corner
        /// is a rectangle the size of that corner's ellipse. CornerRadius is a struct, so the
        /// clamping below changes only this local copy.
        /// </summary>
        public static Geometry GetRoundRectangle(Rect baseRect, Thickness thickness, CornerRadius cornerRadius)
        {
            // Negative or near-zero radii become 0, which yields a zero-sized arc and so a square
            // corner.
            if ( cornerRadius.TopLeft < double.Epsilon )
            {
                cornerRadius.TopLeft = 0;
            }
            if ( cornerRadius.TopRight <  double.Epsilon)
            {
                cornerRadius.TopRight = 0;
            }
            if (cornerRadius.BottomLeft < double.Epsilon)
            {
                cornerRadius.BottomLeft = 0;
            }
            if (cornerRadius.BottomRight < double.Epsilon)
            {
                cornerRadius.BottomRight = 0;
            }

            // Adjust half-widths.
            var tLeft = thickness.Left * 0.5;
            // Half of each border side is subtracted from the adjoining radii below; a negative
            // thickness counts as 0.
            if (tLeft < double.Epsilon) { tLeft = 0; }
            var tTop = thickness.Top * 0.5;
            if (tTop < double.Epsilon) { tTop = 0; }
            var tRight = thickness.Right * 0.5;
            if (tRight < double.Epsilon) { tRight = 0; }
            var tBottom = thickness.Bottom * 0.5;
            if (tBottom < double.Epsilon) { tBottom = 0; }

            // Calculate square buffer size.
            var squareBuffer = baseRect.Height < baseRect.Width ? baseRect.Height / baseRect.Width : baseRect.Width / baseRect.Height;

            // Calculate rounded corners by partitioning 4 circles on each corner, having the radius of this node.
            var rounded1 = new Rect(
                /*Left*/double.IsNaN(baseRect.Left) ? double.NaN : baseRect.Left - squareBuffer,
                /*Top*/double.IsNaN(baseRect.Top) ? double.NaN : baseRect.Top - squareBuffer,
                /*Width*/Math.Max(0, cornerRadius.TopLeft - tLeft),
                /*Height*/Math.Max(0, cornerRadius.TopLeft - tTop)
                );

            // squareBuffer above is the shorter side divided by the longer one, so it lies between
            // 0 and 1, and every corner rectangle is pushed that far outward. Example for a 100×50
            // child with thickness 2 and radius 10: the buffer is 0.5 and the half-thickness 1, so
            // the top-left rectangle is (-0.5,-0.5) sized 9×9 and this top-right one starts at
            // 100-10+1+0.5 = 91.5.
            var rounded2 = new Rect(
                /*Left*/double.IsNaN(baseRect.Left) ? double.NaN : baseRect.Left + baseRect.Width - cornerRadius.TopRight + tRight + squareBuffer,
                /*Top*/double.IsNaN(baseRect.Top) ? double.NaN : baseRect.Top - squareBuffer,
                /*Width*/Math.Max(0, cornerRadius.TopRight - tRight),
                /*Height*/Math.Max(0, cornerRadius.TopRight - tTop)
                );

            // Bottom-right corner; in the same example its top is 50-10+1+0.5 = 41.5.
            var rounded3 = new Rect(
                /*Left*/double.IsNaN(baseRect.Left) ? double.NaN : baseRect.Left + baseRect.Width - cornerRadius.BottomRight + tRight + squareBuffer,
                /*Top*/double.IsNaN(baseRect.Top) ? double.NaN : baseRect.Top + baseRect.Height - cornerRadius.BottomRight + tBottom + squareBuffer,
                /*Width*/Math.Max(0, cornerRadius.BottomRight - tRight),
                /*Height*/Math.Max(0, cornerRadius.BottomRight - tBottom)
                );

            var rounded4 = new Rect(
                /*Left*/double.IsNaN(baseRect.Left) ? double.NaN : baseRect.Left - squareBuffer,
                /*Top*/double.IsNaN(baseRect.Top) ? double.NaN : baseRect.Top + baseRect.Height - cornerRadius.BottomLeft + tBottom + squareBuffer,
                /*Width*/Math.Max(0, cornerRadius.BottomLeft - tLeft),
                /*Height*/Math.Max(0, cornerRadius.BottomLeft - tBottom)
                );

            // Note: The sum of adjacent corners' widths has to be <= than the width of the bord, otherwise the corners overlap
            // in positioning and rendering.

            // Layout rounded corner.
            if ( rounded1.Right > rounded2.Left )
            {
                // The top corners overlap, so the full width is split in proportion to their
                // widths. Example: for a 20×20 child with no border and both top radii 15, the
                // buffer is 1, the first rectangle spans -1 to 14 and the second starts at 6; x =
                // 15/30×20 = 10, so each gets 10.
                var x = rounded1.Width / (rounded1.Width + rounded2.Width) * baseRect.Width;
                rounded1 = new Rect(rounded1.Left, rounded1.Top, x, rounded1.Height);
                rounded2 = new Rect(baseRect.Left + x, rounded2.Top, Math.Max(0, baseRect.Width - x), rounded2.Height);
            }

            if ( rounded2.Bottom > rounded3.Top )
            {
                // Same split along the right edge, using the corner heights and the full height.
                var x = rounded2.Height / (rounded2.Height + rounded3.Height) * baseRect.Height;
                rounded2 = new Rect(rounded2.Left, rounded2.Top, rounded2.Width, x);
                rounded3 = new Rect(rounded3.Left, baseRect.Top + x, rounded3.Width, Math.Max(0, baseRect.Height - x));
            }

            if (rounded3.Left < rounded4.Right)
            {
                // Same split along the bottom edge, shared between the bottom-left and
                // bottom-right widths.
                var x = rounded4.Width / (rounded4.Width + rounded3.Width) * baseRect.Width;
                rounded4 = new Rect(rounded4.Left, rounded4.Top, x, rounded4.Height);
                rounded3 = new Rect(baseRect.Left + x, rounded3.Top, Math.Max(0, baseRect.Width - x), rounded3.Height);
            }

            if (rounded4.Top < rounded1.Bottom)
            {
                // Same split along the left edge, between the top-left and bottom-left heights.
                var x = rounded1.Height / (rounded1.Height + rounded4.Height) * baseRect.Height;
                rounded1 = new Rect(rounded1.Left, rounded1.Top, rounded1.Width, x);
                rounded4 = new Rect(rounded4.Left, baseRect.Top + x, rounded4.Width, Math.Max(0, baseRect.Height - x));
            }

            // A StreamGeometry's content is committed when its context closes, which the using
            // block does before the return.
            var result = new StreamGeometry();
            using (var ctx = result.Open())
            {
                // The figure is traced clockwise from the lower end of the top-left arc. Each
                // ArcTo ends on the far corner of its rectangle, and each LineTo runs along an
                // edge to the next rectangle. isClosed joins the last arc back to the start along
                // the left edge.
                ctx.BeginFigure(rounded1.BottomLeft, isClosed: true, isFilled: true);
                ctx.ArcTo(rounded1.TopRight, rounded1.Size, 0, isLargeArc: false, sweepDirection: SweepDirection.Clockwise, isStroked: true, isSmoothJoin: true);
                ctx.LineTo(rounded2.TopLeft, isStroked: true, isSmoothJoin: true);
                ctx.ArcTo(rounded2.BottomRight, rounded2.Size, 0, isLargeArc: false, sweepDirection: SweepDirection.Clockwise, isStroked: true, isSmoothJoin: true);
                ctx.LineTo(rounded3.TopRight, isStroked: true, isSmoothJoin: true);
                ctx.ArcTo(rounded3.BottomLeft, rounded3.Size, 0, isLargeArc: false, sweepDirection: SweepDirection.Clockwise, isStroked: true, isSmoothJoin: true);
                ctx.LineTo(rounded4.BottomRight, isStroked: true, isSmoothJoin: true);
                ctx.ArcTo(rounded4.TopLeft, rounded4.Size, 0, isLargeArc: false, sweepDirection: SweepDirection.Clockwise, isStroked: true, isSmoothJoin: true);
            }
            return result;
        }

        Geometry mVisualClip;
        /// <summary>
        /// Local Clip value the current child had before this border replaced it, possibly
        /// DependencyProperty.UnsetValue; it is restored when the child is swapped out.
        /// </summary>
        object mOriginalChildClip;
    }

}
