// Stand-in for the host's geometry value types (Rhino.Geometry): points and vectors with plain arithmetic.
using System;

namespace Rhino.Geometry
{
  public struct Point2d : IComparable<Point2d>, IEquatable<Point2d>
  {
    public Point2d(double x, double y) { X = x; Y = y; }
    public double X { get; set; }
    public double Y { get; set; }
    public override string ToString() => $"{X},{Y}";
    /// <summary>Compares X, then Y.</summary>
    public int CompareTo(Point2d other) { int c = X.CompareTo(other.X); return c != 0 ? c : Y.CompareTo(other.Y); }
    public bool Equals(Point2d other) => X == other.X && Y == other.Y;
    public override bool Equals(object obj) => obj is Point2d o && Equals(o);
    public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397);
  }

  public struct Point2f
  {
    public Point2f(float x, float y) { X = x; Y = y; }
    public Point2f(double x, double y) { X = (float)x; Y = (float)y; }
    public float X { get; set; }
    public float Y { get; set; }
  }

  public struct Vector2d : IComparable<Vector2d>, IEquatable<Vector2d>
  {
    public Vector2d(double x, double y) { X = x; Y = y; }
    public double X { get; set; }
    public double Y { get; set; }
    public override string ToString() => $"{X},{Y}";
    /// <summary>Compares X, then Y.</summary>
    public int CompareTo(Vector2d other) { int c = X.CompareTo(other.X); return c != 0 ? c : Y.CompareTo(other.Y); }
    public bool Equals(Vector2d other) => X == other.X && Y == other.Y;
    public override bool Equals(object obj) => obj is Vector2d o && Equals(o);
    public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397);
  }

  public struct Vector2f
  {
    public Vector2f(float x, float y) { X = x; Y = y; }
    public float X { get; set; }
    public float Y { get; set; }
  }

  public struct Point3f
  {
    public Point3f(float x, float y, float z) { X = x; Y = y; Z = z; }
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
  }

  public struct Vector3f
  {
    public Vector3f(float x, float y, float z) { X = x; Y = y; Z = z; }
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
  }

  public struct Point3d : IEquatable<Point3d>, IComparable<Point3d>
  {
    public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public Point3d(Vector3d v) { X = v.X; Y = v.Y; Z = v.Z; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }

    public static Point3d Origin => new Point3d(0, 0, 0);
    public static Point3d Unset => new Point3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
    public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);

    public double DistanceTo(Point3d other) => (this - other).Length;

    public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Point3d operator -(Point3d a, Vector3d b) => new Point3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Point3d operator +(Point3d a, Vector3d b) => new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Point3d operator +(Point3d a, Point3d b) => new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Point3d operator *(Point3d a, double t) => new Point3d(a.X * t, a.Y * t, a.Z * t);
    public static Point3d operator /(Point3d a, double t) => new Point3d(a.X / t, a.Y / t, a.Z / t);
    public static Point3d operator *(Transform m, Point3d p)
    {
      double w = m.M30 * p.X + m.M31 * p.Y + m.M32 * p.Z + m.M33;
      // A zero w is replaced by 1 here, so a point that maps to infinity gets the undivided row
      // sums. RhinoCommon takes 1/w only when w is nonzero, which leaves the factor at 0 and gives
      // the origin.
      if (w == 0) w = 1;
      return new Point3d((m.M00 * p.X + m.M01 * p.Y + m.M02 * p.Z + m.M03) / w,
                         (m.M10 * p.X + m.M11 * p.Y + m.M12 * p.Z + m.M13) / w,
                         (m.M20 * p.X + m.M21 * p.Y + m.M22 * p.Z + m.M23) / w);
    }
    public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
    public static bool operator !=(Point3d a, Point3d b) => !(a == b);
    public static implicit operator Point3d(Point3f p) => new Point3d(p.X, p.Y, p.Z);
    public static explicit operator Vector3d(Point3d p) => new Vector3d(p.X, p.Y, p.Z);

    public void Transform(Transform xform) { this = xform * this; }
    public bool Equals(Point3d other) => this == other;
    /// <summary>Compares X, then Y, then Z.</summary>
    public int CompareTo(Point3d other)
    {
      int c = X.CompareTo(other.X);
      if (c == 0) c = Y.CompareTo(other.Y);
      return c != 0 ? c : Z.CompareTo(other.Z);
    }
    public override bool Equals(object obj) => obj is Point3d p && this == p;
    public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);
    public override string ToString() => $"{X},{Y},{Z}";
  }

  public struct Vector3d : IEquatable<Vector3d>, IComparable<Vector3d>
  {
    public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public Vector3d(Point3d p) { X = p.X; Y = p.Y; Z = p.Z; }
    public Vector3d(Vector3f v) { X = v.X; Y = v.Y; Z = v.Z; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }

    public static Vector3d Zero => new Vector3d(0, 0, 0);
    public static Vector3d XAxis => new Vector3d(1, 0, 0);
    public static Vector3d YAxis => new Vector3d(0, 1, 0);
    public static Vector3d ZAxis => new Vector3d(0, 0, 1);
    public static Vector3d Unset => new Vector3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);

    /// <summary>
    /// This is a plain square root of the summed squares, so components near 1e155 overflow to
    /// infinity here, and so do Unitize and DistanceTo, which use it. RhinoCommon scales by the
    /// largest component before squaring and returns a finite length.
    /// </summary>
    public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
    public bool IsZero => X == 0 && Y == 0 && Z == 0;
    public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);

    public bool Unitize()
    {
      double l = Length;
      if (l <= 0 || double.IsNaN(l)) return false;
      X /= l; Y /= l; Z /= l;
      return true;
    }

    public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
      new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

    /// <summary>1 if parallel, -1 if anti-parallel, 0 otherwise (angle tolerance one degree).</summary>
    public int IsParallelTo(Vector3d other) => IsParallelTo(other, Math.PI / 180.0);
    public int IsParallelTo(Vector3d other, double angleTolerance)
    {
      double l = Length * other.Length;
      if (l <= 0) return 0;
      double c = (this * other) / l;
      double ct = Math.Cos(angleTolerance);
      return c >= ct ? 1 : (c <= -ct ? -1 : 0);
    }

    public void Transform(Transform xform) { this = xform * this; }

    public static Vector3d operator *(Vector3d v, double t) => new Vector3d(v.X * t, v.Y * t, v.Z * t);
    public static Vector3d operator *(double t, Vector3d v) => new Vector3d(v.X * t, v.Y * t, v.Z * t);
    public static Vector3d operator /(Vector3d v, double t) => new Vector3d(v.X / t, v.Y / t, v.Z / t);
    /// <summary>Dot product.</summary>
    public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3d operator -(Vector3d v) => new Vector3d(-v.X, -v.Y, -v.Z);
    public static Vector3d operator *(Transform m, Vector3d v) =>
      new Vector3d(m.M00 * v.X + m.M01 * v.Y + m.M02 * v.Z,
                   m.M10 * v.X + m.M11 * v.Y + m.M12 * v.Z,
                   m.M20 * v.X + m.M21 * v.Y + m.M22 * v.Z);
    public static bool operator ==(Vector3d a, Vector3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
    public static bool operator !=(Vector3d a, Vector3d b) => !(a == b);
    public static implicit operator Vector3d(Vector3f v) => new Vector3d(v.X, v.Y, v.Z);

    public bool Equals(Vector3d other) => this == other;
    /// <summary>Compares X, then Y, then Z.</summary>
    public int CompareTo(Vector3d other)
    {
      int c = X.CompareTo(other.X);
      if (c == 0) c = Y.CompareTo(other.Y);
      return c != 0 ? c : Z.CompareTo(other.Z);
    }
    public override bool Equals(object obj) => obj is Vector3d v && this == v;
    public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);
    public override string ToString() => $"{X},{Y},{Z}";
  }

  public struct Point4d
  {
    public Point4d(double x, double y, double z, double w) { X = x; Y = y; Z = z; W = w; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    public double W { get; set; }
    public static bool operator ==(Point4d a, Point4d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z && a.W == b.W;
    public static bool operator !=(Point4d a, Point4d b) => !(a == b);
    public override bool Equals(object obj) => obj is Point4d p && this == p;
    public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919) ^ (W.GetHashCode() * 31);
    public override string ToString() => $"{X},{Y},{Z},{W}";
  }
}
