// Stand-in for the host's float colour (Rhino.Display.Color4f): four floats 0..1, as the plug-in builds and reads them.
using System;

namespace Rhino.Display
{
    public struct Color4f
    {
        public Color4f(float red, float green, float blue, float alpha) { R = red; G = green; B = blue; A = alpha; }
        public Color4f(System.Drawing.Color c) : this(c.R / 255f, c.G / 255f, c.B / 255f, c.A / 255f) { }

        public float R { get; }
        public float G { get; }
        public float B { get; }
        public float A { get; }

        public static Color4f White => new Color4f(1, 1, 1, 1);
        public static Color4f Black => new Color4f(0, 0, 0, 1);

        public static Color4f FromArgb(float a, float r, float g, float b) => new Color4f(r, g, b, a);

        static int Byte(float f) => (int)Math.Round(Math.Max(0f, Math.Min(1f, f)) * 255f);
        public System.Drawing.Color AsSystemColor() => System.Drawing.Color.FromArgb(Byte(A), Byte(R), Byte(G), Byte(B));

        public static bool operator ==(Color4f a, Color4f b) => a.R == b.R && a.G == b.G && a.B == b.B && a.A == b.A;
        public static bool operator !=(Color4f a, Color4f b) => !(a == b);
        public override bool Equals(object obj) => obj is Color4f c && c == this;
        public override int GetHashCode() => (R, G, B, A).GetHashCode();
        public override string ToString() => $"{R},{G},{B},{A}";
    }
}
