/*
 * Defines the value types that cross the native boundary by value: double-precision vectors,
 * points, a quaternion and colours, their float and byte variants, row-major 3x3 and 4x4 matrices,
 * and two records describing a memory view and an oriented box. Every struct uses sequential
 * layout, so its fields sit in memory in declaration order. Mat3 builds rotations from angles and
 * takes them apart again with scale and eulers. Mat4 composes translation, rotation and scale and
 * splits them again with translation, scale and rotation, reusing Vec3 lengths and the explicit
 * Vec4-to-Vec3 conversion.
 */
using System;
using System.Runtime.InteropServices;

namespace bella {

// The binding's value types: plain structs with public fields, passed by value across PInvoke.

[StructLayout(LayoutKind.Sequential)]
public struct Vec2 : IEquatable<Vec2> {
  /// <summary>
  /// Field order fixes the memory layout the native side reads, so reordering or inserting fields
  /// changes the data it receives.
  /// </summary>
  public double x, y;
  public Vec2(double x, double y) { this.x = x; this.y = y; }
  public static Vec2 Zero => new Vec2(0, 0);
  public static Vec2 One => new Vec2(1, 1);
  /// <summary>
  /// Comparison is exact with no tolerance, so values that differ only by rounding are unequal; the
  /// hash is built from the same fields, so equal values hash alike.
  /// </summary>
  public bool Equals(Vec2 o) => x == o.x && y == o.y;
  public override bool Equals(object o) => o is Vec2 v && Equals(v);
  public override int GetHashCode() => (x, y).GetHashCode();
  public static bool operator ==(Vec2 a, Vec2 b) => a.Equals(b);
  public static bool operator !=(Vec2 a, Vec2 b) => !a.Equals(b);
  /// <summary>
  /// Components are formatted with the current culture, so the decimal separator may be a comma,
  /// and single spaces separate them.
  /// </summary>
  public override string ToString() => $"{x} {y}";
}

[StructLayout(LayoutKind.Sequential)]
public struct Vec3 : IEquatable<Vec3> {
  public double x, y, z;
  public Vec3(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
  public static Vec3 Zero => new Vec3(0, 0, 0);
  public static Vec3 One => new Vec3(1, 1, 1);
  public double length() => Math.Sqrt(x * x + y * y + z * z);
  /// <summary>
  /// A zero-length vector is returned unchanged instead of being divided by zero; otherwise each
  /// component is divided by the length, e.g. (3, 0, 4) has length 5 and becomes (0.6, 0, 0.8).
  /// </summary>
  public Vec3 unit() { double l = length(); return l == 0 ? this : new Vec3(x / l, y / l, z / l); }
  public double min() => math.min(x, y, z);
  public double max() => math.max(x, y, z);
  public bool Equals(Vec3 o) => x == o.x && y == o.y && z == o.z;
  public override bool Equals(object o) => o is Vec3 v && Equals(v);
  public override int GetHashCode() => (x, y, z).GetHashCode();
  public static bool operator ==(Vec3 a, Vec3 b) => a.Equals(b);
  public static bool operator !=(Vec3 a, Vec3 b) => !a.Equals(b);
  public static Vec3 operator -(Vec3 a) => new Vec3(-a.x, -a.y, -a.z);
  public static Vec3 operator +(Vec3 a, Vec3 b) => new Vec3(a.x + b.x, a.y + b.y, a.z + b.z);
  public static Vec3 operator -(Vec3 a, Vec3 b) => new Vec3(a.x - b.x, a.y - b.y, a.z - b.z);
  public static Vec3 operator *(Vec3 a, double s) => new Vec3(a.x * s, a.y * s, a.z * s);
  public static Vec3 operator *(double s, Vec3 a) => a * s;
  /// <summary>
  /// Multiplies component by component, not a dot or cross product: (1, 2, 3) * (2, 2, 2) gives (2,
  /// 4, 6).
  /// </summary>
  public static Vec3 operator *(Vec3 a, Vec3 b) => new Vec3(a.x * b.x, a.y * b.y, a.z * b.z);
  public static Vec3 operator /(Vec3 a, double s) => new Vec3(a.x / s, a.y / s, a.z / s);
  /// <summary>
  /// Divides the scalar by each component, e.g. 1 / (2, 4, 8) gives (0.5, 0.25, 0.125); a zero
  /// component gives an infinity or NaN under double arithmetic.
  /// </summary>
  public static Vec3 operator /(double s, Vec3 a) => new Vec3(s / a.x, s / a.y, s / a.z);
  /// <summary>
  /// Drops w and keeps x, y and z; Mat4.scale uses this to measure its rows.
  /// </summary>
  public static explicit operator Vec3(Vec4 v) => new Vec3(v.x, v.y, v.z);
  public override string ToString() => $"{x} {y} {z}";
}

[StructLayout(LayoutKind.Sequential)]
public struct Vec4 : IEquatable<Vec4> {
  public double x, y, z, w;
  public Vec4(double x, double y, double z, double w) { this.x = x; this.y = y; this.z = z; this.w = w; }
  public static Vec4 Zero => new Vec4(0, 0, 0, 0);
  public bool Equals(Vec4 o) => x == o.x && y == o.y && z == o.z && w == o.w;
  public override bool Equals(object o) => o is Vec4 v && Equals(v);
  public override int GetHashCode() => (x, y, z, w).GetHashCode();
  public static bool operator ==(Vec4 a, Vec4 b) => a.Equals(b);
  public static bool operator !=(Vec4 a, Vec4 b) => !a.Equals(b);
  public static Vec4 operator +(Vec4 a, Vec4 b) => new Vec4(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w);
  /// <summary>
  /// Adds the Vec3 to x, y and z only and leaves w as it was.
  /// </summary>
  public static Vec4 operator +(Vec4 a, Vec3 b) => new Vec4(a.x + b.x, a.y + b.y, a.z + b.z, a.w);
  public override string ToString() => $"{x} {y} {z} {w}";
}

[StructLayout(LayoutKind.Sequential)]
public struct Pos2 : IEquatable<Pos2> {
  public double x, y;
  public Pos2(double x, double y) { this.x = x; this.y = y; }
  public static Pos2 Zero => new Pos2(0, 0);
  public bool Equals(Pos2 o) => x == o.x && y == o.y;
  public override bool Equals(object o) => o is Pos2 v && Equals(v);
  public override int GetHashCode() => (x, y).GetHashCode();
  public static bool operator ==(Pos2 a, Pos2 b) => a.Equals(b);
  public static bool operator !=(Pos2 a, Pos2 b) => !a.Equals(b);
  public override string ToString() => $"{x} {y}";
}

[StructLayout(LayoutKind.Sequential)]
public struct Pos3 : IEquatable<Pos3> {
  public double x, y, z;
  public Pos3(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
  public static Pos3 Zero => new Pos3(0, 0, 0);
  public bool Equals(Pos3 o) => x == o.x && y == o.y && z == o.z;
  public override bool Equals(object o) => o is Pos3 v && Equals(v);
  public override int GetHashCode() => (x, y, z).GetHashCode();
  public static bool operator ==(Pos3 a, Pos3 b) => a.Equals(b);
  public static bool operator !=(Pos3 a, Pos3 b) => !a.Equals(b);
  public override string ToString() => $"{x} {y} {z}";
}

[StructLayout(LayoutKind.Sequential)]
public struct Quat : IEquatable<Quat> {
  /// <summary>
  /// w comes before x, y and z in both the fields and the constructor, and that is the order the
  /// native side sees.
  /// </summary>
  public double w, x, y, z;
  public Quat(double w, double x, double y, double z) { this.w = w; this.x = x; this.y = y; this.z = z; }
  /// <summary>
  /// All four components are zero, which is not the identity rotation (1, 0, 0, 0).
  /// </summary>
  public static Quat Zero => new Quat(0, 0, 0, 0);
  public bool Equals(Quat o) => x == o.x && y == o.y && z == o.z && w == o.w;
  public override bool Equals(object o) => o is Quat v && Equals(v);
  public override int GetHashCode() => (w, x, y, z).GetHashCode();
  public static bool operator ==(Quat a, Quat b) => a.Equals(b);
  public static bool operator !=(Quat a, Quat b) => !a.Equals(b);
  public override string ToString() => $"{w} {x} {y} {z}";
}

[StructLayout(LayoutKind.Sequential)]
public struct Rgba : IEquatable<Rgba> {
  public double r, g, b, a;
  public Rgba(double r, double g, double b, double a) { this.r = r; this.g = g; this.b = b; this.a = a; }
  public static Rgba Black => new Rgba(0, 0, 0, 1);
  public static Rgba White => new Rgba(1, 1, 1, 1);
  public bool Equals(Rgba o) => r == o.r && g == o.g && b == o.b && a == o.a;
  public override bool Equals(object o) => o is Rgba v && Equals(v);
  public override int GetHashCode() => (r, g, b, a).GetHashCode();
  public static bool operator ==(Rgba x, Rgba y) => x.Equals(y);
  public static bool operator !=(Rgba x, Rgba y) => !x.Equals(y);
  public override string ToString() => $"{r} {g} {b} {a}";
}

[StructLayout(LayoutKind.Sequential)]
public struct Rgba8 {
  public byte r, g, b, a;
  public Rgba8(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
  /// <summary>
  /// Copies the colour's R, G, B and A bytes unchanged.
  /// </summary>
  public Rgba8(System.Drawing.Color c) : this(c.R, c.G, c.B, c.A) { }
}

/// <summary>Hue in degrees, saturation and lightness in 0..1 (math.rgbToHsl).</summary>
[StructLayout(LayoutKind.Sequential)]
public struct Hsl {
  public double h, s, l;
  public Hsl(double h, double s, double l) { this.h = h; this.s = s; this.l = l; }
}

/// <summary>Hue in degrees, saturation and value in 0..1 (math.rgbToHsv).</summary>
[StructLayout(LayoutKind.Sequential)]
public struct Hsv {
  public double h, s, v;
  public Hsv(double h, double s, double v) { this.h = h; this.s = s; this.v = v; }
}

[StructLayout(LayoutKind.Sequential)]
public struct Vec2f {
  /// <summary>
  /// Single-precision fields, so these float structs take half the memory of their double
  /// counterparts.
  /// </summary>
  public float x, y;
  public Vec2f(float x, float y) { this.x = x; this.y = y; }
}

[StructLayout(LayoutKind.Sequential)]
public struct Vec3f {
  public float x, y, z;
  public Vec3f(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
}

[StructLayout(LayoutKind.Sequential)]
public struct Pos3f {
  public float x, y, z;
  public Pos3f(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
}

/// <summary>Row-major 3x3 matrix (rows are the rotated axes).</summary>
[StructLayout(LayoutKind.Sequential)]
public struct Mat3 : IEquatable<Mat3> {
  public double m00, m01, m02, m10, m11, m12, m20, m21, m22;
  public Mat3(double m00, double m01, double m02, double m10, double m11, double m12, double m20, double m21, double m22) {
    this.m00 = m00; this.m01 = m01; this.m02 = m02; this.m10 = m10; this.m11 = m11; this.m12 = m12; this.m20 = m20; this.m21 = m21; this.m22 = m22;
  }
  /// <summary>Rotation r with each row scaled by s.</summary>
  public Mat3(Mat3 r, Vec3 s) : this(r.m00 * s.x, r.m01 * s.x, r.m02 * s.x, r.m10 * s.y, r.m11 * s.y, r.m12 * s.y, r.m20 * s.z, r.m21 * s.z, r.m22 * s.z) { }
  public static Mat3 Identity => new Mat3(1, 0, 0, 0, 1, 0, 0, 0, 1);
  /// <summary>
  /// Points are row vectors multiplied on the left, so a quarter turn maps (0, 1, 0) to row 1, (0,
  /// 0, 1), turning y toward z; in the Y and Z variants z turns toward x and x toward y.
  /// </summary>
  public static Mat3 makeRotationX(double a) { double c = Math.Cos(a), s = Math.Sin(a); return new Mat3(1, 0, 0, 0, c, s, 0, -s, c); }
  public static Mat3 makeRotationY(double a) { double c = Math.Cos(a), s = Math.Sin(a); return new Mat3(c, 0, -s, 0, 1, 0, s, 0, c); }
  public static Mat3 makeRotationZ(double a) { double c = Math.Cos(a), s = Math.Sin(a); return new Mat3(c, s, 0, -s, c, 0, 0, 0, 1); }
  /// <summary>Rotation by angles (radians) about x, y and z, applied in the given order (e.g. "xyz").</summary>
  public static Mat3 makeRotation(double x, double y, double z, string order = "xyz") {
    // Starting from the identity means an empty order string gives no rotation.
    var m = Identity;
    // A null order falls back to "xyz", and upper-case letters are accepted. Each character
    // multiplies one more rotation on the right. With row vectors the leftmost factor acts first,
    // so "xyz" rotates about x, then y, then z. A repeated letter applies its angle again.
    foreach (char c in (order ?? "xyz").ToLowerInvariant())
      m = m * (c == 'x' ? makeRotationX(x) : c == 'y' ? makeRotationY(y) : makeRotationZ(z));
    return m;
  }
  /// <summary>
  /// Row of a times column of b; for a row vector p, p * (a * b) equals (p * a) * b, so a acts
  /// before b.
  /// </summary>
  public static Mat3 operator *(Mat3 a, Mat3 b) => new Mat3(
    a.m00 * b.m00 + a.m01 * b.m10 + a.m02 * b.m20, a.m00 * b.m01 + a.m01 * b.m11 + a.m02 * b.m21, a.m00 * b.m02 + a.m01 * b.m12 + a.m02 * b.m22,
    a.m10 * b.m00 + a.m11 * b.m10 + a.m12 * b.m20, a.m10 * b.m01 + a.m11 * b.m11 + a.m12 * b.m21, a.m10 * b.m02 + a.m11 * b.m12 + a.m12 * b.m22,
    a.m20 * b.m00 + a.m21 * b.m10 + a.m22 * b.m20, a.m20 * b.m01 + a.m21 * b.m11 + a.m22 * b.m21, a.m20 * b.m02 + a.m21 * b.m12 + a.m22 * b.m22);
  /// <summary>Lengths of the rows.</summary>
  public Vec3 scale() => new Vec3(new Vec3(m00, m01, m02).length(), new Vec3(m10, m11, m12).length(), new Vec3(m20, m21, m22).length());
  /// <summary>Angles (radians) about x, y, z of the rotation part, for order "xyz".</summary>
  public Vec3 eulers() {
    // Each row is divided by its length to remove a per-row scale before angles are read, so a
    // matrix built with the Mat3(r, s) constructor gives back r's angles; a zero-length row
    // divides by zero.
    var s = scale();
    double r02 = m02 / s.x, r12 = m12 / s.y, r22 = m22 / s.z, r01 = m01 / s.x, r00 = m00 / s.x;
    // The clamp stops rounding that pushes -r02 just past ±1 from making Asin return NaN. For
    // makeRotation(x, y, z, "xyz") the top row is (cos y cos z, cos y sin z, -sin y), so y is
    // asin(-m02) and z is atan2(m01, m00). x comes from m12 = sin x cos y and m22 = cos x cos y. y
    // comes back only within ±90°, and near ±90° both atan2 pairs shrink toward zero.
    double y = Math.Asin(Math.Max(-1, Math.Min(1, -r02)));
    return new Vec3(Math.Atan2(r12, r22), y, Math.Atan2(r01, r00));
  }
  public bool Equals(Mat3 o) => m00 == o.m00 && m01 == o.m01 && m02 == o.m02 && m10 == o.m10 && m11 == o.m11 && m12 == o.m12 && m20 == o.m20 && m21 == o.m21 && m22 == o.m22;
  public override bool Equals(object o) => o is Mat3 v && Equals(v);
  public override int GetHashCode() => (m00, m01, m02, m10, m11, m12, m20, m21, m22).GetHashCode();
  public static bool operator ==(Mat3 a, Mat3 b) => a.Equals(b);
  public static bool operator !=(Mat3 a, Mat3 b) => !a.Equals(b);
  public override string ToString() => $"{m00} {m01} {m02} {m10} {m11} {m12} {m20} {m21} {m22}";
}

/// <summary>Row-major 4x4 matrix, points as row vectors: rows v0..v2 are the axes, v3 the translation.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct Mat4 : IEquatable<Mat4> {
  /// <summary>
  /// The four rows are stored as consecutive Vec4 values, so in memory the sixteen doubles run row
  /// by row.
  /// </summary>
  public Vec4 v0, v1, v2, v3;
  /// <summary>
  /// Arguments are given row by row: mNM is row N, column M.
  /// </summary>
  public Mat4(double m00, double m01, double m02, double m03, double m10, double m11, double m12, double m13,
              double m20, double m21, double m22, double m23, double m30, double m31, double m32, double m33) {
    v0 = new Vec4(m00, m01, m02, m03); v1 = new Vec4(m10, m11, m12, m13); v2 = new Vec4(m20, m21, m22, m23); v3 = new Vec4(m30, m31, m32, m33);
  }
  /// <summary>Translation t, rotation r, scale s.</summary>
  public Mat4(Pos3 t, Mat3 r, Vec3 s) : this(r.m00 * s.x, r.m01 * s.x, r.m02 * s.x, 0, r.m10 * s.y, r.m11 * s.y, r.m12 * s.y, 0,
                                             r.m20 * s.z, r.m21 * s.z, r.m22 * s.z, 0, t.x, t.y, t.z, 1) { }
  /// <summary>
  /// These properties read and write fields of the row structs; since Mat4 is itself a struct,
  /// setting one on a copy, such as a value returned by a property or method, changes only that
  /// copy.
  /// </summary>
  public double m00 { get => v0.x; set => v0.x = value; }
  public double m01 { get => v0.y; set => v0.y = value; }
  public double m02 { get => v0.z; set => v0.z = value; }
  public double m03 { get => v0.w; set => v0.w = value; }
  public double m10 { get => v1.x; set => v1.x = value; }
  public double m11 { get => v1.y; set => v1.y = value; }
  public double m12 { get => v1.z; set => v1.z = value; }
  public double m13 { get => v1.w; set => v1.w = value; }
  public double m20 { get => v2.x; set => v2.x = value; }
  public double m21 { get => v2.y; set => v2.y = value; }
  public double m22 { get => v2.z; set => v2.z = value; }
  public double m23 { get => v2.w; set => v2.w = value; }
  public double m30 { get => v3.x; set => v3.x = value; }
  public double m31 { get => v3.y; set => v3.y = value; }
  public double m32 { get => v3.z; set => v3.z = value; }
  public double m33 { get => v3.w; set => v3.w = value; }
  public static Mat4 Identity => new Mat4(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1);
  /// <summary>
  /// Row 3 holds the translation, where the Mat4(t, r, s) constructor puts it.
  /// </summary>
  public Vec3 translation() => new Vec3(m30, m31, m32);
  /// <summary>
  /// The Vec3 cast drops each row's w. Lengths are never negative, so a mirrored row keeps its sign
  /// in rotation() instead of in the scale.
  /// </summary>
  public Vec3 scale() => new Vec3(((Vec3)v0).length(), ((Vec3)v1).length(), ((Vec3)v2).length());
  public Mat3 rotation() {
    var s = scale();
    // Divides each row by its own length, undoing the scale applied by Mat4(t, r, s); e.g. a first
    // row (2, 0, 0, 0) has length 2 and becomes (1, 0, 0). A zero-length row divides by zero.
    return new Mat3(m00 / s.x, m01 / s.x, m02 / s.x, m10 / s.y, m11 / s.y, m12 / s.y, m20 / s.z, m21 / s.z, m22 / s.z);
  }
  public static Mat4 operator *(Mat4 a, Mat4 b) {
    // A new double array starts at zero, so each entry can accumulate its four products with +=.
    var r = new double[16];
    double[] x = a.ToArray(), y = b.ToArray();
    // Entry (i, j) sums row i of a times column j of b, using the row-major flattening that
    // ToArray writes and FromArray reads.
    for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) for (int k = 0; k < 4; k++) r[i * 4 + j] += x[i * 4 + k] * y[k * 4 + j];
    return FromArray(r);
  }
  /// <summary>
  /// Scales all sixteen entries, including the translation row and m33.
  /// </summary>
  public static Mat4 operator *(Mat4 a, double s) => FromArray(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(a.ToArray(), x => x * s)));
  internal double[] ToArray() => new[] { m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33 };
  internal static Mat4 FromArray(double[] r) => new Mat4(r[0], r[1], r[2], r[3], r[4], r[5], r[6], r[7], r[8], r[9], r[10], r[11], r[12], r[13], r[14], r[15]);
  public bool Equals(Mat4 o) => System.Linq.Enumerable.SequenceEqual(ToArray(), o.ToArray());
  public override bool Equals(object o) => o is Mat4 v && Equals(v);
  /// <summary>
  /// Hashes only the diagonal and the translation, six of the sixteen entries; equal matrices still
  /// hash alike, but matrices that differ elsewhere collide.
  /// </summary>
  public override int GetHashCode() => (m00, m11, m22, m30, m31, m32).GetHashCode();
  public static bool operator ==(Mat4 a, Mat4 b) => a.Equals(b);
  public static bool operator !=(Mat4 a, Mat4 b) => !a.Equals(b);
  /// <summary>
  /// Prints the sixteen entries row by row, separated by spaces, in the current culture.
  /// </summary>
  public override string ToString() => string.Join(" ", ToArray());
}

/// <summary>A view of caller memory: count elements of a DataType, stride bytes apart. Setting it on an input copies the bytes.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct BufRef {
  /// <summary>
  /// The view covers count elements starting here, each stride bytes after the previous one: three
  /// elements with stride 24 sit at byte offsets 0, 24 and 48.
  /// </summary>
  public IntPtr ptr;
  public DataType type;
  public ulong count;
  public int stride;
  public BufRef(IntPtr ptr, DataType type, ulong count, int stride) { this.ptr = ptr; this.type = type; this.count = count; this.stride = stride; }
}

/// <summary>An oriented bounding box: frame (axes and origin) and size along each axis (bella.computeObb).</summary>
[StructLayout(LayoutKind.Sequential)]
public struct Obb {
  /// <summary>
  /// The fields are consecutive, so the record is laid out as the frame's sixteen doubles followed
  /// by the three doubles of size.
  /// </summary>
  public Mat4 frame;
  public Vec3 size;
}

}
