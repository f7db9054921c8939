/*
 * Color helpers for WPF colors. Lerp interpolates each ARGB channel separately. ToHsl and FromHsl
 * convert between RGB and HSL, with hue, saturation and luminance all in the range 0 to 1. The
 * Modify methods go through HSL: they convert the color, multiply one component by a factor and
 * convert back. FromHsl clamps the components and builds the result with FromRgb, so the Modify
 * results ignore the source alpha.
 */
namespace GardeNo.UI.Utilities {
    using System;
    using System.Windows.Media;
    using GardeNo.Utilities.Extensions;


    public static class ColorExtensions {
        /// ---------------------------------------------------------------------
        public static Color Lerp(this Color colour, Color to, float amount) {
            // Alpha is interpolated like the color channels. Each interpolated value is converted
            // back to a byte before the color is built.
            return Color.FromArgb(
                (byte)((float)colour.A).Lerp(to.A, amount),
                (byte)((float)colour.R).Lerp(to.R, amount),
                (byte)((float)colour.G).Lerp(to.G, amount),
                (byte)((float)colour.B).Lerp(to.B, amount) 
            );
        }
        /// ---------------------------------------------------------------------
        public static Color ModifyBrightness(this Color color, double brightness) {
            double hue, saturation, luminance;
            color.ToHsl(out hue, out saturation, out luminance);
            // Luminance is multiplied and then clamped by FromHsl. For example, a factor of 2 on
            // luminance 0.6 gives 1.2, which is clamped to 1.0, which is white.
            return FromHsl(hue, saturation, luminance * brightness);
        }

        /// ---------------------------------------------------------------------
        public static Color ModifySaturation(this Color color, double saturation) {
            double hue, actualSaturation, luminance;
            color.ToHsl(out hue, out actualSaturation, out luminance);
            return FromHsl(hue, actualSaturation * saturation, luminance);
        }

        /// ---------------------------------------------------------------------
        public static Color ModifyHue(this Color color, double hue) {
            double actualHue, saturation, luminance;
            color.ToHsl(out actualHue, out saturation, out luminance);
            // Hue is multiplied, not shifted. For example, hue 0.8 times 1.5 is 1.2, which FromHsl
            // clamps to 1.0, and 1.0 wraps to the same hue as 0, which is red.
            return FromHsl(actualHue * hue, saturation, luminance);
        }

        /// ---------------------------------------------------------------------
        public static void ToHsl(this Color color, out double h, out double s, out double l) {
            double max, min;

            // Only R, G and B are normalised to 0..1; alpha plays no part in the HSL values.
            double r = color.R / 255.0;
            double g = color.G / 255.0;
            double b = color.B / 255.0;

            h = .0;
            l = .0;
            s = .0;

            max = Math.Max(r, g);
            max = Math.Max(max, b);

            min = Math.Min(r, g);
            min = Math.Min(min, b);

            l = (max + min) / 2;

            // Black has luminance 0 and returns with hue and saturation both 0.
            if (l <= .0) {
                return;
            }

            var delta = max - min;
            s = delta;
            // When all channels are equal (a grey), delta is 0. Returning here keeps hue and
            // saturation at 0 and avoids dividing by delta below.
            if (s > .0) {
                // The divisor depends on which side of 0.5 luminance lies. For pure green (0,1,0),
                // max is 1, min is 0, l is 0.5 and s is 1/(1+0), which is 1.
                s = s / (l <= 0.5 ? (max + min) : (2 - max - min));
            } else {
                return;
            }

            // Each value is how far a channel lies below the maximum, relative to the channel
            // spread. These values fix the position within a sextant of the hue circle.
            var hr = (max - r) / delta;
            var hg = (max - g) / delta;
            var hb = (max - b) / delta;

            // Chooses the sextant from the largest and smallest channel. For pure red (r=1, g=b=0)
            // this gives 5+1=6, which wraps to 0, the same hue.
            if (r == max) {
                h = g == min ? 5.0 + hb : 1.0 - hg;
            } else if (g == max) {
                h = b == min ? 1.0 + hr : 3.0 - hb;
            } else { // b == max
                h = r == min ? 3.0 + hg : 5.0 - hr;
            }

            // Maps the sextant value from 0..6 onto 0..1. For pure green, g is max and b is min,
            // so h = 1 + hr = 1 + 1 = 2, and 2/6 is about 0.333.
            h = (h >= 6.0 ? h - 6.0 : h) / 6.0;
        }
        /// ---------------------------------------------------------------------
        public static Color FromHsl(double h, double s, double l){
            // Clamping keeps every input in 0..1, so out-of-range results from the Modify methods
            // saturate instead of wrapping.
            h = h < .0 ? .0 : h > 1.0 ? 1.0 : h;
            s = s < .0 ? .0 : s > 1.0 ? 1.0 : s;
            l = l < .0 ? .0 : l > 1.0 ? 1.0 : l;

            double r = l;
            double g = l;
            double b = l;

            // Computes the largest channel value. For l = 0.5 and s = 1, max is 0.5 × 2 = 1, and
            // the next line gives min = 1 − 1 = 0.
            double max = l <= 0.5 ? (l * (1.0 + s)) : (l + s - l * s);

            // When max is 0 the color is black, and the channels keep the initial value l.
            if (max > .0) {
                // The smallest channel lies as far below l as max lies above it.
                var min   = l + l - max;
                // The relative spread between the largest and smallest channel, used to scale the
                // fractional part of the hue.
                var sv    = (max - min) / max;
                // Scales hue to 0..6 and wraps 6 back to 0.
                h         = h * 6.0 % 6.0;
                // h=1 gives 6, which wraps to sextant 0, the same hue.
                int sextant = (int) h;
                var fract = h - sextant;
                // max × sv equals max − min, so vsf is the spread times the fraction through the
                // sextant. mid1 rises from min and mid2 falls from max as the fraction grows.
                var vsf   = max * sv * fract;
                var mid1  = min + vsf;
                var mid2  = max - vsf;

                // Each sextant fixes which channel takes max, which takes min and which takes the
                // moving middle value. For h = 1/3, h becomes 2 and the fraction is 0, so case 2
                // gives (0,1,0), which is pure green again.
                switch (sextant) {
                    case 0:
                        r = max;
                        g = mid1;
                        b = min;
                        break;
                    case 1:
                        r = mid2;
                        g = max;
                        b = min;
                        break;
                    case 2:
                        r = min;
                        g = max;
                        b = mid1;
                        break;
                    case 3:
                        r = min;
                        g = mid2;
                        b = max;
                        break;
                    case 4:
                        r = mid1;
                        g = min;
                        b = max;
                        break;
                    case 5:
                        r = max;
                        g = min;
                        b = mid2;
                        break;
                }
            }
            // Convert.ToByte rounds to the nearest integer, and FromRgb makes the result fully
            // opaque.
            return Color.FromRgb(Convert.ToByte(r * 255.0f), Convert.ToByte(g * 255.0f), Convert.ToByte(b * 255.0f));
        }
    }
}
