// Stand-in for the host's simple shapes (Rhino.Geometry): Interval, BoundingBox, Box, Plane, Sphere.
using System;
using System.Collections.Generic;

namespace Rhino.Geometry
{
  public struct Interval
  {
    public Interval(double t0, double t1) { T0 = t0; T1 = t1; }
    public double T0 { get; set; }
    public double T1 { get; set; }
    public double Min => Math.Min(T0, T1);
    public double Max => Math.Max(T0, T1);
    public double Length => T1 - T0;
    public double Mid => 0.5 * (T0 + T1);
    public override string ToString() => $"{T0},{T1}";
  }

  public struct BoundingBox
  {
    public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }
    public BoundingBox(IEnumerable<Point3d> points) : this()
    {
      bool first = true;
      foreach (var p in points)
      {
        if (first) { Min = p; Max = p; first = false; }
        else Union(p);
      }
      if (first) this = Empty;
    }
    public Point3d Min { get; set; }
    public Point3d Max { get; set; }

    public static BoundingBox Empty => new BoundingBox(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));
    public static BoundingBox Unset => new BoundingBox(Point3d.Unset, Point3d.Unset);
    public bool IsValid => Min.IsValid && Max.IsValid && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
    public Point3d Center => (Min + Max) / 2.0;
    public Vector3d Diagonal => Max - Min;
    public double Area
    {
      get
      {
        if (!IsValid) return 0;
        var d = Diagonal;
        return 2.0 * (d.X * d.Y + d.Y * d.Z + d.Z * d.X);
      }
    }
    public double Volume { get { if (!IsValid) return 0; var d = Diagonal; return d.X * d.Y * d.Z; } }

    public void Union(BoundingBox other)
    {
      if (!other.IsValid) return;
      if (!IsValid) { this = other; return; }
      Min = new Point3d(Math.Min(Min.X, other.Min.X), Math.Min(Min.Y, other.Min.Y), Math.Min(Min.Z, other.Min.Z));
      Max = new Point3d(Math.Max(Max.X, other.Max.X), Math.Max(Max.Y, other.Max.Y), Math.Max(Max.Z, other.Max.Z));
    }
    public void Union(Point3d p) => Union(new BoundingBox(p, p));

    public Point3d[] GetCorners()
    {
      var a = Min; var b = Max;
      return new[]
      {
        new Point3d(a.X, a.Y, a.Z), new Point3d(b.X, a.Y, a.Z), new Point3d(b.X, b.Y, a.Z), new Point3d(a.X, b.Y, a.Z),
        new Point3d(a.X, a.Y, b.Z), new Point3d(b.X, a.Y, b.Z), new Point3d(b.X, b.Y, b.Z), new Point3d(a.X, b.Y, b.Z),
      };
    }

    /// <summary>Replaces the box with the box of its transformed corners.</summary>
    public bool Transform(Transform xform)
    {
      if (!IsValid) return false;
      var pts = GetCorners();
      for (int i = 0; i < pts.Length; i++) pts[i] = xform * pts[i];
      this = new BoundingBox(pts);
      return true;
    }

    public override string ToString() => $"{Min} - {Max}";
  }

  public struct Plane
  {
    public Plane(Point3d origin, Vector3d normal) : this()
    {
      Origin = origin;
      var z = normal; z.Unitize();
      // For a normal of (0,0,1) the helper is the X axis, so XAxis comes out as (0,-1,0) and YAxis
      // as (1,0,0). RhinoCommon's Plane from that normal gives (1,0,0) and (0,1,0).
      var helper = Math.Abs(z.Z) < 0.9 ? Vector3d.ZAxis : Vector3d.XAxis;
      var x = Vector3d.CrossProduct(helper, z); x.Unitize();
      XAxis = x; YAxis = Vector3d.CrossProduct(z, x); ZAxis = z;
    }
    public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection) : this()
    {
      Origin = origin;
      var x = xDirection; x.Unitize();
      var z = Vector3d.CrossProduct(xDirection, yDirection); z.Unitize();
      var y = Vector3d.CrossProduct(z, x); y.Unitize();
      XAxis = x; YAxis = y; ZAxis = z;
    }
    public Point3d Origin { get; set; }
    public Vector3d XAxis { get; set; }
    public Vector3d YAxis { get; set; }
    public Vector3d ZAxis { get; set; }
    public Vector3d Normal => ZAxis;
    public static Plane WorldXY => new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);
    public Point3d PointAt(double u, double v) => Origin + u * XAxis + v * YAxis;
    public override string ToString() => $"Origin={Origin} XAxis={XAxis} YAxis={YAxis} ZAxis={ZAxis}";
  }

  public struct Box
  {
    public Box(Plane basePlane, BoundingBox boundingbox) : this()
    {
      Plane = basePlane;
      X = new Interval(boundingbox.Min.X, boundingbox.Max.X);
      Y = new Interval(boundingbox.Min.Y, boundingbox.Max.Y);
      Z = new Interval(boundingbox.Min.Z, boundingbox.Max.Z);
    }
    public Box(Plane basePlane, Interval xSize, Interval ySize, Interval zSize) : this()
    {
      Plane = basePlane; X = xSize; Y = ySize; Z = zSize;
    }
    public Plane Plane { get; set; }
    public Interval X { get; set; }
    public Interval Y { get; set; }
    public Interval Z { get; set; }
    public Point3d Center => Plane.PointAt(X.Mid, Y.Mid) + Z.Mid * Plane.ZAxis;

    public Point3d[] GetCorners()
    {
      var p = Plane; var res = new Point3d[8]; int i = 0;
      foreach (var z in new[] { Z.T0, Z.T1 })
        foreach (var (x, y) in new[] { (X.T0, Y.T0), (X.T1, Y.T0), (X.T1, Y.T1), (X.T0, Y.T1) })
          res[i++] = p.Origin + x * p.XAxis + y * p.YAxis + z * p.ZAxis;
      return res;
    }

    /// <summary>The six faces of the box as a closed brep.</summary>
    public Brep ToBrep() => Brep.FromBox(this);
  }

  public struct Sphere
  {
    public Sphere(Point3d center, double radius) { Center = center; Radius = radius; }
    public Point3d Center { get; set; }
    public double Radius { get; set; }
  }
}
