using System;

/// <summary>
/// Math routines that operate on floats and doubles.
/// </summary>
namespace bella {
    public static class math {
        // Epsilon, used to test for near equality.
        public const double epsilon = 1e-6;

        // Floating point near equality test.
        public static bool equal(float a, float b) {
            // Epsilon is cast to float so the float overload compares in single precision.
            return Math.Abs(a - b) < (float)epsilon;
        }

        public static bool equal(double a, double b) {
            return Math.Abs(a - b) < epsilon;
        }

        // Equality relative to zero.
        public static bool zerolike(double v) {
            return equal(v, 0);
        }

        // Convert degrees to radians.
        public static double d2r(double d) {
            return d * (Math.PI / 180.0);
        }

        public static float d2r(float d) {
            return (float)(d * ((float)Math.PI / 180.0f));
        }

        // Convert radians to degrees.
        public static double r2d(double r) {
            return r * (180.0 / Math.PI);
        }

        public static float r2d(float r) {
            return (float)(r * (180.0f / (float)Math.PI));
        }

        // Min and max for three components.
        public static double min(double a, double b, double c) {
            return Math.Min(a, Math.Min(b, c));
        }

        public static double max(double a, double b, double c) {
            return Math.Max(a, Math.Max(b, c));
        }

        public static float min(float a, float b, float c) {
            return Math.Min(a, Math.Min(b, c));
        }

        public static float max(float a, float b, float c) {
            return Math.Max(a, Math.Max(b, c));
        }

        // Calculate the hue of a matching triple.
        public static double hue(double r, double g, double b) {
            double xm = max(r, g, b);
            double xn = min(r, g, b);
            double c = xm - xn;
            // Set hue to zero if C is essentially zero to avoid NaN below.
            double h = 0;
            if (!zerolike(c)) {
                if (equal(xm, r)) {
                    // Ties are settled in the order r, g, b, and near ties count as equal within
                    // epsilon.
                    h = 60 * (((g - b) / c));
                } else if (equal(xm, g)) {
                    h = 60 * (((b - r) / c) + 2);
                } else {
                    h = 60 * (((r - g) / c) + 4);
                }
            }
            // Negative hues occur only in the red branch when b > g; e.g. -60 becomes 300, so the
            // result stays in [0, 360).
            return (h < 0) ? h + 360 : h;
        }

        // Calculate the linear RGBA for the given HCO values.
        public static Rgba hcoToRgba(double h, double c, double o, double a = 1) {
            // Start with zero RGB.
            double r = 0, g = 0, b = 0;
            // Only calculate hue if C > 0.
            if (!zerolike(c)) {
                // h is taken as degrees and must be below 360 here; any h of 300 or more falls to
                // the last branch.
                h /= 60.0;
                // x is the second-largest component; e.g. h=1.5, c=1 gives x=0.5 and r=0.5, g=1,
                // b=0.
                double x = c * (1 - Math.Abs(h % 2 - 1));
                if (h < 1) {
                    r = c; g = x;
                } else if (h < 2) {
                    r = x; g = c;
                } else if (h < 3) {
                    g = c; b = x;
                } else if (h < 4) {
                    g = x; b = c;
                } else if (h < 5) {
                    r = x; b = c;
                } else {
                    r = c; b = x;
                }
            }
            // Adding o lifts every channel by the same amount, so C stays max minus min and the
            // hue is kept.
            return new Rgba(r + o, g + o, b + o, a);
        }

        // Calculate the linear RGBA values for the given HSL values.
        public static Rgba hslToRgba(double h, double s, double l, double a = 1) {
            // Chroma peaks at l=0.5 and falls to zero at l=0 or l=1; e.g. s=1, l=0.25 gives c=0.5
            // and o=0.
            double c = s * (1 - Math.Abs(l * 2 - 1));
            return hcoToRgba(h, c, l - c / 2, a);
        }

        // Calculate the linear RGBA for the given HSV values.
        public static Rgba hsvToRgba(double h, double s, double v, double a = 1) {
            double c = s * v;
            return hcoToRgba(h, c, v - c, a);
        }

        /*
             hsl
        */
        // Calculate the HSL values from the given RGB.
        public static Hsl rgbToHsl(double r, double g, double b) {
            // Hue calculation same as hsv.
            double h = hue(r, g, b);
            // Calculate saturation and luminance.
            double m = max(r, g, b);
            double n = min(r, g, b);
            double l = (m + n) / 2;
            double c = m - n;
            double s = 0;
            // Saturation is 0 if C is essentially zero, to avoid NaN.
            if (!zerolike(c)) {
                // The two branches share a divisor at l=0.5; e.g. r=1, g=0, b=0 gives l=0.5, c=1,
                // s=1.
                s = (l > 0.5) ? (c / (2 - (l * 2))) : (c / (l * 2));
            }
            return new Hsl(h, s, l);
        }

        /*
             hsv
        */
        // Calculate the HSV values from the given RGB.
        public static Hsv rgbToHsv(double r, double g, double b) {
            double h = hue(r, g, b);
            double v = max(r, g, b);
            double c = v - min(r, g, b);
            // When c is not near zero, v is the largest component and c>0, so v is not zero when
            // the inputs are non-negative.
            double s = (zerolike(c)) ? 0 : (c / v);
            return new Hsv(h, s, v);
        }
    }
}
